/*
 * Runs the main monitoring screen. It loads the server, period and device settings from an
 * encrypted store, subscribes the server object to each stored device's events, reconnects those
 * devices in parallel, and keeps the device list, form fields and commands bindable for the UI.
 * Init must follow the constructor: it builds the commands, loads the three configurations, starts
 * the period, ARC-refresh and healthcheck timers, and reports StartupProgress from a shared
 * counter of initialised devices. When StartupProgress first reaches 100, a background task loads
 * the cloud device list and starts the connectivity and reconnect timers. Work on thread-pool
 * threads shares the devices collection, and OnAppClosing saves every configuration, disposes the
 * timers and tears the devices down.
 */
using CommandLine;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using DeviceLib;
using TorraTra.Utils;
using TorraTra.ViewModel.Periods;
using SDM;
using TorraTra.Properties;
using Link.Licensing;
using Link.Licensing.Model;
using Link.S3LoggerModule;
using System.ComponentModel;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using System.Diagnostics;

namespace TorraTra.ViewModel
{
    public class DeviceMonitorViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Due time of theHealthcheckTimer, so the first report is built 90 s after Init creates
        /// the timer; HEALTHCHECK_IN_MILLISECONDS then sets the interval. Both are int milliseconds
        /// because they go to the Timer overload that takes an int due time and period.
        /// </summary>
        private const int START_HEALTHCHECK_IN_MILLISECONDS = 90000; // start in 1 and a half of minutes

        /// <summary>
        /// Serves as both the due time and the period of the connectivity timer. That timer is
        /// created only once StartupProgress reaches 100, so the first pass runs five minutes after
        /// startup finishes, not five minutes after Init.
        /// </summary>
        private readonly TimeSpan OFFLINE_DEVICE_CHECK_PERIOD = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Period of theHealthcheckTimer: 14400000 ms = 4 × 60 × 60 × 1000. After the first run,
        /// reports follow at this interval until OnAppClosing disposes the timer.
        /// </summary>
        private readonly int HEALTHCHECK_IN_MILLISECONDS = 14400000; // 4 hours
        /// <summary>
        /// Due time and period of theResetArcServerTimer, so the first possible reset comes 15
        /// minutes after Init. Each tick still does nothing unless the server is enabled, uses the
        /// continuous communication type, and the ResfreshARCServerConnection setting is on.
        /// </summary>
        private readonly TimeSpan REFRESH_ARC_SERVER_PERIOD = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Root folder for the healthcheck directory and the SDM log folder, composed as
        /// CommonApplicationData\Company\Title from the executing assembly's attributes. It is
        /// separate from Globals.APP_BASEDIR, which ProgramDataFolder returns. If either attribute
        /// were absent, the cast would yield null and reading Company or Title would throw while
        /// the object is being constructed.
        /// </summary>
        private readonly string BASE_DIR = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute), false)).Company + "\\" + ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute), false)).Title;

        /// <summary>
        /// All timers are System.Threading.Timer, so callbacks run on thread-pool threads rather
        /// than the UI thread, and a callback can start again while the previous one is still
        /// running unless a guard flag stops it. Holding them in fields keeps them reachable and
        /// lets OnAppClosing dispose each one. Init creates the healthcheck, period and ARC timers;
        /// the StartupProgress setter creates the connectivity and reconnect timers;
        /// CheckEzvizAccountAutomatically creates the status checker.
        /// </summary>
        private System.Threading.Timer theHealthcheckTimer;
        private System.Threading.Timer thePeriod1Timer;
        private System.Threading.Timer thePeriod2Timer;
        private System.Threading.Timer theTestDeviceConnectivityCheckerTimer;
        private System.Threading.Timer theResetArcServerTimer;
        private System.Threading.Timer theEzvizStatusCheckerTimer;
        private System.Threading.Timer theReconnectUnknownDevicesTimer;
        public string AppName = Globals.PRODUCT_NAME;

        /// <summary>
        /// Set before, and cleared after, each background sync started by
        /// theEzvizStatusCheckerTimer, on both the success and the exception path. A tick that
        /// arrives while a sync is still running is therefore skipped instead of starting a second
        /// one.
        /// </summary>
        private bool IsRunningCheckEzvizDevice;

        /// <summary>
        /// Count of devices whose initialisation has been started; the progress loop in Init uses
        /// it to compute StartupProgress. Init's parallel loop, LoadEzvizDeviceList and both purge
        /// methods add to it through Interlocked.Increment because up to 30 threads can update it
        /// at once. The last three only add while StartupProgress is below 100.
        /// </summary>
        private int theInitializedDevices;

        /// <summary>
        /// Becomes true in EzvizConnect only when RootEzvizDevice reports EVERYTHING_OK.
        /// LoadEzvizDeviceList and CheckEzvizAccountManually do nothing while it is false.
        /// </summary>
        private bool theEzvizSessionEnabled;

        /// <summary>
        /// Created in the constructor. Init reads its LicenseKey for the logger, its AppKey and
        /// SecretKey for the cloud login and EzvizConnect, and its CRATech value when no server
        /// configuration could be loaded.
        /// </summary>
        private LicensingViewModel theLicensingViewModel;

        public string ProgramDataFolder
        {
            get { return Globals.APP_BASEDIR; }
        }

        /// <summary>
        /// Unlike most setters here, this one raises PropertyChanged even when the value is
        /// unchanged. EzvizDisconnect sets it from a background task, so the event can be raised
        /// off the UI thread.
        /// </summary>
        public bool EzvizSessionEnabled
        {
            get { return theEzvizSessionEnabled; }
            set
            {
                if (theEzvizSessionEnabled != value)
                {
                    theEzvizSessionEnabled = value;
                }
                OnPropertyChanged("EzvizSessionEnabled");
            }
        }

        /// <summary>
        /// Raises PropertyChanged on every assignment, whether or not the reference changed.
        /// </summary>
        public LicensingViewModel LicensingViewModel
        {
            get
            {
                return theLicensingViewModel;
            }
            set
            {
                if (theLicensingViewModel != value)
                {
                    theLicensingViewModel = value;
                }
                OnPropertyChanged("LicensingViewModel");
            }
        }

        private HealthCheckViewModel theHealthCheckViewModel;
        public HealthCheckViewModel HealthCheckViewModel
        {
            get
            {
                return theHealthCheckViewModel;
            }
            set
            {
                if (theHealthCheckViewModel != value)
                {
                    theHealthCheckViewModel = value;
                }
                OnPropertyChanged("HealthCheckViewModel");
            }
        }

        private DeviceViewModel theRootEzvizDevice;
        /// <summary>
        /// Re-evaluates DeleteDeviceCommand only when the reference changes, so it depends on Init
        /// having created the commands. EzvizConnect, the first code in Init to assign this
        /// property, runs after the commands are built.
        /// </summary>
        public DeviceViewModel RootEzvizDevice
        {
            get { return theRootEzvizDevice; }
            set
            {
                if (theRootEzvizDevice != value)
                {
                    theRootEzvizDevice = value;
                    OnPropertyChanged("RootEzvizDevice");
                    DeleteDeviceCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool theConnectToCloud;
        /// <summary>
        /// Holds the result of DeviceManager.LoginToHCP2PProxy from Init. It stays false if that
        /// login throws or if either key is missing.
        /// </summary>
        public bool ConnectToCloud
        {
            get { return theConnectToCloud; }
            set
            {
                theConnectToCloud = value;
                OnPropertyChanged("ConnectToCloud");
            }
        }

        private bool theIsConnectingToCloud;
        /// <summary>
        /// True only while the cloud login call in Init is running; cleared on both the success and
        /// the exception path.
        /// </summary>
        public bool IsConnectingToCloud
        {
            get { return theIsConnectingToCloud; }
            set
            {
                theIsConnectingToCloud = value;
                OnPropertyChanged("IsConnectingToCloud");
            }
        }

        /// <summary>
        /// Shared list of every monitored device. Init replaces it with the loaded or an empty
        /// collection; it is null before that. It is read and changed from UI commands, timer
        /// callbacks, background tasks and parallel loops. Several methods walk it by index, so a
        /// removal shifts the positions those loops use.
        /// </summary>
        public SynchronizedObservableCollection<DeviceViewModel> devices { get; set; }

        /// <summary>
        /// Null until Init assigns it from the loaded configuration. No other code in this class
        /// reassigns it, which is why the PropertyChanged handler attached in Init keeps working.
        /// </summary>
        private ServerViewModel server;
        public ServerViewModel Server { get { return server; } }

        private DeviceViewModel selectedDevice;
        /// <summary>
        /// Only a change of reference does any work. A newly selected device that is EVERYTHING_OK
        /// is asked to CheckDeviceTime, and a failure there is logged without cancelling the
        /// selection; bindings and the delete command are refreshed afterwards.
        /// </summary>
        public DeviceViewModel SelectedDevice 
        { 
            get { return selectedDevice; }
            
            set
            {
                if(selectedDevice != value)
                {                    
                    selectedDevice = value;

                    try
                    {
                        if (selectedDevice != null && selectedDevice.Status == DeviceStatus.EVERYTHING_OK)
                        {
                            selectedDevice.CheckDeviceTime();
                        }
                    }
                    catch(Exception e)
                    {
                        SDMLogger.Error("DeviceMonitorViewModel", string.Format("FAILED SELECTING DEVICE {0}, {1}", selectedDevice.IPAddr, e.StackTrace));
                    }

                    OnPropertyChanged("SelectedDevice");
                    DeleteDeviceCommand.RaiseCanExecuteChanged();
                    SaveDeviceConfigCommand.RaiseCanExecuteChanged();
                }
            }
        }


        /// <summary>
        /// Period 0 is created with PeriodType.Always and is the default for the new-device form.
        /// It has no timer of its own, so only periods 1 and 2 trigger scheduled status checks
        /// through PeriodTimerCallback.
        /// </summary>
        private PeriodViewModel thePeriod0;
        public PeriodViewModel Period0
        {
            get { return thePeriod0; }
        }

        private PeriodViewModel thePeriod1;
        public PeriodViewModel Period1 { get { return thePeriod1; } }

        private PeriodViewModel thePeriod2;
        public PeriodViewModel Period2 { get { return thePeriod2; } }

        /// <summary>
        /// Holds periods 0, 1 and 2 in that order, and the order matters. Device periods are
        /// re-resolved with Periods.ElementAt(AssignedPeriod.ID), so each entry's position must
        /// equal its ID. CommitPeriodSettingsEditCommand_Execute rebuilds the list in the same
        /// order.
        /// </summary>
        public ObservableCollection<PeriodViewModel> Periods { get; private set; }

        private int theStartupProgress;
        /// <summary>
        /// Percentage from 0 to 100, set only by the progress loop in Init. The first time it
        /// changes to 100, a background task loads the cloud device list and starts the
        /// connectivity and reconnect timers. The setter does nothing when the value is unchanged,
        /// so assigning 100 again does not start them twice.
        /// </summary>
        public int StartupProgress
        {
            get { return theStartupProgress; }
            private set
            {
                if (theStartupProgress != value)
                {
                    theStartupProgress = value;
                    if (theStartupProgress == 100)
                    {
                        Task.Run(() =>
                        {
                            LoadEzvizDeviceList();
                            StartCheckConnectivityTimer();
                            ReconnectUnknownDevicesTimer();
                        });
                    }
                    OnPropertyChanged("StartupProgress");
                }
            }
        }

        private string theNewDevFriendlyName;
        /// <summary>
        /// Each NewDev_ setter re-queries NewDeviceCommand.CanExecute so the add button follows the
        /// form. NewDevice_Execute clears the fields through these same setters after queuing a new
        /// device.
        /// </summary>
        public string NewDev_FriendlyName
        {
            get { return theNewDevFriendlyName; }
            set
            {
                if (theNewDevFriendlyName != value)
                {
                    theNewDevFriendlyName = value;
                    OnPropertyChanged("NewDev_FriendlyName");
                    NewDeviceCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private string theNewDevDeviceID;
        public string NewDev_DeviceID
        {
            get { return theNewDevDeviceID; }
            set
            {
                if (theNewDevDeviceID != value)
                {
                    theNewDevDeviceID = value;
                    OnPropertyChanged("NewDev_DeviceID");
                    NewDeviceCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private string theNewDevIPAddr;
        public string NewDev_IPAddr
        {
            get { return theNewDevIPAddr; }
            set
            {
                if (theNewDevIPAddr != value)
                {
                    theNewDevIPAddr = value;
                    OnPropertyChanged("NewDev_IPAddr");
                    NewDeviceCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private string theNewDevPort;
        public string NewDev_Port
        {
            get { return theNewDevPort; }
            set
            {
                if (theNewDevPort != value)
                {
                    theNewDevPort = value;
                    OnPropertyChanged("NewDev_Port");
                    NewDeviceCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private string theNewDevRtspPort;
        public string NewDev_RtspPort
        {
            get { return theNewDevRtspPort; }
            set
            {
                if (theNewDevRtspPort != value)
                {
                    theNewDevRtspPort = value;
                    OnPropertyChanged("NewDev_RtspPort");
                    NewDeviceCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private string theNewDevUsername;
        public string NewDev_Username
        {
            get { return theNewDevUsername; }
            set
            {
                if (theNewDevUsername != value)
                {
                    theNewDevUsername = value;
                    OnPropertyChanged("NewDev_Username");
                    NewDeviceCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private string theNewDevPassword;
        public string NewDev_Password
        {
            get { return theNewDevPassword; }
            set
            {
                if (theNewDevPassword != value)
                {
                    theNewDevPassword = value;
                    OnPropertyChanged("NewDev_Password");
                    NewDeviceCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Starts as an empty string but is reset to null after each add. The secret key is
        /// optional for NewDevice_CanExecute and is passed to the DeviceViewModel constructor as
        /// entered.
        /// </summary>
        private string theNewDevSecretKey = string.Empty;
        public string NewDev_SecretKey
        {
            get { return theNewDevSecretKey; }
            set
            {
                if (theNewDevSecretKey != value)
                {
                    theNewDevSecretKey = value;
                    OnPropertyChanged("NewDev_SecretKey");
                    NewDeviceCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private string theNewDevGroup;
        public string NewDev_Group
        {
            get { return theNewDevGroup; }
            set
            {
                if (theNewDevGroup != value)
                {
                    theNewDevGroup = value;
                    OnPropertyChanged("NewDev_Group");
                    NewDeviceCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private string theNewDevNotes;
        public string NewDev_Notes
        {
            get { return theNewDevNotes; }
            set
            {
                if (theNewDevNotes != value)
                {
                    theNewDevNotes = value;
                    OnPropertyChanged("NewDev_Notes");
                    NewDeviceCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private PeriodViewModel theNewDevPeriod;
        public PeriodViewModel NewDev_Period
        {
            get { return theNewDevPeriod; }
            set
            {
                if (theNewDevPeriod != value)
                {
                    theNewDevPeriod = value;
                    OnPropertyChanged("NewDev_Period");
                    NewDeviceCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The vendor switches start from the saved Settings, and every change is saved at once.
        /// DeviceManager.Init receives their values only during Init, whereas EnabledOpenSDK is
        /// also read each time EzvizConnect and LoadEzvizDeviceList run.
        /// </summary>
        private bool theEnabledOpenSDK = Settings.Default.EnabledOpenSDK;
        public bool EnabledOpenSDK
        {
            get { return theEnabledOpenSDK; }
            set
            {
                if (theEnabledOpenSDK != value)
                {
                    theEnabledOpenSDK = value;
                    Settings.Default.EnabledOpenSDK = value;
                    Settings.Default.Save();
                    OnPropertyChanged("EnabledOpenSDK");
                }
            }
        }

        private bool theEnabledFendator = Settings.Default.EnabledFendator;
        public bool EnabledFendator
        {
            get { return theEnabledFendator; }
            set
            {
                if (theEnabledFendator != value)
                {
                    theEnabledFendator = value;
                    Settings.Default.EnabledFendator = value;
                    Settings.Default.Save();
                    OnPropertyChanged("EnabledFendator");
                }
            }
        }

        private bool theEnabledXSecurity = Settings.Default.EnabledXSecurity;
        public bool EnabledXSecurity
        {
            get { return theEnabledXSecurity; }
            set
            {
                if (theEnabledXSecurity != value)
                {
                    theEnabledXSecurity = value;
                    Settings.Default.EnabledXSecurity = value;
                    Settings.Default.Save();
                    OnPropertyChanged("EnabledXSecurity");
                }
            }
        }

        private bool theEnabledUniview = Settings.Default.EnabledUniview;
        public bool EnabledUniview
        {
            get
            {
                return theEnabledUniview;
            }
            set
            {
                if (value != theEnabledUniview)
                {
                    theEnabledUniview = value;
                    Settings.Default.EnabledUniview = value;
                    Settings.Default.Save();
                    OnPropertyChanged("EnabledUniview");
                }
            }
        }

        private bool theEnabledBritelio = Settings.Default.EnabledBritelio;
        public bool EnabledBritelio
        {
            get
            {
                return theEnabledBritelio;
            }
            set
            {
                if (value != theEnabledBritelio)
                {
                    theEnabledBritelio = value;
                    Settings.Default.EnabledBritelio = value;
                    Settings.Default.Save();
                    OnPropertyChanged("EnabledBritelio");
                }
            }
        }

        private bool theEnabledFendatorSmart = Settings.Default.EnabledFendatorSmart;
        public bool EnabledFendatorSmart
        {
            get
            {
                return theEnabledFendatorSmart;
            }
            set
            {
                if (value != theEnabledFendatorSmart)
                {
                    theEnabledFendatorSmart = value;
                    Settings.Default.EnabledFendatorSmart = value;
                    Settings.Default.Save();
                    OnPropertyChanged("EnabledFendatorSmart");
                }
            }
        }

        private string theOutputFilePath = string.Empty;
        public string OutputFilePath
        {
            get { return theOutputFilePath; }
            set
            {
                if (theOutputFilePath != value)
                {
                    theOutputFilePath = value;
                    OnPropertyChanged("OutputFilePath");
                }
            }
        }

        private string theImputFilePath = string.Empty;
        public string ImputFilePath
        {
            get { return theImputFilePath; }
            set
            {
                if (theImputFilePath != value)
                {
                    theImputFilePath = value;
                    OnPropertyChanged("ImputFilePath");
                }
            }
        }

        /// <summary>
        /// Source path read by ImportFromSmartPSS. Unlike the two other paths above, it starts as
        /// null rather than an empty string.
        /// </summary>
        private string theImputFilePSSPath;
        public string ImputFilePSSPath
        {
            get { return theImputFilePSSPath; }
            set
            {
                if (theImputFilePSSPath != value)
                {
                    theImputFilePSSPath = value;
                    OnPropertyChanged("ImputFilePSSPath");
                }
            }
        }

        /// <summary>
        /// Assembly version string, also passed to SDMLogger.Init.
        /// </summary>
        public string Version
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        #region Commands
        /// <summary>
        /// Edit, commit and cancel map directly to BeginEdit, EndEdit and CancelEdit on the server
        /// object. Only commit saves the server configuration.
        /// </summary>
        public DelegateCommand EditServerSettingsCommand { get; private set; }
        private void EditServerSettingsCommand_Execute()
        {
            server.BeginEdit();
        }

        public DelegateCommand CommitServerSettingsEditCommand { get; private set; }
        private void CommitServerSettingsEditCommand_Execute()
        {
            server.EndEdit();
            SaveServerConfig();
        }
        /// <summary>
        /// Re-queried on every PropertyChanged of the server object through the handler attached in
        /// Init, so commit stays disabled while ValidateData fails.
        /// </summary>
        private bool CommitServerSettingsEditCommand_CanExecute()
        {
            return server.ValidateData();
        }

        public DelegateCommand CancelServerSettingsEditCommand { get; private set; }
        private void CancelServerSettingsEditCommand_Execute()
        {
            server.CancelEdit();
        }

        public DelegateCommand NewDeviceCommand { get; private set; }
        private void NewDevice_Execute()
        {
            // Form values are copied into locals first because the fields are reset right after
            // the background task is queued. Without the copies, the task could read the cleared
            // values.
            string aFriendlyName = theNewDevFriendlyName;
            string aDeviceID = theNewDevDeviceID;
            string anIPAddr = theNewDevIPAddr;
            // Int32.Parse runs on the calling thread. NewDevice_CanExecute only enables the command
            // for a numeric port and RTSP port, so neither throws here.
            int aPort = Int32.Parse(theNewDevPort);
            int aRtspPort = Int32.Parse(theNewDevRtspPort);
            string aUsername = theNewDevUsername;
            string aPassword = theNewDevPassword;
            string aSecretKey = theNewDevSecretKey;
            string aGroup = theNewDevGroup;
            string aNotes = theNewDevNotes;
            var aPeriod = theNewDevPeriod;

            // Creating the device, subscribing the server to its events, adding it to the list and
            // saving all happen on a background thread. The form below is cleared without waiting
            // for the outcome; a failure is logged.
            Task.Run(() =>
            {
                try
                {
                    DeviceViewModel aNewDevice = new DeviceViewModel(aFriendlyName, aDeviceID, anIPAddr, aPort, aUsername, aPassword, aGroup, aNotes, aPeriod, aRtspPort, aSecretKey);
                    server.SubscribeToEvents(aNewDevice);
                    devices.Add(aNewDevice);
                    SaveDeviceConfig();
                }
                catch (Exception e)
                {
                    SDMLogger.Error("DeviceMonitorViewModel", e.StackTrace);
                }
            });
            NewDev_FriendlyName = null;
            NewDev_DeviceID = null;
            NewDev_IPAddr = null;
            NewDev_Port = null;
            NewDev_RtspPort = null;
            NewDev_Username = null;
            NewDev_Password = null;
            NewDev_SecretKey = null;
            NewDev_Group = null;
            NewDev_Notes = null;
            // Reset to period 0 rather than null, so the next device gets the Always period by
            // default.
            NewDev_Period = thePeriod0;
        }
        /// <summary>
        /// Secret key, group and notes are optional; every other form field must be non-empty, and
        /// the port and RTSP port must be numbers.
        /// </summary>
        private bool NewDevice_CanExecute()
        {
            return !string.IsNullOrEmpty(theNewDevFriendlyName) &&
                   !string.IsNullOrEmpty(theNewDevDeviceID) &&
                   !string.IsNullOrEmpty(theNewDevIPAddr) &&
                   int.TryParse(theNewDevPort, out _) &&
                   !string.IsNullOrEmpty(theNewDevUsername) &&
                   !string.IsNullOrEmpty(theNewDevPassword) &&
                   int.TryParse(theNewDevRtspPort, out _);
        }

        public DelegateCommand DeleteDeviceCommand { get; private set; }
        private void DeleteDevice_Execute()
        {
            DeviceViewModel aDevice = selectedDevice; // keep a reference to the device to be removed
            // The device is torn down before it leaves the list, and the configuration is saved
            // afterwards, all synchronously on the calling thread. DeleteDevice_CanExecute
            // guarantees that a device is selected.
            aDevice.DestroyDevice(false);
            devices.Remove(aDevice);
            SaveDeviceConfig();
        }
        private bool DeleteDevice_CanExecute()
        {
            return selectedDevice != null;
        }

        public DelegateCommand ReconnectDeviceCommand { get; private set; }
        private void ReconnectDeviceCommand_Execute()
        {
            // Subscribes the server before rebuilding, the same order used by the other connect
            // paths in this class. The configuration is saved once the rebuild returns, all on a
            // background thread, for the device selected when the command ran.
            DeviceViewModel aDevice = selectedDevice;
            Task.Run(() =>
            {
                server.SubscribeToEvents(aDevice);
                aDevice.BuildDevice(false);
                SaveDeviceConfig();
            });
        }
        /// <summary>
        /// Enabled for a selected device that is either UNKNOWN_DEVICE and OFFLINE, or marked
        /// IsDisconnected, and whose Vendor does not start with "e" (case-insensitive). For
        /// example, an OFFLINE device whose status is EVERYTHING_OK and that is not disconnected
        /// leaves the command disabled.
        /// </summary>
        private bool ReconnectDeviceCommand_CanExecute()
        {
            if (selectedDevice != null)
            {
                if (((selectedDevice.Status == DeviceStatus.UNKNOWN_DEVICE && selectedDevice.ConnectivityLevel == DeviceViewModel.ConnectivityLevels.OFFLINE) || selectedDevice.IsDisconnected) &&
                    !selectedDevice.Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public DelegateCommand DisconnectDeviceCommand { get; private set; }
        private void DisconnectDeviceCommand_Execute()
        {
            // Runs in the reverse order of reconnect: the device is destroyed first, then the
            // server's subscription is removed, and the configuration is saved on the same
            // background thread, for the device selected when the command ran.
            DeviceViewModel aDevice = selectedDevice;
            Task.Run(() =>
            {
                aDevice.DestroyDevice(true);
                server.UnsubscribeToEvents(aDevice);
                SaveDeviceConfig();
            });
        }
        private bool DisconnectDeviceCommand_CanExecute()
        {
            if (selectedDevice == null)
            {
                return false;
            }
            // Only a device that is both EVERYTHING_OK and ONLINE, and whose Vendor does not start
            // with "e", can be disconnected.
            return selectedDevice.Status == DeviceStatus.EVERYTHING_OK &&
                selectedDevice.ConnectivityLevel == DeviceViewModel.ConnectivityLevels.ONLINE &&
                !selectedDevice.Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase);
        }

        // Adding a new functionality to save the changes done on the selected device.  
        public DelegateCommand SaveDeviceConfigCommand { get; private set; }
        private async void SaveDeviceConfig_Execute()
        {
            // For devices whose Vendor does not start with "e", the device is torn down,
            // unsubscribed, resubscribed two seconds later and rebuilt, which re-creates its
            // connection with the current settings. Devices with an "e" vendor are only saved.
            // Everything here runs on the calling thread, for the device selected when it began.
            DeviceViewModel aDevice = selectedDevice;
            if (!aDevice.Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase))
            {
                aDevice.DestroyDevice(true);
                server.UnsubscribeToEvents(aDevice);
                await Task.Delay(2000);
                server.SubscribeToEvents(aDevice);
                aDevice.BuildDevice(false);
            }
            SaveDeviceConfig();
        }


        public DelegateCommand EditPeriodSettingsCommand { get; private set; }
        /// <summary>
        /// Only periods 1 and 2 take part in editing; period 0 is never put into edit mode.
        /// </summary>
        private void EditPeriodSettingsCommand_Execute()
        {
            thePeriod1.BeginEdit();
            thePeriod2.BeginEdit();
        }

        public DelegateCommand CommitPeriodSettingsEditCommand { get; private set; }
        /// <summary>
        /// After committing the edits, Periods is rebuilt as 0, 1, 2 so positions still match IDs,
        /// and the periods are saved. Timer.Change then applies the new DueTime and Periodicity to
        /// the two existing timers, so the next scheduled check follows the edited schedule without
        /// recreating them.
        /// </summary>
        private void CommitPeriodSettingsEditCommand_Execute()
        {
            thePeriod1.EndEdit();
            thePeriod2.EndEdit();
            Periods.Clear();
            Periods.Add(thePeriod0);
            Periods.Add(thePeriod1);
            Periods.Add(thePeriod2);
            SavePeriodSettings();
            if (thePeriod1Timer != null)
            {
                thePeriod1Timer.Change(thePeriod1.Period.DueTime, thePeriod1.Period.Periodicity);
            }
            if (thePeriod2Timer != null)
            {
                thePeriod2Timer.Change(thePeriod2.Period.DueTime, thePeriod2.Period.Periodicity);
            }
        }
        /// <summary>
        /// Re-queried through PeriodPropertyChanged whenever period 1 or 2 changes; both periods
        /// must validate.
        /// </summary>
        private bool CommitPeriodSettingsEditCommand_CanExecute()
        {
            return thePeriod1.ValidateData() && thePeriod2.ValidateData();
        }

        public DelegateCommand CancelPeriodSettingsEditCommand { get; private set; }
        private void CancelPeriodSettingsEditCommand_Execute()
        {
            thePeriod1.CancelEdit();
            thePeriod2.CancelEdit();
        }
        #endregion
        /// <summary>
        /// Creates the licensing and healthcheck view models and points the IS3Logger at
        /// BASE_DIR\healthcheck before HealthCheckViewModel receives it. Commands, the server,
        /// periods and devices remain null until Init is called.
        /// </summary>
        public DeviceMonitorViewModel(ILicenseValidator licenseValidator, ILicenseKeyGenerator licenseKeyGenerator, IS3Logger logger)
        {
            theLicensingViewModel = new LicensingViewModel(licenseKeyGenerator, licenseValidator);
            string HealthCheckDirectory = Path.Combine(BASE_DIR, "healthcheck");
            logger.InitializeS3Logger(HealthCheckDirectory);
            theHealthCheckViewModel = new HealthCheckViewModel(HealthCheckDirectory, logger);
        }
        public void Init()
        {
            // The SDM logger is initialised first, with the license key and a log folder under
            // BASE_DIR, so that every later step in Init can log.
            SDM.SDMLogger.Init(theLicensingViewModel.LicenseKey, BASE_DIR + "\\log", "SDM_Log", SDM.AppEnvironment.Prod, "SDM",
                Assembly.GetExecutingAssembly().GetName().Version.ToString());
            SDM.SDMLogger.InfoStatus("[START_SDM]", "Iniciando aplicación con loggers Dahua...");
            SDM.SDMLogger.Info("DeviceMonitorViewModel | Init", Resources.MessageAppStarted);
            #region Commands Intilialization
            // All commands are created before anything that raises CanExecuteChanged. The
            // RootEzvizDevice setter, the server PropertyChanged handler and the NewDev_Period
            // assignment further down all call into these commands.
            EditServerSettingsCommand = new DelegateCommand(EditServerSettingsCommand_Execute);
            CommitServerSettingsEditCommand = new DelegateCommand(CommitServerSettingsEditCommand_Execute, CommitServerSettingsEditCommand_CanExecute);
            CancelServerSettingsEditCommand = new DelegateCommand(CancelServerSettingsEditCommand_Execute);
            NewDeviceCommand = new DelegateCommand(NewDevice_Execute, NewDevice_CanExecute);
            DeleteDeviceCommand = new DelegateCommand(DeleteDevice_Execute, DeleteDevice_CanExecute);
            ReconnectDeviceCommand = new DelegateCommand(ReconnectDeviceCommand_Execute, ReconnectDeviceCommand_CanExecute);
            DisconnectDeviceCommand = new DelegateCommand(DisconnectDeviceCommand_Execute, DisconnectDeviceCommand_CanExecute);
            SaveDeviceConfigCommand = new DelegateCommand(SaveDeviceConfig_Execute, DeleteDevice_CanExecute);
            EditPeriodSettingsCommand = new DelegateCommand(EditPeriodSettingsCommand_Execute);
            CommitPeriodSettingsEditCommand = new DelegateCommand(CommitPeriodSettingsEditCommand_Execute, CommitPeriodSettingsEditCommand_CanExecute);
            CancelPeriodSettingsEditCommand = new DelegateCommand(CancelPeriodSettingsEditCommand_Execute);
            // The list is positional; the order here is Uniview, Fendator, XSecurity, OpenSDK,
            // Britelio, FendatorSmart.
            DeviceManager.Init(new List<bool> { EnabledUniview, EnabledFendator, EnabledXSecurity, EnabledOpenSDK, EnabledBritelio, EnabledFendatorSmart });

            #endregion

            ConfigLoadResult aLoadResult;

            // The cloud login runs only when both the app key and the secret key are set, and it
            // runs synchronously, so Init waits for it. ConnectToCloud is set to false just before
            // the check, so the login branch is always taken once this point is reached. An
            // exception clears IsConnectingToCloud and leaves ConnectToCloud false.
            if (!string.IsNullOrEmpty(theLicensingViewModel.AppKey) && !string.IsNullOrEmpty(theLicensingViewModel.SecretKey))
            {
                try
                {
                    ConnectToCloud = false;
                    IsConnectingToCloud = true;
                    if (!ConnectToCloud)
                    {
                        ConnectToCloud = DeviceManager.LoginToHCP2PProxy(theLicensingViewModel.AppKey, theLicensingViewModel.SecretKey);
                        IsConnectingToCloud = false;
                        Settings.Default.Save();
                    }
                }
                catch (Exception ex)
                {
                    IsConnectingToCloud = false;
                    SDMLogger.Error("DeviceMonitorViewModel", ex.StackTrace);
                }
            }

            // There are three outcomes. A loaded or restored configuration is used, falling back
            // to a default server if it deserialised to null. An unreadable store gives a default
            // ServerViewModel. Any other result builds the server from LicensingViewModel.CRATech.
            aLoadResult = LoadConfig(Globals.ENCRYPT_SERVER_CFG, Globals.SERVER_CFG, out ServerViewModel aServer);
            if (aLoadResult == ConfigLoadResult.Loaded
                || aLoadResult == ConfigLoadResult.RestoredFromBackup)
            {
                server = aServer ?? new ServerViewModel();
            }
            else if (aLoadResult == ConfigLoadResult.Unreadable)
            {
                server = new ServerViewModel();
            }
            else
            {
                server = new ServerViewModel(LicensingViewModel.CRATech);
            }

            // Each tick checks the server state before acting, so enabling the server or switching
            // it to continuous later takes effect without recreating the timer. The reset disconnects,
            // blocks its thread-pool thread for 2 s, then calls ReinitServer. With ticks 15
            // minutes apart, that sleep stays well inside the interval.
            theResetArcServerTimer = new Timer(delegate (object status)
            {
                if(server.Enabled && server.ServerCommType == ServerCommType.Continuous)
                {
                    if (Settings.Default.ResfreshARCServerConnection)
                    {
                        SDM.SDMLogger.Info("DeviceMonitorViewModel", string.Format("START Reset ARC Server connection at {0}", System.DateTime.Now));
                        server.DisconnectArcServer();
                        System.Threading.Thread.Sleep(2000);
                        server.ReinitServer();
                        SDM.SDMLogger.Info("DeviceMonitorViewModel", string.Format("ENDED Reset ARC Server connection AT {0}", System.DateTime.Now));
                    }
                }
                
            }, null, REFRESH_ARC_SERVER_PERIOD, REFRESH_ARC_SERVER_PERIOD);

            // Keeps the commit button in step with ValidateData on every server property change,
            // including changes made while editing.
            server.PropertyChanged += delegate (object sender, PropertyChangedEventArgs e)
            {
                CommitServerSettingsEditCommand.RaiseCanExecuteChanged();
            };

            // A usable period set needs at least three entries. A shorter or null list, or any
            // load result other than Loaded or RestoredFromBackup, is replaced by defaults (0 as
            // Always, then 1 and 2) that are saved at once. For example, a stored list with two
            // entries is discarded and rewritten with three.
            aLoadResult = LoadConfig(Globals.ENCRYPT_PERIOD_CFG, Globals.PERIOD_CFG, out ObservableCollection<PeriodViewModel> aLoadPeriodCollection);
            if (aLoadResult == ConfigLoadResult.Loaded || aLoadResult == ConfigLoadResult.RestoredFromBackup)
            {
                if (aLoadPeriodCollection != null && aLoadPeriodCollection.Count >= 3)
                {
                    Periods = aLoadPeriodCollection;
                    thePeriod0 = Periods.ElementAt(0);
                    thePeriod1 = Periods.ElementAt(1);
                    thePeriod2 = Periods.ElementAt(2);
                }
                else
                {
                    thePeriod0 = new PeriodViewModel(0, PeriodType.Always);
                    thePeriod1 = new PeriodViewModel(1);
                    thePeriod2 = new PeriodViewModel(2);
                    Periods = new ObservableCollection<PeriodViewModel>();
                    Periods.Add(thePeriod0);
                    Periods.Add(thePeriod1);
                    Periods.Add(thePeriod2);
                    SavePeriodSettings();
                }
            }
            else
            {
                thePeriod0 = new PeriodViewModel(0, PeriodType.Always);
                thePeriod1 = new PeriodViewModel(1);
                thePeriod2 = new PeriodViewModel(2);
                Periods = new ObservableCollection<PeriodViewModel>();
                Periods.Add(thePeriod0);
                Periods.Add(thePeriod1);
                Periods.Add(thePeriod2);
                SavePeriodSettings();
            }
            // Only the editable periods are watched, matching EditPeriodSettingsCommand_Execute.
            thePeriod1.PropertyChanged += new PropertyChangedEventHandler(PeriodPropertyChanged);
            thePeriod2.PropertyChanged += new PropertyChangedEventHandler(PeriodPropertyChanged);
            NewDev_Period = thePeriod0;

            // The period ID is passed as the timer state, boxed as an int, and PeriodTimerCallback
            // unboxes it to pick the devices assigned to that period. Each timer starts with the
            // loaded DueTime and Periodicity and is later moved with Change when the periods are
            // edited.
            thePeriod1Timer = new Timer(PeriodTimerCallback,
                                        thePeriod1.ID,
                                        thePeriod1.Period.DueTime,
                                        thePeriod1.Period.Periodicity);
            thePeriod2Timer = new Timer(PeriodTimerCallback,
                                        thePeriod2.ID,
                                        thePeriod2.Period.DueTime,
                                        thePeriod2.Period.Periodicity);

            // Loaded devices are reconnected on a background task, at most 30 at a time, so Init
            // does not wait for them. Devices whose Vendor starts with "e" and devices marked
            // IsDisconnected are skipped here; LoadEzvizDeviceList connects the "e" devices later.
            aLoadResult = LoadConfig(Globals.ENCRYPT_DEVICE_CFG, Globals.DEVICE_CFG, out SynchronizedObservableCollection<DeviceViewModel> aLoadDeviceCollection);
            if (aLoadResult == ConfigLoadResult.Loaded || aLoadResult == ConfigLoadResult.RestoredFromBackup)
            {
                devices = aLoadDeviceCollection ?? new SynchronizedObservableCollection<DeviceViewModel>();
                ParallelOptions parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = 30
                };
                
                Task.Run(() =>
                {
                    try
                    {
                        Parallel.ForEach(devices, parallelOptions, (device) =>
                        {
                            try
                            {
                                if (!device.Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase) && !device.IsDisconnected)
                                {
                                    // The counter is raised before the device is reinitialised, so
                                    // a device whose reinit throws still counts towards
                                    // StartupProgress and the progress loop can finish.
                                    Interlocked.Increment(ref theInitializedDevices);
                                    server.SubscribeToEvents(device);
                                    device.ReinitDevice(false);
                                    // Swaps the deserialised period for the live instance in
                                    // Periods with the same ID, so the device refers to the same
                                    // object the period editor changes. An ID outside 0 to
                                    // Periods.Count - 1 throws ArgumentOutOfRangeException, which
                                    // is logged for that device only.
                                    device.AssignedPeriod = Periods.ElementAt(device.AssignedPeriod.ID);
                                }
                            }
                            catch (Exception e)
                            {
                                SDMLogger.Error("DeviceMonitorViewModel", e.StackTrace);
                            }
                        });
                    }
                    catch (Exception)
                    {
                        // An exception escaping Parallel.ForEach ends the loop early. Setting the
                        // counter to devices.Count lets the progress loop reach 100 instead of
                        // waiting for devices that will never be counted.
                        Console.WriteLine("Operation was cancelled.");
                        theInitializedDevices = devices.Count;
                    }
                });
            }
            else
            {
                devices = new SynchronizedObservableCollection<DeviceViewModel>();
            }
            // The window bound Periods and devices before Init set them, so every binding reads again.
            OnPropertyChanged(string.Empty);

            // Runs synchronously on Init's thread. The session it may open is what
            // LoadEzvizDeviceList checks when StartupProgress reaches 100.
            EzvizConnect();

            Task.Run(async () =>
            {
                // The target excludes devices whose Vendor starts with "e" and devices marked
                // IsDisconnected. For example, 50 devices with 5 "e" and 3 disconnected give a
                // target of 42, and after 21 are counted StartupProgress is 50. With a target of 0
                // the loop is skipped and progress jumps straight to 100.
                int aDeviceCounter = devices.Count -
                                    (devices.Where(x => x.Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase))
                                     .ToList()
                                     .Count
                                     + devices.Where(x => x.IsDisconnected).ToList().Count);
                // Polls once a second. The loop also stops once StartupProgress reaches 100, which
                // can happen when the counter passes the target during the delay. The final
                // assignment then forces exactly 100, which starts the post-startup work in the
                // setter if it has not already run.
                while (theInitializedDevices < aDeviceCounter && StartupProgress < 100)
                {
                    await Task.Delay(1000);
                    StartupProgress = Convert.ToInt32(((theInitializedDevices / (double)aDeviceCounter) * 100));
                }
                StartupProgress = 100;
            });
            // Runs first 90 s after Init, then every four hours. A JSON health report of all
            // devices is built with one timestamp, written to a file together with that same
            // timestamp, and sent by SendLogToS3. A failure in any of the three is caught here.
            theHealthcheckTimer = new Timer(async delegate (object status)
            {
              
                DateTime aDateTime = DateTime.Now.ToLocalTime();
                try
                {
                    string aHealthCheckStr = theHealthCheckViewModel.GenerateJSON(devices, aDateTime, theLicensingViewModel.LicenseKey);
                    theHealthCheckViewModel.CreateJSONFile(aHealthCheckStr, aDateTime);
                    theHealthCheckViewModel.SendLogToS3();
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.StackTrace);
                }
            }, null, START_HEALTHCHECK_IN_MILLISECONDS, HEALTHCHECK_IN_MILLISECONDS);

        }

        private void PeriodPropertyChanged(Object sender, PropertyChangedEventArgs args)
        {
            CommitPeriodSettingsEditCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Runs on the timer thread for period 1 or 2. The devices assigned to that period are
        /// first copied to a list, so devices added or removed meanwhile do not disturb the loop,
        /// and CheckStatus then runs for up to 30 devices in parallel. The callback blocks until
        /// every check returns; if that takes longer than the period, the timer starts another pass
        /// alongside it.
        /// </summary>
        private void PeriodTimerCallback(object aPeriodNumber)
        {
            var aDeviceList = devices.Where(device => device.AssignedPeriod.ID == (int)aPeriodNumber).ToList();

            ParallelOptions parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = 30
            };

            Parallel.For(0, aDeviceList.Count, parallelOptions, (i) =>
            {
                aDeviceList[i].CheckStatus();
            });

        }

        #region INotifyPropertyChanged support
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
        private void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local before the null check, so a subscriber removed on
            // another thread between the check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Reads devices from the file at ImputFilePSSPath and adds one DeviceViewModel per entry.
        /// Each uses the device name as both friendly name and ID, the domain as its address, a
        /// fixed imported-group label, and a new Always period with ID 0. The list size is recorded
        /// first so only the new entries are subscribed: with 10 existing devices and 4 imported,
        /// indexes 10 to 13 are subscribed. The devices are not reinitialised here; the
        /// configuration is saved and the number of imported entries is returned. A file that
        /// cannot be read throws InvalidDataException before any device is added.
        /// </summary>
        public int ImportFromSmartPSS()
        {
            ImportDeviceManager importManager = new ImportDeviceManager();
            List<DeviceEntity> devicesList = new List<DeviceEntity>();
            if (!importManager.GetDevicesToImport(ImputFilePSSPath, ref devicesList))
                throw new InvalidDataException(ImputFilePSSPath);

            int size = devices.Count;

            foreach (var device in devicesList)
            {
                devices.Add(new DeviceViewModel(device.deviceName, device.deviceName, device.domain, (int)device.port,
                    device.username, device.password, "<SMARTPSS IMPORTED>", device.notes, new PeriodViewModel(0, PeriodType.Always), (int)device.rtspPort,
                    device.secretKey));
            }
            for (int i = size; i < devices.Count; i++)
            {
                Server.SubscribeToEvents(devices[i]);
            }

            SaveDeviceConfig();

            return devicesList.Count;
        }

        /// <summary>
        /// A null list does nothing. Otherwise the method returns before any device is added,
        /// because the list is processed on a background task, up to 30 devices at a time. Devices
        /// whose Vendor does not start with "e" are added to devices. Those not marked
        /// IsDisconnected are first subscribed, have ReinitDevice started on a separate task
        /// without waiting, and get their period re-resolved by ID. Devices with an "e" vendor are
        /// dropped. The parallel loop leaves the order of the added devices unfixed, and nothing
        /// here saves the configuration.
        /// </summary>
        public void AddImportedDeviceList(SynchronizedObservableCollection<DeviceViewModel> addList)
        {
            if (addList != null)
            {
                ParallelOptions parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = 30
                };
                Task.Run(() => Parallel.ForEach(addList, parallelOptions, (device) =>
                {
                    try
                    {
                        if (!device.Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase) && !device.IsDisconnected)
                        {
                            Server.SubscribeToEvents(device);
                            Task.Run(() => device.ReinitDevice(false));
                            device.AssignedPeriod = Periods.ElementAt(device.AssignedPeriod.ID);
                        }
                        if (!device.Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase))
                        {
                            devices.Add(device);
                        }
                    }
                    catch (Exception e)
                    {
                        SDMLogger.Error("DeviceMonitorViewModel", e.StackTrace);
                    }
                }));
            }
        }

        /// <summary>
        /// Called from the device commands, the import, the cloud syncs and OnAppClosing. A failed
        /// save is logged by SaveConfig rather than thrown.
        /// </summary>
        public void SaveDeviceConfig()
        {
            SDMLogger.Info("DeviceMonitorViewModel", Resources.MessageSaveConfigToLocal);
            SaveConfig(Globals.ENCRYPT_DEVICE_CFG, devices);
        }

        /// <summary>
        /// Every save goes only to the encrypted path through SecureConfigStore. Exceptions are
        /// logged and swallowed, so a failed save never stops the caller; this matters during
        /// OnAppClosing, where the later shutdown steps still have to run.
        /// </summary>
        private static void SaveConfig<T>(string anEncryptedPath, T aValue)
        {
            try
            {
                SecureConfigStore.Save(anEncryptedPath, aValue);
            }
            catch (Exception e)
            {
                SDMLogger.Error("DeviceMonitorViewModel", "Cannot save " + anEncryptedPath, e);
            }
        }

        /// <summary>
        /// Before loading, the old unencrypted file at the legacy path is deleted if present,
        /// without its contents being read; a failed delete is only logged. Any exception from
        /// SecureConfigStore.Load becomes Unreadable with a default value, so callers only branch
        /// on the returned result, which is also logged.
        /// </summary>
        private static ConfigLoadResult LoadConfig<T>(string anEncryptedPath, string aLegacyPlainPath, out T aValue)
        {
            try
            {
                if (File.Exists(aLegacyPlainPath)) File.Delete(aLegacyPlainPath);
            }
            catch (Exception e)
            {
                SDMLogger.Error("DeviceMonitorViewModel", "Cannot delete " + aLegacyPlainPath, e);
            }

            ConfigLoadResult aResult;
            try
            {
                aResult = SecureConfigStore.Load(anEncryptedPath, out aValue);
            }
            catch (Exception e)
            {
                SDMLogger.Error("DeviceMonitorViewModel", "Cannot load " + anEncryptedPath, e);
                aValue = default(T);
                aResult = ConfigLoadResult.Unreadable;
            }
            SDMLogger.Info("DeviceMonitorViewModel", string.Format("Config {0}: {1}", anEncryptedPath, aResult));
            return aResult;
        }

        /// <summary>
        /// Shared by ReconnectAllUnknownDevices and the reconnect timer. While one pass holds the
        /// flag, a request from the other is skipped rather than queued. It is 1 while a pass runs,
        /// and taken with Interlocked so two requests at once cannot both start a pass.
        /// </summary>
        private int theIsReconnectWithUnknownDevices;
        /// <summary>
        /// Returns immediately. The pass runs on a background task and is dropped silently if one
        /// is already running. It rebuilds, one device at a time, each device whose Vendor does not
        /// start with "e", that is not marked IsDisconnected, is OFFLINE, and still has
        /// UnknownDeviceReconnectTry equal to UNINITIALIZED, subscribing the server first. A
        /// failure on one device is logged and the next device is tried.
        /// </summary>
        public void ReconnectAllUnknownDevices()
        {
            SDMLogger.Info("DeviceMonitorViewModel", "RECONNECT MANUALLY");
            Task.Run(() =>
            {
                if (Interlocked.CompareExchange(ref theIsReconnectWithUnknownDevices, 1, 0) == 0)
                {
                    SDMLogger.Info("DeviceMonitorViewModel", string.Format("STARTED ReconnectAllUnknownDevices AT {0}", System.DateTime.Now));
                    foreach (DeviceViewModel aDevice in devices)
                    {
                        try
                        {
                            if (!aDevice.Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase) &&
                                (!aDevice.IsDisconnected &&                                 
                                    (aDevice.ConnectivityLevel == DeviceViewModel.ConnectivityLevels.OFFLINE && aDevice.UnknownDeviceReconnectTry == DeviceViewModel.UNINITIALIZED)))
                            {
                                server.SubscribeToEvents(aDevice);
                                aDevice.BuildDevice(true);
                            }
                        }
                        catch (Exception e)
                        {
                            SDMLogger.Error("DeviceMonitorViewModel", e.StackTrace);
                        }
                    }
                    theIsReconnectWithUnknownDevices = 0;
                    SDMLogger.Info("DeviceMonitorViewModel", string.Format("ENDED ReconnectAllUnknownDevices AT {0}", System.DateTime.Now));
                }
            });
        }

        private void SavePeriodSettings()
        {
            SDMLogger.Info("DeviceMonitorViewModel", Resources.MessageSavePeriodConfig);
            SaveConfig(Globals.ENCRYPT_PERIOD_CFG, Periods);
        }

        private void SaveServerConfig()
        {
            SDMLogger.Info("DeviceMonitorViewModel", Resources.MessageSaveServerConfig);
            SaveConfig(Globals.ENCRYPT_SERVER_CFG, server);
        }

        /// <summary>
        /// Guard so that a connectivity pass outlasting the five-minute period is not started a
        /// second time by the next tick.
        /// </summary>
        private bool theIsCheckingConnectivity;
        /// <summary>
        /// Every device in the list is checked, whatever its vendor or IsDisconnected flag, one
        /// after another on the timer thread. An exception from one device is logged and the pass
        /// continues with the next.
        /// </summary>
        private void StartCheckConnectivityTimer()
        {
            SDMLogger.Info("DeviceMonitorViewModel", Resources.MessageCheckConnectivity);
            theTestDeviceConnectivityCheckerTimer = new Timer(delegate { 
                if (!theIsCheckingConnectivity)
                {
                    SDMLogger.Info("DeviceMonitorViewModel", string.Format("STARTED StartCheckConnectivityTimer AT {0}", System.DateTime.Now));
                    theIsCheckingConnectivity = true;
                    foreach (DeviceViewModel aDevice in devices)
                    {
                        try
                        {
                            aDevice.CheckConnectivity();
                        }
                        catch (Exception e)
                        {
                            SDMLogger.Error("DeviceMonitorViewModel", Resources.MessageFailedConnectivity + e.StackTrace);
                        }
                    }
                    theIsCheckingConnectivity = false;
                    SDMLogger.Info("DeviceMonitorViewModel", string.Format("ENDED StartCheckConnectivityTimer AT {0}", System.DateTime.Now));
                }
                }, null, OFFLINE_DEVICE_CHECK_PERIOD, OFFLINE_DEVICE_CHECK_PERIOD);
        }

        /// <summary>
        /// Automatic counterpart of ReconnectAllUnknownDevices, using the same device selection. It
        /// first runs 30 minutes after startup finishes and then every 30 minutes, on the timer
        /// thread, and shares theIsReconnectWithUnknownDevices so a tick is skipped while a manual
        /// pass holds the flag.
        /// </summary>
        private void ReconnectUnknownDevicesTimer()
        {            
            SDMLogger.Info("DeviceMonitorViewModel", "RECONNECT AUTOMATICALLY");
            TimeSpan aPeriod = TimeSpan.FromMinutes(30);
            theReconnectUnknownDevicesTimer = new Timer(delegate
            {
                if (Interlocked.CompareExchange(ref theIsReconnectWithUnknownDevices, 1, 0) == 0)
                {
                    SDMLogger.Info("DeviceMonitorViewModel", string.Format("STARTED ReconnectUnknownDevicesTimer AT {0}", System.DateTime.Now));
                    foreach (DeviceViewModel aDevice in devices)
                    {
                        try
                        {
                            if (!aDevice.Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase) &&
                                (!aDevice.IsDisconnected &&
                                    (aDevice.ConnectivityLevel == DeviceViewModel.ConnectivityLevels.OFFLINE && aDevice.UnknownDeviceReconnectTry == DeviceViewModel.UNINITIALIZED)))
                            {
                                server.SubscribeToEvents(aDevice);                                
                                aDevice.BuildDevice(true);
                            }
                        }
                        catch (Exception e)
                        {
                            SDMLogger.Error("DeviceMonitorViewModel", e.StackTrace);
                        }
                    }
                    theIsReconnectWithUnknownDevices = 0;
                    SDMLogger.Info("DeviceMonitorViewModel", string.Format("ENDED ReconnectUnknownDevicesTimer AT {0}", System.DateTime.Now));
                }             
            }, null, aPeriod, aPeriod);
        }

        /// <summary>
        /// The signature fits a window Closing handler; e.Cancel is not set, so closing proceeds.
        /// Order matters here. Folders are created, temporary videos purged and all three
        /// configurations saved while timers and devices are still intact. Then every timer is
        /// disposed so no new callback starts, devices are destroyed in parallel, and the device
        /// manager is logged out and uninitialised last.
        /// </summary>
        public void OnAppClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SDMLogger.Info("DeviceMonitorViewModel", Resources.MessageClosingApp);
            
            // CreateDirectory does nothing when the folder already exists, so these calls only
            // make sure Globals.CFG_BASEDIR and Globals.LOG_BASEDIR are present before the saves
            // below.
            _ = Directory.CreateDirectory(Globals.CFG_BASEDIR);
            _ = Directory.CreateDirectory(Globals.LOG_BASEDIR);
            PurgeVideoFolder();
            SaveServerConfig();
            SavePeriodSettings();
            SaveDeviceConfig();

            // A timer can be null if Init or startup never got far enough to create it. Each
            // disposed timer is set to null, so a second call skips it.
            if (thePeriod1Timer != null)
            {
                thePeriod1Timer.Dispose();
                thePeriod1Timer = null;
            }
            if (thePeriod2Timer != null)
            {
                thePeriod2Timer.Dispose();
                thePeriod2Timer = null;
            }
            if (theTestDeviceConnectivityCheckerTimer != null)
            {
                theTestDeviceConnectivityCheckerTimer.Dispose();
                theTestDeviceConnectivityCheckerTimer = null;
            }
            if (theEzvizStatusCheckerTimer != null)
            {
                theEzvizStatusCheckerTimer.Dispose();
                theEzvizStatusCheckerTimer = null;
            }
            if (theReconnectUnknownDevicesTimer != null)
            {
                theReconnectUnknownDevicesTimer.Dispose();
                theReconnectUnknownDevicesTimer = null;
            }
            if (theResetArcServerTimer != null)
            {
                theResetArcServerTimer.Dispose();
                theResetArcServerTimer = null;
            }

            if (theHealthcheckTimer != null)
            {
                theHealthcheckTimer.Dispose();
                theHealthcheckTimer = null;
            }

            Settings.Default.Save();

            try
            {
                // Teardown uses default parallelism. Parallel.For gathers exceptions from any
                // device into one exception, which is logged, and the remaining shutdown steps
                // still run.
                Parallel.For(0, devices.Count, (i) =>
                {
                    devices[i].DestroyDevice(false);
                });
            }
            catch (Exception ex)
            {
                SDMLogger.Error("DeviceMonitorViewModel", Resources.MessageClosingApp + ex.StackTrace);
            }

            // Logout and uninitialisation come only after every device has been destroyed.
            DeviceManager.LogoutFromHCP2PProxy();
            DeviceManager.Uninitialize();
            SDMLogger.Info("DeviceMonitorViewModel", Resources.MessageFinishedApp);
        }

        /// <summary>
        /// Each file in the temporary video folder is first set to Normal so read-only files can be
        /// deleted. The first IOException stops the purge and leaves the remaining files. A missing
        /// folder also ends up in that catch, since DirectoryNotFoundException derives from
        /// IOException.
        /// </summary>
        public void PurgeVideoFolder()
        {
            // purge last videos
            try
            {
                foreach (var file in Directory.GetFiles(Globals.VIDEO_TEMP_FOLDER))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
            }
            catch (IOException e)
            {
                SDMLogger.Error("DeviceMonitorViewModel", e.StackTrace);
                return;
            }
        }

        /// <summary>
        /// Runs on a background task. Devices whose Vendor starts with "e" are destroyed but stay
        /// in the list, then the root device and the session flag are cleared, so their
        /// PropertyChanged events are raised from that task's thread.
        /// </summary>
        public void EzvizDisconnect()
        {
            Task.Run(delegate
            {
                foreach (DeviceViewModel aDevice in devices)
                {
                    if (aDevice.Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase))
                    {
                        aDevice.DestroyDevice(false);
                    }
                }
                RootEzvizDevice = null;
                EzvizSessionEnabled = false;
            });
        }

        /// <summary>
        /// Acts as a toggle when the OpenSDK switch is on and both keys are set. Without a session,
        /// a root device is created from the keys if none exists, and the session is enabled only
        /// if that device reports EVERYTHING_OK immediately; otherwise it is discarded. With an
        /// active session, every device whose Vendor starts with "e" is destroyed and the session
        /// flag is cleared, while RootEzvizDevice is kept.
        /// </summary>
        public void EzvizConnect()
        {
            if (EnabledOpenSDK && !string.IsNullOrEmpty(theLicensingViewModel.AppKey) && !string.IsNullOrEmpty(theLicensingViewModel.SecretKey))
            {
                SDMLogger.Info("DeviceMonitorViewModel", string.Format("Connecting to EZVIZ..."));
                if (!EzvizSessionEnabled)
                {
                    if (RootEzvizDevice == null)
                    {
                        RootEzvizDevice = new DeviceViewModel(theLicensingViewModel.AppKey, theLicensingViewModel.SecretKey);
                    }
                    if (RootEzvizDevice.Status == DeviceStatus.EVERYTHING_OK)
                    {
                        EzvizSessionEnabled = true;
                    }
                    else
                    {
                        RootEzvizDevice = null;
                        EzvizSessionEnabled = false;
                    }
                }
                else
                {
                    foreach (DeviceViewModel aDevice in devices)
                    {
                        if (aDevice.Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase))
                        {
                            aDevice.DestroyDevice(false);
                        }
                    }
                    EzvizSessionEnabled = false;
                }
            }
            else
            {
                SDMLogger.Info("DeviceMonitorViewModel", string.Format("Failed connecting to EZVIZ. SDK is disabled or credentials are not valid."));
            }
        }

        /// <summary>
        /// Runs once, from the startup task, when StartupProgress reaches 100. The cloud list is
        /// fetched, and entries that duplicate a stored device with an "s" vendor are dropped. Each
        /// remaining entry sharing IPAddr with a stored "e" device takes over that device's
        /// subscriptions, matrix, period, ID and notes before the stored object is destroyed and
        /// replaced. Cloud entries with no stored match are not added here. Stored "e" devices
        /// missing from the cloud list are then removed, the others that are not UNKNOWN_DEVICE are
        /// connected, and the recurring sync timer is started.
        /// </summary>
        private void LoadEzvizDeviceList()
        {
            if (EnabledOpenSDK && EzvizSessionEnabled)
            {
                List<DeviceViewModel> aEzvizDeviceList = RootEzvizDevice.GetEzvizDevices();

                PurgeDevicesAddedBySdkOverP2PEzvizList(aEzvizDeviceList);

                foreach (DeviceViewModel aDevice in aEzvizDeviceList)
                {
                    for (int i = 0; i < devices.Count; i++)
                    {
                        if (devices[i].IPAddr == aDevice.IPAddr && devices[i].Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // update the data with the last
                            aDevice.SubscribeToAlarmIn = devices[i].SubscribeToAlarmIn;
                            aDevice.SubscribeToConnectionStatus = devices[i].SubscribeToConnectionStatus;
                            aDevice.SubscribeToEnterRegion = devices[i].SubscribeToEnterRegion;
                            aDevice.SubscribeToExitRegion = devices[i].SubscribeToExitRegion;
                            aDevice.SubscribeToHDDEvent = devices[i].SubscribeToHDDEvent;
                            aDevice.SubscribeToIntrusion = devices[i].SubscribeToIntrusion;
                            aDevice.SubscribeToLineCrossing = devices[i].SubscribeToLineCrossing;
                            aDevice.SubscribeToMotionDetection = devices[i].SubscribeToMotionDetection;
                            aDevice.SubscribeToVideoLoss = devices[i].SubscribeToVideoLoss;
                            aDevice.SubscribeToVideoMasking = devices[i].SubscribeToVideoMasking;
                            aDevice.LastUpdateDatetime = devices[i].LastUpdateDatetime;
                            aDevice.VideoMatrix = devices[i].VideoMatrix;
                            aDevice.AssignedPeriod = devices[i].AssignedPeriod;
                            aDevice.DeviceID = devices[i].DeviceID;
                            aDevice.Notes = devices[i].Notes;
                            
                            // Only the first stored match is replaced. RemoveAt followed by Add
                            // moves the device from position i to the end of the list, and the
                            // break leaves the inner loop right after that shift.
                            devices[i].DestroyDevice(false);
                            devices.RemoveAt(i);
                            devices.Add(aDevice);
                            break;
                        }
                    }
                }

                PurgeDeletedDevicesEzvizList(aEzvizDeviceList);

                foreach (DeviceViewModel aDevice in devices)
                {
                    try
                    {
                        // Devices still UNKNOWN_DEVICE are skipped. While startup is below 100,
                        // each connected device counts towards it, and the period is re-resolved
                        // by ID as in Init.
                        if (aDevice.Status != DeviceStatus.UNKNOWN_DEVICE && aDevice.Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (StartupProgress < 100)
                            {
                                Interlocked.Increment(ref theInitializedDevices);
                            }
                            server.SubscribeToEvents(aDevice);
                            aDevice.ReinitDevice(false);
                            aDevice.AssignedPeriod = Periods.ElementAt(aDevice.AssignedPeriod.ID);
                        }
                    }
                    catch (Exception e)
                    {
                        SDMLogger.Error("DeviceMonitorViewModel", e.StackTrace);
                    }
                }
                CheckEzvizAccountAutomatically();
            }
        }

        /// <summary>
        /// Manual sync. It fetches the cloud list, drops entries that duplicate stored "s" devices,
        /// and adds each remaining entry whose IPAddr matches no stored device of any vendor,
        /// subscribing and reinitialising it first. Stored "e" devices missing from the cloud list
        /// are then removed and the configuration is saved. The method is async void, so callers
        /// cannot await it, and any exception inside the task is logged rather than rethrown.
        /// </summary>
        public async void CheckEzvizAccountManually()
        {
            if (EnabledOpenSDK && EzvizSessionEnabled)
            {

                await Task.Run(() =>
                {
                    try
                    {
                        List<DeviceViewModel> aEzvizDeviceList = RootEzvizDevice.GetEzvizDevices();

                        PurgeDevicesAddedBySdkOverP2PEzvizList(aEzvizDeviceList);

                        foreach (DeviceViewModel aDevice in aEzvizDeviceList)
                        {
                            bool deviceFound = false;
                            for (int i = 0; i < devices.Count; i++)
                            {
                                if (devices[i].IPAddr == aDevice.IPAddr)
                                {
                                    deviceFound = true;
                                    break;
                                }
                            }
                            if (!deviceFound)
                            {
                                server.SubscribeToEvents(aDevice);
                                aDevice.ReinitDevice(false);
                                devices.Add(aDevice);
                            }
                        }

                        PurgeDeletedDevicesEzvizList(aEzvizDeviceList);

                        SaveDeviceConfig();
                    }
                    catch (Exception e)
                    {
                        SDMLogger.Error("DeviceMonitorViewModel", e.StackTrace);
                    }
                });
            }
        }

        /// <summary>
        /// First run 30 s after the call, then every 15 minutes. The callback only sets the guard
        /// and queues the sync on a background task. That task performs the same add and purge
        /// steps as CheckEzvizAccountManually and saves the configuration. The guard is cleared at
        /// the end of the task on both paths, so ticks during a long sync are skipped.
        /// </summary>
        public void CheckEzvizAccountAutomatically()
        {
            TimeSpan aDueTime = TimeSpan.FromSeconds(30);
            TimeSpan aPeriod = TimeSpan.FromMinutes(15);
            theEzvizStatusCheckerTimer = new Timer(delegate
            {
                if (!IsRunningCheckEzvizDevice)
                {
                    IsRunningCheckEzvizDevice = true;

                    Task.Run(() =>
                    {
                        try
                        {
                            List<DeviceViewModel> aEzvizDeviceList = RootEzvizDevice.GetEzvizDevices();

                            PurgeDevicesAddedBySdkOverP2PEzvizList(aEzvizDeviceList);

                            foreach (DeviceViewModel aDevice in aEzvizDeviceList)
                            {
                                bool deviceFound = false;
                                for (int i = 0; i < devices.Count; i++)
                                {
                                    if (devices[i].IPAddr == aDevice.IPAddr)
                                    {
                                        deviceFound = true;
                                        break;
                                    }
                                }
                                if (!deviceFound)
                                {
                                    server.SubscribeToEvents(aDevice);
                                    aDevice.ReinitDevice(false);
                                    devices.Add(aDevice);
                                }
                            }

                            PurgeDeletedDevicesEzvizList(aEzvizDeviceList);

                            SaveDeviceConfig();

                            IsRunningCheckEzvizDevice = false;
                        }
                        catch (Exception e)
                        {
                            SDMLogger.Error("DeviceMonitorViewModel", e.StackTrace);
                            IsRunningCheckEzvizDevice = false;
                        }
                    });
                }
            }, null, (int)aDueTime.TotalMilliseconds, (int)aPeriod.TotalMilliseconds);
        }

        /// <summary>
        /// Devices added to Ezviz device List by using Ezviz SDK over P2P, shouldnt be added to HCNetSDK List.
        /// Why ?
        /// Because we already has them as individual devices (added with HCNetSDK).
        /// This just add the possibility to watch the status of these devices but MUST NOT affect the upgrading process.
        /// So... we must purge ezviz device list before adding individual devices to the Environment of SDKs 
        /// </summary>
        /// <param name="anEzvizDeviceList">SDM list of Ezviz device.</param>
        private void PurgeDevicesAddedBySdkOverP2PEzvizList(List<DeviceViewModel> anEzvizDeviceList)
        {
            // Changes only the cloud list, not devices. For each stored device whose Vendor starts
            // with "s", the first cloud entry with the same IPAddr is destroyed and removed. For
            // example, with three stored "s" devices of which two share an address with cloud
            // entries, the cloud list shrinks by two. While StartupProgress is below 100, each
            // removal also counts as an initialised device; at 100 or above, the first break exits
            // before the counter is touched.
            for (int i = 0; i < devices.Count; i++)
            {
                if (devices[i].Vendor.StartsWith("s", StringComparison.CurrentCultureIgnoreCase))
                {
                    for (int j = 0; j < anEzvizDeviceList.Count; j++)
                    {                        
                        if (devices[i].IPAddr == anEzvizDeviceList[j].IPAddr)
                        {
                            anEzvizDeviceList[j].DestroyDevice(false);
                            anEzvizDeviceList.RemoveAt(j);
                            if (StartupProgress >= 100) break;
                            Interlocked.Increment(ref theInitializedDevices);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Devices deleted from the smart270 account  might be removed from the devices list.
        /// </summary>
        private void PurgeDeletedDevicesEzvizList(List<DeviceViewModel> anEzvizDeviceList)
        {
            // The stored "e" devices are copied to a list first, so removing from devices does not
            // disturb the enumeration. Each one whose IPAddr is absent from the cloud list is
            // destroyed and removed, so an empty cloud list removes all of them. Removals count
            // towards StartupProgress only while it is below 100.
            foreach (DeviceViewModel aDevice in devices.Where(x => x.Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase)).ToList())
            {
                if (anEzvizDeviceList.Where(x => x.IPAddr == aDevice.IPAddr).Count() == 0)
                {
                    aDevice.DestroyDevice(false);
                    devices.Remove(aDevice);
                    if (StartupProgress < 100)
                    {
                        Interlocked.Increment(ref theInitializedDevices);
                    }
                }
            }
        }
    }
}
