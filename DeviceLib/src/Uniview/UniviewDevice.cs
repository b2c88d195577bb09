/*
 * Adapts the Uniview NETDEV SDK to the shared Device model. Connect logs in directly by address
 * and port or, when the username is an email address, through the cloud account by matching the
 * device name; it then sizes the per-input, per-disk and per-channel state arrays and registers an
 * alarm callback. Two paths keep that state current: the SDK callback routes pushed alarm reports
 * to handlers that raise events on change, and CheckStatus polls configuration and disk lists
 * after CheckConnectivity has set the connection level. Both paths share the same state arrays and
 * theMissingDisks, so Connect has to succeed before either does useful work. Recording, download,
 * progress and device time calls go through the same handle, converting local DateTime values to
 * Unix seconds and back.
 */
namespace DeviceLib.Uniview
{
    using UNVSDK;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;

    using DeviceLib.Common;
    using DeviceLib.Events;

    public class UniviewDevice : Device
    {
        /// <summary>
        /// SDK handle for the logged-in device, from either the direct login or the cloud device
        /// login, and every later SDK call passes it. In cloud mode it briefly holds the cloud
        /// account handle before the device handle replaces it. LoginId keeps the same value as an
        /// int, with -1 meaning no session.
        /// </summary>
        private IntPtr theDevHandle;
        /// <summary>
        /// Appended to the path that every recording and download method returns, so callers get a
        /// name with this extension even when the id returned is -1.
        /// </summary>
        private readonly string DEF_FILE_EXT = ".mp4";
        /// <summary>
        /// Cloud endpoint used by the cloud login in Connect and by the separate cloud login made
        /// on each CheckConnectivity call.
        /// </summary>
        private readonly string EZ_CLOUD_URL = "http://en.ezcloud.uniview.com";
        /// <summary>
        /// Held in a field because native code keeps only a function pointer, and a delegate with
        /// no managed reference could be garbage collected while the SDK still calls it.
        /// </summary>
        private UNNetSDKCS.NETDEV_AlarmMessCallBack_PF_V30 theAlarmCallBack_v30;
        /// <summary>
        /// The cloud account session of a cloud login, logged out by Disconnect.
        /// </summary>
        private IntPtr theCloudHandle;

        /// <summary>
        /// Starts with no session (LoginId -1), an unknown status and theMissingDisks at -1.
        /// Connect resets the disk count to 0 and fills in the remaining state.
        /// </summary>
        internal UniviewDevice(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort)
            : base(anAddress, aPort, anUser, aPassword, aRtspPort)
        {
            this.DevVendor = DeviceVendor.UNIVIEW;
            this.Status = DeviceStatus.UNKNOWN_DEVICE;
            this.LoginId = -1;
            this.theMissingDisks = -1;
            this.IsOnline = false;

            this.SupportsZeroChannel = false;

            this.SupportsExtraStreamRecording = false;

            this.SupportsParallelDownloads = true;
        }

        /// <summary>
        /// Chooses between cloud and direct login in Connect. The '@' test runs first, so ordinary
        /// usernames never reach the MailAddress parser. A string containing '@' counts as valid
        /// only if MailAddress accepts it without a FormatException.
        /// </summary>
        private bool EmailValid(string emailaddress)
        {
            bool formatIsValid = emailaddress.Contains('@');
            if (formatIsValid)
            {
                try
                {
                    // Only the constructor's success matters; the parsed address is discarded.
                    var m = new System.Net.Mail.MailAddress(emailaddress);

                    formatIsValid = true;
                }
                catch (FormatException)
                {
                    formatIsValid = false;
                } 
            }

            return formatIsValid;
        }

        /// <summary>
        /// Does nothing while a session exists (LoginId not -1), so callers must Disconnect before
        /// reconnecting. The app and secret key parameters are not used here. On failure,
        /// UpdateStatus leaves Status naming the cause and LoginId at -1.
        /// </summary>
        public override void Connect(string anAppKey = null, string aSecretKey = null)
        {
            if (this.LoginId == -1)
            {
                // Reset before the disk loops below count non-OK disks into it, so a reconnect
                // counts the device's current faults from zero instead of adding to an earlier
                // count.
                this.theMissingDisks = 0;
                // Disconnect cleared the vendor.
                this.DevVendor = DeviceVendor.UNIVIEW;

                // A username that parses as an email address selects the cloud branch, where
                // Address is compared with cloud device names instead of being dialled as a host.
                if (!EmailValid(Username))
                {
                    this.IsCloud = false;
                    // Direct TCP login with address, port and credentials. The second struct
                    // receives extra login data that this code never reads.
                    UNNetSDKCS.NETDEV_DEVICE_LOGIN_INFO_S stLoginInfo = new UNNetSDKCS.NETDEV_DEVICE_LOGIN_INFO_S();
                    UNNetSDKCS.NETDEV_SELOG_INFO_S lpSeleLogInfo = new UNNetSDKCS.NETDEV_SELOG_INFO_S();

                    stLoginInfo.szIPAddr = this.Address;
                    stLoginInfo.dwPort = this.Port;
                    stLoginInfo.szUserName = this.Username;
                    stLoginInfo.szPassword = this.Password;
                    stLoginInfo.dwLoginProto = UNNetSDKCS.NETDEV_LOGIN_PROTO_E.NETDEV_LOGIN_PROTO_TCP;
                    // Exceptions from the native login are swallowed, and the handle test below
                    // decides success.
                    try
                    {
                        this.theDevHandle = UNNetSDKCS.NETDEV_Login_V30(ref stLoginInfo, ref lpSeleLogInfo);
                    }
                    catch (Exception)
                    {
                    }
                    // A zero handle means the login failed, and NETDEV_GetLastError supplies the
                    // code that UpdateStatus maps to a status.
                    if (this.theDevHandle != IntPtr.Zero)
                    {
                        // LoginId is the handle narrowed to an int. Arm, Disarm, Disconnect and
                        // Connect treat -1 as no session, and the callback registration below
                        // rebuilds an IntPtr from this value.
                        this.LoginId = this.theDevHandle.ToInt32();
                        UpdateStatus(0);
                    }
                    else
                    {
                        try
                        {
                            UpdateStatus(UNNetSDKCS.NETDEV_GetLastError());
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Capabilities are queried only after a successful login, because each config
                    // call below needs the live handle.
                    if (this.Status == DeviceStatus.EVERYTHING_OK && this.LoginId != -1)
                    {
                        int nbiytes = -1;

                        UNNetSDKCS.NETDEV_DISK_INFO_LIST_S stStorageList = new UNNetSDKCS.NETDEV_DISK_INFO_LIST_S();
                        // The disk list's dwSize drives both the loop and NumDisks. A disk counts
                        // as missing when its status is anything other than NETDEV_DISK_OK_E; for
                        // example, three disks with one not OK leave theMissingDisks at 1.
                        UNNetSDKCS.NETDEV_GetDevConfig(theDevHandle, 0, (int)UNNetSDKCS.NETDEV_CONFIG_TYPE_E.NETDEV_GET_DISKINFO,
                            ref stStorageList, Marshal.SizeOf(stStorageList), ref nbiytes);
                        for (int ii = 0; ii < stStorageList.dwSize; ii++)
                        {
                            if (stStorageList.astDisksInfo[ii].enStatus != UNNetSDKCS.NETDEV_DISK_WORK_STATUS_E.NETDEV_DISK_OK_E)
                            {
                                this.theMissingDisks++;
                            }
                        }

                        int pulNumOfChl = 0;
                        IntPtr stVideoInCapList = (IntPtr)0;
                        // Unmanaged room for 32 channel detail records. Only pulNumOfChl, the
                        // channel count written by the query, is used afterwards.
                        stVideoInCapList = Marshal.AllocHGlobal(32 * Marshal.SizeOf(typeof(UNNetSDKCS.NETDEV_VIDEO_CHL_DETAIL_INFO_S)));
                        try
                        {
                            UNNetSDKCS.NETDEV_QueryVideoChlDetailList(this.theDevHandle, ref pulNumOfChl, stVideoInCapList);
                        }
                        catch (Exception)
                        {
                        }
                        Marshal.FreeHGlobal(stVideoInCapList);

                        UNNetSDKCS.NETDEV_ALARM_INPUT_LIST_S alarmInputList = new UNNetSDKCS.NETDEV_ALARM_INPUT_LIST_S();
                        // dwSize, not the 64-entry capacity, is what the code reads as the number
                        // of alarm inputs.
                        alarmInputList.astAlarmInputInfo = new UNNetSDKCS.NETDEV_ALARM_INPUT_INFO_S[64];
                        try
                        {
                            UNNetSDKCS.NETDEV_GetDevConfig(theDevHandle, 0, (int)UNNetSDKCS.NETDEV_CONFIG_TYPE_E.NETDEV_GET_ALARMIN_ALLCFG,
                                ref alarmInputList, Marshal.SizeOf(alarmInputList), ref nbiytes);
                        }
                        catch (Exception)
                        {
                        }

                        // DeviceInfo is built from three queried counts (alarm inputs, disks and
                        // video channels), and the remaining arguments are 0. Its counts size the
                        // alarm and disk arrays below and InternalChannel.
                        this.theDeviceInfo = new DeviceInfo(0, (short)alarmInputList.dwSize, stStorageList.dwSize, 0, pulNumOfChl, 0);

                        // The alarm input and disk arrays follow the device counts. The three
                        // channel arrays get a fixed 256 slots so that the event handlers can
                        // index them directly by the SDK channel ID.
                        this.theAlarmInStatus = new byte[this.theDeviceInfo.NumAlarmInputs + this.theDeviceInfo.NumIpAlarmInputs];
                        this.theDiskErrorStatus = new byte[this.theDeviceInfo.NumDisks];
                        this.theChannelVLossStatus = new byte[256];
                        this.theChannelVMaskingStatus = new byte[256];
                        this.theChannelMDStatus = new byte[256];
                        this.IsOnline = true;
                        this.IsShared = false;

                        // Each slot starts at 99, a value the readers never store (they write 0 or
                        // 1), so the first reading placed in any slot differs from the stored
                        // value.
                        for (int ii = 0; ii < theAlarmInStatus.Length; ii++)
                        {
                            this.theAlarmInStatus[ii] = UNKNOWN_STATUS;
                        }
                        for (int ii = 0; ii < theDiskErrorStatus.Length; ii++)
                        {
                            this.theDiskErrorStatus[ii] = UNKNOWN_STATUS;
                        }
                        for (int ii = 0; ii < theChannelVLossStatus.Length; ii++)
                        {
                            this.theChannelVLossStatus[ii] = UNKNOWN_STATUS;
                            this.theChannelVMaskingStatus[ii] = UNKNOWN_STATUS;
                            this.theChannelMDStatus[ii] = UNKNOWN_STATUS;
                        }
                    }
                }
                else
                {
                    // Cloud branch: logs into the cloud account, walks its device list and logs
                    // into the first entry whose name equals Address. If no entry matches, nothing
                    // in this branch changes Status or LoginId.
                    try
                    {
                        IsCloud = true;
                        // This is the cloud account session handle. It is kept in theCloudHandle,
                        // copied into EzDeviceInfo and then overwritten by the device handle.
                        this.theDevHandle = UNNetSDKCS.NETDEV_LoginCloud(this.EZ_CLOUD_URL, this.Username, this.Password);
                        this.theCloudHandle = this.theDevHandle;
                        if (this.theDevHandle != IntPtr.Zero)
                        {
                            IntPtr	lpCloudDevListHandle = UNNetSDKCS.NETDEV_FindCloudDevListEx(this.theDevHandle);
                            if (lpCloudDevListHandle != IntPtr.Zero)
                            {
                                UNNetSDKCS.NETDEV_CLOUD_DEV_BASIC_INFO_S theCloudDevInfo = new UNNetSDKCS.NETDEV_CLOUD_DEV_BASIC_INFO_S();
                                while (UNNetSDKCS.NETDEV_FindNextCloudDevInfoEx(lpCloudDevListHandle, ref theCloudDevInfo) == 1)
                                {
                                    // szDevName is a fixed byte buffer. Decoding it with the
                                    // system default code page and trimming trailing NULs gives a
                                    // name comparable with Address.
                                    String deviceName = System.Text.Encoding.Default.GetString(theCloudDevInfo.szDevName).TrimEnd('\0');
                                    if (deviceName == this.Address)
                                    {
                                        EzDeviceInfo devInfo = new EzDeviceInfo();

                                        // EzDeviceInfo gathers the cloud handle, the account and
                                        // the device record, but only its m_lpDevHandle result is
                                        // carried into this object.
                                        devInfo.m_lpCloudDevHandle = this.theDevHandle;
                                        devInfo.m_cloudUrl = this.EZ_CLOUD_URL;
                                        devInfo.m_cloudUserName = this.Username;
                                        devInfo.m_cloudPassword = this.Password;

                                        devInfo.m_stCloudDevInfo = theCloudDevInfo;
                                        devInfo.m_ip = devInfo.m_stCloudDevInfo.szIPAddr;
                                        devInfo.m_stDevInfo = new UNNetSDKCS.NETDEV_DEVICE_INFO_S();

                                        UNNetSDKCS.NETDEV_CLOUD_DEV_LOGIN_INFO_S stLoginInfo = new UNNetSDKCS.NETDEV_CLOUD_DEV_LOGIN_INFO_S();
                                        stLoginInfo.dwLoginProto = UNNetSDKCS.NETDEV_LOGIN_PROTO_E.NETDEV_LOGIN_PROTO_TCP;
                                        // The cloud device login is keyed by the device user name
                                        // from the cloud record, not by address or password.
                                        stLoginInfo.szDeviceName = devInfo.m_stCloudDevInfo.szDevUserName;

                                        devInfo.m_lpDevHandle = UNNetSDKCS.NETDEV_LoginCloudDevice_V30(devInfo.m_lpCloudDevHandle, ref stLoginInfo);
                                        // From here on, theDevHandle is the device session handle,
                                        // replacing the cloud account handle stored above.
                                        this.theDevHandle = devInfo.m_lpDevHandle;
                                        if (this.theDevHandle != IntPtr.Zero)
                                        {
                                            this.LoginId = this.theDevHandle.ToInt32();
                                            UpdateStatus(0);
                                        }
                                        else
                                        {
                                            UpdateStatus(UNNetSDKCS.NETDEV_GetLastError());
                                        }

                                        // A failed device login ends the search; the list is still
                                        // closed below, and Status holds the mapped error.
                                        if ((this.Status != DeviceStatus.EVERYTHING_OK) || (this.LoginId == -1))
                                            break;

                                        int nbiytes = -1;

                                        UNNetSDKCS.NETDEV_DISK_INFO_LIST_S stStorageList = new UNNetSDKCS.NETDEV_DISK_INFO_LIST_S();
                                        UNNetSDKCS.NETDEV_GetDevConfig(theDevHandle, 0, (int)UNNetSDKCS.NETDEV_CONFIG_TYPE_E.NETDEV_GET_DISKINFO,
                                            ref stStorageList, Marshal.SizeOf(stStorageList), ref nbiytes);
                                        for (int ii = 0; ii < stStorageList.dwSize; ii++)
                                        {
                                            if (stStorageList.astDisksInfo[ii].enStatus != UNNetSDKCS.NETDEV_DISK_WORK_STATUS_E.NETDEV_DISK_OK_E)
                                            {
                                                this.theMissingDisks++;
                                            }
                                        }

                                        int pulNumOfChl = 0;
                                        IntPtr stVideoInCapList = (IntPtr)0;
                                        stVideoInCapList = Marshal.AllocHGlobal(32 * Marshal.SizeOf(typeof(UNNetSDKCS.NETDEV_VIDEO_CHL_DETAIL_INFO_S)));
                                        UNNetSDKCS.NETDEV_QueryVideoChlDetailList(this.theDevHandle, ref pulNumOfChl, stVideoInCapList);
                                        Marshal.FreeHGlobal(stVideoInCapList);

                                        UNNetSDKCS.NETDEV_ALARM_INPUT_LIST_S alarmInputList = new UNNetSDKCS.NETDEV_ALARM_INPUT_LIST_S();
                                        alarmInputList.astAlarmInputInfo = new UNNetSDKCS.NETDEV_ALARM_INPUT_INFO_S[64];
                                        UNNetSDKCS.NETDEV_GetDevConfig(theDevHandle, 0, (int)UNNetSDKCS.NETDEV_CONFIG_TYPE_E.NETDEV_GET_ALARMIN_ALLCFG,
                                            ref alarmInputList, Marshal.SizeOf(alarmInputList), ref nbiytes);

                                        this.theDeviceInfo = new DeviceInfo(0, (short)alarmInputList.dwSize, 
                                            stStorageList.dwSize, 0, pulNumOfChl, 0);

                                        this.theAlarmInStatus = new byte[this.theDeviceInfo.NumAlarmInputs + this.theDeviceInfo.NumIpAlarmInputs];
                                        this.theDiskErrorStatus = new byte[this.theDeviceInfo.NumDisks];
                                        this.theChannelVLossStatus = new byte[256]; ;
                                        this.theChannelVMaskingStatus = new byte[256]; ;
                                        this.theChannelMDStatus = new byte[256]; ;
                                        this.IsOnline = true;
                                        // Shared devices are flagged from the cloud record,
                                        // whereas the direct branch always sets IsShared to false.
                                        this.IsShared = theCloudDevInfo.bIsShareDev == 1;

                                        for (int ii = 0; ii < theAlarmInStatus.Length; ii++)
                                        {
                                            this.theAlarmInStatus[ii] = UNKNOWN_STATUS;
                                        }
                                        for (int ii = 0; ii < theDiskErrorStatus.Length; ii++)
                                        {
                                            this.theDiskErrorStatus[ii] = UNKNOWN_STATUS;
                                        }
                                        for (int ii = 0; ii < 256; ii++)
                                        {
                                            this.theChannelVLossStatus[ii] = UNKNOWN_STATUS;
                                            this.theChannelVMaskingStatus[ii] = UNKNOWN_STATUS;
                                            this.theChannelMDStatus[ii] = UNKNOWN_STATUS;
                                        }

                                        // Stops at the first matching name, so later entries with
                                        // the same name are never tried.
                                        break;
                                    }
                                }
                                // The device list handle is closed whether the loop found a match,
                                // ran out of entries or broke after a failed login.
                                UNNetSDKCS.NETDEV_FindCloseCloudDevListEx(lpCloudDevListHandle);
                            }
                            else
                            {
                                UpdateStatus(UNNetSDKCS.NETDEV_GetLastError());
                            }
                        }
                        else
                        {
                            UpdateStatus(UNNetSDKCS.NETDEV_GetLastError());
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Runs after either branch. The channel map and callback registration read
                // theDeviceInfo, so they are gated on a successful status.
                if (this.Status == DeviceStatus.EVERYTHING_OK)
                {
                    this.theAlarmCallBack_v30 = new UNNetSDKCS.NETDEV_AlarmMessCallBack_PF_V30(this.UniviewAlarmCallback_v30);

                    // InternalChannel maps public channel numbers to SDK channel IDs. It has
                    // total-channels-plus-one slots with index 0 left at 0; for example, 4
                    // channels give [0,1,2,3,4]. The video loss and masking pollers query every
                    // slot, including 0.
                    this.InternalChannel = new int[this.theDeviceInfo.NumAnalogChannels + this.theDeviceInfo.NumIPChannels + 1];
                    for (int ii = 1; ii <= this.theDeviceInfo.NumAnalogChannels + this.theDeviceInfo.NumIPChannels; ii++)
                        this.InternalChannel[ii] = ii;

                    try
                    {
                        // new IntPtr(LoginId) rebuilds the handle from its int copy. If
                        // registration throws, the error is swallowed, and pushed alarms then
                        // never reach UniviewAlarmCallback_v30.
                        UNNetSDKCS.NETDEV_SetAlarmCallBack_V30(new IntPtr(this.LoginId), this.theAlarmCallBack_v30, IntPtr.Zero);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Maps an SDK error code to Status and ConnLevel. Credential, user-limit, privilege and
        /// lock or expiry codes keep ConnLevel ONLINE because the device answered; any other code,
        /// including unknown ones, means offline. Every non-success case sets LoginId to -1, so a
        /// failed login never looks like a session.
        /// </summary>
        private void UpdateStatus(int aLoginError)
        {
            switch (aLoginError)
            {
                case (int)UNNetSDKCS.NETDEV_ERROR.NETDEV_NO_ERROR:
                    this.Status = DeviceStatus.EVERYTHING_OK;
                    this.ConnLevel = ConnectivityLevel.ONLINE;
                    break;
                case (int)UNNetSDKCS.NETDEV_ERROR.NETDEV_LOGIN_USER_ERROR:
                case (int)UNNetSDKCS.NETDEV_ERROR.NETDEV_LOGIN_USER_OR_PASSWORD_ERROR:
                case (int)UNNetSDKCS.NETDEV_ERROR.NETDEV_CLOUD_LOGIN_USER_OR_PASSWORD_ERROR:
                    this.LoginId = -1;
                    this.Status = DeviceStatus.WRONG_CREDENTIALS;
                    this.ConnLevel = ConnectivityLevel.ONLINE;
                    break;
                case (int)UNNetSDKCS.NETDEV_ERROR.NETDEV_LOGIN_USER_CONNECT_FULL:
                case (int)UNNetSDKCS.NETDEV_ERROR.NETDEV_ACCOUNT_NO_ENOUGH_PRIVILEGE:
                case (int)UNNetSDKCS.NETDEV_ERROR.NETDEV_CLOUD_LOGIN_USER_NO_RIGHT:
                case (int)UNNetSDKCS.NETDEV_ERROR.NETDEV_CLOUD_REQ_REACH_LIMIT:
                    this.LoginId = -1;
                    this.Status = DeviceStatus.MAX_USERS;
                    this.ConnLevel = ConnectivityLevel.ONLINE;
                    break;
                case (int)UNNetSDKCS.NETDEV_ERROR.NETDEV_LOGIN_USER_LOCKED:
                case (int)UNNetSDKCS.NETDEV_ERROR.NETDEV_NETDEV_USER_EXPIRED:
                case (int)UNNetSDKCS.NETDEV_ERROR.NETDEV_CLOUD_LOGIN_USER_EXPIRED:
                case (int)UNNetSDKCS.NETDEV_ERROR.NETDEV_CLOUD_LOGIN_USER_FREEZED:
                    this.LoginId = -1;
                    this.Status = DeviceStatus.ACCOUNT_BLOCKED;
                    this.ConnLevel = ConnectivityLevel.ONLINE;
                    break;
                default:
                    this.LoginId = -1;
                    this.Status = DeviceStatus.DEVICE_OFFLINE;
                    this.ConnLevel = ConnectivityLevel.OFFLINE;
                    break;
            }
        }

        /// <summary>
        /// Arming only sets the flag that the push handlers and CheckConnectivity test, and the
        /// device is not contacted. The return value says whether a session exists.
        /// </summary>
        public override bool Arm()
        {
            this.IsArmed = true;
            return (this.LoginId != -1);
        }

        /// <summary>
        /// Direct logins are checked with Ping. Cloud logins open a separate cloud session on each
        /// call and read the keep-alive flag of the device named Address. If that cloud login
        /// fails, UpdateStatus records the error, which also sets LoginId to -1 on any non-success
        /// code. When no device matches, the level stays as it was.
        /// </summary>
        public override bool CheckConnectivity()
        {
            Device.ConnectivityLevel aConnLevel = this.ConnLevel;
            if (!IsCloud)
            {
                aConnLevel = this.Ping();
            }
            else
            {
                try
                {
                    IntPtr LoginHandle = UNNetSDKCS.NETDEV_LoginCloud(this.EZ_CLOUD_URL, this.Username, this.Password);
                    if (LoginHandle != IntPtr.Zero)
                    {
                        IntPtr lpCloudDevListHandle = UNNetSDKCS.NETDEV_FindCloudDevListEx(LoginHandle);
                        if (lpCloudDevListHandle != IntPtr.Zero)
                        {
                            UNNetSDKCS.NETDEV_CLOUD_DEV_BASIC_INFO_S theCloudDevInfo = new UNNetSDKCS.NETDEV_CLOUD_DEV_BASIC_INFO_S();
                            while (UNNetSDKCS.NETDEV_FindNextCloudDevInfoEx(lpCloudDevListHandle, ref theCloudDevInfo) == 1)
                            {
                                EzDeviceInfo devInfo = new EzDeviceInfo();

                                devInfo.m_lpCloudDevHandle = LoginHandle;
                                devInfo.m_cloudUrl = this.EZ_CLOUD_URL;
                                devInfo.m_cloudUserName = this.Username;
                                devInfo.m_cloudPassword = this.Password;

                                devInfo.m_stCloudDevInfo = theCloudDevInfo;
                                devInfo.m_ip = devInfo.m_stCloudDevInfo.szIPAddr;

                                String deviceName = System.Text.Encoding.Default.GetString(devInfo.m_stCloudDevInfo.szDevName).TrimEnd('\0');
                                if (this.Address == deviceName)
                                {
                                    // A bKeepLiveStatus of 1 means ONLINE, and any other value
                                    // means OFFLINE.
                                    aConnLevel = theCloudDevInfo.bKeepLiveStatus == 1 ? 
                                        Device.ConnectivityLevel.ONLINE : 
                                        Device.ConnectivityLevel.OFFLINE;
                                    break;
                                }
                            }
                            // Closes the enumeration and the extra cloud session opened above,
                            // leaving theDevHandle untouched.
                            UNNetSDKCS.NETDEV_FindCloseCloudDevListEx(lpCloudDevListHandle);
                            UNNetSDKCS.NETDEV_Logout(LoginHandle);
                        }
                        else
                        {
                            UNNetSDKCS.NETDEV_Logout(LoginHandle);
                        }
                    }
                    else
                    {
                        UpdateStatus(UNNetSDKCS.NETDEV_GetLastError());
                        // The level UpdateStatus set stands; the one read above is stale.
                        aConnLevel = this.ConnLevel;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Only a change of level is acted on. Coming back ONLINE while armed triggers a disk
            // recount, so faults that appeared during the outage are reported.
            if (this.ConnLevel != aConnLevel)
            {
                this.ConnLevel = aConnLevel;
                // theConnectionStatus is updated here as well, so a following CheckStatus sees no
                // difference for this particular change and raises no connection event for it.
                this.theConnectionStatus = aConnLevel;

                if (this.IsArmed && aConnLevel == Device.ConnectivityLevel.ONLINE)
                    this.InformOfMissingDisksStatus();
            }

            return (this.ConnLevel == Device.ConnectivityLevel.ONLINE);
        }

        /// <summary>
        /// Polls the video loss rule of each InternalChannel entry and stores its bEnabled flag as
        /// 0 or 1 in the slot with the same index. That index equals the SDK channel ID because
        /// InternalChannel[ii] is ii, matching the slots the push handler writes. Slots whose query
        /// fails, and slots past the channel count, stay 0. Any exception, such as a call before
        /// Connect has built the arrays, is swallowed.
        /// </summary>
        private void InformOfChangeVideoLoss()
        {
            try
            {
                int nbiytes = 0;
                byte[] newChannelStatus = new byte[this.theChannelVLossStatus.Length];

                for (int ii = 0; ii < this.InternalChannel.Length; ii++)
                {
                    UNNetSDKCS.NETDEV_VIDEO_LOSS_RULE_INFO_S stVideoLossInfo = new UNNetSDKCS.NETDEV_VIDEO_LOSS_RULE_INFO_S();

                    if (UNNetSDKCS.NETDEV_GetDevConfig(this.theDevHandle, this.InternalChannel[ii], (int)UNNetSDKCS.NETDEV_CONFIG_TYPE_E.NETDEV_GET_VIDEOLOST,
                        ref stVideoLossInfo, Marshal.SizeOf(stVideoLossInfo), ref nbiytes) == 1)
                    {
                        newChannelStatus[ii] = (byte)(stVideoLossInfo.bEnabled ? 1 : 0);
                    }
                }

                // SequenceEqual skips the changeset work when nothing moved. A non-empty changeset
                // both commits the readings and raises one video loss event that lists them.
                if (!this.theChannelVLossStatus.SequenceEqual(newChannelStatus))
                {
                    List<Tuple<int, bool, int>> output = this.CalculateVideoLossChangeset(this.theChannelVLossStatus, newChannelStatus, 0);

                    if (output.Count > 0)
                    {
                        Device.CommitState(newChannelStatus, this.theChannelVLossStatus);
                        this.RaiseVideoLossEvent(output);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses the same polling scheme as InformOfChangeVideoLoss, reading each channel's tamper
        /// detection rule into theChannelVMaskingStatus. A masking event is raised only when
        /// CalculateChangeset returns entries.
        /// </summary>
        private void InformOfChangeVideoMasking()
        {
            try
            {
                int nbiytes = 0;
                byte[] newChannelStatus = new byte[this.theChannelVMaskingStatus.Length];

                for (int ii = 0; ii < this.InternalChannel.Length; ii++)
                {
                    UNNetSDKCS.NETDEV_TAMPER_DETECTION_RULE_INFO_S stTamperInfo = new UNNetSDKCS.NETDEV_TAMPER_DETECTION_RULE_INFO_S();

                    if (UNNetSDKCS.NETDEV_GetDevConfig(this.theDevHandle, this.InternalChannel[ii], (int)UNNetSDKCS.NETDEV_CONFIG_TYPE_E.NETDEV_GET_TAMPER,
                        ref stTamperInfo, Marshal.SizeOf(stTamperInfo), ref nbiytes) == 1)
                    {
                        newChannelStatus[ii] = (byte)(stTamperInfo.bEnabled ? 1 : 0);
                    }
                }

                if (!this.theChannelVMaskingStatus.SequenceEqual(newChannelStatus))
                {
                    List<Tuple<int, bool, int>> output = this.CalculateChangeset(this.theChannelVMaskingStatus, newChannelStatus, 0);

                    if (output.Count > 0)
                    {
                        Device.CommitState(newChannelStatus, this.theChannelVMaskingStatus);
                        this.RaiseVideoMaskingEvent(output, null);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Compares only the number of alarm inputs the device reports with the length of
        /// theAlarmInStatus; input states themselves are not read here. When the counts differ, a
        /// zeroed array of the new size goes to Device.CommitState, and a single entry with index 0
        /// and flag true is raised as an alarm event. A failed config call changes nothing.
        /// </summary>
        private void InformOfChangeAlarmInputs()
        {
            try
            {
                UNNetSDKCS.NETDEV_ALARM_INPUT_LIST_S alarmInputList = new UNNetSDKCS.NETDEV_ALARM_INPUT_LIST_S();
                alarmInputList.astAlarmInputInfo = new UNNetSDKCS.NETDEV_ALARM_INPUT_INFO_S[64];

                int nbiytes = 0;
                if (UNNetSDKCS.NETDEV_GetDevConfig(this.theDevHandle, 0, (int)UNNetSDKCS.NETDEV_CONFIG_TYPE_E.NETDEV_GET_ALARMIN_ALLCFG,
                    ref alarmInputList, Marshal.SizeOf(alarmInputList), ref nbiytes) == 1)
                {
                    byte[] channelStatus = new byte[alarmInputList.dwSize];

                    if (this.theAlarmInStatus.Length != channelStatus.Length)
                    {
                        List<Tuple<int, bool, int>> changeset = new List<Tuple<int, bool, int>>();
                        changeset.Add(new Tuple<int, bool, int>(0, true, 0));

                        Device.CommitState(channelStatus, this.theAlarmInStatus);
                        this.RaiseAlarmEvent(changeset, null);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Recounts disks whose status is not OK and compares the count with theMissingDisks. The
        /// numbers reported are positions within the count, not the device's disk indices. The
        /// stored count is replaced on every successful query, even when nothing is raised.
        /// </summary>
        private void InformOfMissingDisksStatus()
        {
            int nbiytes = 0;
            try
            {
                UNNetSDKCS.NETDEV_DISK_INFO_LIST_S stStorageList = new UNNetSDKCS.NETDEV_DISK_INFO_LIST_S();
                if (UNNetSDKCS.NETDEV_GetDevConfig(theDevHandle, 0, (int)UNNetSDKCS.NETDEV_CONFIG_TYPE_E.NETDEV_GET_DISKINFO,
                    ref stStorageList, Marshal.SizeOf(stStorageList), ref nbiytes) == 1)
                {
                    int missingDisks = 0;
                    for (int ii = 0; ii < stStorageList.dwSize; ii++)
                    {
                        if (stStorageList.astDisksInfo[ii].enStatus != UNNetSDKCS.NETDEV_DISK_WORK_STATUS_E.NETDEV_DISK_OK_E)
                        {
                            missingDisks++;
                        }
                    }

                    List<Tuple<int, bool, int>> anOutput = new List<Tuple<int, bool, int>>();
                    // A rise reports every currently missing position as 1 to the new count with
                    // flag true; for example, going from 1 to 3 raises entries 1, 2 and 3.
                    if (this.theMissingDisks < missingDisks)
                    {
                        for (int ii = 0; ii < missingDisks; ii++)
                        {
                            anOutput.Add(new Tuple<int, bool, int>(ii + 1, true, 0));
                        }
                    }
                    else if (this.theMissingDisks > missingDisks)
                    {
                        // A fall loops ii from new up to old minus one; for example, going from 3
                        // to 1 runs ii = 1 and 2 and reports entries 2 and 3 with flag false.
                        for (int ii = missingDisks; ii < this.theMissingDisks; ii++)
                        {
                            anOutput.Add(new Tuple<int, bool, int>(ii + 1, false, 0));
                        }
                    }
                    this.theMissingDisks = missingDisks;

                    if (anOutput.Count > 0)
                        this.RaiseHardDiskEvent(Events.HardDiskEventArgs.HardDiskEvent.ERROR, anOutput);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Combines two probes: an ICMP ping to Address, and a KeepAliveDeviceChecker check on
        /// Address and Port using the fixed byte sequence below. Either success gives ONLINE. A
        /// PingException leaves the reply null, so only the second probe counts.
        /// </summary>
        private Device.ConnectivityLevel Ping()
        {
            Device.ConnectivityLevel output = Device.ConnectivityLevel.OFFLINE;

            System.Net.NetworkInformation.Ping aPingChecker = null;
            System.Net.NetworkInformation.PingReply aPingReply = null;
            try
            {
                aPingChecker = new System.Net.NetworkInformation.Ping();
                aPingReply = aPingChecker.Send(this.Address);
            }
            catch (System.Net.NetworkInformation.PingException)
            {
            }
            finally
            {
                // The Ping object is disposed in finally, whether Send returned or threw.
                if (aPingChecker != null)
                {
                    aPingChecker.Dispose();
                }
            }

            // A new checker is built on each call and stored in theDeviceChecker, replacing the
            // previous one.
            theDeviceChecker = new KeepAliveDeviceChecker(this.Address, this.Port);
            byte[] hello = new byte[] {
                0x47, 0x45, 0x54, 0x20, 0x2f, 0x4c, 0x41, 0x50, 0x49, 0x2f, 0x56, 0x31, 0x2e, 0x31, 0x2f, 0x53,
                0x79, 0x73, 0x74, 0x65, 0x6d, 0x2f, 0x53, 0x65, 0x63, 0x75, 0x72, 0x69, 0x74, 0x79, 0x2f, 0x52,
                0x53, 0x41, 0x20, 0x48, 0x54, 0x54, 0x50, 0x2f, 0x31, 0x2e, 0x31, 0x0d, 0x0a, 0x48, 0x6f, 0x73,
                0x74, 0x3a, 0x20, 0x31, 0x37, 0x32, 0x2e, 0x31, 0x38, 0x2e, 0x32, 0x32, 0x30, 0x2e, 0x32, 0x34,
                0x30, 0x0d, 0x0a, 0x41, 0x63, 0x63, 0x65, 0x70, 0x74, 0x3a, 0x20, 0x2a, 0x2f, 0x2a, 0x0d, 0x0a,
                0x43, 0x6f, 0x6e, 0x74, 0x65, 0x6e, 0x74, 0x2d, 0x54, 0x79, 0x70, 0x65, 0x3a, 0x20, 0x61, 0x70,
                0x70, 0x6c, 0x69, 0x63, 0x61, 0x74, 0x69, 0x6f, 0x6e, 0x2f, 0x6a, 0x73, 0x6f, 0x6e, 0x0d, 0x0a,
                0x0d, 0x0a
            };
            // The checker runs first; the ICMP result matters only when the checker fails.
            if (theDeviceChecker.Check(hello) || ((aPingReply != null) && (aPingReply.Status == System.Net.NetworkInformation.IPStatus.Success)))
            {
                output = Device.ConnectivityLevel.ONLINE;
            }

            return output;
        }

        /// <summary>
        /// Raises a connection event when ConnLevel differs from the last reported level. Then,
        /// while online, it polls the alarm input count, video loss, masking and disks in that
        /// order. These pollers share their state arrays with the push handlers, so each one
        /// compares against whatever either path last committed.
        /// </summary>
        public override void CheckStatus()
        {
            if (this.theConnectionStatus != this.ConnLevel)
            {
                this.theConnectionStatus = this.ConnLevel;
                this.RaiseConnectionEvent(theConnectionStatus);
            }

            if (this.ConnLevel == Device.ConnectivityLevel.ONLINE)
            {
                this.InformOfChangeAlarmInputs();
                this.InformOfChangeVideoLoss();
                this.InformOfChangeVideoMasking();

                this.InformOfMissingDisksStatus();
            }
        }

        /// <summary>
        /// Entry point the SDK calls for reports on the session registered in Connect. Only alarm
        /// reports are handled. Each routed alarm type goes to exactly one handler, and unlisted
        /// types, including the end of motion detection, are ignored.
        /// </summary>
        internal void UniviewAlarmCallback_v30(IntPtr lpUserID, ref UNNetSDKCS.NETDEV_REPORT_INFO_S pstReportInfo, IntPtr lpBuf, int dwBufLen, IntPtr lpUserData)
        {
            if (pstReportInfo.dwReportType == (int)UNNetSDKCS.NETDEV_ReportDataType_E.NETDEV_ALARM_REPORT) //0-alarm
            {
                switch (pstReportInfo.stAlarmInfo.dwAlarmType)
                {
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_PIR_DEECT_START: //1009-intrusion start
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_INTRUSION_DETECTION: //1004-intrusion
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DETOUR_DETECT_START: //1015-wrong way start
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DETOUR_DETECT_END:   //1016-wrong way end
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_CROSS_LINE_DETECTION: //1003-tripwire
                        {
                            this.ProcessCommAlarmSmart(pstReportInfo.stAlarmInfo);
                            break;
                        }

                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_IO_START: //7-alarm in
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_IO_END: //8-alarm in
                        {
                            this.ProcessCommAlarm(pstReportInfo.stAlarmInfo);
                            break;
                        }

                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_VIDEO_LOST_START: //3-video lost start
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_VIDEO_LOST_END: //4-video lost end
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_NO_VIDEO_RESOURCE_START: //201-resource unavailable start
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_NO_VIDEO_RESOURCE_END: //202-resource unavailable end
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_WEAK_VIDEO_RESOURCE_START: //205-low resource volume start
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_WEAK_VIDEO_RESOURCE_END: //206-low resource volume end
                        {
                            this.ProcessVideoLostEvent(pstReportInfo.stAlarmInfo);
                            break;
                        }

                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_MOVE_DETECT_START: //1-motion start
                        {
                            this.ProcessMoveDetectEvent(pstReportInfo.stAlarmInfo);
                            break;
                        }

                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_VIDEO_TAMPER_DETECT_START: //5-masking start
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_VIDEO_TAMPER_DETECT_END: //6-masking end
                        {
                            this.ProcessVideoTamperEvent(pstReportInfo.stAlarmInfo);
                            break;
                        }

                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DISK_NOT_FORMATTED_START: //601-not formatted start
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DISK_HOT_WARNING_START: //603-high temperature start
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DISK_ERROR_START: //605-incompatible/ disk error start
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DISK_NOT_WRITABLE_START: //607-not writable start
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DISK_NO_LICENSE_START: //608-no licence start
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DISK_OFFLINE_START: //611-offline start
                    case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DISK_RAID_NODEGRADED_START: //613-RAID node degraded start
                        {
                            this.ProcessHardDiskEvent(pstReportInfo.stAlarmInfo);
                            break;
                        }
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Raises one event per smart analytics alarm, with channel 0 reported as channel 1; for
        /// example, a dwChannelID of 0 yields the entry (1, true, 0). Unlike the other handlers, it
        /// does not check IsArmed and keeps no state, so repeated alarms raise repeated events.
        /// </summary>
        private void ProcessCommAlarmSmart(UNNetSDKCS.NETDEV_ALARM_INFO_V30_S anAlarmInfo)
        {
            switch (anAlarmInfo.dwAlarmType)
            {
                case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DETOUR_DETECT_START: //1015-wrong way start
                    {
					    List<Tuple<int, bool, int>> OnEnterSmart = new List<Tuple<int, bool, int>>();
					    OnEnterSmart.Add(new Tuple<int, bool, int>(Convert.ToInt32(anAlarmInfo.dwChannelID == 0 ? 1 : anAlarmInfo.dwChannelID), true, 0));
                        RaiseVideoEnterRegionEvent(OnEnterSmart, null);

                        break;
                    }
                case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DETOUR_DETECT_END: //1016-wrong way end
                    {
					    List<Tuple<int, bool, int>> OnExitSmart = new List<Tuple<int, bool, int>>();
					    OnExitSmart.Add(new Tuple<int, bool, int>(Convert.ToInt32(anAlarmInfo.dwChannelID == 0 ? 1 : anAlarmInfo.dwChannelID), true, 0));
					    RaiseVideoExitRegionEvent(OnExitSmart, null);
                        break;
                    }
                case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_CROSS_LINE_DETECTION: //1003-tripwire
                    {
                        List<Tuple<int, bool, int>> OnLineCrossingSmart = new List<Tuple<int, bool, int>>();
                        OnLineCrossingSmart.Add(new Tuple<int, bool, int>(Convert.ToInt32(anAlarmInfo.dwChannelID == 0 ? 1 : anAlarmInfo.dwChannelID), true, 0));
                        RaiseVideoLineCrossingEvent(OnLineCrossingSmart, null);

                        break;
                    }
                case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_INTRUSION_DETECTION: //1004-intrusion
                case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_PIR_DEECT_START: //1009-intrusion start
                    {
					    List<Tuple<int, bool, int>> OnIntrusionSmart = new List<Tuple<int, bool, int>>();
					    OnIntrusionSmart.Add(new Tuple<int, bool, int>(Convert.ToInt32(anAlarmInfo.dwChannelID == 0 ? 1 : anAlarmInfo.dwChannelID), true, 0));
					    RaiseVideoIntrusionEvent(OnIntrusionSmart, null);

                        break;
                    }
            }
        }

        /// <summary>
        /// Works on a copy of theAlarmInStatus, so the stored state changes only through
        /// CommitState after a non-empty changeset. IO_START writes 1 and IO_END writes 0. The
        /// config is fetched twice: the first fetch sets slot dwChannelID - 1 when the device
        /// reports at least as many inputs as are tracked, and the second sets slots by matching
        /// input names.
        /// </summary>
        private void ProcessCommAlarm(UNNetSDKCS.NETDEV_ALARM_INFO_V30_S anAlarmInfo)
        {
            if (IsArmed)
            {
                byte[] channelStatus = new byte[this.theAlarmInStatus.Length];
                Array.Copy(this.theAlarmInStatus, channelStatus, this.theAlarmInStatus.Length);

                UNNetSDKCS.NETDEV_ALARM_INPUT_LIST_S anAlarmConfig = new UNNetSDKCS.NETDEV_ALARM_INPUT_LIST_S();
                anAlarmConfig.astAlarmInputInfo = new UNNetSDKCS.NETDEV_ALARM_INPUT_INFO_S[64];

                int nbiytes = 0;
                try
                {
                    int anStatus = UNNetSDKCS.NETDEV_GetDevConfig(theDevHandle, 0, (int)UNNetSDKCS.NETDEV_CONFIG_TYPE_E.NETDEV_GET_ALARMIN_ALLCFG,
                            ref anAlarmConfig, Marshal.SizeOf(anAlarmConfig), ref nbiytes);
                    if (anStatus == 1 && channelStatus.Length <= anAlarmConfig.dwSize)
                    {
                        channelStatus[anAlarmInfo.dwChannelID - 1] = (byte)(anAlarmInfo.dwAlarmType == (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_IO_START ? 1 : 0);
                    }
                }
                catch (Exception)
                {
                }

                List<Tuple<int, bool, int>> changeset;
                try
                {
                    int anStatus = UNNetSDKCS.NETDEV_GetDevConfig(theDevHandle, 0, (int)UNNetSDKCS.NETDEV_CONFIG_TYPE_E.NETDEV_GET_ALARMIN_ALLCFG,
                            ref anAlarmConfig, Marshal.SizeOf(anAlarmConfig), ref nbiytes);
                    if (anStatus == 1)
                    {
                        for (int ii = 0; ii < channelStatus.Length; ii++)
                        {
                            string aChannelName = anAlarmConfig.astAlarmInputInfo[ii].szName;
                            // Compares the last three characters of the input name, with '_'
                            // turned into '0', against the decimal channel ID. Substring throws
                            // for names shorter than three characters, and the bare catch then
                            // ends the scan while keeping any slots already set.
                            if (aChannelName.Substring(aChannelName.Length - 3).Replace('_', '0') == anAlarmInfo.dwChannelID.ToString())
                            {
                                channelStatus[ii] = (byte)(anAlarmInfo.dwAlarmType == (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_IO_START ? 1 : 0);
                            }
                        }
                    }
                }
                catch { }

                // Only a non-empty changeset commits the copy and raises the alarm event.
                changeset = this.CalculateChangeset(this.theAlarmInStatus, channelStatus, 0);
                if (changeset.Count != 0)
                {
                    Device.CommitState(channelStatus, this.theAlarmInStatus);
                    this.RaiseAlarmEvent(changeset, null);
                }
            }
        }

        /// <summary>
        /// Indexes the 256-slot copy directly by dwChannelID, the same slots the polling path
        /// fills. The new value is chosen from the alarm type, and only a non-empty
        /// CalculateVideoLossChangesetEx result commits it. A channel ID of 256 or more throws and
        /// is swallowed, leaving the state untouched.
        /// </summary>
        private void ProcessVideoLostEvent(UNNetSDKCS.NETDEV_ALARM_INFO_V30_S anAlarmInfo)
        {
            if (IsArmed)
            {
                try
                {
                    byte[] channelStatus = new byte[this.theChannelVLossStatus.Length];
                    Array.Copy(this.theChannelVLossStatus, channelStatus, this.theChannelVLossStatus.Length);

                    channelStatus[anAlarmInfo.dwChannelID] = (byte)(((anAlarmInfo.dwAlarmType == (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_VIDEO_LOST_START) ||
								(anAlarmInfo.dwAlarmType == (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_NO_VIDEO_RESOURCE_START) ||
								(anAlarmInfo.dwAlarmType == (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_WEAK_VIDEO_RESOURCE_START)) ? 1 : 0);

                    List<Tuple<int, bool, int>> changeset = this.CalculateVideoLossChangesetEx(this.theChannelVLossStatus, channelStatus, 0);

                    if (changeset.Count != 0)
                    {
                        Device.CommitState(channelStatus, this.theChannelVLossStatus);
                        this.RaiseVideoLossEvent(changeset);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Keeps no state: each motion start raised while armed produces a single entry for
        /// dwChannelID with flag true.
        /// </summary>
        private void ProcessMoveDetectEvent(UNNetSDKCS.NETDEV_ALARM_INFO_V30_S anAlarmInfo)
        {
            if (IsArmed)
            {
                try
                {
                    List<Tuple<int, bool, int>> changeset = new List<Tuple<int, bool, int>>();

                    changeset.Add(new Tuple<int, bool, int>(Convert.ToInt32(anAlarmInfo.dwChannelID), true, 0));

                    this.RaiseVideoMotionDetectionEvent(changeset, null);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// A tamper start stores 1 and a tamper end stores 0 in slot dwChannelID of a copy of
        /// theChannelVMaskingStatus. The copy is committed, and a masking event raised, only when
        /// CalculateChangesetEx returns entries.
        /// </summary>
        private void ProcessVideoTamperEvent(UNNetSDKCS.NETDEV_ALARM_INFO_V30_S anAlarmInfo)
        {
            if (IsArmed)
            {
                try
                {
                    byte[] channelStatus = new byte[this.theChannelVMaskingStatus.Length];
                    Array.Copy(this.theChannelVMaskingStatus, channelStatus, this.theChannelVMaskingStatus.Length);

                    channelStatus[anAlarmInfo.dwChannelID] = (byte)(anAlarmInfo.dwAlarmType == (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_VIDEO_TAMPER_DETECT_START ? 1 : 0);

                    List<Tuple<int, bool, int>> changeset = this.CalculateChangesetEx(this.theChannelVMaskingStatus, channelStatus, 0);

                    if (changeset.Count != 0)
                    {
                        Device.CommitState(channelStatus, this.theChannelVMaskingStatus);
                        this.RaiseVideoMaskingEvent(changeset, null);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Maps a pushed disk alarm onto a copy of theDiskErrorStatus. wIndex is treated as
        /// 1-based, with 0 taken as 1; for example, wIndex 2 writes slot 1 and wIndex 0 writes slot
        /// 0. An index beyond NumDisks throws and is swallowed.
        /// </summary>
        private void ProcessHardDiskEvent(UNNetSDKCS.NETDEV_ALARM_INFO_V30_S anAlarmInfo)
        {
            if (IsArmed)
            {
                try
                {
                    byte[] diskStatus = new byte[this.theDiskErrorStatus.Length];
                    Array.Copy(this.theDiskErrorStatus, diskStatus, this.theDiskErrorStatus.Length);

                    switch (anAlarmInfo.dwAlarmType)
                    {
                        // The not-formatted, error, not-writable and offline starts mark the disk
                        // slot with 1.
                        case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DISK_NOT_FORMATTED_START: //601-not formatted start
                        case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DISK_ERROR_START: //605-incompatible/ disk error start
                        case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DISK_NOT_WRITABLE_START: //607-not writable start
                        case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DISK_OFFLINE_START: //611-offline start
                            {
                                diskStatus[(anAlarmInfo.wIndex != 0 ? anAlarmInfo.wIndex : 1) - 1] = 1;
                                break;
                            }
                        case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DISK_HOT_WARNING_START: //603-high temperature
                        case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DISK_NO_LICENSE_START: //608-no licence
                        case (int)UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_DISK_RAID_NODEGRADED_START: //613-RAID node degraded
                            {
                                diskStatus[(anAlarmInfo.wIndex != 0 ? anAlarmInfo.wIndex : 1) - 1] = 0;
                                break;
                            }
                        default:
                            break;
                    }

                    List<Tuple<int, bool, int>> changeset = this.CalculateChangeset(this.theDiskErrorStatus, diskStatus, 0);

                    if (changeset.Count != 0)
                    {
                        Device.CommitState(diskStatus, this.theDiskErrorStatus);
                        this.RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent.ERROR, changeset);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Clears the flag, so every push handler except the smart analytics one stops raising
        /// events. The return value says whether a session exists.
        /// </summary>
        public override bool Disarm()
        {
            this.IsArmed = false;
            bool output = false;
            if (this.LoginId != -1)
            {
                output = true;
            }

            return output;
        }

        /// <summary>
        /// Logs out, the cloud account session of a cloud login included, only when a session
        /// exists, and resets the session fields whether or not the
        /// logout call succeeded. The return value reports the SDK logout result. DevVendor becomes
        /// the enum's default value.
        /// </summary>
        public override bool Disconnect()
        {
            bool output = false;
            if (this.LoginId != -1)
            {
                try
                {
                    output = (UNNetSDKCS.NETDEV_Logout(this.theDevHandle) == 1);
                    if (this.theCloudHandle != IntPtr.Zero)
                        UNNetSDKCS.NETDEV_Logout(this.theCloudHandle);
                }
                catch (Exception)
                {
                }
                this.theCloudHandle = IntPtr.Zero;

                this.LoginId = -1;
                this.Status = DeviceStatus.UNKNOWN_DEVICE;
                this.ConnLevel = Device.ConnectivityLevel.UNKNOWN;
                this.IsOnline = false;
                this.DevVendor = new DeviceVendor();
            }

            return output;
        }

        /// <summary>
        /// aLiveVideoId is the play handle that StartLiveVideoSave returned as an int. Saving is
        /// stopped before the live stream it reads from, and any error is swallowed.
        /// </summary>
        public override void StopLiveVideoSave(int aLiveVideoId)
        {
            try
            {
                UNNetSDKCS.NETDEV_StopSaveRealData(new IntPtr(aLiveVideoId));
                UNNetSDKCS.NETDEV_StopRealPlay(new IntPtr(aLiveVideoId));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the SDK download handle as an int with the extended path, or -1 with the same
        /// path on failure. With aWaitForVideo set, it first polls the newest recorded end time up
        /// to 10 times, aDownloadAsyncWaiting seconds apart, until that time passes aStopTime. It
        /// gives up only if no recording time was ever found; otherwise it goes on after the tenth
        /// try.
        /// </summary>
        public override async Task<Tuple<int, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, bool aWaitForVideo = false)
        {
            Tuple<int, string> output = Tuple.Create<int, string>(-1, string.Format("{0}{1}", aFilePath, DEF_FILE_EXT));

            try
            {
                if (aWaitForVideo)
                {
                    DateTime aDeviceTime = DateTime.MinValue;
                    int aRetryCounter = 10;

                    while (aRetryCounter > 0)
                    {
                        aDeviceTime = this.GetLatestRecordedTimeAvailable(aChannel);
                        if ((aDeviceTime > aStopTime) && (aDeviceTime != DateTime.MinValue))
                        {
                            break;
                        }

                        await Task.Delay(aDownloadAsyncWaiting * 1000);
                        aRetryCounter--;
                    }

                    if (aDeviceTime == DateTime.MinValue)
                    {
                        return output;
                    }
                }

                UNNetSDKCS.NETDEV_PLAYBACKCOND_S stPlayBackInfo = new UNNetSDKCS.NETDEV_PLAYBACKCOND_S();
                // Begin and end are local wall-clock times converted into Unix seconds by
                // GetLongTime.
                stPlayBackInfo.tBeginTime = this.GetLongTime(aStartTime.ToString("yyyy-MM-dd HH:mm:ss"));
                stPlayBackInfo.tEndTime = this.GetLongTime(aStopTime.ToString("yyyy-MM-dd HH:mm:ss"));
                stPlayBackInfo.hPlayWnd = IntPtr.Zero;
                stPlayBackInfo.dwDownloadSpeed = 3;

                // aChannel is a public channel number mapped through InternalChannel. A value
                // beyond the channel count throws, and the method returns the failure tuple.
                stPlayBackInfo.dwChannelID = this.InternalChannel[aChannel];

                byte[] localRecordPath;
                // The SDK receives the path as a 260-byte, zero-padded UTF-8 buffer.
                this.GetUTF8Buffer(aFilePath, 260, out localRecordPath);

                int aRetryCounter2 = 10;
                while (aRetryCounter2 > 0)
                {
                    // Counter values 10 to 6 request stream index 1 and values 5 to 1 request
                    // stream index 0, so each index gets five attempts before the method gives up.
                    if (aRetryCounter2 > 5)
                    {
                        stPlayBackInfo.dwStreamIndex = 1;
                    }
                    else
                    {
                        stPlayBackInfo.dwStreamIndex = 0;
                    }
                    // A non-zero handle means the download started. GetDownloadProgress and
                    // StopDownload take its int form.
                    IntPtr aFileHandle = UNNetSDKCS.NETDEV_GetFileByTime(theDevHandle, ref stPlayBackInfo, localRecordPath, 0);

                    if (aFileHandle != IntPtr.Zero)
                    {
                        output = Tuple.Create<int, string>(aFileHandle.ToInt32(), string.Format("{0}{1}", aFilePath, DEF_FILE_EXT));
                        break;
                    }
                    await Task.Delay(aDownloadAsyncWaiting * 1000);

                    aRetryCounter2--;
                }

                stPlayBackInfo = new UNNetSDKCS.NETDEV_PLAYBACKCOND_S();
            }
            catch (Exception)
            {
            }

            return output;
        }

        /// <summary>
        /// Searches the device's recordings on aChannel from one day before to one hour after the
        /// device clock. The result is the end time of the last file the enumeration returns. It is
        /// MinValue when nothing matches, when no session exists, or when GetCurrentTime failed,
        /// because MinValue.AddDays(-1) throws and is caught.
        /// </summary>
        private DateTime GetLatestRecordedTimeAvailable(int aChannel)
        {
            var output = DateTime.MinValue;
            UNNetSDKCS.NETDEV_FINDDATA_S aFileInfo = new UNNetSDKCS.NETDEV_FINDDATA_S();

            try
            {
                if (this.LoginId != -1)
                {
                    UNNetSDKCS.NETDEV_FILECOND_S pstFileCond = new UNNetSDKCS.NETDEV_FILECOND_S();
                    DateTime aTime = this.GetCurrentTime();

                    // FILE_TYPE_TIMING narrows the first search. The fallback below widens it to
                    // FILE_TYPE_ALL with the same window and channel.
                    pstFileCond.dwStreamType = (int)UNNetSDKCS.NETDEV_FILETYPE_E.FILE_TYPE_TIMING;
                    pstFileCond.tBeginTime = this.GetLongTime(aTime.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss"));
                    pstFileCond.tEndTime = this.GetLongTime(aTime.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss"));
                    pstFileCond.dwChannelID = aChannel;
                    pstFileCond.dwRecordLocation = (int)UNNetSDKCS.NETDEV_LOCAL_RECORD_PLAN_E.PLAN_RECORD_IN_DEVICE;

                    IntPtr lpFindHandle = UNNetSDKCS.NETDEV_FindFile(theDevHandle, ref pstFileCond);
                    // Each iteration overwrites output, so the order of the SDK results decides
                    // which end time wins.
                    while (UNNetSDKCS.NETDEV_FindNextFile(lpFindHandle, ref aFileInfo) == 1)
                    {
                        output = this.GetDateTime((long)aFileInfo.tEndTime);
                    }
                    UNNetSDKCS.NETDEV_FindClose(lpFindHandle);

                    if (output == DateTime.MinValue)
                    {
                        pstFileCond.dwStreamType = (int)UNNetSDKCS.NETDEV_FILETYPE_E.FILE_TYPE_ALL;
                        pstFileCond.tBeginTime = this.GetLongTime(aTime.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss"));
                        pstFileCond.tEndTime = this.GetLongTime(aTime.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss"));
                        pstFileCond.dwChannelID = aChannel;
                        pstFileCond.dwRecordLocation = (int)UNNetSDKCS.NETDEV_LOCAL_RECORD_PLAN_E.PLAN_RECORD_IN_DEVICE;

                        lpFindHandle = UNNetSDKCS.NETDEV_FindFile(theDevHandle, ref pstFileCond);
                        while (UNNetSDKCS.NETDEV_FindNextFile(lpFindHandle, ref aFileInfo) == 1)
                        {
                            output = this.GetDateTime((long)aFileInfo.tEndTime);
                        }
                        UNNetSDKCS.NETDEV_FindClose(lpFindHandle);
                    }
                }
            }
            catch (Exception)
            {
            }

            return output;
        }

        /// <summary>
        /// Asks the download for its current time and scales it into a percentage of the requested
        /// interval, whose bounds are converted by GetLongTime. For example, start 1000, end 1600
        /// and current 1300 give 300*100/600 = 50. The value is not clamped. Equal start and end
        /// throw DivideByZeroException, which is caught and gives 0, as does any failed call.
        /// </summary>
        public override int GetDownloadProgress(int aDownloadId, DateTime startTime, DateTime endTime)
        {
            long output = 0;
            long downloadProgress = 0;
            try
            {
                int anErrorCode = UNNetSDKCS.NETDEV_PlayBackControl(new IntPtr(aDownloadId), (int)UNNetSDKCS.NETDEV_PLAYCTRL_E.NETDEV_PLAY_GETTIME, ref downloadProgress);
                if (anErrorCode == 1)
                {
                    long intervalStartTime = this.GetLongTime(startTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    long intervalEndTime = this.GetLongTime(endTime.ToString("yyyy-MM-dd HH:mm:ss"));

                    output = (downloadProgress - intervalStartTime) * 100 / (intervalEndTime - intervalStartTime);
                }
            }
            catch (Exception)
            {
            }
            return (int)output;
        }

        /// <summary>
        /// Reads the device's clock settings into a DateTime with unspecified kind. MinValue means
        /// the call failed or returned fields the DateTime constructor rejects.
        /// GetLatestRecordedTimeAvailable builds its search window from this value.
        /// </summary>
        public override DateTime GetCurrentTime()
        {
            DateTime output = DateTime.MinValue;
            UNNetSDKCS.NETDEV_TIME_CFG_S stTime = new UNNetSDKCS.NETDEV_TIME_CFG_S();
            try
            {
                int anErrorCode = UNNetSDKCS.NETDEV_GetSystemTimeCfg(theDevHandle, ref stTime);
                if (anErrorCode == 1)
                {
                    output = new DateTime(stTime.stTime.dwYear, stTime.stTime.dwMonth, stTime.stTime.dwDay,
                        stTime.stTime.dwHour, stTime.stTime.dwMinute, stTime.stTime.dwSecond);
                }
            }
            catch (Exception)
            {
            }
            return output;
        }

        /// <summary>
        /// Opens a main-stream TCP live view without a window and saves it to aFilePath in TS
        /// format. It returns the play handle as an int id for StopLiveVideoSave, or -1 when saving
        /// could not start.
        /// </summary>
        public override Tuple<int, string> StartLiveVideoSave(int aChannel, string aFilePath, bool anAddExtension)
        {
            Tuple<int, string> output = Tuple.Create<int, string>(-1, string.Format("{0}{1}", aFilePath, DEF_FILE_EXT));
            try
            {
                UNNetSDKCS.NETDEV_PREVIEWINFO_S stPreviewInfo = new UNNetSDKCS.NETDEV_PREVIEWINFO_S();

                stPreviewInfo.dwChannelID = this.InternalChannel[aChannel];
                stPreviewInfo.dwLinkMode = (int)UNNetSDKCS.NETDEV_PROTOCOL_E.NETDEV_TRANSPROTOCAL_TCP;
                stPreviewInfo.dwStreamType = (int)UNNetSDKCS.NETDEV_SPECIAL_STREAM_ID_E.NETDEV_SPECIAL_STREAM_ID_MAIN;
                stPreviewInfo.hPlayWnd = IntPtr.Zero;

                IntPtr lpRealPlayHandle = new IntPtr(0);
                lpRealPlayHandle = UNNetSDKCS.NETDEV_RealPlay(theDevHandle, ref stPreviewInfo, IntPtr.Zero, IntPtr.Zero);

                // NETDEV_SetIVAEnable and NETDEV_SetIVAShowParam are applied to the new stream
                // before saving begins, and their results are not checked.
                UNNetSDKCS.NETDEV_SetIVAEnable(lpRealPlayHandle, 1);
                UNNetSDKCS.NETDEV_SetIVAShowParam(7);

                byte[] saveFilePath;
                this.GetUTF8Buffer(aFilePath, 260, out saveFilePath);
                if (UNNetSDKCS.NETDEV_SaveRealData(lpRealPlayHandle, saveFilePath, (int)UNNetSDKCS.NETDEV_FILE_FORMAT_E.FILE_FORMAT_TS) == 1)
                {
                    output = new Tuple<int, string>(lpRealPlayHandle.ToInt32(), string.Format("{0}{1}", aFilePath, DEF_FILE_EXT));
                }
                else
                {
                    UNNetSDKCS.NETDEV_StopRealPlay(lpRealPlayHandle);
                }
            }
            catch (Exception)
            {
            }
            return output;
        }

        /// <summary>
        /// Stops the SDK download and waits Device.EVENT_OFF_WAIT. If filepath is then empty, it
        /// deletes that file and copies in a non-empty .temp sibling. A missing file throws inside
        /// the try, so the method simply returns the stop result.
        /// </summary>
        public override bool StopDownload(int aFileHandle, string filepath)
        {
            bool output = false;
            try
            {
                output = (UNNetSDKCS.NETDEV_StopGetFile(new System.IntPtr(aFileHandle)) == 1);

                /* download thread waiting */
                System.Threading.Thread.Sleep(Device.EVENT_OFF_WAIT);

                if (System.IO.File.ReadAllBytes(filepath).Length == 0)
                {
                    System.IO.File.Delete(filepath);

                    // LastIndexOf finds the extension's dot, so a dot in a folder name is kept;
                    // for example, C:\rec.1\cam1.mp4 falls back to C:\rec.1\cam1.temp.
                    int index = filepath.LastIndexOf('.');
                    string aPathWithoutExtension = filepath.Substring(0, index);
                    string aTempFilePath = string.Format("{0}.temp", aPathWithoutExtension);
                    if (System.IO.File.Exists(aTempFilePath) && (System.IO.File.ReadAllBytes(aTempFilePath).Length != 0))
                    {
                        System.IO.File.Copy(aTempFilePath, filepath);
                    }
                }
            }
            catch (Exception)
            {
            }
            return output;
        }
        /// <summary>
        /// Parses the string back into a DateTime and subtracts the Unix epoch expressed in local
        /// time, which gives Unix seconds for a local wall-clock value; for example, in a UTC+2
        /// zone, 1970-01-01 03:00 local gives 3600. The trip through a formatted string drops
        /// fractions of a second.
        /// </summary>
        private long GetLongTime(string aStrTime)
        {
            DateTime dt = Convert.ToDateTime(aStrTime);
            DateTime dtStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            TimeSpan toNow = dt.Subtract(dtStart);

            return (long)toNow.TotalSeconds;
        }
        /// <summary>
        /// Inverse of GetLongTime: adds Unix seconds to the epoch expressed in local time, so 3600
        /// in a UTC+2 zone gives 1970-01-01 03:00.
        /// </summary>
        private DateTime GetDateTime(long time)
        {
            System.DateTime utcStart = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            return utcStart.AddSeconds(time);
        }
        /// <summary>
        /// Copies the UTF-8 bytes of inputString into a new zero-filled buffer of bufferLen bytes,
        /// leaving the unused trailing bytes at 0. Input longer than bufferLen bytes throws
        /// IndexOutOfRangeException, which the callers' catch blocks turn into a failure result.
        /// </summary>
        public void GetUTF8Buffer(string inputString, int bufferLen, out byte[] utf8Buffer)
        {
            utf8Buffer = new byte[bufferLen];

            byte[] retVal = System.Text.Encoding.UTF8.GetBytes(inputString);
            for (int ii = 0; ii < retVal.Length; ii++)
                utf8Buffer[ii] = retVal[ii];
        }

        /// <summary>
        /// Only stores the key on the base class; nothing is sent to the device, and the result is
        /// always true.
        /// </summary>
        public override bool SetStreamKey(string aStreamKey)
        {
            this.StreamKey = aStreamKey;

            return true;
        }
    }
}
