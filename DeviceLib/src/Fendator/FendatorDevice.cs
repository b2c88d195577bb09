/*
 * Adapts the Fendator HCNetSDK to the shared Device model. Connect logs in by address and port,
 * sizes the alarm input, disk and channel arrays from the login's device info and seeds them with
 * 99. Arm opens the SDK alarm channel, so pushed alarms reach FendatorEventCallback through
 * DeviceManager; CheckStatus polls the work state (alarm inputs, video loss, disks) after
 * CheckConnectivity has set the connection level. Time, live recording and downloads go through
 * the same login.
 */
namespace DeviceLib.Fendator
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using HCNetSDK;
    using DeviceLib.Events;

    /// <summary>
    /// Every SDK call goes through the login handle held in LoginId, and each is wrapped so that an
    /// exception from the native layer becomes a failure value (-1, false or DateTime.MinValue)
    /// rather than escaping to the caller.
    /// </summary>
    public class FendatorDevice : Device
    {
        /// <summary>
        /// Cloud relay addresses handed to the SDK by DeviceManager.LoginToHCP2PProxy: the same
        /// cloud as the Ezviz devices.
        /// </summary>
        public static string AUTH_ADDRESS { get { return Ezviz.EzvizDevice.AUTH_ADDRESS; } }
        /// <summary>
        /// These are properties rather than copies, so they always return the current values of the
        /// Ezviz static fields, including any environment override read when EzvizDevice was first
        /// initialised.
        /// </summary>
        public static string PLATFORM_ADDRESS { get { return Ezviz.EzvizDevice.PLATFORM_ADDRESS; } }

        /// <summary>
        /// Alarm type codes compared with dwAlarmType in FendatorEventCallback; only these values
        /// are handled there, and any other type is ignored.
        /// </summary>
        private const uint ALARM_INPUT = 0;
        private const uint HDD_FULL = 1;
        private const uint VIDEO_LOSS = 2;
        private const uint MOTION = 3;
        private const uint HDD_UNFORMATTED = 4;
        private const uint HDD_ERROR = 5;
        private const uint TAMPERING = 6;
        /// <summary>
        /// Compared with a disk's dwHardDiskStatic, not with an alarm type, so its sharing the
        /// value 2 with VIDEO_LOSS does not collide.
        /// </summary>
        private const uint HDD_ABNORMAL = 2;
        /// <summary>
        /// Playback control command passed to NET_DVR_PlayBackControl_V40 to start a download that
        /// NET_DVR_GetFileByTime_V40 has set up.
        /// </summary>
        private const uint PLAY_START = 1;
        private readonly string DEF_FILE_EXT = ".mp4";

        /// <summary>
        /// Alarm channel handle from NET_DVR_SetupAlarmChan_V30, -1 while disarmed.
        /// </summary>
        private int theAlarmHandle = -1;

        /// <summary>
        /// Starts with no session (LoginId -1), which is the state Connect requires before it will
        /// log in.
        /// </summary>
        internal FendatorDevice(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort)
            : base(anAddress, aPort, anUser, aPassword, aRtspPort)
        {
            this.DevVendor = DeviceVendor.FENDATOR;
            this.Status = DeviceStatus.UNKNOWN_DEVICE;
            this.LoginId = -1;
            this.SupportsZeroChannel = false;
            this.SupportsExtraStreamRecording = false;
            // The device reports that several downloads may run at once, each with its own SDK
            // handle.
            this.SupportsParallelDownloads = true;
        }

        /// <summary>
        /// Does nothing while a session exists. On failure UpdateStatus leaves Status naming the
        /// cause and LoginId at -1.
        /// </summary>
        public override void Connect(string anAppKey = null, string aSecretKey = null)
        {
            // A second Connect on a live session is a no-op, so it neither re-reads device info
            // nor resets the status arrays.
            if (this.LoginId != -1)
                return;
            // Disconnect cleared the vendor.
            this.DevVendor = DeviceVendor.FENDATOR;

            // Filled by the login call; its counts and start channel are read only after a
            // successful login.
            CHCNetSDK.NET_DVR_DEVICEINFO_V30 aDeviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V30();
            try
            {
                // A negative result is a failed login; UpdateStatus turns the SDK error into
                // Status and ConnLevel.
                this.LoginId = CHCNetSDK.NET_DVR_Login_V30(this.Address, this.Port, this.Username, this.Password, ref aDeviceInfo);
                // The last error is read straight after the failed login so that it belongs to
                // this call.
                UpdateStatus(this.LoginId < 0 ? CHCNetSDK.NET_DVR_GetLastError() : CHCNetSDK.NET_DVR_NOERROR);
            }
            catch (Exception)
            {
                // An exception from the SDK leaves the device without a session; Status is not
                // touched here, so the block below is skipped by the LoginId test.
                this.LoginId = -1;
            }

            // Both tests are needed because the catch above can leave Status untouched while
            // LoginId is -1.
            if (this.Status == DeviceStatus.EVERYTHING_OK && this.LoginId != -1)
            {
                // Resetting the missing-disk count here keeps a stale count from surviving a
                // reconnect.
                this.theMissingDisks = 0;
                this.theDeviceInfo = new DeviceInfo(aDeviceInfo.byAlarmInPortNum, 0, aDeviceInfo.byDiskNum, aDeviceInfo.byChanNum, aDeviceInfo.byIPChanNum, aDeviceInfo.byAlarmOutPortNum);
                // Analog and IP channels are counted together; the video-loss, masking and motion
                // arrays are all this length.
                int aChannels = this.theDeviceInfo.NumAnalogChannels + this.theDeviceInfo.NumIPChannels;
                // Each array is rebuilt on every successful login, so its length follows the
                // device's current counts.
                this.theAlarmInStatus = NewStatus(this.theDeviceInfo.NumAlarmInputs + this.theDeviceInfo.NumIpAlarmInputs);
                this.theDiskErrorStatus = NewStatus(this.theDeviceInfo.NumDisks);
                this.theChannelVLossStatus = NewStatus(aChannels);
                this.theChannelVMaskingStatus = NewStatus(aChannels);
                this.theChannelMDStatus = NewStatus(aChannels);

                // Public channel n maps to SDK channel byStartChan + n - 1; slot 0 is unused.
                this.InternalChannel = new int[aChannels + 1];
                // Example: byStartChan 33 with 4 channels gives InternalChannel[1..4] = 33, 34,
                // 35, 36.
                for (int ii = 1; ii <= aChannels; ii++)
                    this.InternalChannel[ii] = aDeviceInfo.byStartChan + ii - 1;

                this.IsOnline = true;
                this.IsShared = false;
            }
        }

        /// <summary>
        /// Every slot starts at UNKNOWN_STATUS, so the first work-state reading or alarm that
        /// differs from it is reported as a change.
        /// </summary>
        private static byte[] NewStatus(int aLength)
        {
            byte[] aStatus = new byte[aLength];
            for (int ii = 0; ii < aLength; ii++)
                aStatus[ii] = UNKNOWN_STATUS;
            return aStatus;
        }

        /// <summary>
        /// Password errors, user limits and locked users keep ConnLevel ONLINE because the device
        /// answered; any other error means offline. Every failure sets LoginId to -1.
        /// </summary>
        private void UpdateStatus(uint aLoginError)
        {
            // Only NET_DVR_NOERROR returns early; every other case falls through to clear LoginId.
            switch (aLoginError)
            {
                case CHCNetSDK.NET_DVR_NOERROR:
                    this.Status = DeviceStatus.EVERYTHING_OK;
                    this.ConnLevel = ConnectivityLevel.ONLINE;
                    return;
                case CHCNetSDK.NET_DVR_PASSWORD_ERROR:
                    this.Status = DeviceStatus.WRONG_CREDENTIALS;
                    this.ConnLevel = ConnectivityLevel.ONLINE;
                    break;
                case CHCNetSDK.NET_DVR_MAX_USERNUM:
                    this.Status = DeviceStatus.MAX_USERS;
                    this.ConnLevel = ConnectivityLevel.ONLINE;
                    break;
                case CHCNetSDK.NET_DVR_USER_LOCKED:
                    this.Status = DeviceStatus.ACCOUNT_BLOCKED;
                    this.ConnLevel = ConnectivityLevel.ONLINE;
                    break;
                default:
                    this.Status = DeviceStatus.DEVICE_OFFLINE;
                    this.ConnLevel = ConnectivityLevel.OFFLINE;
                    break;
            }
            // Clearing LoginId makes the next Connect try again rather than return early.
            this.LoginId = -1;
        }

        /// <summary>
        /// Opens the alarm channel once; the result says whether it is open.
        /// </summary>
        public override bool Arm()
        {
            // IsArmed is set even when the channel cannot be opened, so pushed alarms pass the
            // callback's filter and CheckConnectivity re-reads state on reconnect.
            this.IsArmed = true;
            if (this.LoginId != -1 && this.theAlarmHandle == -1)
            {
                try
                {
                    this.theAlarmHandle = CHCNetSDK.NET_DVR_SetupAlarmChan_V30(this.LoginId);
                }
                catch (Exception)
                {
                }
            }
            // Also true when the channel was already open before this call.
            return this.theAlarmHandle != -1;
        }

        public override bool Disarm()
        {
            this.IsArmed = false;
            // With no channel open, the result is true only while a session exists.
            bool output = this.LoginId != -1;
            if (this.theAlarmHandle != -1)
            {
                try
                {
                    // The handle is cleared below even if the close call fails or throws.
                    output = CHCNetSDK.NET_DVR_CloseAlarmChan_V30(this.theAlarmHandle);
                }
                catch (Exception)
                {
                }
                this.theAlarmHandle = -1;
            }
            return output;
        }

        public override bool Disconnect()
        {
            // Stays false when there was no session to log out of.
            bool output = false;
            if (this.theAlarmHandle != -1)
                this.Disarm();
            if (this.LoginId != -1)
            {
                try
                {
                    output = CHCNetSDK.NET_DVR_Logout(this.LoginId);
                }
                catch (Exception)
                {
                }
                this.LoginId = -1;
                this.Status = DeviceStatus.UNKNOWN_DEVICE;
                this.ConnLevel = ConnectivityLevel.UNKNOWN;
                this.IsOnline = false;
                // Resets the vendor to the enum's default; Connect sets it back before its next
                // login.
                this.DevVendor = new DeviceVendor();
            }
            return output;
        }

        private bool GetWorkState(out CHCNetSDK.NET_DVR_WORKSTATE_V30 aState)
        {
            aState = new CHCNetSDK.NET_DVR_WORKSTATE_V30();
            try
            {
                // The short-circuit keeps the SDK from being queried without a session.
                return this.LoginId != -1 && CHCNetSDK.NET_DVR_GetDVRWorkState_V30(this.LoginId, ref aState);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The device is online while it answers the work-state query. Coming back online while
        /// armed re-reads the disks.
        /// </summary>
        public override bool CheckConnectivity()
        {
            CHCNetSDK.NET_DVR_WORKSTATE_V30 aState;
            // When the query fails, aState keeps its default value; it is read below only on the
            // ONLINE path.
            ConnectivityLevel aConnLevel = GetWorkState(out aState) ? ConnectivityLevel.ONLINE : ConnectivityLevel.OFFLINE;
            if (this.ConnLevel != aConnLevel)
            {
                this.ConnLevel = aConnLevel;
                this.theConnectionStatus = aConnLevel;
                // On reconnect while armed, the fresh reading is compared at once, so changes that
                // happened while offline are reported.
                if (this.IsArmed && aConnLevel == ConnectivityLevel.ONLINE)
                    this.InformOfWorkState(aState);
            }
            return this.ConnLevel == ConnectivityLevel.ONLINE;
        }

        /// <summary>
        /// Raises a connection event when the level changed, then, while online, compares the work
        /// state with the stored arrays.
        /// </summary>
        public override void CheckStatus()
        {
            // Raises only when the stored connection status and ConnLevel differ, then syncs them
            // so that the same change is not raised twice.
            if (this.theConnectionStatus != this.ConnLevel)
            {
                this.theConnectionStatus = this.ConnLevel;
                this.RaiseConnectionEvent(this.theConnectionStatus);
            }

            CHCNetSDK.NET_DVR_WORKSTATE_V30 aState;
            // Offline devices are not queried again here, which avoids a second failing SDK call
            // per poll.
            if (this.ConnLevel == ConnectivityLevel.ONLINE && GetWorkState(out aState))
                this.InformOfWorkState(aState);
        }

        /// <summary>
        /// Each reading copies only as many entries from the SDK's fixed arrays as the stored array
        /// holds, so the device counts set at login bound every comparison.
        /// </summary>
        private void InformOfWorkState(CHCNetSDK.NET_DVR_WORKSTATE_V30 aState)
        {
            byte[] anAlarmIn = new byte[this.theAlarmInStatus.Length];
            for (int ii = 0; ii < anAlarmIn.Length; ii++)
                anAlarmIn[ii] = aState.byAlarmInStatic[ii];
            Report(this.CalculateChangeset(this.theAlarmInStatus, anAlarmIn, 0), anAlarmIn, this.theAlarmInStatus, c => this.RaiseAlarmEvent(c));

            byte[] aVideoLoss = new byte[this.theChannelVLossStatus.Length];
            for (int ii = 0; ii < aVideoLoss.Length; ii++)
                aVideoLoss[ii] = aState.struChanStatic[ii].bySignalStatic;
            Report(this.CalculateVideoLossChangeset(this.theChannelVLossStatus, aVideoLoss, 0), aVideoLoss, this.theChannelVLossStatus, c => this.RaiseVideoLossEvent(c));

            byte[] aDisks = new byte[this.theDiskErrorStatus.Length];
            // A disk counts as failed (1) only when its state equals HDD_ABNORMAL; every other
            // state reads as 0.
            for (int ii = 0; ii < aDisks.Length; ii++)
                aDisks[ii] = (byte)(aState.struHardDiskStatic[ii].dwHardDiskStatic == HDD_ABNORMAL ? 1 : 0);
            Report(this.CalculateChangeset(this.theDiskErrorStatus, aDisks, 0), aDisks, this.theDiskErrorStatus, c => this.RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent.ERROR, c));
        }

        /// <summary>
        /// A non-empty changeset commits the new reading and raises its event.
        /// </summary>
        private static void Report(List<Tuple<int, bool, int>> aChangeset, byte[] aNew, byte[] aStored, Action<List<Tuple<int, bool, int>>> aRaise)
        {
            // Committing before raising means handlers see the new state already stored, and an
            // unchanged reading is neither committed nor raised.
            if (aChangeset.Count > 0)
            {
                CommitState(aNew, aStored);
                aRaise(aChangeset);
            }
        }

        /// <summary>
        /// Alarm records pushed while armed. Input and video-loss records update the stored state
        /// and raise on change; motion, tampering and disk records raise one entry per flagged
        /// channel or disk.
        /// </summary>
        internal override void FendatorEventCallback(int aCommand, IntPtr anAlarmInfo, uint aBufLen)
        {
            // Alarms arriving while disarmed, and records of any other command, are dropped.
            if (!this.IsArmed || aCommand != CHCNetSDK.COMM_ALARM_V30)
                return;
            try
            {
                // The record is copied out of native memory before any field is read.
                CHCNetSDK.NET_DVR_ALARMINFO_V30 anInfo = Marshal.PtrToStructure<CHCNetSDK.NET_DVR_ALARMINFO_V30>(anAlarmInfo);
                List<Tuple<int, bool, int>> aFlagged = new List<Tuple<int, bool, int>>();
                switch (anInfo.dwAlarmType)
                {
                    case ALARM_INPUT:
                        {
                            // A copy of the stored array with one input set to 1, so only that
                            // input can show as changed; an input number beyond the array throws
                            // and is swallowed by the catch below.
                            byte[] anAlarmIn = (byte[])this.theAlarmInStatus.Clone();
                            anAlarmIn[anInfo.dwAlarmInputNumber] = 1;
                            Report(this.CalculateChangeset(this.theAlarmInStatus, anAlarmIn, 0), anAlarmIn, this.theAlarmInStatus, c => this.RaiseAlarmEvent(c));
                            break;
                        }
                    case VIDEO_LOSS:
                        {
                            // Unlike the polled path, this uses CalculateChangeset, with byChannel
                            // read as one flag per channel.
                            byte[] aVideoLoss = (byte[])this.theChannelVLossStatus.Clone();
                            for (int ii = 0; ii < aVideoLoss.Length; ii++)
                                aVideoLoss[ii] = anInfo.byChannel[ii];
                            Report(this.CalculateChangeset(this.theChannelVLossStatus, aVideoLoss, 0), aVideoLoss, this.theChannelVLossStatus, c => this.RaiseVideoLossEvent(c));
                            break;
                        }
                    case MOTION:
                    case TAMPERING:
                        // Nothing is stored for motion or tampering, so every record that flags a
                        // channel raises again; channels are reported 1-based, e.g. byChannel[2]
                        // == 1 gives channel 3.
                        for (int ii = 0; ii < this.theChannelMDStatus.Length; ii++)
                            if (anInfo.byChannel[ii] == 1)
                                aFlagged.Add(new Tuple<int, bool, int>(ii + 1, true, 0));
                        // The same loop serves both types, and the type picks the event: MOTION
                        // raises motion detection, TAMPERING raises masking.
                        if (aFlagged.Count > 0 && anInfo.dwAlarmType == MOTION)
                            this.RaiseVideoMotionDetectionEvent(aFlagged);
                        else if (aFlagged.Count > 0)
                            this.RaiseVideoMaskingEvent(aFlagged);
                        break;
                    case HDD_FULL:
                    case HDD_UNFORMATTED:
                    case HDD_ERROR:
                        for (int ii = 0; ii < this.theDiskErrorStatus.Length; ii++)
                            if (anInfo.byDiskNumber[ii] == 1)
                                aFlagged.Add(new Tuple<int, bool, int>(ii + 1, true, 0));
                        // Maps the type to the event: HDD_FULL to FULL, HDD_UNFORMATTED to
                        // NOT_FORMATTED, HDD_ERROR to ERROR.
                        if (aFlagged.Count > 0)
                            this.RaiseHardDiskEvent(anInfo.dwAlarmType == HDD_FULL ? HardDiskEventArgs.HardDiskEvent.FULL :
                                anInfo.dwAlarmType == HDD_UNFORMATTED ? HardDiskEventArgs.HardDiskEvent.NOT_FORMATTED : HardDiskEventArgs.HardDiskEvent.ERROR, aFlagged);
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue when the query fails, and also when the returned fields do not
        /// form a valid date, because the DateTime constructor then throws into the catch.
        /// </summary>
        public override DateTime GetCurrentTime()
        {
            DateTime output = DateTime.MinValue;
            CHCNetSDK.NET_DVR_TIME aTime = new CHCNetSDK.NET_DVR_TIME();
            // Unmanaged buffer sized to NET_DVR_TIME for the config call; the finally frees it on
            // every path.
            IntPtr aBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(aTime));
            try
            {
                uint aReturned = 0;
                if (CHCNetSDK.NET_DVR_GetDVRConfig(this.LoginId, CHCNetSDK.NET_DVR_GET_TIMECFG, 0, aBuffer, (uint)Marshal.SizeOf(aTime), ref aReturned))
                {
                    aTime = Marshal.PtrToStructure<CHCNetSDK.NET_DVR_TIME>(aBuffer);
                    output = new DateTime((int)aTime.dwYear, (int)aTime.dwMonth, (int)aTime.dwDay, (int)aTime.dwHour, (int)aTime.dwMinute, (int)aTime.dwSecond);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Marshal.FreeHGlobal(aBuffer);
            }
            return output;
        }

        /// <summary>
        /// The returned id is the real-play handle, which StopLiveVideoSave needs for both of its
        /// stop calls.
        /// </summary>
        public override Tuple<int, string> StartLiveVideoSave(int aChannel, string aFilePath, bool anAddExtension)
        {
            // The extension is always appended, e.g. "cam1" becomes "cam1.mp4".
            string aFile = string.Format("{0}{1}", aFilePath, DEF_FILE_EXT);
            Tuple<int, string> output = Tuple.Create(-1, aFile);
            try
            {
                CHCNetSDK.NET_DVR_PREVIEWINFO anInfo = new CHCNetSDK.NET_DVR_PREVIEWINFO();
                anInfo.lChannel = this.InternalChannel[aChannel];
                anInfo.hPlayWnd = IntPtr.Zero;
                int aPlay = CHCNetSDK.NET_DVR_RealPlay_V40(this.LoginId, ref anInfo, null, IntPtr.Zero);
                // Recording counts as started only when both the preview and the save to file
                // succeed.
                if (aPlay != -1 && CHCNetSDK.NET_DVR_SaveRealData(aPlay, aFile))
                    output = Tuple.Create(aPlay, aFile);
            }
            catch (Exception)
            {
            }
            return output;
        }

        public override void StopLiveVideoSave(int aLiveVideoId)
        {
            try
            {
                // Saving is stopped before the preview it reads from.
                CHCNetSDK.NET_DVR_StopSaveRealData(aLiveVideoId);
                CHCNetSDK.NET_DVR_StopRealPlay(aLiveVideoId);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies the date and time fields one by one; milliseconds are dropped.
        /// </summary>
        private static CHCNetSDK.NET_DVR_TIME ToSdkTime(DateTime aTime)
        {
            return new CHCNetSDK.NET_DVR_TIME { dwYear = (uint)aTime.Year, dwMonth = (uint)aTime.Month, dwDay = (uint)aTime.Day, dwHour = (uint)aTime.Hour, dwMinute = (uint)aTime.Minute, dwSecond = (uint)aTime.Second };
        }

        /// <summary>
        /// Starts a download by time, retrying up to DOWNLOAD_ASYNC_TRIES times aDownloadAsyncWaiting
        /// seconds apart; the id is the SDK download handle, -1 on failure.
        /// </summary>
        public override async Task<Tuple<int, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, bool aWaitForVideo = false)
        {
            string aFile = string.Format("{0}{1}", aFilePath, DEF_FILE_EXT);
            Tuple<int, string> output = Tuple.Create(-1, aFile);
            try
            {
                CHCNetSDK.NET_DVR_PLAYCOND aCondition = new CHCNetSDK.NET_DVR_PLAYCOND();
                // Public channel numbers go through InternalChannel, so they are 1-based and need
                // a successful Connect first.
                aCondition.dwChannel = (uint)this.InternalChannel[aChannel];
                aCondition.struStartTime = ToSdkTime(aStartTime);
                aCondition.struStopTime = ToSdkTime(aStopTime);
                // Example: with aDownloadAsyncWaiting 5, each failed try waits 5000 ms, including
                // the last one before the loop gives up.
                for (int aTry = 0; aTry < DOWNLOAD_ASYNC_TRIES; aTry++)
                {
                    int aDownload = CHCNetSDK.NET_DVR_GetFileByTime_V40(this.LoginId, aFile, ref aCondition);
                    uint anOutLength = 0;
                    // A handle counts as a success only once the start command is accepted.
                    if (aDownload != -1 && CHCNetSDK.NET_DVR_PlayBackControl_V40(aDownload, PLAY_START, IntPtr.Zero, 0, IntPtr.Zero, ref anOutLength))
                    {
                        output = Tuple.Create(aDownload, aFile);
                        break;
                    }
                    await Task.Delay(aDownloadAsyncWaiting * 1000);
                }
            }
            catch (Exception)
            {
            }
            return output;
        }

        public override int GetDownloadProgress(int aDownloadId, DateTime startTime, DateTime endTime)
        {
            try
            {
                // Passes on the SDK's value for the handle unchanged; only an exception gives -1.
                return CHCNetSDK.NET_DVR_GetDownloadPos(aDownloadId);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public override bool StopDownload(int aFileHandle, string filepath)
        {
            try
            {
                // Returns the SDK's result, or false if the call throws.
                return CHCNetSDK.NET_DVR_StopGetFile(aFileHandle);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only stores the key and always reports success.
        /// </summary>
        public override bool SetStreamKey(string aStreamKey)
        {
            this.StreamKey = aStreamKey;
            return true;
        }
    }
}
