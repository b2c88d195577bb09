/*
 * Device registration window bound to the DeviceMonitorViewModel it is given, which Escape or
 * Cancel closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorraTra.ViewModel;
using TorraTra.Utils;
using Link.Licensing.Model;
using Link.S3LoggerModule;
using Link.S3LoggerModule.Model;

namespace TorraTra.Controls
{
    /// <summary>
    /// Interaction logic for DeviceRegistrationDialog.xaml
    /// </summary>
    public partial class DeviceRegistrationDialog : Window
    {
        public DeviceRegistrationDialog(DeviceMonitorViewModel aViewModel)
        {
            InitializeComponent();

            this.DataContext = aViewModel;
            // Hooked on the tunneling preview event, so Escape reaches the window before any
            // focused child can handle it.
            this.PreviewKeyDown += new KeyEventHandler(HandleEsc);
        }
        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.Close();
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        { 
            // The save handler neither closes the window nor calls the view model; it only moves
            // keyboard focus back to the friendly-name box.
            this.tbFriendlyName.Focus();
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
    }
}
