/*
 * Stand-in for the Fendator (Hikvision-style) HCNetSDK wrapper (HCNetSDK.CHCNetSDK): only the
 * members the device library calls, answering from one SimulatedDevice (Device, or
 * HCNETSDK_STUB_DEVICE). Logins are numbered from 1. StubRaiseAlarm hands an alarm record to the
 * message callback for every login with an open alarm channel.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using VendorSdkStub;

namespace HCNetSDK
{
    public static class CHCNetSDK
    {
        public static SimulatedDevice Device = SimulatedDevice.FromEnvironment("HCNETSDK_STUB_DEVICE");

        public const uint NET_DVR_NOERROR = 0;
        public const uint NET_DVR_PASSWORD_ERROR = 1;
        public const uint NET_DVR_NETWORK_FAIL_CONNECT = 7;
        public const uint NET_DVR_MAX_USERNUM = 52;
        public const uint NET_DVR_USER_LOCKED = 153;
        public const int COMM_ALARM_V30 = 0x4000;
        public const int NET_DVR_GET_TIMECFG = 118;
        public const int MAX_CHANNUM_V30 = 64;
        public const int MAX_ALARMIN_V30 = 160;
        public const int MAX_DISKNUM_V30 = 33;

        private static uint theLastError;
        private static int theNextId;
        private static MSGCallBack theCallback;
        private static readonly ConcurrentDictionary<int, int> theSessions = new ConcurrentDictionary<int, int>();
        private static readonly ConcurrentDictionary<int, bool> theHandles = new ConcurrentDictionary<int, bool>();

        public enum NET_SDK_LOCAL_CFG_TYPE
        {
            NET_SDK_LOCAL_CFG_TYPE_P2P_SERVER_2B = 1,
            NET_SDK_LOCAL_CFG_TYPE_P2P_SERVER_CANCEL = 2
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct NET_SDK_P2P_SERVER_2B
        {
            public byte byPlatformType;
            public string pAppID;
            public string pAuthAddr;
            public string pPlatformAddr;
            public string pToken;
        }

        public struct NET_DVR_ALARMER { public int lUserID; }

        /// <summary>
        /// Only six of the real NET_DVR_DEVICEINFO_V30 fields exist here, so this struct does not
        /// match the native layout the real SDK fills.
        /// </summary>
        public struct NET_DVR_DEVICEINFO_V30
        {
            public byte byAlarmInPortNum;
            public byte byAlarmOutPortNum;
            public byte byDiskNum;
            public byte byChanNum;
            public byte byStartChan;
            public byte byIPChanNum;
        }

        /// <summary>
        /// dwAlarmType: 0 alarm input, 1 disk full, 2 video loss, 3 motion, 4 disk unformatted,
        /// 5 disk error, 6 tampering. byChannel and byDiskNumber flag the channels and disks involved.
        /// </summary>
        public struct NET_DVR_ALARMINFO_V30
        {
            public uint dwSize;
            public uint dwAlarmType;
            public uint dwAlarmInputNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_CHANNUM_V30)] public byte[] byChannel;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_DISKNUM_V30)] public byte[] byDiskNumber;
        }

        public struct NET_DVR_CHANNELSTATE_V30 { public byte byRecordStatic; public byte bySignalStatic; public byte byHardwareStatic; }

        public struct NET_DVR_DISKSTATE { public uint dwVolume; public uint dwFreeSpace; public uint dwHardDiskStatic; }

        public struct NET_DVR_WORKSTATE_V30
        {
            public uint dwDeviceStatic;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_DISKNUM_V30)] public NET_DVR_DISKSTATE[] struHardDiskStatic;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_CHANNUM_V30)] public NET_DVR_CHANNELSTATE_V30[] struChanStatic;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_ALARMIN_V30)] public byte[] byAlarmInStatic;
        }

        public struct NET_DVR_TIME { public uint dwYear; public uint dwMonth; public uint dwDay; public uint dwHour; public uint dwMinute; public uint dwSecond; }

        public struct NET_DVR_PREVIEWINFO { public int lChannel; public uint dwStreamType; public uint dwLinkMode; public IntPtr hPlayWnd; }

        public struct NET_DVR_PLAYCOND { public uint dwChannel; public NET_DVR_TIME struStartTime; public NET_DVR_TIME struStopTime; }

        public delegate void MSGCallBack(int lCommand, ref NET_DVR_ALARMER pAlarmer, IntPtr pAlarmInfo, uint dwBufLen, IntPtr pUser);

        /// <summary>
        /// Does nothing and always succeeds, while the real call initialises the native SDK and
        /// must come before every other call.
        /// </summary>
        public static bool NET_DVR_Init() { return true; }
        public static bool NET_DVR_Cleanup() { theSessions.Clear(); return true; }
        /// <summary>
        /// Both arguments are ignored here, unlike the real SDK, which applies the connect timeout
        /// and retry count; the log level and folder below are ignored the same way.
        /// </summary>
        public static bool NET_DVR_SetConnectTime(uint aWaitTime, uint aTryTimes) { return true; }
        public static bool NET_DVR_SetLogToFile(int aLevel, string aFolder, int anAutoDelete) { return true; }
        public static uint NET_DVR_GetLastError() { return theLastError; }

        public static bool NET_DVR_SetDVRMessageCallBack_V30(MSGCallBack aCallback, IntPtr aUser)
        {
            theCallback = aCallback;
            return true;
        }

        /// <summary>
        /// Accepts the relay settings only with an app id and a token.
        /// </summary>
        public static bool NET_DVR_SetSDKLocalCfg(NET_SDK_LOCAL_CFG_TYPE aType, IntPtr aConfig)
        {
            if (aType == NET_SDK_LOCAL_CFG_TYPE.NET_SDK_LOCAL_CFG_TYPE_P2P_SERVER_CANCEL) return true;
            NET_SDK_P2P_SERVER_2B aCfg = Marshal.PtrToStructure<NET_SDK_P2P_SERVER_2B>(aConfig);
            return !string.IsNullOrEmpty(aCfg.pAppID) && !string.IsNullOrEmpty(aCfg.pToken);
        }

        private static bool Open(int aUserId) { return Device != null && theSessions.ContainsKey(aUserId); }

        /// <summary>
        /// Login ids start at 1 here, whereas the real SDK hands out ids from 0; a failed login
        /// still gives -1, with the password or connect error set.
        /// </summary>
        public static int NET_DVR_Login_V30(string anAddress, int aPort, string aUser, string aPassword, ref NET_DVR_DEVICEINFO_V30 anInfo)
        {
            int aResult = Device == null ? -1 : Device.Login(anAddress, aPort, aUser, aPassword);
            if (aResult != 0)
            {
                theLastError = aResult == 1 ? NET_DVR_PASSWORD_ERROR : NET_DVR_NETWORK_FAIL_CONNECT;
                return -1;
            }
            theLastError = NET_DVR_NOERROR;
            anInfo.byAlarmInPortNum = (byte)Device.AlarmInputs;
            anInfo.byAlarmOutPortNum = (byte)Device.AlarmOutputs;
            anInfo.byDiskNum = (byte)Device.Disks;
            anInfo.byChanNum = (byte)Device.Channels;
            anInfo.byStartChan = 1;
            anInfo.byIPChanNum = 0;
            int anId = System.Threading.Interlocked.Increment(ref theNextId);
            theSessions[anId] = -1;
            return anId;
        }

        public static bool NET_DVR_Logout(int aUserId) { return theSessions.TryRemove(aUserId, out _); }

        /// <summary>
        /// Returns the login id itself as the alarm handle, where the real SDK gives a separate
        /// handle, so NET_DVR_CloseAlarmChan_V30 must be given the login id.
        /// </summary>
        public static int NET_DVR_SetupAlarmChan_V30(int aUserId)
        {
            if (!Open(aUserId)) return -1;
            Device.Armed = true;
            theSessions[aUserId] = aUserId;
            return aUserId;
        }

        public static bool NET_DVR_CloseAlarmChan_V30(int anAlarmHandle)
        {
            if (!Open(anAlarmHandle) || theSessions[anAlarmHandle] == -1) return false;
            Device.Armed = false;
            theSessions[anAlarmHandle] = -1;
            return true;
        }

        public static bool NET_DVR_GetDVRWorkState_V30(int aUserId, ref NET_DVR_WORKSTATE_V30 aState)
        {
            if (!Open(aUserId)) return false;
            aState.struHardDiskStatic = new NET_DVR_DISKSTATE[MAX_DISKNUM_V30];
            aState.struChanStatic = new NET_DVR_CHANNELSTATE_V30[MAX_CHANNUM_V30];
            aState.byAlarmInStatic = new byte[MAX_ALARMIN_V30];
            for (int i = 0; i < Device.Disks; i++) aState.struHardDiskStatic[i].dwHardDiskStatic = Device.DiskFailed[i] ? 2u : 0u;
            for (int i = 0; i < Device.Channels; i++) aState.struChanStatic[i].bySignalStatic = (byte)(Device.VideoLost[i] ? 1 : 0);
            for (int i = 0; i < Device.AlarmInputs; i++) aState.byAlarmInStatic[i] = (byte)(Device.InputActive[i] ? 1 : 0);
            return true;
        }

        /// <summary>
        /// Changes the simulated device for input and video-loss alarms and sends the record to the
        /// callback for each login whose alarm channel is open.
        /// </summary>
        public static void StubRaiseAlarm(uint anAlarmType, uint anInput, int aChannel, int aDisk, bool anActive = true)
        {
            if (anAlarmType == 0) Device.InputActive[anInput] = anActive;
            if (anAlarmType == 2) Device.VideoLost[aChannel] = anActive;
            NET_DVR_ALARMINFO_V30 anInfo = new NET_DVR_ALARMINFO_V30 { dwAlarmType = anAlarmType, dwAlarmInputNumber = anInput, byChannel = new byte[MAX_CHANNUM_V30], byDiskNumber = new byte[MAX_DISKNUM_V30] };
            anInfo.dwSize = (uint)Marshal.SizeOf(anInfo);
            if (aChannel >= 0) anInfo.byChannel[aChannel] = (byte)(anActive ? 1 : 0);
            if (aDisk >= 0) anInfo.byDiskNumber[aDisk] = 1;
            IntPtr aBuffer = Marshal.AllocHGlobal((int)anInfo.dwSize);
            try
            {
                Marshal.StructureToPtr(anInfo, aBuffer, false);
                foreach (var aSession in theSessions)
                {
                    if (aSession.Value == -1) continue;
                    NET_DVR_ALARMER anAlarmer = new NET_DVR_ALARMER { lUserID = aSession.Key };
                    theCallback?.Invoke(COMM_ALARM_V30, ref anAlarmer, aBuffer, anInfo.dwSize, IntPtr.Zero);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(aBuffer);
            }
        }

        /// <summary>
        /// Only NET_DVR_GET_TIMECFG is answered and aSize and aChannel are ignored; any other
        /// command fails here, while the real SDK serves many configuration commands.
        /// </summary>
        public static bool NET_DVR_GetDVRConfig(int aUserId, int aCommand, int aChannel, IntPtr aBuffer, uint aSize, ref uint aReturned)
        {
            if (!Open(aUserId) || aCommand != NET_DVR_GET_TIMECFG) return false;
            DateTime aNow = Device.Now;
            NET_DVR_TIME aTime = new NET_DVR_TIME { dwYear = (uint)aNow.Year, dwMonth = (uint)aNow.Month, dwDay = (uint)aNow.Day, dwHour = (uint)aNow.Hour, dwMinute = (uint)aNow.Minute, dwSecond = (uint)aNow.Second };
            Marshal.StructureToPtr(aTime, aBuffer, false);
            aReturned = (uint)Marshal.SizeOf(aTime);
            return true;
        }

        private static int NewHandle()
        {
            int aHandle = System.Threading.Interlocked.Increment(ref theNextId);
            theHandles[aHandle] = true;
            return aHandle;
        }

        public static int NET_DVR_RealPlay_V40(int aUserId, ref NET_DVR_PREVIEWINFO anInfo, Delegate aCallback, IntPtr aUser)
        {
            if (!Open(aUserId) || anInfo.lChannel < 1 || anInfo.lChannel > Device.Channels) return -1;
            return NewHandle();
        }

        /// <summary>
        /// Writes a fixed text to the file at once instead of recording the live stream into it as
        /// the real SDK does.
        /// </summary>
        public static bool NET_DVR_SaveRealData(int aPlay, string aFile)
        {
            if (!theHandles.ContainsKey(aPlay)) return false;
            File.WriteAllText(aFile, "HC-STUB-VIDEO");
            return true;
        }

        public static bool NET_DVR_StopSaveRealData(int aPlay) { return theHandles.ContainsKey(aPlay); }
        public static bool NET_DVR_StopRealPlay(int aPlay) { return theHandles.TryRemove(aPlay, out _); }

        /// <summary>
        /// The device keeps every recording, so the clip is written at once and its position is 100.
        /// </summary>
        public static int NET_DVR_GetFileByTime_V40(int aUserId, string aFile, ref NET_DVR_PLAYCOND aCondition)
        {
            // The real SDK only starts fetching after a play-start command through
            // NET_DVR_PlayBackControl_V40; here the file is written before any such call.
            if (!Open(aUserId) || aCondition.dwChannel < 1 || aCondition.dwChannel > Device.Channels) return -1;
            File.WriteAllText(aFile, "HC-STUB-VIDEO");
            return NewHandle();
        }

        /// <summary>
        /// The command and both buffers are ignored; the call only checks that the handle exists.
        /// </summary>
        public static bool NET_DVR_PlayBackControl_V40(int aHandle, uint aCommand, IntPtr anIn, uint anInLength, IntPtr anOut, ref uint anOutLength) { return theHandles.ContainsKey(aHandle); }
        /// <summary>
        /// Progress is 100 as soon as the handle exists, where the real SDK reports a percentage
        /// that rises while the download runs.
        /// </summary>
        public static int NET_DVR_GetDownloadPos(int aHandle) { return theHandles.ContainsKey(aHandle) ? 100 : -1; }
        public static bool NET_DVR_StopGetFile(int aHandle) { return theHandles.TryRemove(aHandle, out _); }
    }
}
