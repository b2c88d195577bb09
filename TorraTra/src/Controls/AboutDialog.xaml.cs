/*
 * Shows a product information window bound to the shared DeviceMonitorViewModel. It closes on
 * Escape and opens the vendor site on a click. It also reacts to an options check box: toggling it
 * after load asks whether to restart, where yes commits the server settings and restarts the
 * process and no just closes the window.
 */
using System.Windows;
using TorraTra.ViewModel;
using TorraTra.Utils;
using System.Windows.Input;
using System.Diagnostics;

namespace TorraTra.Controls
{
    public partial class AboutDialog : Window
    {
        public AboutDialog(DeviceMonitorViewModel aViewModel)
        {
            InitializeComponent();
            DataContext = aViewModel;
            // PreviewKeyDown is a tunnelling event, so Escape reaches the window before any
            // focused control can handle it.
            this.PreviewKeyDown += new KeyEventHandler(HandleEsc);
        }
        
        // click event
        private void GoToWeb(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://www.vendor.example") { UseShellExecute = true });
        }

        // close window
        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        /// <summary>
        /// Checked and Unchecked share this handler. The IsLoaded test keeps the box's initial
        /// state, applied while the window is still being built, from raising the restart prompt.
        /// </summary>
        private void CheckBox_CheckedUnchecked(object sender, RoutedEventArgs e)
        {
            //To collect server settings content in viewmodel
            if (this.IsLoaded)
            {
                //Show warning to restart the app
                if (MessageBox.Show(Properties.Resources.MessageRestart, Globals.PRODUCT_NAME, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                {
                    //ok - save options and restart app
                    ((DeviceMonitorViewModel)DataContext).CommitServerSettingsEditCommand.Execute(null);
                    Close();
                    // The order matters here: settings are committed first, Forms Restart launches
                    // a new instance, and the WPF Shutdown then ends this one.
                    System.Windows.Forms.Application.Restart();
                    System.Windows.Application.Current.Shutdown();
                }
                else
                {
                    Close();
                }
            }
        }
    }
}
