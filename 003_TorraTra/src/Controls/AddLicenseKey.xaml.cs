/*
 * Lets the user enter a licence key, asks LicensingViewModel to create and verify it, and shows
 * the outcome. CreateLicense returns an int that is compared against Globals.VerificationResult
 * values and turned into a resource message. Only Valid closes the window; other results leave it
 * open for another try. Closing the window ends the application in both branches of Window_Closed,
 * and a licence that is not valid first finishes the main window's watchdog.
 */
using TorraTra.Utils;
using TorraTra.ViewModel;
using System;
using System.Windows;

namespace TorraTra.Controls
{
    /// <summary>
    /// Interaction logic for AddLicenseKey.xaml
    /// </summary>
    public partial class AddLicenseKey : Window
    {
        /// <summary>
        /// Typed reference to the view model, so the handlers need not cast DataContext.
        /// </summary>
        private DeviceMonitorViewModel deviceMonitorViewModel;
   
        public AddLicenseKey(DeviceMonitorViewModel theDeviceMonitorViewModel)
        {


            deviceMonitorViewModel = theDeviceMonitorViewModel;
            // DataContext is set before InitializeComponent, so bindings see the view model as
            // soon as the XAML loads.
            this.DataContext = theDeviceMonitorViewModel;
            
            InitializeComponent();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Both branches shut down; the valid branch returns early only to skip FinishWatchdog.
            if (deviceMonitorViewModel.LicensingViewModel.LicenseIsValid)
            {
                Application.Current.Shutdown();
                return;
            }

            MainWindow.FinishWatchdog();
            Application.Current.Shutdown();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            int validationResult = deviceMonitorViewModel.LicensingViewModel.CreateLicense();

            var message = GetMessageForValidationResult(validationResult);

            // A valid result shows an information icon and closes the window, which raises
            // Window_Closed and so shuts the application down.
            if (validationResult == (int)Globals.VerificationResult.Valid)
            {
                MessageBox.Show(this, message, "TorraTra", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                Close();
                return;
            }

            // Any other result keeps the window open so the key can be corrected and saved again.
            MessageBox.Show(this, message, "TorraTra", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private string GetMessageForValidationResult(int result)
        {
            // Error, Invalid and any value not listed below all map to the same error message.
            switch (result)
            {
                case (int)Globals.VerificationResult.Valid:
                    return Properties.Resources.AddLicenseWindowValidMessage;

                case (int)Globals.VerificationResult.Disabled:
                    return Properties.Resources.AddLicenseWindowDisabledMessage;

                case (int)Globals.VerificationResult.Expired:
                    return Properties.Resources.AddLicenseWindowExpiredMessage;

                case (int)Globals.VerificationResult.Error:
                    return Properties.Resources.AddLicenseWindowErrorMessage;

                case (int)Globals.VerificationResult.Invalid:
                    return Properties.Resources.AddLicenseWindowErrorMessage;

                case (int)Globals.VerificationResult.InvalidLicense:
                    return Properties.Resources.AddLicenseWindowInvalidMessage;

                case (int)Globals.VerificationResult.MaxActivations:
                    return Properties.Resources.AddLicenseWindowMaxActivationsMessage;

                case (int)Globals.VerificationResult.Server:
                    return Properties.Resources.AddLicenseWindowServerMessage;

                case (int)Globals.VerificationResult.MissingLicenseKeyFile:
                    return Properties.Resources.AddLicenseWindowKeyFileMessage;

                case (int)Globals.VerificationResult.DateTampered:
                    return Properties.Resources.AddLicenseWindowDateTampered;

                case (int)Globals.VerificationResult.OnlineValidationDeadlineReached:
                    return Properties.Resources.AddLicenseWindowOnlineValidationDeadlineReached;

                default:
                    return Properties.Resources.AddLicenseWindowErrorMessage;
            }
        }

    }
}
