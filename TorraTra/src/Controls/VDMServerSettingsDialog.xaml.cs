/*
 * Dialog for editing server settings, bound to the shared DeviceMonitorViewModel that the caller
 * supplies. Closing by Escape, by the close handler or by answering No leaves
 * CommitServerSettingsEditCommand unexecuted. Answering Yes to the restart prompt runs that
 * command, closes the dialog and restarts the whole application.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorraTra.ViewModel;
using TorraTra.Utils;
using Link.S3LoggerModule;
using Link.S3LoggerModule.Model;
using TorraTra.Properties;

namespace TorraTra.Controls
{
    /// <summary>
    /// Interaction logic for VDMServerSettingsDialog.xaml
    /// </summary>
    public partial class VDMServerSettingsDialog : Window
    {
        public VDMServerSettingsDialog(DeviceMonitorViewModel aViewModel)
        {
            InitializeComponent();

            this.DataContext = aViewModel;
            this.PreviewKeyDown += new KeyEventHandler(HandleEsc);
        }

        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.Close();
        }

        private void closeAndRestartDialog(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Properties.Resources.MessageRestart, Globals.PRODUCT_NAME, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                ((DeviceMonitorViewModel)DataContext).CommitServerSettingsEditCommand.Execute(null);

                this.Close();

                // Shutdown has to follow, because the Windows Forms call starts the new instance
                // but does not end this WPF application.
                System.Windows.Forms.Application.Restart();
                Application.Current.Shutdown();
            }
            else
                this.Close();
        }

        // The save button follows CommitServerSettingsEditCommand, so it stays disabled while
        // ValidateData fails.
        private void commitServerSettings_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = DataContext is DeviceMonitorViewModel aViewModel && aViewModel.CommitServerSettingsEditCommand.CanExecute(null);
        }

        private void closeDialog(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
