/*
 * Stand-in for the T-SASM recorder SDK wrapper (SASMSDK.SASMSDKCS): only the members the device
 * library calls, answering from one SimulatedDevice (Device, or SASMSDK_STUB_DEVICE). Logins are
 * numbered from 1. StubRaiseAlarm hands an alarm record to the registered message callback.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using VendorSdkStub;

namespace SASMSDK
{
    public static class SASMSDKCS
    {
        public static SimulatedDevice Device = SimulatedDevice.FromEnvironment("SASMSDK_STUB_DEVICE");

        private const uint ERROR_NO = 0;
        private const uint ERROR_USER_PASSWORD = 1;
        private const uint ERROR_NETWORK = 9;
        private const long FIND_SUCCESS = 1000;
        private const long FIND_NO_MORE = 1001;

        private static uint theLastError;
        private static int theNextId;
        private static readonly ConcurrentDictionary<long, int> theSessions = new ConcurrentDictionary<long, int>();
        private static readonly ConcurrentDictionary<long, int> theSearches = new ConcurrentDictionary<long, int>();
        private static NET_MESSAGE_CALLBACK_EX theMessageCallback;

        public enum NET_SDK_CONNECT_TYPE { NET_SDK_CONNECT_TCP = 0, NET_SDK_CONNECT_NAT20 = 2 }
        public enum NET_SDK_STREAM_TYPE { NET_SDK_MAIN_STREAM = 0, NET_SDK_SUB_STREAM = 1 }

        public enum NET_SDK_N9000_ALARM_TYPE
        {
            NET_SDK_N9000_ALARM_TYPE_MOTION = 1,
            NET_SDK_N9000_ALARM_TYPE_SENSOR,
            NET_SDK_N9000_ALARM_TYPE_VLOSS,
            NET_SDK_N9000_ALARM_TYPE_FRONT_OFFLINE,
            NET_SDK_N9000_ALARM_TYPE_DISK_FULL_ALARM,
            NET_SDK_N9000_ALARM_TYPE_DISK_UNFORMATTED_ALARM,
            NET_SDK_N9000_ALARM_TYPE_DISK_ERROR_ALARM,
            NET_SDK_N9000_ALARM_TYPE_AVD,
            NET_SDK_N9000_ALARM_TYPE_AVD_SCENE,
            NET_SDK_N9000_ALARM_TYPE_AVD_CLARITY,
            NET_SDK_N9000_ALARM_TYPE_AVD_COLOR,
            NET_SDK_N9000_ALARM_TYPE_PEA_TRIPWIRE,
            NET_SDK_N9000_ALARM_TYPE_PEA_PERIMETER,
            NET_SDK_N9000_ALARM_TYPE_AOIENTRY,
            NET_SDK_N9000_ALARM_TYPE_AOILEAVE
        }

        public struct NET_SDK_DEVICEINFO { public byte localVideoInputNum; public byte netVideoInputNum; public byte sensorInputNum; public byte sensorOutputNum; }
        public struct NET_SDK_DISK_INFO { public int diskIndex; public short diskStatus; public uint diskTotalSpace; public uint diskFreeSpace; }
        public struct DD_TIME { public byte second; public byte minute; public byte hour; public byte mday; public byte month; public byte year; }
        public struct NET_SDK_REC_FILE { public int dwChannel; public DD_TIME startTime; public DD_TIME stopTime; }
        public struct NET_SDK_CLIENTINFO { public int lChannel; public int streamType; public int bNoDecode; public IntPtr hPlayWnd; }

        /// <summary>
        /// One alarm record; DD_ALARM_STATUS_INFO has the same layout, so a status can be replayed
        /// through the message callback.
        /// </summary>
        public struct NET_SDK_ALARMINFO_EX
        {
            public uint dwAlarmType;
            public uint dwSensorIn;
            public uint dwChannel;
            public uint dwDisk;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] alarmTime;
        }

        public struct DD_ALARM_STATUS_INFO
        {
            public uint dwAlarmType;
            public uint dwSensorIn;
            public uint dwChannel;
            public uint dwDisk;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] alarmTime;
        }

        public struct DD_ALARM_STATUS_INFO_EX
        {
            public uint alarmNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1020)] public byte[] reserve;
        }

        public delegate void NET_MESSAGE_CALLBACK_EX(int lCommand, int lUserID, IntPtr pBuf, uint dwBufLen, IntPtr pUser);
        public delegate void BACKUP_DATA_CALLBACK(long lFileHandle, uint dataType, IntPtr pBuffer, uint dataLen, IntPtr pUser);

        public static bool NET_SDK_Init() { return true; }
        public static bool NET_SDK_Cleanup() { theSessions.Clear(); return true; }
        public static bool NET_SDK_SetNat2Addr(string anAddress, ushort aPort) { return true; }
        public static bool NET_SDK_SetLogToFile(bool aLog, string aFolder, bool aAutoDelete, int aLevel) { return true; }
        public static uint NET_SDK_GetLastError() { return theLastError; }

        private static bool Open(int aLoginId) { return Device != null && theSessions.ContainsKey(aLoginId); }

        public static int NET_SDK_Login(string anAddress, ushort aPort, string aUser, string aPassword, ref NET_SDK_DEVICEINFO anInfo)
        {
            int aResult = Device == null ? -1 : Device.Login(anAddress, aPort, aUser, aPassword);
            if (aResult != 0)
            {
                theLastError = aResult == 1 ? ERROR_USER_PASSWORD : ERROR_NETWORK;
                return -1;
            }
            theLastError = ERROR_NO;
            anInfo.localVideoInputNum = (byte)Device.Channels;
            anInfo.netVideoInputNum = 0;
            anInfo.sensorInputNum = (byte)Device.AlarmInputs;
            anInfo.sensorOutputNum = (byte)Device.AlarmOutputs;
            int anId = System.Threading.Interlocked.Increment(ref theNextId);
            theSessions[anId] = -1;
            return anId;
        }

        /// <summary>
        /// A relay login reaches the simulated device when the serial names its address.
        /// </summary>
        public static int NET_SDK_LoginEx(string aServer, ushort aPort, string aUser, string aPassword, ref NET_SDK_DEVICEINFO anInfo, NET_SDK_CONNECT_TYPE aType, string aSerial)
        {
            return NET_SDK_Login(aSerial, Device == null ? (ushort)0 : (ushort)Device.Port, aUser, aPassword, ref anInfo);
        }

        public static bool NET_SDK_Logout(int aLoginId) { return theSessions.TryRemove(aLoginId, out _); }

        public static long NET_SDK_FindDisk(int aLoginId)
        {
            if (!Open(aLoginId)) return -1;
            long aSearch = System.Threading.Interlocked.Increment(ref theNextId);
            theSearches[aSearch] = 0;
            return aSearch;
        }

        /// <summary>
        /// A failed disk reports a non-zero status.
        /// </summary>
        public static bool NET_SDK_GetNextDiskInfo(long aSearch, IntPtr anInfo)
        {
            int aPosition;
            if (!theSearches.TryGetValue(aSearch, out aPosition) || aPosition >= Device.Disks) return false;
            theSearches[aSearch] = aPosition + 1;
            NET_SDK_DISK_INFO aDisk = new NET_SDK_DISK_INFO { diskIndex = aPosition, diskStatus = (short)(Device.DiskFailed[aPosition] ? 1 : 0), diskTotalSpace = 1024000, diskFreeSpace = 512000 };
            Marshal.StructureToPtr(aDisk, anInfo, false);
            return true;
        }

        public static bool NET_SDK_FindDiskClose(long aSearch) { return theSearches.TryRemove(aSearch, out _); }

        public static int NET_SDK_SetupAlarmChan(int aLoginId)
        {
            if (!Open(aLoginId)) return -1;
            Device.Armed = true;
            theSessions[aLoginId] = aLoginId;
            return aLoginId;
        }

        public static bool NET_SDK_CloseAlarmChan(int anAlarmChannel)
        {
            if (!Open(anAlarmChannel) || theSessions[anAlarmChannel] == -1) return false;
            Device.Armed = false;
            theSessions[anAlarmChannel] = -1;
            return true;
        }

        /// <summary>
        /// Answers querySystemDisArmParam with the device's defence switch, on while disarmed.
        /// </summary>
        public static bool NET_SDK_TransparentConfig(int aLoginId, string aSend, string anEndpoint, IntPtr aBuffer, int aBufferLength, ref int aReturned)
        {
            // The request text in aSend is ignored and only this one endpoint is answered, with a
            // reply built here, whereas the SDK passes the request on to the device and hands back
            // whatever the device replies.
            if (!Open(aLoginId) || anEndpoint != "querySystemDisArmParam") return false;
            byte[] aXml = Encoding.UTF8.GetBytes(string.Format("<response><content><defenseSwitch>{0}</defenseSwitch></content></response>", Device.Armed ? "false" : "true"));
            if (aXml.Length > aBufferLength) return false;
            Marshal.Copy(aXml, 0, aBuffer, aXml.Length);
            aReturned = aXml.Length;
            return true;
        }

        /// <summary>
        /// Lists the active alarm inputs as status records, as many as fit in the buffer.
        /// </summary>
        public static bool NET_SDK_GetAlarmStatusEx(int aLoginId, IntPtr aBuffer, uint aBufferLength, ref int aReturned, ref int aNumber)
        {
            if (!Open(aLoginId)) return false;
            int aSize = Marshal.SizeOf(typeof(DD_ALARM_STATUS_INFO));
            aNumber = 0;
            aReturned = 0;
            for (int i = 0; i < Device.AlarmInputs && aReturned + aSize <= aBufferLength; i++)
            {
                if (!Device.InputActive[i]) continue;
                DD_ALARM_STATUS_INFO aStatus = new DD_ALARM_STATUS_INFO { dwAlarmType = (uint)NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_SENSOR, dwSensorIn = (uint)i, alarmTime = new byte[64] };
                Marshal.StructureToPtr(aStatus, aBuffer + aReturned, false);
                aReturned += aSize;
            }
            return true;
        }

        public static bool NET_SDK_SetDVRMessageCallBackEx(NET_MESSAGE_CALLBACK_EX aCallback, IntPtr aUser)
        {
            theMessageCallback = aCallback;
            return true;
        }

        /// <summary>
        /// Sends one alarm record to the message callback for every open login; a sensor alarm also
        /// marks that input active on the device.
        /// </summary>
        public static void StubRaiseAlarm(NET_SDK_N9000_ALARM_TYPE aType, uint aSensorIn, uint aChannel, uint aDisk)
        {
            if (aType == NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_SENSOR) Device.InputActive[aSensorIn] = true;
            NET_SDK_ALARMINFO_EX anInfo = new NET_SDK_ALARMINFO_EX { dwAlarmType = (uint)aType, dwSensorIn = aSensorIn, dwChannel = aChannel, dwDisk = aDisk, alarmTime = new byte[64] };
            Encoding.UTF8.GetBytes(Device.Now.ToString("yyyy-MM-dd HH:mm:ss")).CopyTo(anInfo.alarmTime, 0);
            int aSize = Marshal.SizeOf(anInfo);
            IntPtr aBuffer = Marshal.AllocHGlobal(aSize);
            try
            {
                Marshal.StructureToPtr(anInfo, aBuffer, false);
                foreach (long aLoginId in theSessions.Keys)
                {
                    theMessageCallback?.Invoke(0, (int)aLoginId, aBuffer, (uint)aSize, IntPtr.Zero);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(aBuffer);
            }
        }

        private static DD_TIME ToDdTime(DateTime aTime)
        {
            return new DD_TIME { year = (byte)(aTime.Year - 1900), month = (byte)(aTime.Month - 1), mday = (byte)aTime.Day, hour = (byte)aTime.Hour, minute = (byte)aTime.Minute, second = (byte)aTime.Second };
        }

        public static bool NET_SDK_GetDeviceTime(int aLoginId, ref DD_TIME aTime)
        {
            if (!Open(aLoginId)) return false;
            aTime = ToDdTime(Device.Now);
            return true;
        }

        /// <summary>
        /// Each channel holds one recording, from a day ago until now.
        /// </summary>
        public static long NET_SDK_FindFile(int aLoginId, int aChannel, ref DD_TIME aStart, ref DD_TIME aStop)
        {
            if (!Open(aLoginId) || aChannel < 0 || aChannel >= Device.Channels) return 0;
            long aSearch = System.Threading.Interlocked.Increment(ref theNextId);
            theSearches[aSearch] = 0;
            return aSearch;
        }

        public static long NET_SDK_FindNextFile(long aSearch, ref NET_SDK_REC_FILE aFile)
        {
            int aPosition;
            if (!theSearches.TryGetValue(aSearch, out aPosition) || aPosition > 0) return FIND_NO_MORE;
            theSearches[aSearch] = 1;
            aFile.startTime = ToDdTime(Device.Now.AddDays(-1));
            aFile.stopTime = ToDdTime(Device.Now);
            return FIND_SUCCESS;
        }

        public static bool NET_SDK_FindClose(long aSearch) { return theSearches.TryRemove(aSearch, out _); }

        /// <summary>
        /// The file is written at once with a fixed marker text, and the time range, the AVI and
        /// combine flags and the data callback are all ignored, whereas the SDK fetches the
        /// recorded video for that range into the file.
        /// </summary>
        public static long NET_SDK_GetFileByTimeEx(int aLoginId, int aChannel, ref DD_TIME aStart, ref DD_TIME aStop, string aFile, bool anAvi, bool aCombine, BACKUP_DATA_CALLBACK aCallback, IntPtr aUser)
        {
            if (!Open(aLoginId) || aChannel < 0 || aChannel >= Device.Channels) return -1;
            File.WriteAllText(aFile, "SASM-STUB-VIDEO");
            return System.Threading.Interlocked.Increment(ref theNextId);
        }

        /// <summary>
        /// Any positive handle counts as stopped here, whether or not it was ever handed out.
        /// </summary>
        public static bool NET_SDK_StopGetFile(long aFileHandle) { return aFileHandle > 0; }

        /// <summary>
        /// No stream is opened and the data callback is never invoked, while the SDK delivers live
        /// stream data through it; only a new positive handle comes back.
        /// </summary>
        public static long NET_SDK_LivePlay(int aLoginId, ref NET_SDK_CLIENTINFO anInfo, Delegate aCallback, IntPtr aUser)
        {
            if (!Open(aLoginId) || anInfo.lChannel < 0 || anInfo.lChannel >= Device.Channels) return 0;
            return System.Threading.Interlocked.Increment(ref theNextId);
        }

        /// <summary>
        /// A fixed marker text is written at once for any play handle, even zero, while the SDK
        /// keeps recording the live stream into the file until StopSaveLiveData is called.
        /// </summary>
        public static bool NET_SDK_SaveLiveData(long aPlay, string aFile)
        {
            File.WriteAllText(aFile, "SASM-STUB-VIDEO");
            return true;
        }

        public static bool NET_SDK_StopSaveLiveData(long aPlay) { return aPlay > 0; }

        public static bool NET_SDK_StopLivePlay(long aPlay) { return aPlay > 0; }
    }
}
