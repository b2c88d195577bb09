/*
 * Sets software-only rendering, then takes a named mutex and asks the application to shut down
 * when another instance already owns it, then calls the Globals migration routine before the
 * normal WPF startup opens the window named in the markup.
 */
using TorraTra.Model;
using TorraTra.Properties;
using TorraTra.ViewModel;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Point = System.Drawing.Point;
using Size = System.Windows.Size;
using TorraTra.Utils;
using System.Text.Json;

namespace TorraTra
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Held in a static field so the mutex stays referenced for the life of the process.
        /// </summary>
        private static Mutex theMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

            bool aNotRunning;
            theMutex = new Mutex(true, Utils.Globals.PRODUCT_NAME, out aNotRunning);
            if (!aNotRunning)
            {
                Application.Current.Shutdown();
                return;
            }

            Utils.Globals.MigrateForOldVersions();

            base.OnStartup(e);
            
        }

    }
}
