/*
 * Hosts the device-monitor window. The constructor builds a dependency-injection container for
 * licensing and logging, creates the DeviceMonitorViewModel from it and sets it as DataContext,
 * but initialises it only when the licence validates. Routed commands either open owned modal
 * dialogs that share that view model or forward to the view model's own commands, while in-place
 * editing runs through the device list's IEditableCollectionView. Filter checkboxes attach
 * handlers to the devicesCollection resource, and a search box filters the list's default view.
 * Closing hides the window to a tray icon; the tray exit, any network change or a licensing
 * restart request ends the process.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.VisualBasic.ApplicationServices;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using Link.Licensing;
using Link.Licensing.Extensions;
using Link.S3LoggerModule;
using Link.S3LoggerModule.Extensions;
using Link.S3LoggerModule.Model;
using Link.S3LoggerModule.Model.Configuration;
using Link.S3LoggerModule.Model.Enums;
using TorraTra.ViewModel;

namespace TorraTra.Controls
{
    /// <summary>
    ///   Arranges and displays the window controls.
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Private property

        /// <summary>
        /// Resource key of the CollectionViewSource that the filter checkboxes attach their
        /// handlers to and refresh.
        /// </summary>
        private const string DEVICE_COLLECTION = "devicesCollection";
        /// <summary>
        /// Property names compared against PropertyChangedEventArgs.PropertyName, so they must
        /// match the view models' property names exactly or the handlers silently ignore the
        /// change.
        /// </summary>
        private const string LICENSE_IS_VALID = "LicenseIsValid";
        private const string RESTART_APPLICATION = "RestartApplication";
        private const string SELECTED_DEVICE = "SelectedDevice";
        private IServiceProvider serviceProvider;

        /// <summary>
        /// Re-entrancy guard for the licence-key dialog. ShowDialog pumps messages, so another
        /// LicenseIsValid notification can arrive while the dialog is still open; this flag stops a
        /// second dialog from stacking on the first.
        /// </summary>
        private bool theLicenseIsChecking = false;

        #endregion

        #region Private fields

        /// <summary>
        /// Created with the window, but it only gets its icon and menu in CreateIconTray, once the
        /// window has loaded.
        /// </summary>
        private NotifyIcon theNotifyIcon = new NotifyIcon();

        #endregion

        #region Public methods

        public MainWindow()
        {
            InitializeComponent();
            // The licensing and S3 logger services are registered here and resolved right away to
            // build the view model, so this provider is the only source of those services for the
            // window.
            ServiceCollection serviceCollection = new ServiceCollection();
            serviceCollection.AddLicensing();
            serviceCollection.AddS3Logger(options =>
            {
                options.App = Link.S3LoggerModule.Model.Enums.Application.SDM;
            });
            serviceProvider = serviceCollection.BuildServiceProvider();
            var vm = new DeviceMonitorViewModel(serviceProvider.GetRequiredService<ILicenseValidator>(), serviceProvider.GetRequiredService<ILicenseKeyGenerator>(), serviceProvider.GetRequiredService<IS3Logger>());
            // Both handlers are attached before DataContext is set and before ValidateLicense
            // runs, so any notification raised during validation already reaches
            // licensingModelPropertyChanged.
            vm.PropertyChanged += viewModelPropertyChanged;
            vm.LicensingViewModel.PropertyChanged += licensingModelPropertyChanged;
            this.DataContext = vm;
            // Init runs only when validation returns LicenseOK. Any other result leaves the view
            // model uninitialised, and the licence dialog path in licensingModelPropertyChanged
            // handles recovery.
            if (((DeviceMonitorViewModel)this.DataContext).LicensingViewModel
                   .ValidateLicense(false) == (int)LicensingViewModel.ValidationExceptionResponse.VALID)
            {
                ((DeviceMonitorViewModel)this.DataContext).Init();
            }

            // Tray setup waits for Loaded because it reads an application resource and the exit
            // text from the resource strings.
            Loaded += CreateIconTray;
            // Both network events make the application exit, so losing connectivity or getting a
            // new address ends the process instead of keeping stale device connections.
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
        }
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            // NetworkChange raises its events on a background thread, so the closing work and
            // Shutdown are marshalled to the window's dispatcher thread, which owns the
            // Application.
            this.Dispatcher.Invoke(() => {
                ((DeviceMonitorViewModel)this.DataContext).OnAppClosing(null, null);
                System.Windows.Application.Current.Shutdown();
            });
            
        }
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            this.Dispatcher.Invoke(() => {
                ((DeviceMonitorViewModel)this.DataContext).OnAppClosing(null, null);
                System.Windows.Application.Current.Shutdown();
            });
        }


        /// <summary>
        ///   Shows information about the application exit in a balloon tip at the tray area.
        ///   The tray balloon contains minimization information.
        /// </summary>
        /// <param name="aMessageToBeShown">A message to be shown in the balloon tip.</param>
        public void ShowBalloon(string aMessageToBeShown)
        {
            // Any failure while showing the tip is swallowed, so a broken tray icon never blocks
            // hiding the window.
            try
            {
                var theTipText = aMessageToBeShown;
                var theTipTitle = ((DeviceMonitorViewModel)DataContext).AppName;

                // NotifyIcon.Text is the hover tooltip; making the icon visible first ensures the
                // balloon has an icon to appear from.
                theNotifyIcon.Text = theTipTitle;
                theNotifyIcon.BalloonTipText = theTipTitle;
                theNotifyIcon.BalloonTipTitle = theTipText;

                theNotifyIcon.Visible = true;
                theNotifyIcon.ShowBalloonTip(0, theTipTitle, theTipText, ToolTipIcon.Info);
            }
            catch (Exception)
            {
                // Message is not mandatory to show.
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Wires the tray icon: its image comes from an embedded resource, double-click brings the
        /// hidden window back, and the context menu holds a single exit entry.
        /// </summary>
        private void CreateIconTray(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.ContextMenuStrip theLogsContextMenu = new System.Windows.Forms.ContextMenuStrip();
            System.Windows.Forms.ToolStripMenuItem theExitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            // The pack URI reads the icon compiled into the application's resources, so no file on
            // disk is needed.
            Stream iconStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Img/Fendator_icon.ico")).Stream;
            theNotifyIcon.Icon = new System.Drawing.Icon(iconStream);
            theNotifyIcon.Visible = true;
            theNotifyIcon.DoubleClick += (aSender, args) =>
            {
                // Show alone would bring back a minimised window still minimised, so the state is
                // also reset to Normal.
                Show();
                WindowState = WindowState.Normal;
            };
            theExitMenuItem.Text = Properties .Resources.TrayIconExit;
            theExitMenuItem.Click += MenuItemExit_Click;
            theLogsContextMenu.Items.Add(theExitMenuItem);
            theNotifyIcon.ContextMenuStrip = theLogsContextMenu;
        }

        /// <summary>
        /// Runs the full exit only when the user does not answer No. The order is: remove the tray
        /// icon, end the external process, run the view model's closing logic, ask WPF to shut
        /// down, then force-terminate.
        /// </summary>
        private void MenuItemExit_Click(object Sender, System.EventArgs e)
        {
            // Close the application if you press on yes.
            if (System.Windows.MessageBox.Show(Properties.Resources.CloseAppQuestion, ((DeviceMonitorViewModel)DataContext).AppName, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.No)
            {
                // Hiding the icon before disposing it removes it from the notification area at
                // once rather than leaving a dead icon until the mouse passes over it.
                theNotifyIcon.Visible = false;
                theNotifyIcon.Dispose();
                FinishWatchdog();
                ((DeviceMonitorViewModel)DataContext).OnAppClosing(Sender, new CancelEventArgs());
                System.Windows.Application.Current.Shutdown();
                // Application.Shutdown only queues the shutdown on the dispatcher, so this
                // follow-up kill ends the process even if something keeps it alive.
                ForceFinish();
            }
        }

        /// <summary>
        /// Starts a hidden taskkill for the application's own image name. /F forces termination and
        /// /T also kills child processes; every running process with that image name is affected,
        /// not just this one. Any failure to start it is ignored.
        /// </summary>
        private void ForceFinish()
        {
            try
            {
                string taskkillProcessName = "TorraTra.exe";
                Process process = new Process()
                {
                    StartInfo = new ProcessStartInfo(
                        "taskkill",
                        $"/F /T /IM \"{taskkillProcessName}\"")
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    },
                };
                process.Start();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Starts a hidden taskkill, with the same options as ForceFinish, for the process image
        /// named in its arguments. It is public and static so it can be called without a window
        /// instance, and any failure to start it is ignored.
        /// </summary>
        public static void FinishWatchdog()
        {
            try
            {
                Process process = new Process()
                {
                    StartInfo = new ProcessStartInfo(
                        "taskkill",
                        "/F /T /IM Link.Watchdog.exe")
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    },
                };
                process.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each dialog receives the shared view model and is owned by this window, so it centres on
        /// it and blocks it until it closes.
        /// </summary>
        private void OpenDeviceRegDlg_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            DeviceRegistrationDialog theDlg = new DeviceRegistrationDialog((DeviceMonitorViewModel)this.DataContext);
            theDlg.Owner = this;
            theDlg.ShowDialog();
        }

        /// <summary>
        /// Mouse-triggered entry point that reuses the edit command handler. That handler ignores
        /// its arguments, so nulls are passed.
        /// </summary>
        private void executeEditDevice(System.Object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.EditDevice_Executed(null, null);
        }

        /// <summary>
        /// Opens an edit transaction on the selected device via the list's IEditableCollectionView.
        /// The transaction is later ended by CommitEditDevice_Executed or
        /// CancelEditDevice_Executed, and only one item can be in edit at a time.
        /// </summary>
        private void EditDevice_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            IEditableCollectionView theItems = lbDevices.Items;
            if ((lbDevices.SelectedItem != null) && (!theItems.IsEditingItem))
            {
                theItems.EditItem(lbDevices.SelectedItem);
            }
        }

        private void EditDevice_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // CanExecute can be queried during XAML loading before lbDevices is assigned, so the
            // command defaults to disabled until the list exists.
            e.CanExecute = false;
            if (lbDevices != null)
            {
                IEditableCollectionView theItems = lbDevices.Items;
                e.CanExecute = ((lbDevices.SelectedItem != null) && (!theItems.IsEditingItem));
            }
        }
        /// <summary>
        /// The reconnect and disconnect commands delegate both execution and enablement to the view
        /// model's commands, so those commands decide which device they act on.
        /// </summary>
        private void ReconnectDevice_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ((DeviceMonitorViewModel)DataContext).ReconnectDeviceCommand.Execute(null);
        }

        private void DisconnectDevice_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ((DeviceMonitorViewModel)DataContext).DisconnectDeviceCommand.Execute(null);
        }

        private void ReconnectDevice_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ((DeviceMonitorViewModel)DataContext).ReconnectDeviceCommand.CanExecute(null);
        }

        private void DisconnectDevice_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ((DeviceMonitorViewModel)DataContext).DisconnectDeviceCommand.CanExecute(null);
        }

        /// <summary>
        /// Commits the edit, puts currency back on the edited item, then saves the device
        /// configuration through the view model. Saving happens only after a successful commit.
        /// </summary>
        private void CommitEditDevice_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            IEditableCollectionView theItems = lbDevices.Items;
            DeviceViewModel theCurItem = lbDevices.Items.CurrentItem as DeviceViewModel;
            if ((theCurItem != null) && (theItems.IsEditingItem))
            {
                theItems.CommitEdit();
                // Committing can move the view's current item, so currency is restored to keep the
                // edited device selected for the save and for the UI.
                lbDevices.Items.MoveCurrentTo(theCurItem);
                ((DeviceMonitorViewModel)DataContext).SaveDeviceConfigCommand.Execute(null);
            }
        }

        private void CommitEditDevice_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Assume false, also while XAML loading queries it before lbDevices is assigned
            e.CanExecute = false;
            if (lbDevices == null)
                return;
            IEditableCollectionView theItems = lbDevices.Items;
            DeviceViewModel theCurItem = lbDevices.Items.CurrentItem as DeviceViewModel;
            if ((theCurItem != null) && (theItems.IsEditingItem))
            {
                e.CanExecute =
                    (string.IsNullOrEmpty(theCurItem.FriendlyName) == false) &&
                    (string.IsNullOrEmpty(theCurItem.DeviceID) == false) &&
                    (string.IsNullOrEmpty(theCurItem.IPAddr) == false) &&
                    ((string.IsNullOrEmpty(theCurItem.Username) == false) || (theCurItem.Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase))) &&
                    ((string.IsNullOrEmpty(theCurItem.Password) == false) || (theCurItem.Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase))) &&
                    (string.IsNullOrEmpty(theCurItem.DeviceDate.ToLongDateString()) == false) &&
                    (string.IsNullOrEmpty(theCurItem.DeviceTime) == false);
            }
        }

        /// <summary>
        /// Cancels only when the item being edited is also the view's current item, so a cancel
        /// issued while currency points elsewhere does nothing and the edit stays open.
        /// </summary>
        private void CancelEditDevice_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            IEditableCollectionView theItems = lbDevices.Items;
            DeviceViewModel theCurItem = lbDevices.Items.CurrentItem as DeviceViewModel;
            if ((theCurItem != null) && (theItems.IsEditingItem))
            {
                if (theItems.CurrentEditItem == theCurItem)
                {
                    theItems.CancelEdit();
                    lbDevices.Items.MoveCurrentTo(theCurItem);
                }
            }
        }

        private void CancelEditDevice_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Cancel is available for as long as any edit is open, even when the cancel handler
            // would then do nothing because the edited item is not current; never before lbDevices
            // is assigned.
            e.CanExecute = lbDevices != null && ((IEditableCollectionView)lbDevices.Items).IsEditingItem;
        }

        private void DeleteDevice_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The view model's CanExecute is checked again before the confirmation prompt, so the
            // user is never asked about a delete that would not run.
            if ((((DeviceMonitorViewModel)DataContext).DeleteDeviceCommand.CanExecute(null)) &&
                (System.Windows.MessageBox.Show(this, Properties.Resources.DeleteDeviceQuestion, ((DeviceMonitorViewModel)DataContext).AppName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.No))
            {
                ((DeviceMonitorViewModel)DataContext).DeleteDeviceCommand.Execute(null);
            }
        }

        private void DeleteDevice_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            if (lbDevices != null)
            {
                IEditableCollectionView theItems = lbDevices.Items;
                // Deletion is disabled while an edit is open, and also for devices whose Vendor
                // starts with "e" (case-insensitive), so those devices cannot be removed from the
                // list.
                e.CanExecute = ((lbDevices.SelectedItem != null) && (!theItems.IsEditingItem)&&(!(lbDevices.SelectedItem as DeviceViewModel).Vendor.StartsWith("e",StringComparison .CurrentCultureIgnoreCase)));
            }
        }

        private void ImportExport_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ImportExportDialog theDlg = new ImportExportDialog((DeviceMonitorViewModel)DataContext);
            theDlg.Owner = this;
            theDlg.ShowDialog();
        }

        /// <summary>
        /// EditServerSettingsCommand runs before the dialog is created, so the dialog opens on
        /// whatever state that command prepares. The dialog type then follows the licence's server
        /// type.
        /// </summary>
        private void OpenServerConfDlg_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ((DeviceMonitorViewModel)DataContext).EditServerSettingsCommand.Execute(null);

            ServerType theServerType = ((DeviceMonitorViewModel)this.DataContext).LicensingViewModel.CRATech;
            Window theDlg = null;
            switch (theServerType)
            {
                case ServerType.Manitou:
                    {
                        theDlg = new ManitouServerSettingsDialog((DeviceMonitorViewModel)DataContext);
                        break;
                    }
                case ServerType.SBN:
                    {
                        theDlg = new SBNServerSettingsDialog((DeviceMonitorViewModel)DataContext);
                        break;
                    }
                case ServerType.VDM:
                case ServerType.Softguard:
                case ServerType.Avante:
                    {
                        theDlg = new VDMServerSettingsDialog((DeviceMonitorViewModel)DataContext);
                        break;
                    }
                case ServerType.Standalone:
                case ServerType.S24:
                    {
                        theDlg = new S24ServerSettingsDialog((DeviceMonitorViewModel)DataContext);
                        break;
                    }
                // Server types not listed above fall back to the same dialog as the three-type
                // group, so theDlg is never null when it is shown.
                default:
                    {
                        theDlg = new VDMServerSettingsDialog((DeviceMonitorViewModel)DataContext);
                        break;
                    }
            }

            theDlg.Owner = this;
            theDlg.ShowDialog();
        }

        private void OpenPeriodSettingsDlg_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ((DeviceMonitorViewModel)DataContext).EditPeriodSettingsCommand.Execute(null);
            PeriodSettingsDialog theDlg = new PeriodSettingsDialog((DeviceMonitorViewModel)DataContext);
            theDlg.Owner = this;
            theDlg.ShowDialog();
        }

        private void OpenHelpWindow_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            HelpDialog theDlg = new HelpDialog((DeviceMonitorViewModel)DataContext);
            theDlg.Owner = this;
            theDlg.ShowDialog();
        }

        private void OpenAboutDlg_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            AboutDialog theDlg = new AboutDialog((DeviceMonitorViewModel)DataContext);
            theDlg.Owner = this;
            theDlg.ShowDialog();
        }

        /// <summary>
        /// When the selected device changes, rebuilds the video-matrix grid: one fixed header
        /// column plus one checkbox column per channel name. The rebuild is skipped when the column
        /// headers already hold the same channel names in the same order.
        /// </summary>
        private void viewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == SELECTED_DEVICE)
            {
                DeviceMonitorViewModel theSelf = (DeviceMonitorViewModel)this.DataContext;
                GridView theGridView = (GridView)lvVideoMatrix.View;
                if ((theSelf.SelectedDevice != null) && (theSelf.SelectedDevice.VideoMatrix != null) && !theSelf.SelectedDevice.VideoMatrix.ChannelNames.SequenceEqual(theGridView.Columns.Skip(1).Select(c => c.Header as string)))
                {
                    theGridView.Columns.Clear();
                    // The first column is the fixed header column. This is why the check above
                    // skips one.
                    theGridView.Columns.Add(new GridViewColumn() { Width = 75, CellTemplate = (DataTemplate)FindResource("videoMatrixHeaderColumnTemplate") });
                    int theCount = 0;
                    foreach (string theChannelName in theSelf.SelectedDevice.VideoMatrix.ChannelNames)
                    {
                        DataTemplate theCellTemplate = new DataTemplate();
                        FrameworkElementFactory factory = new FrameworkElementFactory(typeof(System.Windows.Controls.CheckBox));
                        // The index is formatted into the path when the column is created, so
                        // column i binds to ChannelsSelected[i] of the row. theCount++ keeps each
                        // column on its own index, and the order of ChannelsSelected must follow
                        // ChannelNames.
                        factory.SetBinding(System.Windows.Controls.CheckBox.IsCheckedProperty, new System.Windows.Data.Binding(string.Format("ChannelsSelected[{0}]", theCount++)));
                        // Disables the checkbox's indeterminate state so each cell toggles only
                        // between checked and unchecked.
                        factory.SetValue(System.Windows.Controls.CheckBox.IsThreeStateProperty, new Nullable<bool>(false));
                        theCellTemplate.VisualTree = factory;
                        theGridView.Columns.Add(
                                                    new GridViewColumn() { Width = 50, Header = theChannelName, CellTemplate = theCellTemplate }
                        );
                    }
                }
            }
        }

        private void licensingModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == LICENSE_IS_VALID)
            {
                // Licensing notifications may come from other threads, so the check and the modal
                // dialog run on the window's dispatcher.
                this.Dispatcher.Invoke(() =>
                {
                    DeviceMonitorViewModel theSelf = (DeviceMonitorViewModel)this.DataContext;
                    if ((!theSelf.LicensingViewModel.LicenseIsValid) && (!theLicenseIsChecking))
                    {
                        theLicenseIsChecking = true;
                        AddLicenseKey dlg = new AddLicenseKey(theSelf);
                        dlg.ShowDialog();
                        // The flag is cleared only after the dialog closes, so a fresh
                        // invalid-licence notification can open it again.
                        theLicenseIsChecking = false;
                    }
                });
            }
            else if (args.PropertyName == RESTART_APPLICATION)
            {
                // A restart request from licensing only force-terminates the process; nothing in
                // this handler starts it again.
                ForceFinish();
            }
        }

        #endregion

        private void deviceSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing in the search box first switches the filter checkboxes to the all-devices
            // state, so the text search works on top of that connectivity filter.
            if (CheckBoxAll.IsChecked == false)
            {
                CheckBoxAll.IsChecked = true;
            }
            // The filter goes on the default view of the list's ItemsSource, which is a different
            // object from the devicesCollection resource the checkbox handlers modify.
            CollectionView cv = (CollectionView)CollectionViewSource.GetDefaultView(lbDevices.ItemsSource);
            if (cv != null)
            {
                try
                {
                    cv.Filter = (object anObject) =>
                    {
                        if (anObject == null)
                        {
                            return false;
                        }

                        DeviceViewModel theDevice = anObject as DeviceViewModel;

                        return ((theDevice != null) &&
                               ((string.IsNullOrEmpty(deviceSearch.Text)) ||
                               (theDevice.FriendlyName.IndexOf(deviceSearch.Text,StringComparison.OrdinalIgnoreCase)>=0) ||
                               (theDevice.IPAddr.IndexOf(deviceSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0)));
                    };
                }
                catch (Exception exception)
                {
                    // A failure while applying the filter is logged with its stack trace and the
                    // previous filter stays in place.
                    SDM.SDMLogger.Error(nameof(MainWindow), exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Closing is always cancelled and the window only hides, so the application keeps running
        /// in the tray. The real exits are the tray menu, network changes and licensing restart
        /// requests.
        /// </summary>
        private void mainWindow_Closing(object sender, CancelEventArgs e)
        {
            ShowBalloon(TorraTra.Properties.Resources.BalloonMinimized);
            e.Cancel = true;
            this.Hide();
        }
        private void CollectionViewSourceAll_Filter(object sender, FilterEventArgs e)
        {
            {
                // Accepts a device when the integer value of its ConnectivityLevel is at most 3,
                // so the result depends on the numeric values of that enum.
                e.Accepted = ((int)((e.Item as DeviceViewModel).ConnectivityLevel) <= 3);
            }
        }

        private void CollectionViewSourceOnline_Filter(object sender, FilterEventArgs e)
        {
            // Online means both an ONLINE connectivity level and an EVERYTHING_OK status, so a
            // connected device that has a problem is excluded here.
            e.Accepted = ((e.Item as DeviceViewModel).ConnectivityLevel == DeviceViewModel.ConnectivityLevels.ONLINE) && ((e.Item as DeviceViewModel).Status == DeviceStatus.EVERYTHING_OK);
        }

        private void CollectionViewSourceOffline_Filter(object sender, FilterEventArgs e)
        {
            e.Accepted = (e.Item as DeviceViewModel).ConnectivityLevel == DeviceViewModel.ConnectivityLevels.OFFLINE;
        }

        private void CollectionViewSourceUnknown_Filter(object sender, FilterEventArgs e)
        {
            e.Accepted = (e.Item as DeviceViewModel).ConnectivityLevel == DeviceViewModel.ConnectivityLevels.UNKNOWN;
        }

        private void CollectionViewSourceWarning_Filter(object sender, FilterEventArgs e)
        {
            // Warning takes every status except all-OK, unknown device and offline, so it can
            // overlap with the online, offline and unknown filters on the connectivity axis.
            e.Accepted = ((e.Item as DeviceViewModel).Status != DeviceStatus.EVERYTHING_OK) && ((e.Item as DeviceViewModel).Status != DeviceStatus.UNKNOWN_DEVICE) && ((e.Item as DeviceViewModel).Status != DeviceStatus.DEVICE_OFFLINE);
        }

        #region Modify devices in filter button

        /// <summary>
        /// Each Checked handler adds its filter to the shared CollectionViewSource. Any lookup or
        /// cast failure is swallowed, so a missing resource leaves the list unfiltered.
        /// </summary>
        private void CheckBoxAll_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                (this.FindResource(DEVICE_COLLECTION) as CollectionViewSource).Filter += new FilterEventHandler(CollectionViewSourceAll_Filter);
            }
            catch (Exception)
            {
            }
        }

        private void CheckBoxOnline_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                (this.FindResource(DEVICE_COLLECTION) as CollectionViewSource).Filter += new FilterEventHandler(CollectionViewSourceOnline_Filter);
            }
            catch (Exception)
            {
            }
        }

        private void CheckBoxOffline_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                (this.FindResource(DEVICE_COLLECTION) as CollectionViewSource).Filter += new FilterEventHandler(CollectionViewSourceOffline_Filter);
            }
            catch (Exception)
            {
            }
        }

        private void CheckBoxUnknown_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                (this.FindResource(DEVICE_COLLECTION) as CollectionViewSource).Filter += new FilterEventHandler(CollectionViewSourceUnknown_Filter);
            }
            catch (Exception)
            {
            }
        }

        private void CheckBoxWarning_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                (this.FindResource(DEVICE_COLLECTION) as CollectionViewSource).Filter += new FilterEventHandler(CollectionViewSourceWarning_Filter);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Refresh re-runs the filters now attached to the resource; without it, a filter added by
        /// a checkbox would not apply to items already shown.
        /// </summary>
        private void RefreshCollectionViewSource(object sender, RoutedEventArgs e)
        {
            try
            {
                (this.FindResource(DEVICE_COLLECTION) as CollectionViewSource).View.Refresh();
            }
            catch (Exception)
            {
            }
        }

        #endregion

        private void LoadEzvizDevices_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ((DeviceMonitorViewModel)DataContext).CheckEzvizAccountManually();
        }

        /// <summary>
        /// Enabled only when the view model exists and its EzvizSessionEnabled flag is true.
        /// </summary>
        private void LoadEzvizDevices_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ((DeviceMonitorViewModel)DataContext != null) && (((DeviceMonitorViewModel)DataContext).EzvizSessionEnabled);
        }

        private void ReconnectAllDevices_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ((DeviceMonitorViewModel)DataContext).ReconnectAllUnknownDevices();
        }

        private void ReconnectAllDevices_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only after the view model reports a StartupProgress of 100 or more, so a
            // bulk reconnect cannot run during startup.
            e.CanExecute = ((DeviceMonitorViewModel)DataContext != null) && (((DeviceMonitorViewModel)DataContext).StartupProgress >= 100);
        }

        /// <summary>
        /// Each checkbox click saves the device configuration at once, with no separate commit
        /// step.
        /// </summary>
        private void CheckBoxEvent_Click(object sender, RoutedEventArgs e)
        {
            ((DeviceMonitorViewModel)this.DataContext).SaveDeviceConfig();
        }
    }
}
