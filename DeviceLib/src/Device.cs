/*
 * Abstract base for device drivers that holds connection settings and capability counts, exposes
 * typed events with Raise helpers, and turns per-channel byte status arrays into changesets of
 * (index, active, page bit) tuples. A diff compares a stored array against an incoming snapshot
 * but never writes to either array; only CommitState copies the incoming values into the stored
 * array. The diff therefore has to run before CommitState, because once the arrays match it
 * returns an empty list. ExportState copies the five stored arrays into a DeviceStateSnapshot, and
 * ImportState copies saved values back only into cells that still hold the 99 sentinel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DeviceLib.Common;
using DeviceLib.Events;
using DeviceLib.Utils;
using SDM;

namespace DeviceLib
{
    /// <summary>
    /// Concrete devices set the protected properties, theDeviceInfo and the status arrays; the
    /// shared diff, commit and snapshot logic below reads them.
    /// </summary>
    public abstract class Device
    {
        #region Delegates

        /// <summary>
        /// Seven of these handlers carry an alarmUniqueID alongside the changeset. Connection, hard
        /// disk, status and video loss handlers take only the sender and their event args.
        /// </summary>
        public delegate void AlarmEventHandler(object aSender, GenericEventArgs anArgs, string alarmUniqueID);
        public delegate void ConnectionEventHandler(object aSender, ConnectionEventArgs anArgs);
        public delegate void EnterRegionEventHandler(object aSender, GenericEventArgs anArgs, string alarmUniqueID);
        public delegate void ExitRegionEventHandler(object aSender, GenericEventArgs anArgs, string alarmUniqueID);
        public delegate void HardDiskEventHandler(object aSender, HardDiskEventArgs anArgs);
        public delegate void IntrusionEventHandler(object aSender, GenericEventArgs anArgs, string alarmUniqueID);
        public delegate void LineCrossingEventHandler(object aSender, GenericEventArgs anArgs, string alarmUniqueID);
        public delegate void MotionDetectionEventHandler(object aSender, GenericEventArgs anArgs, string alarmUniqueID);
        public delegate void StatusEventHandler(object aSender, StatusEventArgs anArgs);
        public delegate void VideoLossEventHandler(object aSender, GenericEventArgs anArgs);
        public delegate void VideoMaskingEventHandler(object aSender, GenericEventArgs anArgs, string alarmUniqueID);
        #endregion Delegates

        #region Enumerations

        /// <summary>
        /// LAST is the starting value of theConnectionStatus, while the constructors start
        /// ConnLevel at UNKNOWN, so the two begin with different values.
        /// </summary>
        public enum ConnectivityLevel
        {
            UNKNOWN,
            ONLINE,
            OFFLINE,
            LAST,
            FUNCTIONAL
        }
        public enum DeviceStatus
        {
            EVERYTHING_OK,
            WRONG_CREDENTIALS,
            ACCOUNT_BLOCKED,
            DEVICE_OFFLINE,
            MAX_USERS,
            UNKNOWN_DEVICE,
            NOT_WARNING = EVERYTHING_OK,
            OFFLINE = DEVICE_OFFLINE,
            MAXIMUM_SEMAPHORE_EXCEEDED = MAX_USERS,
            MAXIMUM_CHANNEL_EXCEEDED = MAX_USERS
        }

        #endregion Enumerations

        #region Constants

        /// <summary>
        /// Marks a login or port that has not been set; the parameterless constructor uses it for
        /// both ports, and both constructors use it for LoginId.
        /// </summary>
        protected const int UNINITIALIZED = -1;
        protected const int DOWNLOAD_ASYNC_TRIES = 10;
        protected const int EVENT_OFF_WAIT = 2000;
        /// <summary>
        /// Sentinel cell value in the status arrays that the diff treats as "state not yet known".
        /// It is neither 0 nor 1, so it never looks like a real reading.
        /// </summary>
        public const byte UNKNOWN_STATUS = 99;

        #endregion Constants

        #region Private Nested Types

        /// <summary>
        /// Capability counts that the NumAlarmInputs through NumAlarmOutputs properties read. As a
        /// struct field it holds all zeros until a subclass assigns it.
        /// </summary>
        protected struct DeviceInfo
        {
            #region Public Fields

            public int NumAlarmInputs;
            public int NumIpAlarmInputs;
            public int NumDisks;
            public int NumAnalogChannels;
            public int NumIPChannels;
            public int NumAlarmOutputs;

            #endregion Public Fields

            #region Public Constructors

            public DeviceInfo(int numAlarmInputs, int numIpAlarmImputs, int numDisks, int numAnalogChannels, int numIPChannels, int numAlarmOutputs)
            {
                NumAlarmInputs = numAlarmInputs;
                NumIpAlarmInputs = numIpAlarmImputs;
                NumDisks = numDisks;
                NumAnalogChannels = numAnalogChannels;
                NumIPChannels = numIPChannels;
                NumAlarmOutputs = numAlarmOutputs;
            }

            #endregion Public Constructors
        }

        #endregion Private Nested Types

        #region Public Fields

        public bool IsArmed;
 

        #endregion Public Fields

        #region Protected Fields

        protected int theMissingDisks;
        /// <summary>
        /// Starts at LAST, a value outside the ONLINE/OFFLINE pair, so it differs from any real
        /// reading.
        /// </summary>
        protected ConnectivityLevel theConnectionStatus = ConnectivityLevel.LAST;
        /// <summary>
        ///     Alarm Inputs
        /// </summary>
        public byte[] theAlarmInStatus;

        /// <summary>
        ///     Disk Errors
        /// </summary>
        public byte[] theDiskErrorStatus;

        /// <summary>
        ///     Channel Video Loss
        /// </summary>
        public byte[] theChannelVLossStatus;

        /// <summary>
        ///     Channel Video Masking (tampering)
        /// </summary>
        public byte[] theChannelVMaskingStatus;

        /// <summary>
        ///     Channel Motion Detection
        /// </summary>
        public byte[] theChannelMDStatus;
        public int[] InternalChannel;

        /// <summary>
        /// Backing store for the six Num* properties, which return its fields directly.
        /// </summary>
        protected DeviceInfo theDeviceInfo;
        protected KeepAliveDeviceChecker theDeviceChecker;

        /// <summary>
        /// Field initializer run once per instance, so the log file name uses the yyyyMMdd date at
        /// the moment this device is constructed.
        /// </summary>
        protected LogWriter theLogWriter = new LogWriter(String.Format("devicelib_sdm_log_{0}.txt", DateTime.Now.ToString("yyyyMMdd")));

        #endregion Protected Fields

        #region Events

        public event StatusEventHandler StatusEvent;
        public void RaiseStatusEvent(DeviceStatus aDeviceStatus)
        {
            // Copying the delegate to a local before invoking it means an unsubscribe on another
            // thread between the null check and the call cannot make the invoke hit null; every
            // Raise method below repeats this pattern.
            StatusEventHandler tmpHandler = StatusEvent;
            tmpHandler?.Invoke(this, new StatusEventArgs(aDeviceStatus));
        }
        public event ConnectionEventHandler ConnectionEvent;
        public void RaiseConnectionEvent(ConnectivityLevel aDeviceConnectivity)
        {
            ConnectionEventHandler tmpHandler = ConnectionEvent;
            tmpHandler?.Invoke(this, new ConnectionEventArgs(aDeviceConnectivity));
        }
        public event AlarmEventHandler AlarmEvent;
        /// <summary>
        /// The changeset list is passed to the handler as is, and alarmUniqueID stays null when the
        /// caller omits it.
        /// </summary>
        public void RaiseAlarmEvent(List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            AlarmEventHandler tmpHandler = AlarmEvent;
            tmpHandler?.Invoke(this, new GenericEventArgs(aChangeset), alarmUniqueID);
        }
        public event HardDiskEventHandler HardDiskEvent;
        /// <summary>
        /// The hard-disk event carries an event-type value in addition to the changeset and has no
        /// alarm ID.
        /// </summary>
        public void RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent anEventType, List<Tuple<int, bool, int>> aChangeset)
        {
            HardDiskEventHandler tmpHandler = HardDiskEvent;
            tmpHandler?.Invoke(this, new HardDiskEventArgs(anEventType, aChangeset));
        }
        public event MotionDetectionEventHandler MotionDetectionEvent;
        public void RaiseVideoMotionDetectionEvent(List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            MotionDetectionEventHandler tmpHandler = MotionDetectionEvent;
            tmpHandler?.Invoke(this, new GenericEventArgs(aChangeset), alarmUniqueID);
        }
        public event LineCrossingEventHandler LineCrossingEvent;
        public void RaiseVideoLineCrossingEvent(List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            LineCrossingEventHandler tmpHandler = LineCrossingEvent;
            tmpHandler?.Invoke(this, new GenericEventArgs(aChangeset), alarmUniqueID);
        }
        public event EnterRegionEventHandler EnterRegionEvent;
        public void RaiseVideoEnterRegionEvent(List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            EnterRegionEventHandler tmpHandler = EnterRegionEvent;
            tmpHandler?.Invoke(this, new GenericEventArgs(aChangeset), alarmUniqueID);
        }
        public event ExitRegionEventHandler ExitRegionEvent;
        public void RaiseVideoExitRegionEvent(List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            ExitRegionEventHandler tmpHandler = ExitRegionEvent;
            tmpHandler?.Invoke(this, new GenericEventArgs(aChangeset), alarmUniqueID);
        }
        public event IntrusionEventHandler IntrusionEvent;
        public void RaiseVideoIntrusionEvent(List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            IntrusionEventHandler tmpHandler = IntrusionEvent;
            tmpHandler?.Invoke(this, new GenericEventArgs(aChangeset), alarmUniqueID);
        }
        public event VideoMaskingEventHandler VideoMaskingEvent;
        public void RaiseVideoMaskingEvent(List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            VideoMaskingEventHandler tmpHandler = VideoMaskingEvent;
            tmpHandler?.Invoke(this, new GenericEventArgs(aChangeset), alarmUniqueID);
        }
        public event VideoLossEventHandler VideoLossEvent;
        public void RaiseVideoLossEvent(List<Tuple<int, bool, int>> aChangeset)
        {
            VideoLossEventHandler tmpHandler = VideoLossEvent;
            tmpHandler?.Invoke(this, new GenericEventArgs(aChangeset));
        }
        #endregion Events

        #region Getters and Setters

        public string Address { get; protected set; }
        public int Port { get; protected set; }
        public int RtspPort { get; protected set; }
        public string Username { get; protected set; }
        public string Password { get; protected set; }
        public int LoginId { get; protected set; }
        public DeviceVendor DevVendor { get; protected set; }
        /// <summary>
        /// String form of DevVendor, used as the first half of every SDMLogger source prefix in the
        /// diff.
        /// </summary>
        public string Vendor { get { return DevVendor.ToString(); } }
        public ConnectivityLevel ConnLevel { get; protected set; }
        public bool IsOnline { get; protected set; }
        public bool IsShared { get; protected set; }
        public bool IsCloud { get; protected set; }
        public DeviceStatus Status { get; protected set; }
        public string StreamKey { get; protected set; }
        public string SessionIdStr { get; protected set; }
        public string AccessTokenStr { get; protected set; }
        public bool SupportsZeroChannel { get; protected set; }
        public bool SupportsExtraStreamRecording { get; protected set; }
        public bool SupportsParallelDownloads { get; protected set; }
        public int NumAlarmInputs { get { return theDeviceInfo.NumAlarmInputs; } }
        public int NumIpAlarmInputs { get { return theDeviceInfo.NumIpAlarmInputs; } }
        public int NumDisks { get { return theDeviceInfo.NumDisks; } }
        public int NumAnalogChannels { get { return theDeviceInfo.NumAnalogChannels; } }
        public int NumIPChannels { get { return theDeviceInfo.NumIPChannels; } }
        public int NumAlarmOutputs { get { return theDeviceInfo.NumAlarmOutputs; } }

        #endregion Getters and Setters

        #region Constructors

        /// <summary>
        /// Starts the device as not logged in (LoginId -1) with unknown connectivity and
        /// UNKNOWN_DEVICE status, and with all three capability flags false until a subclass learns
        /// otherwise.
        /// </summary>
        protected Device(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort)
        {
            Address = anAddress;
            Port = aPort;
            RtspPort = aRtspPort;
            Username = anUser;
            Password = aPassword;
            LoginId = UNINITIALIZED;
            DevVendor = new DeviceVendor();
            SupportsExtraStreamRecording = false;
            SupportsParallelDownloads = false;
            SupportsZeroChannel = false;

            ConnLevel = ConnectivityLevel.UNKNOWN;
            IsOnline = false;
            IsCloud = false;
            IsShared = false;
            Status = DeviceStatus.UNKNOWN_DEVICE;
        }

        /// <summary>
        /// Same initial state as the other constructor, but with empty address and credentials and
        /// both ports set to -1.
        /// </summary>
        protected Device()
        {
            Address = String.Empty;
            Port = UNINITIALIZED;
            RtspPort = UNINITIALIZED;
            Username = String.Empty;
            Password = String.Empty;
            LoginId = UNINITIALIZED;
            DevVendor = new DeviceVendor();
            SupportsExtraStreamRecording = false;
            SupportsParallelDownloads = false;
            SupportsZeroChannel = false;

            ConnLevel = ConnectivityLevel.UNKNOWN;
            IsOnline = false;
            IsCloud = false;
            IsShared = false;
            Status = DeviceStatus.UNKNOWN_DEVICE;
        }

        #endregion Constructors

        #region Methods

        #region Handy messages that are common to all devices

        /// <summary>
        /// The key depends on LoginId, so it changes after a login assigns a new ID; before login
        /// it ends in ":-1".
        /// </summary>
        public string GetKey()
        {
            return CalculateKey(DevVendor, LoginId);
        }

        /// <summary>
        /// Joins the vendor's hash code and the login ID with a colon. For example, a hash code of
        /// 5 and a login ID of 12 give "5:12".
        /// </summary>
        internal static string CalculateKey(DeviceVendor devVendor, int loginID)
        {
            return devVendor.GetHashCode().ToString() + ":" + loginID.ToString();
        }
        #endregion Handy messages that are common to all devices

        /// <summary>
        ///     returns an (increasing index number, true = new status Active / false = new status Inactive, page bit) tuple for each change
        ///         the page bit says which change has happened:
        ///         bit0 = analog input
        ///         bit1 = IP input
        ///     That results the following remark:
        /// index: starts with 1!!! ("+1")
        ///     </summary>
        public List<Tuple<int, bool, int>> CalculateChangeset(byte[] aCurrentStatus, byte[] eventStatus, uint ulPageBit)
        {
            // Offset 1 makes reported indices one-based: a change in cell 0 comes out as index 1.
            return CalculateChangesetCore(aCurrentStatus, eventStatus, ulPageBit, indexOffset: 1);
        }
        /// <summary>
        /// Same diff as CalculateChangeset but with zero-based indices, so cell 0 is reported as
        /// index 0.
        /// </summary>
        public List<Tuple<int, bool, int>> CalculateChangesetEx(byte[] aCurrentStatus, byte[] eventStatus, uint ulPageBit)
        {
            return CalculateChangesetCore(aCurrentStatus, eventStatus, ulPageBit, indexOffset: 0);
        }
        public List<Tuple<int, bool, int>> CalculateVideoLossChangeset(byte[] aCurrentStatus, byte[] eventStatus, uint ulPageBit)
        {
            // Video-loss diffs also silence a 99 to 1 transition, so a channel that is already
            // lost when first seen is not reported from the sentinel state.
            return CalculateChangesetCore(aCurrentStatus, eventStatus, ulPageBit, indexOffset: 1, aSilentInitialActive: true);
        }
        public List<Tuple<int, bool, int>> CalculateVideoLossChangesetEx(byte[] aCurrentStatus, byte[] eventStatus, uint ulPageBit)
        {
            return CalculateChangesetCore(aCurrentStatus, eventStatus, ulPageBit, indexOffset: 0, aSilentInitialActive: true);
        }

        #region Private Methods

        /// <summary>
        /// Computes the per-cell diff between the stored baseline (aCurrentStatus) and an
        /// incoming status snapshot (eventStatus), returning a changeset of (index,
        /// isActive, pageBit) tuples. Cells equal to UNKNOWN_STATUS (99) are treated as a
        /// "fresh start" sentinel.
        ///
        /// Activation gating:
        ///   * current = 99 (sentinel) and incoming = 0 (Inactive): always suppressed.
        ///   * current = 99 and incoming = 1: suppressed when aSilentInitialActive is
        ///     true, otherwise reported and counted as coming from the sentinel.
        ///   * any other difference: always reported.
        ///   * current | incoming agree: no change; cell stays as it was.
        /// </summary>
        /// <param name="aCurrentStatus">Stored baseline (per-cell, byte array indexed by tracking index).</param>
        /// <param name="eventStatus">Incoming per-cell status snapshot.</param>
        /// <param name="ulPageBit">SDK page bit (analog vs IP, etc.) — propagated to the tuple unchanged.</param>
        /// <param name="indexOffset">Added to cell indices: 1 for "+1 per channel" fields, 0 otherwise.</param>
        /// <param name="aSilentInitialActive">
        /// When true, a 99 → 1 transition out of the sentinel state is silent.
        /// </param>
        private List<Tuple<int, bool, int>> CalculateChangesetCore(byte[] aCurrentStatus, byte[] eventStatus, uint ulPageBit, int indexOffset, bool aSilentInitialActive = false)
        {
            // The counters below only feed the probe log line at the end; they do not change the
            // returned list.
            List<Tuple<int, bool, int>> aChangeset = new List<Tuple<int, bool, int>>();
            int baselineActivates = 0;       // 99 → 1 transitions
            int silentBaselineSkips = 0;     // 99 → 1 silenced OR 99 → 0 suppressed
            // A null array on either side returns an empty list and skips the log line, because no
            // cell is compared.
            if (aCurrentStatus == null || eventStatus == null) return aChangeset;
            if (aCurrentStatus.Length != eventStatus.Length)
                SDMLogger.Warning($"{Vendor} | {Address}", $"[REINIT-PROBE] CalculateChangeset LENGTH MISMATCH | stored={aCurrentStatus.Length} incoming={eventStatus.Length}");
            // Only the shared prefix is compared. With 8 stored and 16 incoming cells, cells 0 to
            // 7 are diffed and cells 8 to 15 are ignored.
            int limit = Math.Min(aCurrentStatus.Length, eventStatus.Length);
            for (int index = 0; index < limit; index++)
            {
                if (aCurrentStatus[index] != eventStatus[index])
                {
                    // Only an incoming 1 counts as active; any other differing byte, including 99,
                    // is reported as inactive. Stored 1 and incoming 99 therefore yields (index,
                    // false, page).
                    bool newStatus = (eventStatus[index] == 1);
                    byte prev = aCurrentStatus[index];
                    // Sentinel-UNKNOWN gating (see method docstring). Two cases get
                    // suppressed by default:
                    //   * 99 → 0 (incoming = 0): always suppress. This is a baseline
                    //     restoration; subsequent 0 → 1 activations on the same cell
                    //     are still surfaced.
                    //   * 99 → 1 (incoming = 1): suppress when aSilentInitialActive is set.
                    // Non-sentinel current values always propagate.
                    if (prev == UNKNOWN_STATUS && (!newStatus || aSilentInitialActive))
                    {
                        // A skipped cell keeps its 99 in the stored array unless CommitState later
                        // copies the incoming value over it.
                        silentBaselineSkips++;
                        continue;
                    }
                    // Example with offset 1, page bit 2, stored [99,0,1] and incoming [1,0,0], not
                    // silent: cell 0 gives (1,true,2) and counts as fromSentinel99, cell 1 is
                    // equal, and cell 2 gives (3,false,2). The log shows changes=2, real=1. With
                    // the silent flag, cell 0 is skipped instead and baselineSkipped=1.
                    if (prev == UNKNOWN_STATUS) baselineActivates++;
                    // Convert.ToInt32 on a uint throws OverflowException when the page bit exceeds
                    // int.MaxValue.
                    aChangeset.Add(new Tuple<int, bool, int>(index + indexOffset, newStatus, Convert.ToInt32(ulPageBit)));
                }
            }
            // Logging only happens when something was reported or suppressed, so an unchanged
            // snapshot writes nothing.
            if (aChangeset.Count > 0 || silentBaselineSkips > 0)
                SDMLogger.Info($"{Vendor} | {Address}", $"[REINIT-PROBE] CalculateChangeset | changes={aChangeset.Count} fromSentinel99={baselineActivates} real={aChangeset.Count - baselineActivates} baselineSkipped={silentBaselineSkips}");
            return aChangeset;
		}

		#endregion Private Methods
    
        #region Status Event Accessors

        /// <summary>
        /// Copies the incoming snapshot over the stored array, up to the shorter of the two
        /// lengths, making it the baseline for the next diff. A null on either side leaves the
        /// stored array untouched.
        /// </summary>
        protected static void CommitState(byte[] aSource, byte[] aTarget)
        {
            if (aSource == null || aTarget == null) return;
            Array.Copy(aSource, aTarget, Math.Min(aSource.Length, aTarget.Length));
        }
        
        /// <summary>
        /// Snapshot of all per-channel / per-disk status arrays, so that a later
        /// instance can restore the baseline instead of starting from sentinel-99.
        /// </summary>
        public DeviceStateSnapshot ExportState()
        {
            // The snapshot constructor clones each array, so later diffs and commits on this
            // device do not alter the exported copy; a null array stays null.
            return new DeviceStateSnapshot(
                theAlarmInStatus,
                theDiskErrorStatus,
                theChannelVLossStatus,
                theChannelVMaskingStatus,
                theChannelMDStatus);
        }

        /// <summary>
        /// A null snapshot is ignored. Otherwise each of the five arrays is restored independently,
        /// so one mismatched array does not stop the others.
        /// </summary>
        public void ImportState(DeviceStateSnapshot aSnapshot)
        {
            if (aSnapshot == null) return;
            ImportList(aSnapshot.AlarmIn, theAlarmInStatus);
            ImportList(aSnapshot.DiskError, theDiskErrorStatus);
            ImportList(aSnapshot.ChannelVLoss, theChannelVLossStatus);
            ImportList(aSnapshot.ChannelVMasking, theChannelVMaskingStatus);
            ImportList(aSnapshot.ChannelMD, theChannelMDStatus);
        }

        /// <summary>
        /// Writes into the live array in place and only when both arrays have the same length. A
        /// saved cell that itself holds 99 leaves the live cell at the sentinel.
        /// </summary>
        private static void ImportList(byte[] aSaved, byte[] aCurrent)
        {
            if (aSaved == null || aCurrent == null) return;
            if (aSaved.Length != aCurrent.Length) return;  // dimension mismatch — bail
            for (int i = 0; i < aCurrent.Length; i++)
            {
                // Only replace sentinel cells; leave correctly-populated cells from
                // the fresh parse alone (paranoia: trust the live read when present).
                if (aCurrent[i] == UNKNOWN_STATUS)
                    aCurrent[i] = aSaved[i];
            }
        }

        /// <summary>
        /// Default does nothing with the event data; overrides supply vendor handling.
        /// </summary>
        internal virtual void FendatorEventCallback(int aCommand, IntPtr anAlarmInfo, uint aBufLen)
        {
        }

        /// <summary>
        /// Default reports the event as not handled by returning false.
        /// </summary>
        internal virtual bool XSecurityEventCallback(int aCommand, IntPtr aBuf, uint aBufLen) {
            return false;
        }
        #endregion Status Event Accessors
        #endregion Methods

        /// <summary>
        /// Operations each concrete device implements; nothing in this class calls them.
        /// </summary>
        public abstract void Connect(string anAppKey = null, string aSecretKey = null);
        public abstract bool Arm();
        public abstract bool Disarm();
        public abstract bool Disconnect();
        public abstract DateTime GetCurrentTime();
        public abstract Tuple<int, String> StartLiveVideoSave(int aChannel, string aFilePath, bool anAddExtension);
        public abstract void StopLiveVideoSave(int aLiveVideoId);
        public abstract Task<Tuple<int, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath,
                                                                        bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, bool aWaitForVideo = false);
        public abstract int GetDownloadProgress(int aDownloadId, DateTime startTime, DateTime endTime);
        public abstract bool StopDownload(int aFileHandle, String filepath);
        public abstract void CheckStatus();
        public abstract bool CheckConnectivity();
        public abstract bool SetStreamKey(string aStreamKey);
    }

    /// <summary>
    ///     Per-device snapshot of the per-channel/per-disk status arrays.
    ///     See ExportState / ImportState on Device for the producer / consumer side.
    /// </summary>
    public class DeviceStateSnapshot
    {
        /// <summary>
        /// Set only in the constructor, so each snapshot holds a fixed set of copies.
        /// </summary>
        public byte[] AlarmIn { get; private set; }
        public byte[] DiskError { get; private set; }
        public byte[] ChannelVLoss { get; private set; }
        public byte[] ChannelVMasking { get; private set; }
        public byte[] ChannelMD { get; private set; }

        public DeviceStateSnapshot(byte[] anAlarmIn, byte[] aDiskError,
                                   byte[] aChannelVLoss, byte[] aChannelVMasking, byte[] aChannelMD)
        {
            // Defensive copy: snapshot must NOT alias the live device's arrays (else
            // a follow-up CommitState that mutates the live array would silently
            // mutate our snapshot too).
            AlarmIn = Copy(anAlarmIn);
            DiskError = Copy(aDiskError);
            ChannelVLoss = Copy(aChannelVLoss);
            ChannelVMasking = Copy(aChannelVMasking);
            ChannelMD = Copy(aChannelMD);
        }

        /// <summary>
        /// True only when all five arrays are null. A zero-length array still counts as content.
        /// </summary>
        public bool IsEmpty { get { return AlarmIn == null && DiskError == null
                                          && ChannelVLoss == null && ChannelVMasking == null
                                          && ChannelMD == null; } }

        /// <summary>
        /// Clone on a byte array duplicates every element, so the result shares no storage with the
        /// source.
        /// </summary>
        private static byte[] Copy(byte[] aSource)
        {
            return aSource == null ? null : (byte[])aSource.Clone();
        }
    }
}
