/*
 * Dialog that edits server settings on the DeviceMonitorViewModel passed in, which becomes the
 * data context for its XAML bindings. Escape and the plain close handler dismiss it without
 * running the commit command. The restart handler asks for confirmation, and on Yes runs the view
 * model's commit command, closes the window and restarts the application.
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
    /// Interaction logic for ManitouServerSettingsDialog.xaml
    /// </summary>
    public partial class ManitouServerSettingsDialog : Window
    {
        public ManitouServerSettingsDialog(DeviceMonitorViewModel aViewModel)
        {
            InitializeComponent();

            this.DataContext = aViewModel;
            // PreviewKeyDown tunnels down from the window first, so Escape closes the dialog even
            // while a text box has focus.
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

                // Restart launches a new instance, and Shutdown then ends this WPF process.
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
