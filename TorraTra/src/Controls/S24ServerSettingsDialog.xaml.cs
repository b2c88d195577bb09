/*
 * Edits the server's local recording and log folders, held in the view model's Server object,
 * using folder pickers that open at the current value. The restart handler asks for confirmation.
 * Yes commits the server settings through the view model's command, closes the window and restarts
 * the process. No, or the plain close handler, only closes the window.
 */
using System.Windows;
using TorraTra.ViewModel;
using TorraTra.Utils;
using System.Windows.Input;
using Link.S3LoggerModule.Model;

namespace TorraTra.Controls
{
    public partial class S24ServerSettingsDialog : Window
    {
        public S24ServerSettingsDialog(DeviceMonitorViewModel aViewModel)
        {
            InitializeComponent();
            DataContext = aViewModel;
            this.PreviewKeyDown += new KeyEventHandler(HandleEsc);
        }

        // close window
        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        // open video folder select dialog
        private void OpenVideoPathDialog_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            // The picker opens at the current folder; cancelling leaves the path untouched.
            dialog.SelectedPath = ((DeviceMonitorViewModel)DataContext).Server.ServerLocalRecPath;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                ((DeviceMonitorViewModel)DataContext).Server.ServerLocalRecPath = dialog.SelectedPath;
        }

        private void OpenLogPathDialog_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            // Same pattern as the video folder, applied to the log path.
            dialog.SelectedPath = ((DeviceMonitorViewModel)DataContext).Server.ServerLocalLogPath;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                ((DeviceMonitorViewModel)DataContext).Server.ServerLocalLogPath = dialog.SelectedPath;
        }

        // save settings and restart the app, or just close the window
        private void closeAndRestartDialog(object sender, RoutedEventArgs e)
        {
            //Show warning to restart the app
            if(MessageBox.Show(Properties.Resources.MessageRestart, Globals.PRODUCT_NAME, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                //ok - save options and restart app
                ((DeviceMonitorViewModel)DataContext).CommitServerSettingsEditCommand.Execute(null);
                // Commit comes first, because after Restart and Shutdown this process ends and
                // nothing later would run.
                Close();
                System.Windows.Forms.Application.Restart();
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                Close();
            }
        }

        // The save button follows CommitServerSettingsEditCommand, so it stays disabled while
        // ValidateData fails.
        private void commitServerSettings_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = DataContext is DeviceMonitorViewModel aViewModel && aViewModel.CommitServerSettingsEditCommand.CanExecute(null);
        }

        private void closeDialog(object sender, RoutedEventArgs e)
        {
            // Closes without running CommitServerSettingsEditCommand.
            Close();
        }


    }
}
