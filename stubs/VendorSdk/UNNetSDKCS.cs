/*
 * Stand-in for the Uniview NETDEV SDK wrapper (UNVSDK.UNNetSDKCS): only the members the device
 * library calls, answering from one SimulatedDevice (Device, or UNVSDK_STUB_DEVICE). Sessions are
 * handles counted from 1000. StubRaiseAlarm pushes an alarm report to the registered callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using VendorSdkStub;

namespace UNVSDK
{
    public class EzDeviceInfo
    {
        public IntPtr m_lpCloudDevHandle;
        public IntPtr m_lpDevHandle;
        public string m_cloudUrl;
        public string m_cloudUserName;
        public string m_cloudPassword;
        public string m_ip;
        public UNNetSDKCS.NETDEV_CLOUD_DEV_BASIC_INFO_S m_stCloudDevInfo;
        public UNNetSDKCS.NETDEV_DEVICE_INFO_S m_stDevInfo;
    }

    public static class UNNetSDKCS
    {
        public static SimulatedDevice Device = SimulatedDevice.FromEnvironment("UNVSDK_STUB_DEVICE");

        private static int theLastError;
        private static int theNextHandle = 1000;
        private static readonly ConcurrentDictionary<IntPtr, NETDEV_AlarmMessCallBack_PF_V30> theCallbacks = new ConcurrentDictionary<IntPtr, NETDEV_AlarmMessCallBack_PF_V30>();
        private static readonly ConcurrentDictionary<IntPtr, bool> theSessions = new ConcurrentDictionary<IntPtr, bool>();
        private static readonly ConcurrentDictionary<IntPtr, int> theCloudLists = new ConcurrentDictionary<IntPtr, int>();
        private static readonly ConcurrentDictionary<IntPtr, long> theDownloads = new ConcurrentDictionary<IntPtr, long>();
        private static readonly ConcurrentDictionary<IntPtr, int> theFileSearches = new ConcurrentDictionary<IntPtr, int>();

        public enum NETDEV_ERROR
        {
            NETDEV_NO_ERROR = 0,
            NETDEV_LOGIN_USER_ERROR = 101,
            NETDEV_LOGIN_USER_OR_PASSWORD_ERROR = 102,
            NETDEV_LOGIN_USER_CONNECT_FULL = 103,
            NETDEV_ACCOUNT_NO_ENOUGH_PRIVILEGE = 104,
            NETDEV_LOGIN_USER_LOCKED = 105,
            NETDEV_NETDEV_USER_EXPIRED = 106,
            NETDEV_NETWORK_ERROR = 107,
            NETDEV_CLOUD_LOGIN_USER_OR_PASSWORD_ERROR = 201,
            NETDEV_CLOUD_LOGIN_USER_NO_RIGHT = 202,
            NETDEV_CLOUD_REQ_REACH_LIMIT = 203,
            NETDEV_CLOUD_LOGIN_USER_EXPIRED = 204,
            NETDEV_CLOUD_LOGIN_USER_FREEZED = 205
        }

        public enum NETDEV_ALARM_EVENT_TYPE_E
        {
            NETDEV_EVENT_ALARM_MOVE_DETECT_START = 1,
            NETDEV_EVENT_ALARM_VIDEO_LOST_START = 3,
            NETDEV_EVENT_ALARM_VIDEO_LOST_END = 4,
            NETDEV_EVENT_ALARM_VIDEO_TAMPER_DETECT_START = 5,
            NETDEV_EVENT_ALARM_VIDEO_TAMPER_DETECT_END = 6,
            NETDEV_EVENT_ALARM_IO_START = 7,
            NETDEV_EVENT_ALARM_IO_END = 8,
            NETDEV_EVENT_ALARM_NO_VIDEO_RESOURCE_START = 201,
            NETDEV_EVENT_ALARM_NO_VIDEO_RESOURCE_END = 202,
            NETDEV_EVENT_ALARM_WEAK_VIDEO_RESOURCE_START = 205,
            NETDEV_EVENT_ALARM_WEAK_VIDEO_RESOURCE_END = 206,
            NETDEV_EVENT_ALARM_DISK_NOT_FORMATTED_START = 601,
            NETDEV_EVENT_ALARM_DISK_HOT_WARNING_START = 603,
            NETDEV_EVENT_ALARM_DISK_ERROR_START = 605,
            NETDEV_EVENT_ALARM_DISK_NOT_WRITABLE_START = 607,
            NETDEV_EVENT_ALARM_DISK_NO_LICENSE_START = 608,
            NETDEV_EVENT_ALARM_DISK_OFFLINE_START = 611,
            NETDEV_EVENT_ALARM_DISK_RAID_NODEGRADED_START = 613,
            NETDEV_EVENT_ALARM_CROSS_LINE_DETECTION = 1003,
            NETDEV_EVENT_ALARM_INTRUSION_DETECTION = 1004,
            NETDEV_EVENT_ALARM_PIR_DEECT_START = 1009,
            NETDEV_EVENT_ALARM_DETOUR_DETECT_START = 1015,
            NETDEV_EVENT_ALARM_DETOUR_DETECT_END = 1016
        }

        public enum NETDEV_CONFIG_TYPE_E { NETDEV_GET_DISKINFO = 1, NETDEV_GET_ALARMIN_ALLCFG = 2, NETDEV_GET_VIDEOLOST = 3, NETDEV_GET_TAMPER = 4 }
        public enum NETDEV_DISK_WORK_STATUS_E { NETDEV_DISK_OK_E = 0, NETDEV_DISK_ABNORMAL_E = 1 }
        public enum NETDEV_LOGIN_PROTO_E { NETDEV_LOGIN_PROTO_TCP = 0 }
        public enum NETDEV_ReportDataType_E { NETDEV_ALARM_REPORT = 0 }
        public enum NETDEV_FILETYPE_E { FILE_TYPE_TIMING = 0, FILE_TYPE_ALL = 255 }
        public enum NETDEV_LOCAL_RECORD_PLAN_E { PLAN_RECORD_IN_DEVICE = 0 }
        public enum NETDEV_PLAYCTRL_E { NETDEV_PLAY_GETTIME = 1 }
        public enum NETDEV_PROTOCOL_E { NETDEV_TRANSPROTOCAL_TCP = 1 }
        public enum NETDEV_SPECIAL_STREAM_ID_E { NETDEV_SPECIAL_STREAM_ID_MAIN = 0 }
        public enum NETDEV_FILE_FORMAT_E { FILE_FORMAT_TS = 1 }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct NETDEV_DEVICE_LOGIN_INFO_S
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szIPAddr;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szUserName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szPassword;
            public int dwPort;
            public NETDEV_LOGIN_PROTO_E dwLoginProto;
        }

        public struct NETDEV_SELOG_INFO_S { public int dwSELogCount; public int dwSELogTime; }
        public struct NETDEV_DEVICE_INFO_S { public int dwDevType; }

        public struct NETDEV_DISK_INFO_S { public int dwDiskCabinetIndex; public NETDEV_DISK_WORK_STATUS_E enStatus; }

        public struct NETDEV_DISK_INFO_LIST_S
        {
            public int dwSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public NETDEV_DISK_INFO_S[] astDisksInfo;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct NETDEV_ALARM_INPUT_INFO_S
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szName;
        }

        public struct NETDEV_ALARM_INPUT_LIST_S
        {
            public int dwSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public NETDEV_ALARM_INPUT_INFO_S[] astAlarmInputInfo;
        }

        public struct NETDEV_VIDEO_CHL_DETAIL_INFO_S { public int dwChannelID; public int enStatus; }
        public struct NETDEV_VIDEO_LOSS_RULE_INFO_S { public bool bEnabled; }
        public struct NETDEV_TAMPER_DETECTION_RULE_INFO_S { public bool bEnabled; }

        public struct NETDEV_ALARM_INFO_V30_S { public int dwAlarmType; public int dwChannelID; public ushort wIndex; }
        public struct NETDEV_REPORT_INFO_S { public int dwReportType; public NETDEV_ALARM_INFO_V30_S stAlarmInfo; }

        public delegate void NETDEV_AlarmMessCallBack_PF_V30(IntPtr lpUserID, ref NETDEV_REPORT_INFO_S pstReportInfo, IntPtr lpBuf, int dwBufLen, IntPtr lpUserData);

        public struct NETDEV_CLOUD_DEV_BASIC_INFO_S
        {
            public byte[] szDevName;
            public string szIPAddr;
            public string szDevUserName;
            public int bIsShareDev;
            public int bKeepLiveStatus;
        }

        public struct NETDEV_CLOUD_DEV_LOGIN_INFO_S { public string szDeviceName; public NETDEV_LOGIN_PROTO_E dwLoginProto; }

        public struct NETDEV_FILECOND_S { public int dwChannelID; public int dwStreamType; public int dwRecordLocation; public long tBeginTime; public long tEndTime; }
        public struct NETDEV_FINDDATA_S { public long tBeginTime; public long tEndTime; }
        public struct NETDEV_PLAYBACKCOND_S { public int dwChannelID; public long tBeginTime; public long tEndTime; public IntPtr hPlayWnd; public int dwDownloadSpeed; public int dwStreamIndex; }
        public struct NETDEV_TIME_S { public int dwYear; public int dwMonth; public int dwDay; public int dwHour; public int dwMinute; public int dwSecond; }
        public struct NETDEV_TIME_CFG_S { public NETDEV_TIME_S stTime; }
        public struct NETDEV_PREVIEWINFO_S { public int dwChannelID; public int dwStreamType; public int dwLinkMode; public IntPtr hPlayWnd; }

        public static int NETDEV_Init() { return 1; }
        public static int NETDEV_Cleanup() { theSessions.Clear(); return 1; }
        public static int NETDEV_SetLogPath(string aPath) { return 1; }
        public static int NETDEV_GetLastError() { return theLastError; }

        private static IntPtr NewHandle() { return new IntPtr(System.Threading.Interlocked.Increment(ref theNextHandle)); }

        private static bool Open(IntPtr aHandle)
        {
            return Device != null && theSessions.ContainsKey(aHandle);
        }

        public static IntPtr NETDEV_Login_V30(ref NETDEV_DEVICE_LOGIN_INFO_S aLogin, ref NETDEV_SELOG_INFO_S aSeLog)
        {
            int aResult = Device == null ? -1 : Device.Login(aLogin.szIPAddr, aLogin.dwPort, aLogin.szUserName, aLogin.szPassword);
            if (aResult != 0)
            {
                theLastError = aResult == 1 ? (int)NETDEV_ERROR.NETDEV_LOGIN_USER_OR_PASSWORD_ERROR : (int)NETDEV_ERROR.NETDEV_NETWORK_ERROR;
                return IntPtr.Zero;
            }
            IntPtr aHandle = NewHandle();
            theSessions[aHandle] = true;
            theLastError = 0;
            return aHandle;
        }

        public static int NETDEV_Logout(IntPtr aHandle)
        {
            bool aRemoved;
            theCallbacks.TryRemove(aHandle, out _);
            return theSessions.TryRemove(aHandle, out aRemoved) ? 1 : 0;
        }

        public static int NETDEV_GetDevConfig(IntPtr aHandle, int aChannel, int aCommand, ref NETDEV_DISK_INFO_LIST_S aList, int aSize, ref int aBytes)
        {
            if (!Open(aHandle) || aCommand != (int)NETDEV_CONFIG_TYPE_E.NETDEV_GET_DISKINFO) return 0;
            aList.dwSize = Device.Disks;
            aList.astDisksInfo = new NETDEV_DISK_INFO_S[64];
            for (int i = 0; i < Device.Disks; i++)
            {
                aList.astDisksInfo[i].dwDiskCabinetIndex = i;
                aList.astDisksInfo[i].enStatus = Device.DiskFailed[i] ? NETDEV_DISK_WORK_STATUS_E.NETDEV_DISK_ABNORMAL_E : NETDEV_DISK_WORK_STATUS_E.NETDEV_DISK_OK_E;
            }
            aBytes = aSize;
            return 1;
        }

        /// <summary>
        /// Alarm input names end in their three-digit one-based number with '_' padding, e.g. "IN__1".
        /// </summary>
        public static int NETDEV_GetDevConfig(IntPtr aHandle, int aChannel, int aCommand, ref NETDEV_ALARM_INPUT_LIST_S aList, int aSize, ref int aBytes)
        {
            if (!Open(aHandle) || aCommand != (int)NETDEV_CONFIG_TYPE_E.NETDEV_GET_ALARMIN_ALLCFG) return 0;
            aList.dwSize = Device.AlarmInputs;
            aList.astAlarmInputInfo = new NETDEV_ALARM_INPUT_INFO_S[64];
            for (int i = 0; i < Device.AlarmInputs; i++)
            {
                aList.astAlarmInputInfo[i].szName = "IN" + (i + 1).ToString().PadLeft(3, '_');
            }
            aBytes = aSize;
            return 1;
        }

        public static int NETDEV_GetDevConfig(IntPtr aHandle, int aChannel, int aCommand, ref NETDEV_VIDEO_LOSS_RULE_INFO_S anInfo, int aSize, ref int aBytes)
        {
            if (!Open(aHandle) || aCommand != (int)NETDEV_CONFIG_TYPE_E.NETDEV_GET_VIDEOLOST || aChannel < 1 || aChannel > Device.Channels) return 0;
            anInfo.bEnabled = Device.VideoLost[aChannel - 1];
            return 1;
        }

        public static int NETDEV_GetDevConfig(IntPtr aHandle, int aChannel, int aCommand, ref NETDEV_TAMPER_DETECTION_RULE_INFO_S anInfo, int aSize, ref int aBytes)
        {
            if (!Open(aHandle) || aCommand != (int)NETDEV_CONFIG_TYPE_E.NETDEV_GET_TAMPER || aChannel < 1 || aChannel > Device.Channels) return 0;
            anInfo.bEnabled = Device.Tampered[aChannel - 1];
            return 1;
        }

        /// <summary>
        /// Only the count is set; nothing is written at aList, whereas the SDK fills that buffer
        /// with one detail record per channel, so a caller reading channel IDs or status from it
        /// here gets whatever the buffer already held.
        /// </summary>
        public static int NETDEV_QueryVideoChlDetailList(IntPtr aHandle, ref int aCount, IntPtr aList)
        {
            if (!Open(aHandle)) return 0;
            aCount = Device.Channels;
            return 1;
        }

        public static int NETDEV_SetAlarmCallBack_V30(IntPtr aHandle, NETDEV_AlarmMessCallBack_PF_V30 aCallback, IntPtr aUser)
        {
            if (!Open(aHandle)) return 0;
            theCallbacks[aHandle] = aCallback;
            return 1;
        }

        /// <summary>
        /// Updates the simulated device for input, loss and tamper alarms and pushes the report to
        /// every open session's callback.
        /// </summary>
        public static void StubRaiseAlarm(NETDEV_ALARM_EVENT_TYPE_E aType, int aChannel, ushort anIndex = 0)
        {
            if (aType == NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_IO_START || aType == NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_IO_END)
                Device.InputActive[aChannel - 1] = aType == NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_IO_START;
            NETDEV_REPORT_INFO_S aReport = new NETDEV_REPORT_INFO_S();
            aReport.dwReportType = (int)NETDEV_ReportDataType_E.NETDEV_ALARM_REPORT;
            aReport.stAlarmInfo.dwAlarmType = (int)aType;
            aReport.stAlarmInfo.dwChannelID = aChannel;
            aReport.stAlarmInfo.wIndex = anIndex;
            foreach (var anEntry in theCallbacks)
            {
                anEntry.Value(anEntry.Key, ref aReport, IntPtr.Zero, 0, IntPtr.Zero);
            }
        }

        /// <summary>
        /// The URL is never used and the account is checked against the simulated device's own user
        /// and password, while the SDK logs in to the cloud server at that URL with a separate
        /// cloud account.
        /// </summary>
        public static IntPtr NETDEV_LoginCloud(string anUrl, string aUser, string aPassword)
        {
            if (Device == null || aUser != Device.User || aPassword != Device.Password)
            {
                theLastError = (int)NETDEV_ERROR.NETDEV_CLOUD_LOGIN_USER_OR_PASSWORD_ERROR;
                return IntPtr.Zero;
            }
            return NewHandle();
        }

        /// <summary>
        /// The cloud handle is not checked, so any value, even zero, gets a list handle here.
        /// </summary>
        public static IntPtr NETDEV_FindCloudDevListEx(IntPtr aCloudHandle)
        {
            IntPtr aList = NewHandle();
            theCloudLists[aList] = 0;
            return aList;
        }

        /// <summary>
        /// The cloud account lists the one simulated device, named by its address.
        /// </summary>
        public static int NETDEV_FindNextCloudDevInfoEx(IntPtr aList, ref NETDEV_CLOUD_DEV_BASIC_INFO_S anInfo)
        {
            int aPosition;
            if (!theCloudLists.TryGetValue(aList, out aPosition) || aPosition > 0) return 0;
            theCloudLists[aList] = aPosition + 1;
            anInfo.szDevName = Encoding.Default.GetBytes(Device.Address + "\0");
            anInfo.szIPAddr = Device.Address;
            anInfo.szDevUserName = Device.Address;
            anInfo.bIsShareDev = 0;
            anInfo.bKeepLiveStatus = 1;
            return 1;
        }

        public static int NETDEV_FindCloseCloudDevListEx(IntPtr aList)
        {
            return theCloudLists.TryRemove(aList, out _) ? 1 : 0;
        }

        public static IntPtr NETDEV_LoginCloudDevice_V30(IntPtr aCloudHandle, ref NETDEV_CLOUD_DEV_LOGIN_INFO_S aLogin)
        {
            if (Device == null || aLogin.szDeviceName != Device.Address) return IntPtr.Zero;
            IntPtr aHandle = NewHandle();
            theSessions[aHandle] = true;
            return aHandle;
        }

        public static int NETDEV_GetSystemTimeCfg(IntPtr aHandle, ref NETDEV_TIME_CFG_S aTime)
        {
            if (!Open(aHandle)) return 0;
            DateTime aNow = Device.Now;
            aTime.stTime = new NETDEV_TIME_S { dwYear = aNow.Year, dwMonth = aNow.Month, dwDay = aNow.Day, dwHour = aNow.Hour, dwMinute = aNow.Minute, dwSecond = aNow.Second };
            return 1;
        }

        /// <summary>
        /// The device has one recording per channel, from a day ago until now.
        /// </summary>
        public static IntPtr NETDEV_FindFile(IntPtr aHandle, ref NETDEV_FILECOND_S aCondition)
        {
            if (!Open(aHandle) || aCondition.dwChannelID < 1 || aCondition.dwChannelID > Device.Channels) return IntPtr.Zero;
            IntPtr aSearch = NewHandle();
            theFileSearches[aSearch] = 0;
            return aSearch;
        }

        public static int NETDEV_FindNextFile(IntPtr aSearch, ref NETDEV_FINDDATA_S aData)
        {
            int aPosition;
            if (!theFileSearches.TryGetValue(aSearch, out aPosition) || aPosition > 0) return 0;
            theFileSearches[aSearch] = 1;
            long aNow = DateTimeOffset.Now.ToUnixTimeSeconds() + (long)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalSeconds;
            aData.tBeginTime = aNow - 86400;
            aData.tEndTime = aNow;
            return 1;
        }

        public static int NETDEV_FindClose(IntPtr aSearch) { return theFileSearches.TryRemove(aSearch, out _) ? 1 : 0; }

        /// <summary>
        /// Writes the clip at once, so the download's current time is its end time.
        /// </summary>
        public static IntPtr NETDEV_GetFileByTime(IntPtr aHandle, ref NETDEV_PLAYBACKCOND_S aCondition, byte[] aPath, int aFormat)
        {
            if (!Open(aHandle) || aCondition.dwChannelID < 1 || aCondition.dwChannelID > Device.Channels) return IntPtr.Zero;
            File.WriteAllText(Encoding.UTF8.GetString(aPath).TrimEnd('\0') + ".mp4", "UNV-STUB-VIDEO");
            IntPtr aDownload = NewHandle();
            theDownloads[aDownload] = aCondition.tEndTime;
            return aDownload;
        }

        public static int NETDEV_PlayBackControl(IntPtr aDownload, int aCommand, ref long aValue)
        {
            long anEnd;
            if (aCommand != (int)NETDEV_PLAYCTRL_E.NETDEV_PLAY_GETTIME || !theDownloads.TryGetValue(aDownload, out anEnd)) return 0;
            aValue = anEnd;
            return 1;
        }

        public static int NETDEV_StopGetFile(IntPtr aDownload) { return theDownloads.TryRemove(aDownload, out _) ? 1 : 0; }

        /// <summary>
        /// No stream is opened and the data callback is never invoked, while the SDK delivers live
        /// stream data through it; only a new handle comes back.
        /// </summary>
        public static IntPtr NETDEV_RealPlay(IntPtr aHandle, ref NETDEV_PREVIEWINFO_S anInfo, IntPtr aCallback, IntPtr aUser)
        {
            if (!Open(aHandle) || anInfo.dwChannelID < 1 || anInfo.dwChannelID > Device.Channels) return IntPtr.Zero;
            return NewHandle();
        }

        public static int NETDEV_SetIVAEnable(IntPtr aPlay, int anEnable) { return aPlay == IntPtr.Zero ? 0 : 1; }
        public static int NETDEV_SetIVAShowParam(int aParam) { return 1; }

        /// <summary>
        /// A fixed marker text is written at once with ".mp4" appended whatever aFormat says, while
        /// the SDK keeps recording the live stream into the file until NETDEV_StopSaveRealData is
        /// called.
        /// </summary>
        public static int NETDEV_SaveRealData(IntPtr aPlay, byte[] aPath, int aFormat)
        {
            if (aPlay == IntPtr.Zero) return 0;
            File.WriteAllText(Encoding.UTF8.GetString(aPath).TrimEnd('\0') + ".mp4", "UNV-STUB-VIDEO");
            return 1;
        }

        /// <summary>
        /// Both stop calls report success for any handle, even zero or one never handed out.
        /// </summary>
        public static int NETDEV_StopSaveRealData(IntPtr aPlay) { return 1; }
        public static int NETDEV_StopRealPlay(IntPtr aPlay) { return 1; }
    }
}
