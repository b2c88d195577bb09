/*
 * Wraps one camera or recorder connection as a bindable view model that protobuf-net can save. The
 * tagged fields hold the address, credentials, group, assigned period, per-event subscription
 * flags and the map from alarm input to channel; the live Device object and its status are rebuilt
 * at run time. BuildDevice and ReinitDevice create the device through DeviceManager and attach
 * this object's handlers according to the stored flags. On each call, CheckConnectivity polls the
 * device, rebuilds it after repeated warnings or on a cycle count, and destroys it after too many
 * failed attempts as an unknown device. Device events come in through the private handlers, which
 * filter them by subscription, online state and arming, and then re-raise them from this object,
 * several of them after short clips are recorded or downloaded and attached to the event
 * arguments.
 */
using TorraTra.ViewModel.Periods;
using DeviceLib;
using DeviceLib.Events;
using DeviceLib.Britelio;
using ProtoBuf;
using SDM;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TorraTra.Properties;
using TorraTra.Utils;
using DeviceLib.Ezviz;

namespace TorraTra.ViewModel
{
    /// <summary>
    /// Only members tagged ProtoMember are saved; everything else is run-time state that the
    /// constructors, BuildDevice and ReinitDevice fill from the live device. IEditableObject lets a
    /// grid edit the address, credential, group, notes and period fields and roll them back.
    /// </summary>
    [ProtoContract]
    public class DeviceViewModel : INotifyPropertyChanged, IEditableObject
    {
        /// <summary>
        /// Holds, for every alarm input of the device, which channels to record when that input
        /// fires, together with display names for those channels. Only the counts and the per-input
        /// selections are saved; the names are rebuilt after loading.
        /// </summary>
        [ProtoContract]
        public class AlarmInVideoMatrix
        {
            /// <summary>
            /// Selection row for one alarm input: a saved input number and one saved flag per
            /// channel, plus a display name derived from the number.
            /// </summary>
            [ProtoContract]
            public class AlarmInVideo
            {
                private static readonly string ALARM_INPUT_NAME_PREFIX = Resources.AlarmVideoInput;

                /// <summary>
                /// Only the number is stored; AlarmInName is recomputed from it after
                /// deserialization because it is not saved.
                /// </summary>
                [ProtoMember(1)]
                private int theAlarmInNum;

                public int AlarmInNum { get; private set; }

                /// <summary>
                /// Index i lines up with ChannelNames[i] of the enclosing matrix, and
                /// AlarmEventHandler passes i as the channel number to record, so index 0 selects
                /// the zero channel and index 1 the first analog channel.
                /// </summary>
                [ProtoMember(2)]
                public List<bool> ChannelsSelected { get; private set; }

                public string AlarmInName { get; private set; }

                /// <summary>
                /// Parameterless constructor for protobuf-net to use when it rebuilds the row from
                /// saved data.
                /// </summary>
                private AlarmInVideo() { }

                public AlarmInVideo(int anAlarmInNum, int aNumChannels)
                {
                    theAlarmInNum = anAlarmInNum;
                    AlarmInName = $"{ALARM_INPUT_NAME_PREFIX} {theAlarmInNum}";
                    ChannelsSelected = new List<bool>(aNumChannels);
                    // The extra leading flag is for the zero channel that ChannelNames also lists
                    // first; with 4 analog and 2 IP channels the list ends with 7 false entries.
                    ChannelsSelected.Add(false);
                    for (int i = 0; i < aNumChannels; i++)
                    {
                        ChannelsSelected.Add(false);
                    }
                }

                /// <summary>
                /// Runs after protobuf-net fills theAlarmInNum, so the unsaved display name gets
                /// the same text the constructor would have produced.
                /// </summary>
                [ProtoAfterDeserialization]
                private void afterDeserialization()
                {
                    AlarmInName = $"{ALARM_INPUT_NAME_PREFIX} {theAlarmInNum}";
                }
            }

            private static readonly string ANALOG_CHANNEL_PREFIX = Resources.AlarmVideoChannel;
            private static readonly string IP_CHANNEL_PREFIX = "IP";
            private static readonly string ZERO_CHANNEL_NAME = Resources.AlarmVideoZero;

            /// <summary>
            /// The channel counts are saved only so that afterDeserialization can rebuild
            /// ChannelNames in the same order the constructor used.
            /// </summary>
            [ProtoMember(1)]
            private int numAnalogChannels;
            [ProtoMember(2)]
            private int numIPChannels;

            /// <summary>
            /// One row per alarm input in input order, so input n sits at index n - 1.
            /// </summary>
            [ProtoMember(3)]
            public List<AlarmInVideo> Items { get; private set; }

            public List<string> ChannelNames { get; private set; }

            /// <summary>
            /// Parameterless constructor for protobuf-net; Items stays null until deserialization
            /// fills it.
            /// </summary>
            private AlarmInVideoMatrix() { }

            public AlarmInVideoMatrix(int aNumAlarmInputs, int aNumAnalogChannels, int aNumIPChannels)
            {
                numAnalogChannels = aNumAnalogChannels;
                numIPChannels = aNumIPChannels;
                // The names follow the order of the selection flags: zero channel, analog channels
                // 1..n, then IP channels 1..m. With 2 analog and 1 IP channel the list holds the
                // zero-channel name, two analog names and "IP 1", four entries in all.
                ChannelNames = new List<string>(numAnalogChannels + numIPChannels);
                ChannelNames.Add($"{ANALOG_CHANNEL_PREFIX} {ZERO_CHANNEL_NAME}");
                for (int j = 0; j < numAnalogChannels; j++)
                {
                    ChannelNames.Add($"{ANALOG_CHANNEL_PREFIX} {j + 1}");
                }
                for (int j = 0; j < numIPChannels; j++)
                {
                    ChannelNames.Add($"{IP_CHANNEL_PREFIX} {j + 1}");
                }
                // Inputs are numbered from 1, and each row gets one flag for every analog and IP
                // channel plus the leading zero-channel flag.
                Items = new List<AlarmInVideo>(aNumAlarmInputs);
                for (int i = 0; i < aNumAlarmInputs; i++)
                {
                    Items.Add(new AlarmInVideo(i + 1, aNumAnalogChannels + aNumIPChannels));
                }
            }

            /// <summary>
            /// Takes a 1-based input number: input 3 returns Items[2]; 0 or a number above the item
            /// count throws ArgumentOutOfRangeException.
            /// </summary>
            public AlarmInVideo GetAlarmInVideo(int alarmInNumber)
            {
                return Items[alarmInNumber - 1];
            }

            /// <summary>
            /// Rebuilds the unsaved names with exactly the constructor's order, so index i still
            /// matches ChannelsSelected[i] in every row.
            /// </summary>
            [ProtoAfterDeserialization]
            private void afterDeserialization()
            {
                ChannelNames = new List<string>(numAnalogChannels + numIPChannels);
                ChannelNames.Add($"{ANALOG_CHANNEL_PREFIX} {ZERO_CHANNEL_NAME}");
                for (int j = 0; j < numAnalogChannels; j++)
                {
                    ChannelNames.Add($"{ANALOG_CHANNEL_PREFIX} {j + 1}");
                }
                for (int j = 0; j < numIPChannels; j++)
                {
                    ChannelNames.Add($"{IP_CHANNEL_PREFIX} {j + 1}");
                }
            }
        }

        public static class ConnectivityLevels
        {
            public const Device.ConnectivityLevel UNKNOWN = Device.ConnectivityLevel.UNKNOWN, ONLINE = Device.ConnectivityLevel.ONLINE,
                OFFLINE = Device.ConnectivityLevel.OFFLINE, LAST = Device.ConnectivityLevel.LAST;
        };
        /// <summary>
        /// The ProtoMember numbers are the stored tags, and declaration order does not matter;
        /// changing or reusing a number makes data saved earlier load into the wrong field.
        /// </summary>
        [ProtoMember(1)]
        private string friendlyName;
        [ProtoMember(2)]
        private string deviceID;
        [ProtoMember(3)]
        private string ipaddress;
        [ProtoMember(4)]
        private int port;
        [ProtoMember(5)]
        private string username;
        [ProtoMember(6)]
        private string password;
        [ProtoMember(7)]
        private string vendor;
        [ProtoMember(8)]
        private string group;
        [ProtoMember(22)]
        private string notes;
        [ProtoMember(23)]
        private bool isDisconnected;
        [ProtoMember(24)]
        private int rtspPort;
        [ProtoMember(25)]
        private string secretKey;
        /// <summary>
        /// These fields carry no tag, so after loading they hold the defaults set in the private
        /// constructor until the live device fills them.
        /// </summary>
        private DeviceStatus status;
        private string theLastUpdateDatetime;
        private bool isCloud;
        private bool isShared;
        /// <summary>
        /// Set while a device is being created, so that ReinitDevice skips a second creation that
        /// starts while the background creation of the field constructor or an earlier reinit is
        /// still running.
        /// </summary>
        private bool theIsTryingToCreateDevice;
        private bool isArmed;
        private Device.ConnectivityLevel connectivityLevel;
        private DateTime theDeviceDate;
        private string theDeviceTime;

        /// <summary>
        /// The subscription flags are saved; ReinitDevice reads them to decide which handlers to
        /// attach to each newly created device.
        /// </summary>
        [ProtoMember(9)]
        private bool subscribeToConnectionStatus;
        [ProtoMember(10)]
        private bool subscribeToAlarmIn;
        [ProtoMember(11)]
        private bool subscribeToHDDEvent;
        [ProtoMember(12)]
        private bool subscribeToVideoLoss;
        [ProtoMember(13)]
        private bool subscribeToVideoMasking;
        [ProtoMember(17)]
        private bool subscribeToMotionDetection;
        [ProtoMember(18)]
        private bool subscribeToLineCrossing;
        [ProtoMember(21)]
        private bool subscribeToExitRegion;
        [ProtoMember(19)]
        private bool subscribeToEnterRegion;
        [ProtoMember(20)]
        private bool subscribeToIntrusion;
        [ProtoMember(14)]
        private AlarmInVideoMatrix videoMatrix;
        [ProtoMember(15)]
        private PeriodViewModel assignedPeriod;
        /// <summary>
        /// These events re-raise the device events with this view model, not the device, as the
        /// sender.
        /// </summary>
        public event Device.StatusEventHandler StatusEvent;
        public event Device.ConnectionEventHandler ConnectionEvent;
        public event Device.AlarmEventHandler AlarmEvent;
        public event Device.HardDiskEventHandler HardDiskEvent;
        public event Device.VideoLossEventHandler VideoLossEvent;
        public event Device.VideoMaskingEventHandler VideoMaskingEvent;
        public event Device.MotionDetectionEventHandler MotionDetectionEvent;
        public event Device.ExitRegionEventHandler ExitRegionEvent;
        public event Device.EnterRegionEventHandler EnterRegionEvent;
        public event Device.LineCrossingEventHandler LineCrossingEvent;
        public event Device.IntrusionEventHandler IntrusionEvent;
        /// <summary>
        /// Taken with Monitor.TryEnter in CheckConnectivity, so a call that overlaps one running on
        /// another thread returns at once instead of waiting.
        /// </summary>
        private readonly object theConnectivityCheckLock;
        /// <summary>
        /// When true, CheckStatus, CheckDeviceTime, ReinitDevice and CheckConnectivity leave the
        /// device alone; BuildDevice clears it.
        /// </summary>
        private bool theIsDestroyed;
        private Device theDevice;
        /// <summary>
        /// Last non-empty state exported from a device before it was torn down, imported into the
        /// next device that connects without warnings.
        /// </summary>
        private DeviceStateSnapshot theLastKnownState;
        /// <summary>
        /// Clip window around an alarm: downloads cover 10 s before to 10 s after the device clock,
        /// and live saves run for the sum, 20 s.
        /// </summary>
        private static readonly int PRE_ALARM_SECS = 10;
        private static readonly int POST_ALARM_SECS = 10;
        private static readonly string DEFAULT_GROUP = $"<{Resources.NoGroup}>";
        private static readonly string EZVIZ_GROUP = $"EZVIZ";
        /// <summary>
        /// Number of failed attempts as an unknown device that CheckConnectivity allows before it
        /// destroys the device.
        /// </summary>
        private static readonly int UNKNOWN_DEVICE_RECONNECT_TRY = 10;

        /// <summary>
        /// Number of healthy CheckConnectivity cycles after which an online device gets a
        /// preventive rebuild.
        /// </summary>
        private static readonly int RESTART_DEVICE_TRY = 12;
        /// <summary>
        /// Counter value after DestroyDevice, and the download handle that means no download was
        /// started.
        /// </summary>
        public static readonly int UNINITIALIZED = -1;
        /// <summary>
        /// Cycle counter for CheckConnectivity: counts healthy cycles toward RESTART_DEVICE_TRY,
        /// counts warning cycles toward a rebuild every 25, and also grows when ReinitDevice sees a
        /// maximum-exceeded status.
        /// </summary>
        private int theWarnOnReconnectTry;
        public int UnknownDeviceReconnectTry { get; private set; }

        public string alarmUniqueID;

        /// <summary>
        /// Like the other plain setters that follow, it raises PropertyChanged only on a real
        /// change and does not touch the live device; edited addresses and credentials take effect
        /// only when ReinitDevice next creates a device from IPAddr, Port, Username, Password and
        /// RTSPPort.
        /// </summary>
        public string FriendlyName
        {
            get { return friendlyName; }
            set
            {
                if (value != friendlyName)
                {
                    friendlyName = value;
                    OnPropertyChanged("FriendlyName");
                }
            }
        }

        public string DeviceID
        {
            get { return deviceID; }
            set
            {
                if (value != deviceID)
                {
                    deviceID = value;
                    OnPropertyChanged("DeviceID");
                }
            }
        }

        public string IPAddr
        {
            get { return ipaddress; }
            set
            {
                if (value != ipaddress)
                {
                    ipaddress = value;
                    OnPropertyChanged("IPAddr");
                }
            }
        }

        public int Port
        {
            get { return port; }
            set
            {
                if (value != port)
                {
                    port = value;
                    OnPropertyChanged("Port");
                }
            }
        }

        public string Username
        {
            get { return username; }
            set
            {
                if (value != username)
                {
                    username = value;
                    OnPropertyChanged("Username");
                }
            }
        }

        public string Password
        {
            get { return password; }
            set
            {
                if (value != password)
                {
                    password = value;
                    OnPropertyChanged("Password");
                }
            }
        }

        public string Vendor
        {
            get { return vendor; }
            private set
            {
                if (value != vendor)
                {
                    vendor = value;
                    OnPropertyChanged("Vendor");
                }
            }
        }

        /// <summary>
        /// Null or empty input is stored as the default group label, so the group is never blank.
        /// The check against the old value runs before that replacement, so setting "" while the
        /// group already holds the default label still raises PropertyChanged.
        /// </summary>
        public string Group
        {
            get { return group; }
            set
            {
                if (value != group)
                {
                    group = string.IsNullOrEmpty(value) ? DEFAULT_GROUP : value;
                    OnPropertyChanged("Group");
                }
            }
        }

        public string Notes
        {
            get { return notes; }
            set
            {
                if (value != notes)
                {
                    notes = value;
                    OnPropertyChanged("Notes");
                }
            }
        }

        public bool IsDisconnected
        {
            get { return isDisconnected; }
            set
            {
                if (value != isDisconnected)
                {
                    isDisconnected = value;
                    OnPropertyChanged("IsDisconnected");
                }
            }
        }

        public int RTSPPort
        {
            get { return rtspPort; }
            set
            {
                if (value != rtspPort)
                {
                    rtspPort = value;
                    OnPropertyChanged("RTSPPort");
                }
            }
        }

        public string SecretKey
        {
            get { return secretKey; }
            set
            {
                if (value != secretKey)
                {
                    secretKey = value;
                    OnPropertyChanged("SecretKey");
                }
            }
        }

        /// <summary>
        /// Any value other than UNKNOWN_DEVICE makes the setter call theDevice.RaiseStatusEvent
        /// with the device's own current status rather than the assigned value, so theDevice must
        /// already be set whenever Status gets such a value.
        /// </summary>
        public DeviceStatus Status
        {
            get { return status; }
            set
            {
                if (value != status)
                {
                    status = value;
                    if (Status != DeviceStatus.UNKNOWN_DEVICE)
                    {
                        theDevice.RaiseStatusEvent(theDevice.Status);
                    }
                    OnPropertyChanged("Status");
                }
            }
        }

        public string LastUpdateDatetime
        {
            get { return theLastUpdateDatetime; }
            set
            {
                if (theLastUpdateDatetime != value)
                {
                    theLastUpdateDatetime = value;
                    OnPropertyChanged("LastUpdateDatetime");
                }
            }
        }

        public bool IsCloud
        {
            get { return isCloud; }
            private set
            {
                if (value != isCloud)
                {
                    isCloud = value;
                    OnPropertyChanged("IsCloud");
                }
            }
        }

        public bool IsShared
        {
            get { return isShared; }
            private set
            {
                if (value != isShared)
                {
                    isShared = value;
                    OnPropertyChanged("IsShared");
                }
            }
        }

        /// <summary>
        /// Does nothing while there is no device or the value is unchanged. For most devices it
        /// arms or disarms the live device and then records the new value. For an BritelioDevice the
        /// requested value is ignored and the flag takes the device's own armed state instead.
        /// Unlike the other setters, it raises no PropertyChanged.
        /// </summary>
        public bool IsArmed
        {
            get { return isArmed; }
            private set
            {
                if (theDevice != null && value != isArmed)
                {
                    if (!(theDevice is BritelioDevice))
                    {
                        if (value)
                        {
                            theDevice.Arm();
                            isArmed = value;
                        }
                        else
                        {
                            theDevice.Disarm();
                            isArmed = value;
                        }
                    }
                    else
                    {
                        BritelioDevice xtraDevice = (BritelioDevice)theDevice;
                        isArmed = xtraDevice.IsDeviceArmed();
                    }
                }
            }
        }

        /// <summary>
        /// Every change to a level other than ONLINE stamps LastUpdateDatetime with the current
        /// local time, so that property shows when the device last left the online state.
        /// </summary>
        public Device.ConnectivityLevel ConnectivityLevel
        {
            get { return connectivityLevel; }
            private set
            {
                if (value != connectivityLevel)
                {
                    connectivityLevel = value;
                    if (connectivityLevel != ConnectivityLevels.ONLINE)
                        LastUpdateDatetime = DateTime.Now.ToString();
                    OnPropertyChanged("ConnectivityLevel");
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the date has not changed.
        /// </summary>
        public DateTime DeviceDate
        {
            get { return theDeviceDate; }
            set
            {
                theDeviceDate = value;
                OnPropertyChanged("DeviceDate");
            }
        }

        /// <summary>
        /// Null is ignored, so the previous time string stays on display.
        /// </summary>
        public string DeviceTime
        {
            get { return theDeviceTime; }
            set
            {
                if (theDeviceTime != value && value != null)
                {
                    theDeviceTime = value;
                    OnPropertyChanged("DeviceTime");
                }
            }
        }

        /// <summary>
        /// Like the other SubscribeTo setters, it does nothing while theDevice is null: it neither
        /// stores the flag nor notifies, so before a device exists the flags can only come from
        /// deserialization or from a later call. Turning it on attaches the connection and status
        /// handlers and copies the device's current level; turning it off detaches them and shows
        /// UNKNOWN.
        /// </summary>
        public bool SubscribeToConnectionStatus
        {
            get { return subscribeToConnectionStatus; }
            set
            {
                if (value != subscribeToConnectionStatus && theDevice != null)
                {
                    subscribeToConnectionStatus = value;
                    if (subscribeToConnectionStatus)
                    {
                        theDevice.ConnectionEvent += connectionEventHandler;
                        theDevice.StatusEvent += statusEventHandler;
                        ConnectivityLevel = theDevice.ConnLevel;
                    }
                    else
                    {
                        theDevice.ConnectionEvent -= connectionEventHandler;
                        theDevice.StatusEvent -= statusEventHandler;
                        ConnectivityLevel = ConnectivityLevels.UNKNOWN;
                    }
                    OnPropertyChanged("SubscribeToConnectionStatus");
                }
            }
        }

        /// <summary>
        /// Alarm-input events are the only ones whose clips follow the per-input channel selection
        /// in VideoMatrix; the other event types record the channels named in the event itself.
        /// </summary>
        public bool SubscribeToAlarmIn
        {
            get { return subscribeToAlarmIn; }
            set
            {
                if (value != subscribeToAlarmIn && theDevice != null)
                {
                    subscribeToAlarmIn = value;
                    if (subscribeToAlarmIn)
                    {
                        theDevice.AlarmEvent += alarmEventHandler;
                    }
                    else
                    {
                        theDevice.AlarmEvent -= alarmEventHandler;
                    }
                    OnPropertyChanged("SubscribeToAlarmIn");
                }
            }
        }

        /// <summary>
        /// Hard-disk events are forwarded without any video.
        /// </summary>
        public bool SubscribeToHDDEvent
        {
            get { return subscribeToHDDEvent; }
            set
            {
                if (value != subscribeToHDDEvent && theDevice != null)
                {
                    subscribeToHDDEvent = value;
                    if (subscribeToHDDEvent)
                    {
                        theDevice.HardDiskEvent += hardDiskEventHandler;
                    }
                    else
                    {
                        theDevice.HardDiskEvent -= hardDiskEventHandler;
                    }
                    OnPropertyChanged("SubscribeToHDDEvent");
                }
            }
        }

        public bool SubscribeToVideoLoss
        {
            get { return subscribeToVideoLoss; }
            set
            {
                if (value != subscribeToVideoLoss && theDevice != null)
                {
                    subscribeToVideoLoss = value;
                    if (subscribeToVideoLoss)
                    {
                        theDevice.VideoLossEvent += videoLossEventHandler;
                    }
                    else
                    {
                        theDevice.VideoLossEvent -= videoLossEventHandler;
                    }
                    OnPropertyChanged("SubscribeToVideoLoss");
                }
            }
        }

        public bool SubscribeToVideoMasking
        {
            get { return subscribeToVideoMasking; }
            set
            {
                if (value != subscribeToVideoMasking && theDevice != null)
                {
                    subscribeToVideoMasking = value;
                    if (subscribeToVideoMasking)
                    {
                        theDevice.VideoMaskingEvent += videoMaskingEventHandler;
                    }
                    else
                    {
                        theDevice.VideoMaskingEvent -= videoMaskingEventHandler;
                    }
                    OnPropertyChanged("SubscribeToVideoMasking");
                }
            }
        }

        /// <summary>
        /// Motion detection, line crossing, region enter and exit and intrusion all follow the same
        /// pattern, and their handlers record clips through RiseNotificationEventVideo.
        /// </summary>
        public bool SubscribeToMotionDetection
        {
            get { return subscribeToMotionDetection; }
            set
            {
                if (value != subscribeToMotionDetection && theDevice != null)
                {
                    subscribeToMotionDetection = value;
                    if (subscribeToMotionDetection)
                    {
                        theDevice.MotionDetectionEvent += motionDetectionEventHandler;
                    }
                    else
                    {
                        theDevice.MotionDetectionEvent -= motionDetectionEventHandler;
                    }
                    OnPropertyChanged("SubscribeToMotionDetection");
                }
            }
        }

        public bool SubscribeToLineCrossing
        {
            get { return subscribeToLineCrossing; }
            set
            {
                if (value != subscribeToLineCrossing && theDevice != null)
                {
                    subscribeToLineCrossing = value;
                    if (subscribeToLineCrossing)
                    {
                        theDevice.LineCrossingEvent += lineCrossingEventHandler;
                    }
                    else
                    {
                        theDevice.LineCrossingEvent -= lineCrossingEventHandler;
                    }
                    OnPropertyChanged("SubscribeToLineCrossing");
                }
            }
        }

        public bool SubscribeToExitRegion
        {
            get { return subscribeToExitRegion; }
            set
            {
                if (value != subscribeToExitRegion && theDevice != null)
                {
                    subscribeToExitRegion = value;
                    if (subscribeToExitRegion)
                    {
                        theDevice.ExitRegionEvent += exitRegionEventHandler;
                    }
                    else
                    {
                        theDevice.ExitRegionEvent -= exitRegionEventHandler;
                    }
                    OnPropertyChanged("SubscribeToExitRegion");
                }
            }
        }

        public bool SubscribeToEnterRegion
        {
            get { return subscribeToEnterRegion; }
            set
            {
                if (value != subscribeToEnterRegion && theDevice != null)
                {
                    subscribeToEnterRegion = value;
                    if (subscribeToEnterRegion)
                    {
                        theDevice.EnterRegionEvent += enterRegionEventHandler;
                    }
                    else
                    {
                        theDevice.EnterRegionEvent -= enterRegionEventHandler;
                    }
                    OnPropertyChanged("SubscribeToEnterRegion");
                }
            }
        }

        public bool SubscribeToIntrusion
        {
            get { return subscribeToIntrusion; }
            set
            {
                if (value != subscribeToIntrusion && theDevice != null)
                {
                    subscribeToIntrusion = value;
                    if (subscribeToIntrusion)
                    {
                        theDevice.IntrusionEvent += intrusionEventHandler;
                    }
                    else
                    {
                        theDevice.IntrusionEvent -= intrusionEventHandler;
                    }
                    OnPropertyChanged("SubscribeToIntrusion");
                }
            }
        }

        /// <summary>
        /// The getter may replace the matrix: when the device is online and the number of rows
        /// differs from its analog plus IP alarm-input count, a fresh matrix with all channels
        /// unselected is assigned through the setter. For example, a saved matrix with 4 rows on a
        /// device that now reports 4 analog and 2 IP inputs is rebuilt with 6 rows. Failures are
        /// logged and the current matrix is returned.
        /// </summary>
        public AlarmInVideoMatrix VideoMatrix
        {
            get
            {
                try
                {
                    if (theDevice != null)
                    {
                        if (theDevice.IsOnline)
                        {
                            if (videoMatrix.Items.Count != theDevice.NumAlarmInputs + theDevice.NumIpAlarmInputs)
                            {
                                VideoMatrix = new AlarmInVideoMatrix(theDevice.NumAlarmInputs + theDevice.NumIpAlarmInputs, theDevice.NumAnalogChannels, theDevice.NumIPChannels);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    SDMLogger.Error(nameof(DeviceViewModel), $"FAILED SETTING VIDEO MATRIX: {theDevice.Address}, {ex.StackTrace}");
                }

                return videoMatrix;
            }
            set
            {
                if (value != videoMatrix)
                {
                    videoMatrix = value;
                    OnPropertyChanged("VideoMatrix");
                }
            }
        }

        /// <summary>
        /// Null or the same period is ignored. A new period re-arms or disarms the device: it is
        /// armed only when the period type is Always.
        /// </summary>
        public PeriodViewModel AssignedPeriod
        {
            get { return assignedPeriod; }
            set
            {
                if (value != null && value != assignedPeriod)
                {
                    if (assignedPeriod != null)
                        assignedPeriod.PropertyChanged -= AssignedPeriodChanged;
                    assignedPeriod = value;
                    // Relays any change inside the period as a change of AssignedPeriod, so
                    // bindings on the device row refresh when the period is edited.
                    assignedPeriod.PropertyChanged += AssignedPeriodChanged;
                    IsArmed = assignedPeriod.PeriodType == Periods.PeriodType.Always;
                    OnPropertyChanged("AssignedPeriod");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Each handler delegate is created once in the constructor and reused for every += and -=,
        /// so attaching and detaching always refer to the same handler.
        /// </summary>
        private readonly Device.StatusEventHandler statusEventHandler;
        private readonly Device.ConnectionEventHandler connectionEventHandler;
        private readonly Device.AlarmEventHandler alarmEventHandler;
        private readonly Device.HardDiskEventHandler hardDiskEventHandler;
        private readonly Device.VideoLossEventHandler videoLossEventHandler;
        private readonly Device.VideoMaskingEventHandler videoMaskingEventHandler;
        private readonly Device.MotionDetectionEventHandler motionDetectionEventHandler;
        private readonly Device.ExitRegionEventHandler exitRegionEventHandler;
        private readonly Device.EnterRegionEventHandler enterRegionEventHandler;
        private readonly Device.LineCrossingEventHandler lineCrossingEventHandler;
        private readonly Device.IntrusionEventHandler intrusionEventHandler;

        /// <summary>
        /// Snapshot of the editable fields taken by BeginEdit. Status, vendor, subscriptions and
        /// VideoMatrix are not part of it, so CancelEdit leaves them as they are.
        /// </summary>
        private string cachedFriendlyName;
        private string cachedDeviceID;
        private string cachedGroup;
        private string cachedIpAddress;
        private int cachedPort;
        private int cachedRTSPPort;
        private string cachedUsername;
        private string cachedPassword;
        private string cachedSecretKey;
        private string cachedNotes;
        private bool cachedIsDisconnected;
        private PeriodViewModel cachedAssignedPeriod;
        private bool isInEditMode;

        public bool IsInEditMode
        {
            get { return isInEditMode; }
            private set
            {
                if (isInEditMode != value)
                {
                    isInEditMode = value;
                    OnPropertyChanged("IsInEditMode");
                }
            }
        }

        /// <summary>
        /// Takes the snapshot only when not already editing, so a nested BeginEdit keeps the first
        /// snapshot and CancelEdit returns to the state before the first call.
        /// </summary>
        public void BeginEdit()
        {
            if (!isInEditMode)
            {
                cachedFriendlyName = friendlyName;
                cachedDeviceID = deviceID;
                cachedIpAddress = ipaddress;
                cachedPort = port;
                cachedRTSPPort = rtspPort;
                cachedUsername = Username;
                cachedPassword = Password;
                cachedSecretKey = secretKey;
                cachedGroup = group;
                cachedNotes = notes;
                cachedIsDisconnected = isDisconnected;
                cachedAssignedPeriod = assignedPeriod;
                IsInEditMode = true;
            }
        }

        /// <summary>
        /// Restores through the property setters, so PropertyChanged fires only for the fields that
        /// were actually changed. Afterwards the snapshot is cleared and edit mode ends; outside
        /// edit mode the call does nothing.
        /// </summary>
        public void CancelEdit()
        {
            if (isInEditMode)
            {
                FriendlyName = cachedFriendlyName;
                DeviceID = cachedDeviceID;
                IPAddr = cachedIpAddress;
                Port = cachedPort;
                RTSPPort = cachedRTSPPort;
                Username = cachedUsername;
                Password = cachedPassword;
                SecretKey = cachedSecretKey;
                Group = cachedGroup;
                Notes = cachedNotes;
                IsDisconnected = cachedIsDisconnected;
                // The AssignedPeriod setter ignores the period already in place, so restoring an
                // unchanged period neither re-arms the device nor raises a notification.
                AssignedPeriod = cachedAssignedPeriod;

                cachedFriendlyName = null;
                cachedDeviceID = null;
                cachedIpAddress = null;
                cachedPort = 0;
                cachedRTSPPort = 0;
                cachedUsername = null;
                cachedPassword = null;
                cachedSecretKey = null;
                cachedGroup = null;
                cachedNotes = null;
                cachedIsDisconnected = false;
                cachedAssignedPeriod = null;
                IsInEditMode = false;
            }
        }

        /// <summary>
        /// Commits by discarding the snapshot, because the edits were already written to the fields
        /// as they were made.
        /// </summary>
        public void EndEdit()
        {
            if (isInEditMode)
            {
                cachedFriendlyName = null;
                cachedDeviceID = null;
                cachedIpAddress = null;
                cachedPort = 0;
                cachedRTSPPort = 0;
                cachedUsername = null;
                cachedPassword = null;
                cachedSecretKey = null;
                cachedGroup = null;
                cachedNotes = null;
                cachedIsDisconnected = false;
                cachedAssignedPeriod = null;
                IsInEditMode = false;
            }
        }

        /// <summary>
        /// Every public constructor chains here, so the lock, the default display values and the
        /// handler delegates exist before any device is attached. Deserialization also needs this
        /// parameterless constructor.
        /// </summary>
        private DeviceViewModel()
        {
            theConnectivityCheckLock = new object();
            ipaddress = string.Empty;
            username = string.Empty;
            password = string.Empty;
            vendor = Resources.ListItemsUnknown;
            group = DEFAULT_GROUP;
            secretKey = string.Empty;
            status = DeviceStatus.UNKNOWN_DEVICE;
            theLastUpdateDatetime = Resources.DeviceLastTimeOfflineNever;
            theDeviceDate = DateTime.MinValue;
            theDeviceTime = DateTime.MinValue.ToShortTimeString();
            // An empty matrix rather than null, because the VideoMatrix getter reads its Items
            // count.
            videoMatrix = new AlarmInVideoMatrix(0, 0, 0);
            assignedPeriod = new PeriodViewModel();
            statusEventHandler = new Device.StatusEventHandler(StatusEventHandler);
            connectionEventHandler = new Device.ConnectionEventHandler(ConnectionEventHandler);
            alarmEventHandler = new Device.AlarmEventHandler(AlarmEventHandler);
            hardDiskEventHandler = new Device.HardDiskEventHandler(HardDiskErrorEventHandler);
            videoLossEventHandler = new Device.VideoLossEventHandler(VideoLossEventHandler);
            videoMaskingEventHandler = new Device.VideoMaskingEventHandler(VideoMaskingEventHandler);
            motionDetectionEventHandler = new Device.MotionDetectionEventHandler(MotionDetectionEventHandler);
            exitRegionEventHandler = new Device.ExitRegionEventHandler(ExitRegionEventHandler);
            enterRegionEventHandler = new Device.EnterRegionEventHandler(EnterRegionEventHandler);
            lineCrossingEventHandler = new Device.LineCrossingEventHandler(LineCrossingEventHandler);
            intrusionEventHandler = new Device.IntrusionEventHandler(IntrusionEventHandler);
            // The temporary video folder is created up front and again before every clip, so a
            // folder removed while the program runs is recreated.
            CreateVideoFolder();
        }

        /// <summary>
        /// Failures are logged and swallowed; a missing folder then shows up later as a failed clip
        /// save rather than as a failed construction.
        /// </summary>
        private void CreateVideoFolder()
        {
            try
            {
                if (!Directory.Exists(Globals.VIDEO_TEMP_FOLDER))
                {
                    Directory.CreateDirectory(Globals.VIDEO_TEMP_FOLDER);
                }
            }
            catch (Exception ex)
            {
                SDMLogger.Error(nameof(DeviceViewModel), $"FAILED CREATING FOLDER: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Builds the view model for one cloud device from an account's access token and session
        /// id. DeviceID and IPAddr both receive the serial, Port is 0, the group is fixed to the
        /// EZVIZ label, and the period is Always, so the device ends up armed.
        /// </summary>
        public DeviceViewModel(string anAccessTokenStr, string aFriendlyName, string aDeviceID, string aSerial, int aShared, string aSessionIdStr, string aNotes) : this()
        {
            FriendlyName = aFriendlyName;
            DeviceID = aSerial;
            IPAddr = aSerial;
            Port = 0;
            // The device is assigned before IsArmed, Status and SubscribeToConnectionStatus
            // because those setters either dereference it or do nothing while it is null.
            theDevice = new EzvizDevice(aSerial, anAccessTokenStr, aSessionIdStr);
            Username = string.Empty;
            Password = string.Empty;
            IsArmed = true;
            IsCloud = true;
            IsShared = aShared != 0 ? true : false;
            Notes = string.Empty;
            theIsTryingToCreateDevice = false;
            ConnectivityLevel = theDevice.ConnLevel;
            // DeviceStatus.Statuses is indexed by the integer value of the device's own status
            // enum, turning it into this view model's status value.
            Status = DeviceStatus.Statuses[(int)theDevice.Status];
            LastUpdateDatetime = DateTime.Now.ToString();
            AssignedPeriod = new PeriodViewModel(0, PeriodType.Always);
            Group = EZVIZ_GROUP;
            Vendor = DeviceVendor.EZVIZ_STRING;
            // Attaches the connection and status handlers last, once the status and level have
            // been copied from the device.
            SubscribeToConnectionStatus = true;
        } //EZVIZ

        /// <summary>
        /// Logs in to the cloud account instead of a single device. The resulting object is only a
        /// holder for the account device used by GetEzvizDevices.
        /// </summary>
        public DeviceViewModel(string anAppKey, string aSecretKey) : this()
        {   //LOGIN EZVIZ
            Vendor = DeviceVendor.EZVIZ_STRING;
            theDevice = DeviceManager.Login(anAppKey, aSecretKey);
            // A device that reports a known status still counts as unknown when its LoginId is -1;
            // an unknown device maps its own status through the table.
            if (theDevice.Status != Device.DeviceStatus.UNKNOWN_DEVICE)
                Status = theDevice.LoginId != -1 ? DeviceStatus.Statuses[(int)theDevice.Status] : DeviceStatus.UNKNOWN_DEVICE;
            else
                Status = DeviceStatus.Statuses[(int)theDevice.Status];
            // Marking the account holder as destroyed keeps CheckStatus, CheckDeviceTime,
            // ReinitDevice and CheckConnectivity from acting on it.
            theIsDestroyed = true;
        }

        /// <summary>
        /// Stores the entered fields at once and creates the device on a background task, so the
        /// constructor returns while the connection attempt is still running. Until that task
        /// assigns theDevice, the subscription setters and IsArmed do nothing.
        /// </summary>
        public DeviceViewModel(string aFriendlyName, string aDeviceID, string anIpAddress, int aPort, string anUsername,
            string aPassword, string aGroup, string aNotes, PeriodViewModel aPeriod, int anRTSPPort, string aSecretKey) : this()
        {
            FriendlyName = aFriendlyName;
            DeviceID = aDeviceID;
            IPAddr = anIpAddress;
            Username = anUsername;
            Password = aPassword;
            SecretKey = aSecretKey;
            Group = aGroup;
            Notes = aNotes;
            Port = aPort;
            RTSPPort = anRTSPPort;

            Task.Run(() =>   //The long run, activity that lasts more time than the program execution, should not be assigned to the main thread!
            {
                // ReinitDevice checks the same flag, so a reinit that starts during this creation
                // is skipped instead of creating a second device.
                if (!theIsTryingToCreateDevice)
                {
                    theIsTryingToCreateDevice = true;
                    try
                    {
                        theDevice = DeviceManager.CreateDevice(IPAddr, Port, Username, Password, RTSPPort);
                        // Port, vendor and the cloud and shared flags are taken from the created
                        // device, so the stored port can differ from the one the user entered.
                        Port = theDevice.Port;
                        Vendor = theDevice.Vendor;
                        IsCloud = theDevice.IsCloud;
                        IsShared = theDevice.IsShared;
                        SDMLogger.Info(nameof(DeviceViewModel), $"UNKNOWN DEVICE {IPAddr} {friendlyName} IS TRYING TO CONNECT!");
                        if (theDevice.Status == Device.DeviceStatus.UNKNOWN_DEVICE)
                        {
                            SDMLogger.Info(nameof(DeviceViewModel), $"UNKNOWN DEVICE {IPAddr} {friendlyName} HAS FAILED ITS CONNECTION!");
                        }
                        else if (theDevice.Status == Device.DeviceStatus.NOT_WARNING)
                        {
                            // Only a device without warnings is handed to
                            // DeviceManager.ManageDevice; an unknown or warning device is kept but
                            // not managed.
                            DeviceManager.ManageDevice(theDevice);
                            SDMLogger.Info(nameof(DeviceViewModel), $"UNKNOWN DEVICE {IPAddr} {friendlyName} HAS CONNECTED SUCCESFULLY!");
                        }
                        Status = DeviceStatus.Statuses[(int)theDevice.Status];
                        ConnectivityLevel = theDevice.ConnLevel;
                        // The period is assigned only now, because its setter arms or disarms
                        // through theDevice and would do nothing while it was null.
                        AssignedPeriod = aPeriod;
                        // The matrix built here counts only analog alarm inputs; the VideoMatrix
                        // getter rebuilds it once the online device reports a different analog
                        // plus IP total.
                        if (theDevice.NumAlarmInputs > 0)
                        {
                            VideoMatrix = new AlarmInVideoMatrix(theDevice.NumAlarmInputs, theDevice.NumAnalogChannels, theDevice.NumIPChannels);
                        }

                        // Turning on the two subscriptions attaches the handlers to the new
                        // device; the other event types stay off unless enabled later.
                        SubscribeToConnectionStatus = true;
                        SubscribeToAlarmIn = true;
                        // Raised after the handlers are attached, so the initial connection level
                        // and any warning status pass through this view model to its listeners.
                        theDevice.RaiseConnectionEvent(theDevice.ConnLevel);
                        if (theDevice.Status != Device.DeviceStatus.NOT_WARNING)
                        {
                            theDevice.RaiseStatusEvent(theDevice.Status);
                        }
                    }
                    catch (Exception ex)
                    {
                        SDMLogger.Error(nameof(DeviceViewModel), $"FAILED CREATING DEVICE: {ex.StackTrace}");
                    }
                    // Cleared after the catch, so a failed creation does not block later calls to
                    // ReinitDevice.
                    theIsTryingToCreateDevice = false;
                }
            });
        }

        /// <summary>
        /// Reads the device clock on a background task and returns at once; DeviceDate and
        /// DeviceTime update when the read completes. Destroyed devices and devices with any status
        /// other than NOT_WARNING are skipped.
        /// </summary>
        public void CheckDeviceTime()
        {
            Task.Run(() =>   //The long run, activity that lasts more time than the program execution, should not be assigned to the main thread!
            {
                try
                {
                    if (theDevice != null
                        && theIsDestroyed == false
                        && theDevice.Status == Device.DeviceStatus.NOT_WARNING)
                    {
                        // The stream key is set from SecretKey before the clock is read.
                        theDevice.SetStreamKey(SecretKey);
                        DeviceDate = theDevice.GetCurrentTime();
                        DeviceTime = DeviceDate.ToShortTimeString();
                    }
                }
                catch (Exception ex)
                {
                    SDMLogger.Error(nameof(DeviceViewModel), Resources.MessageFailedConnectivity + ex.StackTrace);
                }
            });
        }

        /// <summary>
        /// Lists the cloud devices of the logged-in account as new view models, one per run of
        /// consecutive entries with the same deviceId. The account device's access token and
        /// session id go to every new view model, so theDevice must be set; the login constructor
        /// sets it from DeviceManager.Login. On failure the error is logged and whatever was built
        /// so far is returned.
        /// </summary>
        public List<DeviceViewModel> GetEzvizDevices()
        {
            List<DeviceViewModel> eZVIZDevices = new List<DeviceViewModel>();
            try
            {
                List<EzvizDeviceInfo> ezvizDeviceInfo = new List<EzvizDeviceInfo> ();
                ezvizDeviceInfo = DeviceManager.GetEzvizDevices(theDevice);
                if (ezvizDeviceInfo.Count > 0)
                {
                    // Emits the last entry of each run when the id changes. For ids A, A, B, C, C:
                    // at k = 2 entry 1 (A) is added, at k = 3 entry 2 (B), and after the loop
                    // entry 4 (C), giving three view models. Only neighbouring duplicates merge,
                    // so A, B, A gives three.
                    string anId = ezvizDeviceInfo[0].deviceId;
                    for (int k = 0; k < ezvizDeviceInfo.Count; k++)
                    {
                        if (ezvizDeviceInfo[k].deviceId != anId)
                        {
                            eZVIZDevices.Add(new DeviceViewModel(theDevice.AccessTokenStr, ezvizDeviceInfo[k - 1].deviceName, ezvizDeviceInfo[k - 1].deviceId, ezvizDeviceInfo[k - 1].deviceSerial, ezvizDeviceInfo[k - 1].isShared, theDevice.SessionIdStr, ""));
                            anId = ezvizDeviceInfo[k].deviceId;
                        }
                    }
                    // The final run never meets a change of id inside the loop, so its last entry
                    // is added here; an empty list skips the whole block and returns an empty
                    // result.
                    eZVIZDevices.Add(new DeviceViewModel(theDevice.AccessTokenStr, ezvizDeviceInfo[ezvizDeviceInfo.Count-1].deviceName, ezvizDeviceInfo[ezvizDeviceInfo.Count - 1].deviceId, ezvizDeviceInfo[ezvizDeviceInfo.Count - 1].deviceSerial, ezvizDeviceInfo[ezvizDeviceInfo.Count - 1].isShared, theDevice.SessionIdStr, "")); 
                }
            }
            catch (Exception ex)
            {
                SDMLogger.Error(nameof(DeviceViewModel), $"FAILED GETTING LIST OF EZVIZ DEVICES: {ex.StackTrace}");
            }

            return eZVIZDevices;
        }

        /// <summary>
        /// Passes straight through to the device's own status check, skipping destroyed instances
        /// and logging, not rethrowing, any failure.
        /// </summary>
        public void CheckStatus()
        {
            if (theIsDestroyed == false
                && theDevice != null)
            {
                try
                {
                    theDevice.CheckStatus();
                }
                catch (Exception ex)
                {
                    SDMLogger.Error(nameof(DeviceViewModel), $"FAILED DEVICE STATUS FOR: {theDevice.Address}, {ex.StackTrace}");
                }
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void AssignedPeriodChanged(object sender, PropertyChangedEventArgs args)
        {
            OnPropertyChanged("AssignedPeriod");
        }

        /// <summary>
        /// Status events pass only while connection-status subscription is on, and then only when
        /// the device is armed or its status is not NOT_WARNING, so an unarmed device still reports
        /// warnings.
        /// </summary>
        private void StatusEventHandler(object sender, StatusEventArgs args)
        {
            if (!subscribeToConnectionStatus)
                return;

            if (isArmed || !Status.Equals(Device.DeviceStatus.NOT_WARNING))
            {
                StatusEvent?.Invoke(this, args);
            }
        }

        /// <summary>
        /// The level is copied whenever connection-status subscription is on, even when the event
        /// is not forwarded; forwarding follows the same armed-or-warning rule as status events.
        /// </summary>
        private void ConnectionEventHandler(object sender, ConnectionEventArgs args)
        {
            if (!subscribeToConnectionStatus)
                return;

            ConnectivityLevel = args.ConnectivityLevel;
            if (isArmed || !Status.Equals(Device.DeviceStatus.NOT_WARNING))
            {
                ConnectionEvent?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Records clips for the raised entries of a non-alarm event and returns the arguments to
        /// forward. With no raised entry, or when the device is not armed, nothing is recorded and
        /// the original args come back unchanged, so the event is still raised without video.
        /// Otherwise each raised entry gets its own single-entry arguments, recorded one after
        /// another, and the object returned is the one built for the last raised entry together
        /// with its clips.
        /// </summary>
        private async Task<GenericEventArgs> RiseNotificationEventVideo(GenericEventArgs args)
        {
            List<Tuple<int, bool, int>> aListTemp = args.Changeset.Where(c => c.Item2).ToList();

            if (aListTemp.Count > 0 && isArmed == true)
            {
                foreach (Tuple<int, bool, int> alarm in aListTemp)
                {
                    Tuple<int, bool, int> Objeto = new Tuple<int, bool, int>(alarm.Item1, alarm.Item2, alarm.Item3);
                    // Single-entry arguments are needed because DownloadVideoAndAttachAsync reads
                    // Changeset[0].Item3 for the clip it downloads.
                    args = new GenericEventArgs(new List<Tuple<int, bool, int>> { Objeto });
                    await SaveVideoToDiskAsync(args);
                }
            }
            return args;

        }

        /// <summary>
        /// Forwards alarm-input events only while subscribed, online and armed. Each raised entry
        /// becomes its own event with single-entry arguments, and all entries of one call share a
        /// fresh id. An input with no selected channel raises no AlarmEvent at all.
        /// </summary>
        private async void AlarmEventHandler(object sender, GenericEventArgs args, string alarmUniqueID)
        {
            if (!subscribeToAlarmIn || theDevice.ConnLevel != Device.ConnectivityLevel.ONLINE)
                return;

            var aListTemp = args.Changeset.Where(c => c.Item2).ToList();

            // The incoming id is replaced, so listeners see a new GUID for every device event,
            // shared by all the entries it raised.
            alarmUniqueID = Guid.NewGuid().ToString();

            if (aListTemp.Count > 0 && isArmed == true)
            {

                foreach (Tuple<int, bool, int> alarm in aListTemp)
                {
                    GenericEventArgs argsfinal = args;
                    // Item1 is the 1-based alarm input number; the getter may rebuild the matrix
                    // before the lookup, as described on VideoMatrix.
                    var avm = VideoMatrix.GetAlarmInVideo(alarm.Item1);
                    if (avm.ChannelsSelected.Where(selected => selected).ToArray().Length != 0)
                    {
                        Tuple<int, bool, int> Objeto = new Tuple<int, bool, int>(alarm.Item1, alarm.Item2, alarm.Item3);

                        argsfinal = new GenericEventArgs(new List<Tuple<int, bool, int>> { Objeto });

                        // With the setting off, the clips are recorded first and the event is
                        // raised once with them attached. With it on, the event is raised
                        // immediately, then again with the same arguments after the clips have
                        // been attached.
                        if (Settings.Default.EnabledAlarmAndVideoAsync == false)
                        {
                            await SaveVideoToDiskAsync(avm.ChannelsSelected, argsfinal);

                            var handler = AlarmEvent;
                            handler?.Invoke(this, argsfinal, alarmUniqueID);
                        }
                        else
                        {
                            // Both raises pass the same object and the same id, so a listener can
                            // match the second raise, which carries the videos, to the first.
                            var handler = AlarmEvent;
                            handler?.Invoke(this, argsfinal, alarmUniqueID);

                            await SaveVideoToDiskAsync(avm.ChannelsSelected, argsfinal);

                            var handler1 = AlarmEvent;
                            handler1?.Invoke(this, argsfinal, alarmUniqueID);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passed on without video, but only while subscribed and online.
        /// </summary>
        private void HardDiskErrorEventHandler(object sender, HardDiskEventArgs args)
        {
            if (!subscribeToHDDEvent || theDevice.ConnLevel != Device.ConnectivityLevel.ONLINE)
                return;

            HardDiskEvent?.Invoke(this, args);
        }

        private void VideoLossEventHandler(object sender, GenericEventArgs args)
        {
            if (!subscribeToVideoLoss || theDevice.ConnLevel != Device.ConnectivityLevel.ONLINE)
                return;

            VideoLossEvent?.Invoke(this, args);
        }

        /// <summary>
        /// Same flow as the alarm handler, except that the event is raised even when the device is
        /// not armed (only the recording depends on arming), and the channels come from the event's
        /// own entries rather than from VideoMatrix. In asynchronous mode the second raise carries
        /// the arguments returned by RiseNotificationEventVideo, which can be a different object
        /// from the first.
        /// </summary>
        private async void VideoMaskingEventHandler(object sender, GenericEventArgs args, string alarmUniqueID)
        {
            if (!subscribeToVideoMasking || theDevice.ConnLevel != Device.ConnectivityLevel.ONLINE)
                return;
            alarmUniqueID = Guid.NewGuid().ToString();
            if (Settings.Default.EnabledAlarmAndVideoAsync == false)
            {
                args = await RiseNotificationEventVideo(args);
                var handler = VideoMaskingEvent;
                handler?.Invoke(this, args, alarmUniqueID);
            }
            else
            {
                var handler = VideoMaskingEvent;
                handler?.Invoke(this, args, alarmUniqueID);
                args = await RiseNotificationEventVideo(args);
                var handler1 = VideoMaskingEvent;
                handler1?.Invoke(this, args, alarmUniqueID);
            }

        }

        /// <summary>
        /// Same flow as VideoMaskingEventHandler, for motion detection.
        /// </summary>
        private async void MotionDetectionEventHandler(object sender, GenericEventArgs args, string alarmUniqueID)
        {
            if (!subscribeToMotionDetection || theDevice.ConnLevel != Device.ConnectivityLevel.ONLINE)
                return;
            alarmUniqueID = Guid.NewGuid().ToString();
            if (Settings.Default.EnabledAlarmAndVideoAsync == false)
            {
                args = await RiseNotificationEventVideo(args);
                var handler = MotionDetectionEvent;
                handler?.Invoke(this, args, alarmUniqueID);
            }
            else
            {
                var handler = MotionDetectionEvent;
                handler?.Invoke(this, args, alarmUniqueID);
                args = await RiseNotificationEventVideo(args);
                var handler1 = MotionDetectionEvent;
                handler1?.Invoke(this, args, alarmUniqueID);
            }
        }

        /// <summary>
        /// Same flow as VideoMaskingEventHandler, for line crossing.
        /// </summary>
        private async void LineCrossingEventHandler(object sender, GenericEventArgs args, string alarmUniqueID)
        {
            if (!subscribeToLineCrossing || theDevice.ConnLevel != Device.ConnectivityLevel.ONLINE)
                return;
            alarmUniqueID = Guid.NewGuid().ToString();
            if (Settings.Default.EnabledAlarmAndVideoAsync == false)
            {
                args = await RiseNotificationEventVideo(args);
                var handler = LineCrossingEvent;
                handler?.Invoke(this, args, alarmUniqueID);
            }
            else
            {
                var handler = LineCrossingEvent;
                handler?.Invoke(this, args, alarmUniqueID);
                args = await RiseNotificationEventVideo(args);
                var handler1 = LineCrossingEvent;
                handler1?.Invoke(this, args, alarmUniqueID);
            }
        }

        /// <summary>
        /// Same flow as VideoMaskingEventHandler, for entering a region.
        /// </summary>
        private async void EnterRegionEventHandler(object sender, GenericEventArgs args, string alarmUniqueID)
        {
            if (!subscribeToEnterRegion || theDevice.ConnLevel != Device.ConnectivityLevel.ONLINE)
                return;
            alarmUniqueID = Guid.NewGuid().ToString();
            if (Settings.Default.EnabledAlarmAndVideoAsync == false)
            {
                args = await RiseNotificationEventVideo(args);
                var handler = EnterRegionEvent;
                handler?.Invoke(this, args, alarmUniqueID);
            }
            else
            {
                var handler = EnterRegionEvent;
                handler?.Invoke(this, args, alarmUniqueID);
                args = await RiseNotificationEventVideo(args);
                var handler1 = EnterRegionEvent;
                handler1?.Invoke(this, args, alarmUniqueID);
            }
        }

        /// <summary>
        /// Same flow as VideoMaskingEventHandler, for leaving a region.
        /// </summary>
        private async void ExitRegionEventHandler(object sender, GenericEventArgs args, string alarmUniqueID)
        {
            if (!subscribeToExitRegion || theDevice.ConnLevel != Device.ConnectivityLevel.ONLINE)
                return;
            alarmUniqueID = Guid.NewGuid().ToString();
            if (Settings.Default.EnabledAlarmAndVideoAsync == false)
            {
                args = await RiseNotificationEventVideo(args);
                var handler = ExitRegionEvent;
                handler?.Invoke(this, args, alarmUniqueID);
            }
            else
            {
                var handler = ExitRegionEvent;
                handler?.Invoke(this, args, alarmUniqueID);
                args = await RiseNotificationEventVideo(args);
                var handler1 = ExitRegionEvent;
                handler1?.Invoke(this, args, alarmUniqueID);
            }
        }

        /// <summary>
        /// Same flow as VideoMaskingEventHandler, for intrusion.
        /// </summary>
        private async void IntrusionEventHandler(object sender, GenericEventArgs args, string alarmUniqueID)
        {
            if (!subscribeToIntrusion || theDevice.ConnLevel != Device.ConnectivityLevel.ONLINE)
                return;
            alarmUniqueID = Guid.NewGuid().ToString();
            if (Settings.Default.EnabledAlarmAndVideoAsync == false)
            {
                args = await RiseNotificationEventVideo(args);
                var handler = IntrusionEvent;
                handler?.Invoke(this, args, alarmUniqueID);
            }
            else
            {
                var handler = IntrusionEvent;
                handler?.Invoke(this, args, alarmUniqueID);
                args = await RiseNotificationEventVideo(args);
                var handler1 = IntrusionEvent;
                handler1?.Invoke(this, args, alarmUniqueID);
            }
        }

        /// <summary>
        /// Records one clip per selected channel of an alarm input and returns when all of them are
        /// attached to args; the index into aChannelsSelected is the channel number.
        /// </summary>
        private async Task SaveVideoToDiskAsync(List<bool> aChannelsSelected, GenericEventArgs args)
        {
            DateTime aStartTime = DateTime.MinValue;
            DateTime aStopTime = DateTime.MinValue;
            try
            {
                // The window is centred on the device clock: a reading of 12:00:00 gives 11:59:50
                // to 12:00:10. A MinValue reading leaves the start at MinValue while the stop
                // becomes MinValue plus 10 s; an exception leaves both at MinValue.
                DateTime videoStart = theDevice.GetCurrentTime();
                if (videoStart != DateTime.MinValue)
                {
                    aStartTime = videoStart.AddSeconds(-PRE_ALARM_SECS);
                }
                if (videoStart != DateTime.MaxValue)
                {
                    aStopTime = videoStart.AddSeconds(POST_ALARM_SECS);
                }
            }
            catch (Exception ex)
            {
                SDMLogger.Error(nameof(DeviceViewModel), $"FAILED SAVING VIDEO TO DISK: {theDevice.Address}, {ex.StackTrace}");
            }
            List<Task> aVideoGrabbingTasks = new List<Task>();
            for (int aChannelNumber = 0; aChannelNumber < aChannelsSelected.Count; aChannelNumber++)
            {
                if (aChannelsSelected[aChannelNumber])
                {
                    // A copy of the loop variable, so each queued task records its own channel
                    // rather than the last index.
                    int aChannelToProcess = aChannelNumber;

                    // Channel 0 is always captured live. Other channels are also captured live
                    // when the device cannot record an extra stream and the
                    // RecordLiveIfSubstreamDownloadIsNotSupported setting is on; all the rest are
                    // downloaded for the time window.
                    if (aChannelToProcess == 0 || (theDevice.SupportsExtraStreamRecording == false && Settings.Default.RecordLiveIfSubstreamDownloadIsNotSupported))
                    {
                        try
                        {
                            aVideoGrabbingTasks.Add(Task.Run(async () =>
                            {
                                await SaveLiveVideoAndAttachAsync(aChannelToProcess, args);
                            }));
                        }
                        catch (Exception ex)
                        {
                            SDMLogger.Error(nameof(DeviceViewModel), $"FAILED SAVING VIDEO TO DISK: {theDevice.Address}, {ex.StackTrace}");
                        }
                    }
                    else
                    {
                        // With parallel support the downloads are queued as tasks and awaited
                        // together at the end; without it each download is awaited here, so the
                        // channels download one after another.
                        if (theDevice.SupportsParallelDownloads)
                        {
                            try
                            {
                                aVideoGrabbingTasks.Add(Task.Run(async () =>
                                {
                                    await DownloadVideoAndAttachAsync(aChannelToProcess, aStartTime, aStopTime, args);
                                }));
                            }
                            catch (Exception ex)
                            {
                                SDMLogger.Error(nameof(DeviceViewModel), $"FAILED SAVING VIDEO TO DISK: {theDevice.Address}, {ex.StackTrace}");
                            }
                        }
                        else
                        {
                            try
                            {
                                await DownloadVideoAndAttachAsync(aChannelToProcess, aStartTime, aStopTime, args);
                            }
                            catch (Exception ex)
                            {
                                SDMLogger.Error(nameof(DeviceViewModel), $"FAILED SAVING VIDEO TO DISK: {theDevice.Address}, {ex.StackTrace}");
                            }
                        }
                    }
                }
            }
            // Exceptions thrown inside a queued task are not caught by the try blocks around
            // Task.Run; they surface from this await and are logged here.
            try
            {
                await Task.WhenAll(aVideoGrabbingTasks);
            }
            catch (Exception ex)
            {
                SDMLogger.Error(nameof(DeviceViewModel), $"FAILED SAVING VIDEO TO DISK: {theDevice.Address}, {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Records clips for the channels named in a non-alarm event: each raised entry's Item1 is
        /// the channel number. Apart from that it follows the overload above, except that downloads
        /// also require the device to report at least one disk.
        /// </summary>
        private async Task SaveVideoToDiskAsync(GenericEventArgs args)
        {
            DateTime aStartTime = DateTime.MinValue;
            DateTime aStopTime = DateTime.MinValue;
            try
            {
                DateTime videoStart = theDevice.GetCurrentTime();
                if (videoStart != DateTime.MinValue)
                {
                    aStartTime = videoStart.AddSeconds(-PRE_ALARM_SECS);
                }
                if (videoStart != DateTime.MaxValue)
                {
                    aStopTime = videoStart.AddSeconds(POST_ALARM_SECS);
                }
            }
            catch (Exception ex)
            {
                SDMLogger.Error(nameof(DeviceViewModel), $"FAILED SAVING VIDEO TO DISK: {theDevice.Address}, {ex.StackTrace}");
            }

            List<Task> aVideoGrabbingTasks = new List<Task>();
            foreach (var aListTemp in args.Changeset)
            {
                if (aListTemp.Item2)
                {
                    int aChannelToProcess = aListTemp.Item1;
                    if (aChannelToProcess == 0 || (theDevice.SupportsExtraStreamRecording == false && Settings.Default.RecordLiveIfSubstreamDownloadIsNotSupported))
                    {
                        try
                        {
                            aVideoGrabbingTasks.Add(Task.Run(async () =>
                            {
                                await SaveLiveVideoAndAttachAsync(aChannelToProcess, args);
                            }));
                        }
                        catch (Exception ex)
                        {
                            SDMLogger.Error(nameof(DeviceViewModel), $"FAILED SAVING VIDEO TO DISK: {theDevice.Address}, {ex.StackTrace}");
                        }
                    }
                    else if (theDevice.NumDisks > 0)
                    {
                        // Reached only when the device reports disks; a raised channel on a
                        // diskless device that is not captured live gets no clip.
                        if (theDevice.SupportsParallelDownloads)
                        {
                            try
                            {
                                aVideoGrabbingTasks.Add(Task.Run(async () =>
                                {
                                    await DownloadVideoAndAttachAsync(aChannelToProcess, aStartTime, aStopTime, args);
                                }));
                            }
                            catch (Exception ex)
                            {
                                SDMLogger.Error(nameof(DeviceViewModel), $"FAILED SAVING VIDEO TO DISK: {theDevice.Address}, {ex.StackTrace}");
                            }
                        }
                        else
                        {
                            try
                            {
                                await DownloadVideoAndAttachAsync(aChannelToProcess, aStartTime, aStopTime, args);
                            }
                            catch (Exception ex)
                            {
                                SDMLogger.Error(nameof(DeviceViewModel), $"FAILED SAVING VIDEO TO DISK: {theDevice.Address}, {ex.StackTrace}");
                            }
                        }
                    }
                }
            }
            try
            {
                await Task.WhenAll(aVideoGrabbingTasks);
            }
            catch (Exception ex)
            {
                SDMLogger.Error(nameof(DeviceViewModel), $"FAILED SAVING VIDEO TO DISK: {theDevice.Address}, {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Shared by all instances, used for random temporary file names. Random.Shared is safe to
        /// call from the parallel save and download tasks.
        /// </summary>
        private static Random theRandom = Random.Shared;

        /// <summary>
        /// Records live video to a temporary file for the whole clip window and attaches it. When
        /// the device does not start the save, nothing is attached.
        /// </summary>
        private async Task SaveLiveVideoAndAttachAsync(int aChannelNumber, GenericEventArgs args)
        {
            CreateVideoFolder();
            // Values below 0x10000000 always fit in seven hex digits, and X7 pads smaller ones
            // with zeros, so every name is seven characters long.
            string aFilename = $"{theRandom.Next(0x10000000):X7}";
            var aFullPath = Path.Combine(Globals.VIDEO_TEMP_FOLDER, aFilename);

            Tuple<int, string> aVideoSaveDetails = theDevice.StartLiveVideoSave(aChannelNumber, aFullPath, false);

            if (aVideoSaveDetails != null)
            {
                // Waits 20 s in total, PRE_ALARM_SECS plus POST_ALARM_SECS, because a live save
                // can only cover the time after it starts.
                await Task.Delay(POST_ALARM_SECS * 1000 + PRE_ALARM_SECS * 1000);   //WAIT FOR THE LIVE VIDEO TO BE SAVED ACCORDING TO A GIVEN PERIOD OF TIME OR EVENT
                theDevice.StopLiveVideoSave(aVideoSaveDetails.Item1);
                // The attached path is the one returned by the device, which may differ from
                // aFullPath.
                args.AttachVideo(new Tuple<int, string>(aChannelNumber, aVideoSaveDetails.Item2));
            }
        }

        /// <summary>
        /// Downloads the stored clip for one channel and attaches it. While a download handle
        /// exists, it polls progress and then stops the download; the path is attached whenever the
        /// device returned details at all.
        /// </summary>
        private async Task DownloadVideoAndAttachAsync(int aChannelNumber, DateTime aStartTime, DateTime aStopTime, GenericEventArgs args)
        {
            CreateVideoFolder();
            string aFilename = $"{theRandom.Next(0x10000000):X7}";
            var aFullPath = Path.Combine(Globals.VIDEO_TEMP_FOLDER, aFilename);

            // The device call below overwrites this value, so a null result skips both the polling
            // and the attachment.
            Tuple<int, string> aVideoDownloadDetails = Tuple.Create(-1, $"{aFullPath}{".mp4"}");

            // The event's first entry supplies the last integer argument, which is why callers
            // pass single-entry arguments; RTSP port and pre-alarm seconds go along as well.
            aVideoDownloadDetails = await theDevice.DownloadVideoAsync(aChannelNumber, aStartTime, aStopTime, aFullPath, false, PRE_ALARM_SECS, rtspPort, args.Changeset[0].Item3, true);

            if (aVideoDownloadDetails != null && aVideoDownloadDetails.Item1 != UNINITIALIZED)
            {
                await Task.Delay(5000);  //EXTRA 5 SECS OF WAITING THE DOWNLOAD SINCE THERE ARE SOME ISSUES WITH VIDEOS THAT ARE NOT IMMEDIATELY AVAILABLE ON THE NVR AND THEREFORE CANNOT BE FOUND

                int i = 0;
                int tries = 0;
                // Polls every 5 s, at most 5 times, and stops early once progress reaches 0x64.
                // The worst case is 5 s of initial delay plus 5 × 5 s, so 30 s pass before
                // StopDownload, then 1 s more.
                do
                {
                    await Task.Delay(5000);
                    i = theDevice.GetDownloadProgress(aVideoDownloadDetails.Item1, aStartTime, aStopTime);
                    tries++;
                }
                while (i < 0x64 && tries < 5);

                // The download is stopped even when progress never reached 0x64, so the attached
                // file may hold only part of the window.
                theDevice.StopDownload(aVideoDownloadDetails.Item1, aVideoDownloadDetails.Item2);
                await Task.Delay(1000);
            }
            if (aVideoDownloadDetails != null)
            {
                args.AttachVideo(new Tuple<int, string>(aChannelNumber, aVideoDownloadDetails.Item2));
            }
        }

        /// <summary>
        /// Tears the device down and blocks further reconnection until BuildDevice runs. isManually
        /// is stored in IsDisconnected, which makes ReinitDevice and CheckConnectivity skip this
        /// device as well.
        /// </summary>
        public void DestroyDevice(bool isManually = false)
        {
            // The handlers are detached before the device is deleted, while theDevice still refers
            // to it, so the deleted device no longer holds this view model's handlers.
            UnsubscribeEvents();
            DeviceManager.DeleteDevice(theDevice);
            theIsDestroyed = true;
            theIsTryingToCreateDevice = false;
            IsDisconnected = isManually;
            UnknownDeviceReconnectTry = UNINITIALIZED;
            theWarnOnReconnectTry = UNINITIALIZED;
            // Setting UNKNOWN_DEVICE raises no status event, so no call reaches the deleted device
            // here; the level change to UNKNOWN stamps LastUpdateDatetime.
            Status = DeviceStatus.UNKNOWN_DEVICE;
            ConnectivityLevel = ConnectivityLevels.UNKNOWN;
            // theDevice still refers to the deleted device, so if the view model was armed, the
            // setter disarms that object.
            IsArmed = false;
            IsShared = false;
        }

        /// <summary>
        /// Detaches only the handlers whose flag is on, which matches what the setters and
        /// ReinitDevice attached; the flags themselves stay set so a later ReinitDevice attaches
        /// the same set again.
        /// </summary>
        public void UnsubscribeEvents()
        {
            if (theDevice != null)
            {
                if (subscribeToConnectionStatus)
                {
                    theDevice.ConnectionEvent -= connectionEventHandler;
                    theDevice.StatusEvent -= statusEventHandler;
                }
                if (subscribeToAlarmIn)
                {
                    theDevice.AlarmEvent -= alarmEventHandler;
                }
                if (subscribeToHDDEvent)
                {
                    theDevice.HardDiskEvent -= hardDiskEventHandler;
                }
                if (subscribeToVideoLoss)
                {
                    theDevice.VideoLossEvent -= videoLossEventHandler;
                }
                if (subscribeToVideoMasking)
                {
                    theDevice.VideoMaskingEvent -= videoMaskingEventHandler;
                }
                if (subscribeToMotionDetection)
                {
                    theDevice.MotionDetectionEvent -= motionDetectionEventHandler;
                }
                if (subscribeToLineCrossing)
                {
                    theDevice.LineCrossingEvent -= lineCrossingEventHandler;
                }
                if (subscribeToEnterRegion)
                {
                    theDevice.EnterRegionEvent -= enterRegionEventHandler;
                }
                if (subscribeToExitRegion)
                {
                    theDevice.ExitRegionEvent -= exitRegionEventHandler;
                }
                if (subscribeToIntrusion)
                {
                    theDevice.IntrusionEvent -= intrusionEventHandler;
                }
            }
        }

        /// <summary>
        /// Clears the destroyed and disconnected states, resets both counters and the creation
        /// flag, then reconnects. auto becomes ReinitDevice's notification flag.
        /// </summary>
        public void BuildDevice(bool auto = true)
        {
            // Disarming first means the old device is disarmed before ReinitDevice replaces it;
            // the new device is re-armed from the assigned period.
            IsArmed = false;
            theIsDestroyed = false;
            IsDisconnected = false;
            UnknownDeviceReconnectTry = 0;
            theWarnOnReconnectTry = 0;
            theIsTryingToCreateDevice = false;
            ReinitDevice(auto);
        }

        /// <summary>
        /// Replaces the live device with a freshly created one, or for vendors whose name starts
        /// with "e" or "E" only hands the existing device back to DeviceManager. Skipped while
        /// destroyed, disconnected or already creating. With aNotification set, the new connection
        /// level, and any warning status, are raised as events.
        /// </summary>
        public void ReinitDevice(bool aNotification = false)
        {
            if (theIsDestroyed == false && IsDisconnected == false)
            {
                if (!theIsTryingToCreateDevice)
                {
                    theIsTryingToCreateDevice = true;
                    SDMLogger.Info(nameof(DeviceViewModel), $"REINIT DEVICE {IPAddr} {friendlyName} IS TRYING TO CONNECT!");
                    SDMLogger.Info(nameof(DeviceViewModel), $"[REINIT-PROBE] ReinitDevice START | notification={aNotification} | warnTry={theWarnOnReconnectTry} | unknownTry={UnknownDeviceReconnectTry} | thread={Thread.CurrentThread.ManagedThreadId} | {friendlyName}");

                    if (!(Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase)))
                    {
                        if (theDevice != null)
                        {
                            // An empty snapshot from a failed device does not overwrite the last
                            // good one, so state survives several failed reconnects.
                            DeviceStateSnapshot aStateSnapshot = theDevice.ExportState();
                            if (!aStateSnapshot.IsEmpty)
                            {
                                theLastKnownState = aStateSnapshot;
                            }

                            // The order matters: disconnect, detach the handlers, then remove from
                            // DeviceManager, so the old device holds no handlers of this view
                            // model once it is gone.
                            theDevice.Disconnect();
                            UnsubscribeEvents();
                            DeviceManager.DeleteDevice(theDevice);

                            Status = DeviceStatus.UNKNOWN_DEVICE;
                            ConnectivityLevel = ConnectivityLevels.UNKNOWN;
                            IsArmed = false;
                            IsShared = false;
                        }
                        var aDevice = DeviceManager.CreateDevice(IPAddr, Port, Username, Password, RTSPPort);
                        if (aDevice.Status == Device.DeviceStatus.NOT_WARNING)
                        {
                            // The snapshot is imported only into a device without warnings;
                            // theLastKnownState is null until a non-empty state has been exported.
                            aDevice.ImportState(theLastKnownState);
                            SDMLogger.Info(nameof(DeviceViewModel), $"[REINIT-PROBE] ReinitDevice state restored={theLastKnownState != null} | {friendlyName}");
                        }

                        theDevice = aDevice;

                        // The attempt count stops at UNKNOWN_DEVICE_RECONNECT_TRY;
                        // CheckConnectivity destroys the device once it reaches that value.
                        if (theDevice.Status == Device.DeviceStatus.UNKNOWN_DEVICE)
                        {
                            if (UnknownDeviceReconnectTry < UNKNOWN_DEVICE_RECONNECT_TRY)
                            {
                                UnknownDeviceReconnectTry++;
                                SDMLogger.Info(nameof(DeviceViewModel), $"REINIT DEVICE {IPAddr} {friendlyName} IS TRYING TO CONNECT! ATTEMPT: {UnknownDeviceReconnectTry}");
                            }
                        }
                        else
                        {
                            Port = theDevice.Port;
                            IsCloud = theDevice.IsCloud;
                            Vendor = theDevice.Vendor;
                            Status = DeviceStatus.Statuses[(int)theDevice.Status];
                            ConnectivityLevel = theDevice.ConnLevel;
                            IsShared = theDevice.IsShared;
                            // These two statuses advance the warn counter here as well as in
                            // CheckConnectivity, which brings the next rebuild every 25 counts
                            // closer.
                            if (theDevice.Status == Device.DeviceStatus.MAXIMUM_CHANNEL_EXCEEDED || theDevice.Status == Device.DeviceStatus.MAXIMUM_SEMAPHORE_EXCEEDED)
                            {
                                theWarnOnReconnectTry++;
                            }
                            // Connection and status handlers are attached for any known device,
                            // including one with warnings, so its status changes still reach
                            // listeners.
                            if (subscribeToConnectionStatus)
                            {
                                theDevice.ConnectionEvent += connectionEventHandler;
                                theDevice.StatusEvent += statusEventHandler;
                            }
                            // The event handlers, the arming and the DeviceManager hand-off apply
                            // only to a device connected without warnings; a device with warnings
                            // reports only its connection and status.
                            if (theDevice.Status == Device.DeviceStatus.NOT_WARNING)
                            {
                                DeviceManager.ManageDevice(theDevice);
                                if (subscribeToAlarmIn)
                                {
                                    theDevice.AlarmEvent += alarmEventHandler;
                                }
                                if (subscribeToHDDEvent)
                                {
                                    theDevice.HardDiskEvent += hardDiskEventHandler;
                                }
                                if (subscribeToVideoLoss)
                                {
                                    theDevice.VideoLossEvent += videoLossEventHandler;
                                }
                                if (subscribeToVideoMasking)
                                {
                                    theDevice.VideoMaskingEvent += videoMaskingEventHandler;
                                }
                                if (subscribeToMotionDetection)
                                {
                                    theDevice.MotionDetectionEvent += motionDetectionEventHandler;
                                }
                                if (subscribeToLineCrossing)
                                {
                                    theDevice.LineCrossingEvent += lineCrossingEventHandler;
                                }
                                if (subscribeToEnterRegion)
                                {
                                    theDevice.EnterRegionEvent += enterRegionEventHandler;
                                }
                                if (subscribeToExitRegion)
                                {
                                    theDevice.ExitRegionEvent += exitRegionEventHandler;
                                }
                                if (subscribeToIntrusion)
                                {
                                    theDevice.IntrusionEvent += intrusionEventHandler;
                                }

                                IsArmed = AssignedPeriod.PeriodType == PeriodType.Always;

                                // The getter runs first and may rebuild an existing matrix; a new
                                // one is built here only when there is none and the device has
                                // analog alarm inputs.
                                if (VideoMatrix == null && theDevice.NumAlarmInputs > 0)
                                {
                                    VideoMatrix = new AlarmInVideoMatrix(theDevice.NumAlarmInputs, theDevice.NumAnalogChannels, theDevice.NumIPChannels);
                                }
                            }
                            // Any known status, with or without warnings, resets the
                            // unknown-device count.
                            UnknownDeviceReconnectTry = 0;
                        }
                        // Runs after the handlers are attached, so the raised events reach this
                        // view model's listeners.
                        if (theDevice.Status != Device.DeviceStatus.NOT_WARNING && aNotification)
                        {
                            theDevice.RaiseStatusEvent(theDevice.Status);
                        }
                        if (aNotification)
                        {
                            theDevice.RaiseConnectionEvent(theDevice.ConnLevel);
                        }
                    }
                    else if (Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Devices from "e" vendors are neither recreated nor reconnected here,
                        // only handed to DeviceManager again.
                        DeviceManager.ManageDevice(theDevice);
                    }
                    
                    // Only logs the outcome; an unknown device is retried from CheckConnectivity.
                    switch (theDevice.Status)
                    {
                        case Device.DeviceStatus.NOT_WARNING:
                            SDMLogger.Info(nameof(DeviceViewModel), $"DEVICE {IPAddr} {friendlyName} HAS CONNECTED SUCCESFULLY!");
                            break;
                        case Device.DeviceStatus.MAXIMUM_SEMAPHORE_EXCEEDED:
                        case Device.DeviceStatus.OFFLINE:
                            SDMLogger.Info(nameof(DeviceViewModel), $"OFFLINE DEVICE {IPAddr} {friendlyName} HAS FAILED ITS CONNECTION!");
                            break;
                        case Device.DeviceStatus.UNKNOWN_DEVICE:
                            SDMLogger.Info(nameof(DeviceViewModel), $"UNKNOWN DEVICE {IPAddr} {friendlyName} HAS FAILED ITS CONNECTION!");
                            break;
                        default:
                            SDMLogger.Info(nameof(DeviceViewModel), $"DEVICE {IPAddr} {friendlyName} HAS CONNECTED WITH SOME WARNINGS!");
                            break;
                    }
                    // Cleared after the whole attempt, so overlapping calls stay excluded until
                    // the log line has been written.
                    theIsTryingToCreateDevice = false;
                }
            }
        }

        /// <summary>
        /// Polls the device once and reacts to what it finds: it retries or destroys an unknown
        /// device, reports level changes, and rebuilds the device on a change back to online, after
        /// RESTART_DEVICE_TRY healthy cycles, or on every 25th warning cycle.
        /// </summary>
        public void CheckConnectivity()
        {
            //  DO NOT PUT THE CODE HERE IN TaskS/THREADS OF ANY KIND, DOING THAT WILL RETURN CONNECTIVITY ERROR FOR THE ALREADY LOGGED IN EZVIZ DEVICES
            if (Monitor.TryEnter(theConnectivityCheckLock))
            {
                try
                {
                    // A missing, destroyed or manually disconnected device is not polled at all.
                    if (theDevice != null
                        && theIsDestroyed == false
                        && IsDisconnected == false)
                    {
                        if (!(Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase)))
                        {
                            // With the count starting at 0, checks 1 to 10 each call ReinitDevice,
                            // and each failure raises the count by one; the 11th check finds 10
                            // and destroys the device.
                            if (theDevice.Status == Device.DeviceStatus.UNKNOWN_DEVICE)
                            {
                                if (UnknownDeviceReconnectTry < UNKNOWN_DEVICE_RECONNECT_TRY)
                                {
                                    ReinitDevice(false);
                                }
                                else
                                {
                                    SDMLogger.Info(nameof(DeviceViewModel), $"/!\\ ENDED TO TRY CONNECTION -> DESTROY: {FriendlyName} ==> {UnknownDeviceReconnectTry}/{UNKNOWN_DEVICE_RECONNECT_TRY} /!\\");
                                    // Passing false leaves IsDisconnected false, but DestroyDevice
                                    // also sets theIsDestroyed, so later calls skip the device
                                    // until BuildDevice runs.
                                    DestroyDevice(false);
                                }
                            }
                            else if (theDevice.Status == Device.DeviceStatus.NOT_WARNING)
                            {
                                // Counts healthy cycles toward the preventive rebuild; BuildDevice
                                // resets the count to 0.
                                theWarnOnReconnectTry++;
                                theDevice.CheckConnectivity();
                                SDMLogger.Info(nameof(DeviceViewModel), $"[REINIT-PROBE] cycle {theWarnOnReconnectTry}/{RESTART_DEVICE_TRY} | connLevel={theDevice.ConnLevel} | levelChanged={ConnectivityLevel != theDevice.ConnLevel} | {friendlyName}");
                                // A drop to offline is reported once: the level is copied, the
                                // event raised, and the device kept for later polls.
                                if (ConnectivityLevel != theDevice.ConnLevel && theDevice.ConnLevel == Device.ConnectivityLevel.OFFLINE)
                                {
                                    SDMLogger.Warning(nameof(DeviceViewModel), $"DEVICE {friendlyName} IS OFFLINE NOW!");
                                    ConnectivityLevel = theDevice.ConnLevel;
                                    theDevice.RaiseConnectionEvent(theDevice.ConnLevel);
                                }
                                else if (ConnectivityLevel != theDevice.ConnLevel && theDevice.ConnLevel == Device.ConnectivityLevel.ONLINE)
                                {
                                    SDMLogger.Info(nameof(DeviceViewModel), $"DEVICE {friendlyName} IS ALREADY ONLINE!");
                                    ConnectivityLevel = theDevice.ConnLevel;
                                    SDMLogger.Warning(nameof(DeviceViewModel), $"[REINIT-PROBE] BuildDevice(true) REASON=LEVEL_CHANGED_TO_ONLINE | cycle {theWarnOnReconnectTry} | {friendlyName}");
                                    // A return to online triggers a full rebuild with
                                    // notifications rather than only an update of the level.
                                    BuildDevice(true);
                                }
                                else if (theWarnOnReconnectTry == RESTART_DEVICE_TRY && theDevice.ConnLevel == Device.ConnectivityLevel.ONLINE)
                                {
                                    SDMLogger.Warning(nameof(DeviceViewModel), $"[REINIT-PROBE] BuildDevice(false) REASON=PREVENTIVE_RESTART | cycle {theWarnOnReconnectTry}/{RESTART_DEVICE_TRY} | {friendlyName}");
                                    BuildDevice(false);
                                }
                            }
                            else
                            {
                                // Devices with warnings are polled too, and an offline result is
                                // reported on every such cycle, not only when the level changes.
                                theDevice.CheckConnectivity();
                                if (theDevice.ConnLevel == Device.ConnectivityLevel.OFFLINE)
                                {
                                    SDMLogger.Warning(nameof(DeviceViewModel), $"DEVICE {friendlyName} IS OFFLINE NOW!");
                                    ConnectivityLevel = theDevice.ConnLevel;
                                    theDevice.RaiseConnectionEvent(theDevice.ConnLevel);
                                }
                                else if (ConnectivityLevel != theDevice.ConnLevel && theDevice.ConnLevel == Device.ConnectivityLevel.ONLINE)
                                {
                                    SDMLogger.Info(nameof(DeviceViewModel), $"DEVICE {friendlyName} IS ALREADY ONLINE!");
                                    ConnectivityLevel = theDevice.ConnLevel;
                                    theDevice.RaiseConnectionEvent(theDevice.ConnLevel);
                                }
                                // The counter starts at 0 and is skipped there, then climbs by one
                                // per cycle; when it reaches 25, on the 26th warning cycle after a
                                // reset, the device is rebuilt with notifications and the count
                                // starts over.
                                if (theWarnOnReconnectTry != 0 && theWarnOnReconnectTry % 25 == 0)
                                {
                                    SDMLogger.Warning(nameof(DeviceViewModel), $"[REINIT-PROBE] BuildDevice(true) REASON=WARN_COUNTER_25 | status={theDevice.Status} | {friendlyName}");
                                    theWarnOnReconnectTry = 0;
                                    BuildDevice(true);
                                }
                                else
                                {
                                    theWarnOnReconnectTry++;
                                }
                            }
                        }
                        else if (Vendor.StartsWith("e", StringComparison.CurrentCultureIgnoreCase))               //  Just try to update the devicesthat are from ezviz
                        {
                            // Cloud devices are only polled, and level changes reported; they are
                            // never rebuilt or destroyed here.
                            theDevice.CheckConnectivity();
                            if (ConnectivityLevel != theDevice.ConnLevel && theDevice.ConnLevel == Device.ConnectivityLevel.OFFLINE)
                            {
                                SDMLogger.Warning(nameof(DeviceViewModel), $"DEVICE {friendlyName} IS OFFLINE NOW!");
                                ConnectivityLevel = theDevice.ConnLevel;
                                theDevice.RaiseConnectionEvent(theDevice.ConnLevel);
                                // Returning from inside the try still runs the finally block, so
                                // the lock is released.
                                return;
                            }
                            if (ConnectivityLevel != theDevice.ConnLevel && theDevice.ConnLevel == Device.ConnectivityLevel.ONLINE)
                            {
                                SDMLogger.Info(nameof(DeviceViewModel), $"DEVICE {friendlyName} IS ALREADY ONLINE!");
                                ConnectivityLevel = theDevice.ConnLevel;
                                theDevice.RaiseConnectionEvent(theDevice.ConnLevel);
                            }
                        }
                    }
                }
                finally
                {
                    // Releases the lock taken by TryEnter even when a rebuild or poll throws.
                    Monitor.Exit(theConnectivityCheckLock);
                }
            }
        }
    }
}
