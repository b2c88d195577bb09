/*
 * Server-settings dialog whose data context is the DeviceMonitorViewModel handed to its
 * constructor. A confirmed restart executes the view model's commit command, closes the window and
 * relaunches the application. Declining the prompt, pressing Escape or using the close handler
 * simply closes it.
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
    /// Interaction logic for SBNServerSettingsDialog.xaml
    /// </summary>
    public partial class SBNServerSettingsDialog : Window
    {
        public SBNServerSettingsDialog(DeviceMonitorViewModel aViewModel)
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
            // The warning box offers only Yes and No, so every path through this handler ends with
            // the window closed.
            if (MessageBox.Show(Properties.Resources.MessageRestart, Globals.PRODUCT_NAME, MessageBoxButton.YesNo,MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                ((DeviceMonitorViewModel)DataContext).CommitServerSettingsEditCommand.Execute(null);

                this.Close();

                // This relaunches through Windows Forms, and the WPF Shutdown that follows is what
                // ends the current instance.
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
