/*
 * Shows the polling period settings bound to the shared DeviceMonitorViewModel. The Escape key and
 * the close button both just close the window, and this window has no commit step of its own.
 */
using System.Windows;
using TorraTra.ViewModel;
using System.Windows.Input;

namespace TorraTra.Controls
{
    public partial class PeriodSettingsDialog : Window
    {
        public PeriodSettingsDialog(DeviceMonitorViewModel aViewModel)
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

        private void closeDialog(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
