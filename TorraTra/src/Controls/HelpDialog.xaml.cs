/*
 * Shows the help window bound to the shared DeviceMonitorViewModel and closes it on Escape, caught
 * through PreviewKeyDown before child controls see the key.
 */
using System.Windows;
using TorraTra.ViewModel;
using TorraTra.Utils;
using System.Windows.Input;

namespace TorraTra.Controls
{
    public partial class HelpDialog : Window
    {
        public HelpDialog(DeviceMonitorViewModel aViewModel)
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

    }
}
