/*
 * Adapts the X Security NetSDK (DHClient) to the shared Device model. Connect logs in by address
 * and port and sizes the alarm input, disk and channel arrays, seeded with 99. Arm starts the SDK's
 * alarm listening, so pushed alarm states reach XSecurityEventCallback through DeviceManager;
 * CheckStatus queries the same alarm state after CheckConnectivity has set the connection level.
 * Both paths compare the state with the stored arrays and raise an event per change.
 */
namespace DeviceLib.XSecurity
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using DHNetSDK;

    /// <summary>
    /// Every SDK call in this class sits in a try block, so a failure comes back as -1, false or
    /// DateTime.MinValue instead of an exception. LoginId -1 is the single marker for "not logged
    /// in", and every method that needs a session tests it.
    /// </summary>
    public class XSecurityDevice : Device
    {
        /// <summary>
        /// Codes that DHLogin reports through its error out parameter. UpdateStatus maps these onto
        /// DeviceStatus, and any code not listed here counts as offline.
        /// </summary>
        private const int ERROR_PASSWORD = 1;
        private const int ERROR_USER = 2;
        private const int ERROR_LOCKED = 5;
        private const int ERROR_BLACKLISTED = 6;
        private const int ERROR_MAX_CONNECTIONS = 10;
        /// <summary>
        /// Added to every live-recording and download path, so callers pass a path without an
        /// extension.
        /// </summary>
        private readonly string DEF_FILE_EXT = ".dav";

        /// <summary>
        /// Starts with LoginId -1 and an unknown status so that the first Connect tries a real
        /// login. Parallel downloads are declared supported, while zero channel and extra-stream
        /// recording are not.
        /// </summary>
        internal XSecurityDevice(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort)
            : base(anAddress, aPort, anUser, aPassword, aRtspPort)
        {
            this.DevVendor = DeviceVendor.XSECURITY;
            this.Status = DeviceStatus.UNKNOWN_DEVICE;
            this.LoginId = -1;
            this.SupportsZeroChannel = false;
            this.SupportsExtraStreamRecording = false;
            this.SupportsParallelDownloads = true;
        }

        /// <summary>
        /// Returns at once while a session exists, so a second call never opens another login. To
        /// reconnect, call Disconnect first, which resets LoginId. The app and secret keys are not
        /// used here.
        /// </summary>
        public override void Connect(string anAppKey = null, string aSecretKey = null)
        {
            if (this.LoginId != -1)
                return;

            NET_DEVICEINFO aDeviceInfo = new NET_DEVICEINFO();
            // Starts at -1 so that if DHLogin throws before setting it, UpdateStatus gets -1 and
            // takes the offline branch.
            int anError = -1;
            try
            {
                int aLogin = DHClient.DHLogin(this.Address, (ushort)this.Port, this.Username, this.Password, out aDeviceInfo, out anError);
                // The SDK returns 0 for a failed login, and that is stored as -1 to match the rest
                // of the class.
                this.LoginId = aLogin == 0 ? -1 : aLogin;
            }
            catch (Exception)
            {
            }
            // Passes 0 on success, otherwise the SDK's error code, so one switch decides both
            // Status and ConnLevel.
            UpdateStatus(this.LoginId != -1 ? 0 : anError);

            if (this.Status == DeviceStatus.EVERYTHING_OK)
            {
                this.theMissingDisks = 0;
                this.theDeviceInfo = new DeviceInfo(aDeviceInfo.byAlarmInPortNum, 0, aDeviceInfo.byDiskNum, aDeviceInfo.byChanNum, 0, aDeviceInfo.byAlarmOutPortNum);
                int aChannels = this.theDeviceInfo.NumAnalogChannels + this.theDeviceInfo.NumIPChannels;
                // The arrays are sized only here; InformOfClientState slices every incoming SDK
                // state to these lengths.
                this.theAlarmInStatus = NewStatus(this.theDeviceInfo.NumAlarmInputs);
                this.theDiskErrorStatus = NewStatus(this.theDeviceInfo.NumDisks);
                this.theChannelVLossStatus = NewStatus(aChannels);
                this.theChannelVMaskingStatus = NewStatus(aChannels);
                this.theChannelMDStatus = NewStatus(aChannels);

                // The SDK numbers channels from 0, so public channel n is SDK channel n - 1.
                this.InternalChannel = new int[aChannels + 1];
                for (int ii = 1; ii <= aChannels; ii++)
                    this.InternalChannel[ii] = ii - 1;

                this.IsOnline = true;
                this.IsShared = false;
            }
        }

        /// <summary>
        /// A length of 0 gives an empty array, so a device without alarm inputs or disks simply
        /// yields no changes.
        /// </summary>
        private static byte[] NewStatus(int aLength)
        {
            byte[] aStatus = new byte[aLength];
            for (int ii = 0; ii < aLength; ii++)
                aStatus[ii] = UNKNOWN_STATUS;
            return aStatus;
        }

        /// <summary>
        /// Credential, lock and connection-limit errors keep ConnLevel ONLINE because the device
        /// answered; any other error means offline. Every failure sets LoginId to -1.
        /// </summary>
        private void UpdateStatus(int aLoginError)
        {
            // Set to ONLINE up front so that only the default branch has to lower it.
            this.ConnLevel = ConnectivityLevel.ONLINE;
            switch (aLoginError)
            {
                case 0:
                    this.Status = DeviceStatus.EVERYTHING_OK;
                    // Returns before the LoginId reset so the handle Connect just stored survives.
                    return;
                case ERROR_PASSWORD:
                case ERROR_USER:
                    this.Status = DeviceStatus.WRONG_CREDENTIALS;
                    break;
                case ERROR_LOCKED:
                case ERROR_BLACKLISTED:
                    this.Status = DeviceStatus.ACCOUNT_BLOCKED;
                    break;
                case ERROR_MAX_CONNECTIONS:
                    this.Status = DeviceStatus.MAX_USERS;
                    break;
                default:
                    this.Status = DeviceStatus.DEVICE_OFFLINE;
                    this.ConnLevel = ConnectivityLevel.OFFLINE;
                    break;
            }
            this.LoginId = -1;
        }

        /// <summary>
        /// IsArmed is set even when there is no session or the listen call fails, in which case the
        /// result is false.
        /// </summary>
        public override bool Arm()
        {
            this.IsArmed = true;
            try
            {
                return this.LoginId != -1 && DHClient.DHStartListen(this.LoginId);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// IsArmed is cleared before the SDK call, so XSecurityEventCallback drops pushed states
        /// even if DHStopListen fails or throws.
        /// </summary>
        public override bool Disarm()
        {
            this.IsArmed = false;
            try
            {
                return this.LoginId != -1 && DHClient.DHStopListen(this.LoginId);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Stops listening before logging out. The local state is reset even when the SDK throws.
        /// The result is false when there was no session or the logout failed.
        /// </summary>
        public override bool Disconnect()
        {
            bool output = false;
            if (this.LoginId != -1)
            {
                try
                {
                    DHClient.DHStopListen(this.LoginId);
                    output = DHClient.DHLogout(this.LoginId);
                }
                catch (Exception)
                {
                }
                this.LoginId = -1;
                this.Status = DeviceStatus.UNKNOWN_DEVICE;
                this.ConnLevel = ConnectivityLevel.UNKNOWN;
                this.IsOnline = false;
                this.DevVendor = new DeviceVendor();
            }
            return output;
        }

        /// <summary>
        /// The device is online while it answers the time query.
        /// </summary>
        public override bool CheckConnectivity()
        {
            // GetCurrentTime returns MinValue with no session or on any failure, so a logged-out
            // device is judged offline.
            ConnectivityLevel aConnLevel = this.GetCurrentTime() != DateTime.MinValue ? ConnectivityLevel.ONLINE : ConnectivityLevel.OFFLINE;
            if (this.ConnLevel != aConnLevel)
            {
                this.ConnLevel = aConnLevel;
                this.theConnectionStatus = aConnLevel;
            }
            return this.ConnLevel == ConnectivityLevel.ONLINE;
        }

        public override void CheckStatus()
        {
            // Raises a connection event only when the level differs from the last one recorded.
            if (this.theConnectionStatus != this.ConnLevel)
            {
                this.theConnectionStatus = this.ConnLevel;
                this.RaiseConnectionEvent(this.theConnectionStatus);
            }

            // There is no alarm query while offline, so the stored arrays keep their last values.
            if (this.ConnLevel != ConnectivityLevel.ONLINE)
                return;

            // The unmanaged buffer is exactly one NET_CLIENT_STATE in size, and the finally block
            // frees it on every path, including a throw.
            int aSize = Marshal.SizeOf(typeof(NET_CLIENT_STATE));
            IntPtr aBuffer = Marshal.AllocHGlobal(aSize);
            try
            {
                int aReturned = 0;
                if (DHClient.DHQueryAlarmState(this.LoginId, aBuffer, aSize, ref aReturned))
                    this.InformOfClientState(Marshal.PtrToStructure<NET_CLIENT_STATE>(aBuffer));
            }
            catch (Exception)
            {
            }
            finally
            {
                Marshal.FreeHGlobal(aBuffer);
            }
        }

        /// <summary>
        /// Alarm states pushed while armed; DeviceManager routes them here by login id.
        /// </summary>
        internal override bool XSecurityEventCallback(int aCommand, IntPtr aBuf, uint aBufLen)
        {
            // Returns false for other commands and for buffers too small for the struct. An alarm
            // command returns true even while disarmed, but its state is then ignored.
            if (aCommand != DHClient.DH_COMM_ALARM || aBufLen < Marshal.SizeOf(typeof(NET_CLIENT_STATE)))
                return false;
            if (this.IsArmed)
                this.InformOfClientState(Marshal.PtrToStructure<NET_CLIENT_STATE>(aBuf));
            return true;
        }

        /// <summary>
        /// Compares alarm inputs, video loss and motion, in that order. A group's stored array is
        /// committed only when its changeset is non-empty, and before its event is raised. Disk
        /// error and masking states are not touched here.
        /// </summary>
        private void InformOfClientState(NET_CLIENT_STATE aState)
        {
            byte[] anAlarmIn = Slice(aState.alarm, this.theAlarmInStatus.Length);
            List<Tuple<int, bool, int>> aChangeset = this.CalculateChangeset(this.theAlarmInStatus, anAlarmIn, 0);
            if (aChangeset.Count > 0)
            {
                CommitState(anAlarmIn, this.theAlarmInStatus);
                this.RaiseAlarmEvent(aChangeset);
            }

            byte[] aVideoLoss = Slice(aState.videolost, this.theChannelVLossStatus.Length);
            aChangeset = this.CalculateVideoLossChangeset(this.theChannelVLossStatus, aVideoLoss, 0);
            if (aChangeset.Count > 0)
            {
                CommitState(aVideoLoss, this.theChannelVLossStatus);
                this.RaiseVideoLossEvent(aChangeset);
            }

            byte[] aMotion = Slice(aState.motiondection, this.theChannelMDStatus.Length);
            aChangeset = this.CalculateChangeset(this.theChannelMDStatus, aMotion, 0);
            if (aChangeset.Count > 0)
            {
                CommitState(aMotion, this.theChannelMDStatus);
                this.RaiseVideoMotionDetectionEvent(aChangeset);
            }
        }

        /// <summary>
        /// Truncates or zero-pads to aLength. For example, a 16-byte source with length 4 keeps the
        /// first 4 bytes, and a 2-byte source with length 4 ends in two zeros.
        /// </summary>
        private static byte[] Slice(byte[] aSource, int aLength)
        {
            byte[] aResult = new byte[aLength];
            Array.Copy(aSource, aResult, Math.Min(aLength, aSource.Length));
            return aResult;
        }

        public override DateTime GetCurrentTime()
        {
            NET_TIME aTime = new NET_TIME();
            try
            {
                // An impossible date from the device makes the DateTime constructor throw, which
                // is caught and turns into MinValue.
                if (this.LoginId != -1 && DHClient.DHQueryDeviceTime(this.LoginId, ref aTime))
                    return new DateTime((int)aTime.dwYear, (int)aTime.dwMonth, (int)aTime.dwDay, (int)aTime.dwHour, (int)aTime.dwMinute, (int)aTime.dwSecond);
            }
            catch (Exception)
            {
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// The public channel is mapped through InternalChannel. Returns the play handle and file,
        /// or -1 with the same file when play or save fails. A play handle of 0 counts as failure.
        /// </summary>
        public override Tuple<int, string> StartLiveVideoSave(int aChannel, string aFilePath, bool anAddExtension)
        {
            string aFile = string.Format("{0}{1}", aFilePath, DEF_FILE_EXT);
            try
            {
                int aPlay = DHClient.DHRealPlay(this.LoginId, this.InternalChannel[aChannel], IntPtr.Zero);
                if (aPlay != 0 && DHClient.DHSaveRealData(aPlay, aFile))
                    return Tuple.Create(aPlay, aFile);
            }
            catch (Exception)
            {
            }
            return Tuple.Create(-1, aFile);
        }

        /// <summary>
        /// Uses the same id for both calls because StartLiveVideoSave returns the play handle as
        /// the live-video id.
        /// </summary>
        public override void StopLiveVideoSave(int aLiveVideoId)
        {
            try
            {
                DHClient.DHStopSaveRealData(aLiveVideoId);
                DHClient.DHStopRealPlay(aLiveVideoId);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies field by field, so sub-second parts are dropped.
        /// </summary>
        private static NET_TIME ToSdkTime(DateTime aTime)
        {
            return new NET_TIME { dwYear = (uint)aTime.Year, dwMonth = (uint)aTime.Month, dwDay = (uint)aTime.Day, dwHour = (uint)aTime.Hour, dwMinute = (uint)aTime.Minute, dwSecond = (uint)aTime.Second };
        }

        /// <summary>
        /// Makes up to DOWNLOAD_ASYNC_TRIES attempts and waits aDownloadAsyncWaiting seconds after
        /// each failed one. For example, 3 tries with 2 seconds give at most 3 calls and about 6
        /// seconds of waiting. A handle of 0 means failure, and -1 is returned if every try fails.
        /// </summary>
        public override async Task<Tuple<int, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, bool aWaitForVideo = false)
        {
            string aFile = string.Format("{0}{1}", aFilePath, DEF_FILE_EXT);
            try
            {
                NET_TIME aStart = ToSdkTime(aStartTime);
                NET_TIME aStop = ToSdkTime(aStopTime);
                for (int aTry = 0; aTry < DOWNLOAD_ASYNC_TRIES; aTry++)
                {
                    int aDownload = DHClient.DHDownloadByTime(this.LoginId, this.InternalChannel[aChannel], ref aStart, ref aStop, aFile);
                    if (aDownload != 0)
                        return Tuple.Create(aDownload, aFile);
                    await Task.Delay(aDownloadAsyncWaiting * 1000);
                }
            }
            catch (Exception)
            {
            }
            return Tuple.Create(-1, aFile);
        }

        /// <summary>
        /// Downloaded share of the clip in percent, -1 when the SDK does not know the download.
        /// </summary>
        public override int GetDownloadProgress(int aDownloadId, DateTime startTime, DateTime endTime)
        {
            // Integer percent: a total of 200 with 50 done gives 25. A total of 0 gives 0 to avoid
            // dividing by zero.
            try
            {
                int aTotal, aDone;
                if (DHClient.DHGetDownloadPos(aDownloadId, out aTotal, out aDone))
                    return aTotal == 0 ? 0 : aDone * 100 / aTotal;
            }
            catch (Exception)
            {
            }
            return -1;
        }

        public override bool StopDownload(int aFileHandle, string filepath)
        {
            try
            {
                return DHClient.DHStopDownload(aFileHandle);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only stores the key; there is no SDK call, so it always reports success.
        /// </summary>
        public override bool SetStreamKey(string aStreamKey)
        {
            this.StreamKey = aStreamKey;
            return true;
        }
    }
}
