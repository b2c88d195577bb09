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
            if (validationResult == (int)LicensingViewModel.ValidationExceptionResponse.VALID)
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
                case (int)LicensingViewModel.ValidationExceptionResponse.VALID:
                    return Properties.Resources.AddLicenseWindowValidMessage;

                case (int)LicensingViewModel.ValidationExceptionResponse.DISABLED_LICENSE:
                    return Properties.Resources.AddLicenseWindowDisabledMessage;

                case (int)LicensingViewModel.ValidationExceptionResponse.EXPIRED_LICENSE:
                    return Properties.Resources.AddLicenseWindowExpiredMessage;

                case (int)LicensingViewModel.ValidationExceptionResponse.VALIDATION_ERROR:
                    return Properties.Resources.AddLicenseWindowErrorMessage;

                case (int)LicensingViewModel.ValidationExceptionResponse.TAMPERED_LICENSE:
                    return Properties.Resources.AddLicenseWindowErrorMessage;

                case (int)LicensingViewModel.ValidationExceptionResponse.INVALID_LICENSE_NUMBER:
                    return Properties.Resources.AddLicenseWindowInvalidMessage;

                case (int)LicensingViewModel.ValidationExceptionResponse.LICENSE_ACTIVATIONS_LIMIT_REACHED:
                    return Properties.Resources.AddLicenseWindowMaxActivationsMessage;

                case (int)LicensingViewModel.ValidationExceptionResponse.VALIDATION_SERVER_EXCEPTION:
                    return Properties.Resources.AddLicenseWindowServerMessage;

                case (int)LicensingViewModel.ValidationExceptionResponse.MISSING_LICENSE_KEY:
                    return Properties.Resources.AddLicenseWindowKeyFileMessage;

                case (int)LicensingViewModel.ValidationExceptionResponse.DATE_TAMPERED:
                    return Properties.Resources.AddLicenseWindowDateTampered;

                case (int)LicensingViewModel.ValidationExceptionResponse.ONLINE_VALIDATION_DEADLINE_REACHED:
                    return Properties.Resources.AddLicenseWindowOnlineValidationDeadlineReached;

                default:
                    return Properties.Resources.AddLicenseWindowErrorMessage;
            }
        }

    }
}
