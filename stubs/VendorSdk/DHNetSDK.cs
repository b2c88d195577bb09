/*
 * Stand-in for the X Security (Dahua-style) NetSDK wrapper (DHNetSDK.DHClient): only the members
 * the device library calls, answering from one SimulatedDevice (Device, or DHNETSDK_STUB_DEVICE).
 * Logins are numbered from 1. StubRaiseAlarm changes the device and sends its alarm state to the
 * message callback for every listening login.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using VendorSdkStub;

namespace DHNetSDK
{
    public delegate void fDisConnect(int lLoginID, IntPtr pchDVRIP, int nDVRPort, uint dwUser);
    public delegate bool fMessCallBack(int lCommand, int lLoginID, IntPtr pBuf, uint dwBufLen, IntPtr pchDVRIP, int nDVRPort, uint dwUser);

    public struct NET_DEVICEINFO { public byte byAlarmInPortNum; public byte byAlarmOutPortNum; public byte byDiskNum; public byte byChanNum; }

    /// <summary>
    /// Alarm state: one byte per alarm input, per channel for motion and video loss.
    /// </summary>
    public struct NET_CLIENT_STATE
    {
        public int channelcount;
        public int alarminputcount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] alarm;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] motiondection;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] videolost;
    }

    public struct NET_TIME { public uint dwYear; public uint dwMonth; public uint dwDay; public uint dwHour; public uint dwMinute; public uint dwSecond; }

    public static class DHClient
    {
        public static SimulatedDevice Device = SimulatedDevice.FromEnvironment("DHNETSDK_STUB_DEVICE");

        public const int DH_COMM_ALARM = 0x1100;
        public const int NET_PASSWORD_ERROR = 1;
        public const int NET_NETWORK_ERROR = 9;

        private static int theNextId;
        private static fMessCallBack theCallback;
        private static readonly ConcurrentDictionary<int, bool> theSessions = new ConcurrentDictionary<int, bool>();
        private static readonly ConcurrentDictionary<int, bool> theHandles = new ConcurrentDictionary<int, bool>();

        /// <summary>
        /// Both arguments are ignored and nothing is initialised; the real SDK sets itself up here
        /// and calls aDisconnect when a device drops, which this stub never does.
        /// </summary>
        public static bool DHInit(fDisConnect aDisconnect, IntPtr aUser) { return true; }
        public static void DHCleanup() { theSessions.Clear(); }
        /// <summary>
        /// The timeout and retry count are ignored here.
        /// </summary>
        public static void DHSetConnectTime(int aWaitTime, int aTryTimes) { }
        public static void DHSetDVRMessCallBack(fMessCallBack aCallback, IntPtr aUser) { theCallback = aCallback; }

        private static bool Open(int aLoginId) { return Device != null && theSessions.ContainsKey(aLoginId); }

        /// <summary>
        /// Returns the login id, 0 on failure with anError set.
        /// </summary>
        public static int DHLogin(string anAddress, ushort aPort, string aUser, string aPassword, out NET_DEVICEINFO anInfo, out int anError)
        {
            anInfo = new NET_DEVICEINFO();
            int aResult = Device == null ? -1 : Device.Login(anAddress, aPort, aUser, aPassword);
            if (aResult != 0)
            {
                anError = aResult == 1 ? NET_PASSWORD_ERROR : NET_NETWORK_ERROR;
                return 0;
            }
            anError = 0;
            anInfo.byAlarmInPortNum = (byte)Device.AlarmInputs;
            anInfo.byAlarmOutPortNum = (byte)Device.AlarmOutputs;
            anInfo.byDiskNum = (byte)Device.Disks;
            anInfo.byChanNum = (byte)Device.Channels;
            int anId = System.Threading.Interlocked.Increment(ref theNextId);
            theSessions[anId] = false;
            return anId;
        }

        public static bool DHLogout(int aLoginId) { return theSessions.TryRemove(aLoginId, out _); }

        public static bool DHStartListen(int aLoginId)
        {
            if (!Open(aLoginId)) return false;
            theSessions[aLoginId] = true;
            Device.Armed = true;
            return true;
        }

        public static bool DHStopListen(int aLoginId)
        {
            if (!Open(aLoginId)) return false;
            theSessions[aLoginId] = false;
            Device.Armed = false;
            return true;
        }

        private static NET_CLIENT_STATE State()
        {
            // The motion bytes stay zero, so this stub never reports motion detection, which a
            // real device can.
            NET_CLIENT_STATE aState = new NET_CLIENT_STATE { channelcount = Device.Channels, alarminputcount = Device.AlarmInputs, alarm = new byte[32], motiondection = new byte[32], videolost = new byte[32] };
            for (int i = 0; i < Device.AlarmInputs; i++) aState.alarm[i] = (byte)(Device.InputActive[i] ? 1 : 0);
            for (int i = 0; i < Device.Channels; i++) aState.videolost[i] = (byte)(Device.VideoLost[i] ? 1 : 0);
            return aState;
        }

        /// <summary>
        /// Writes the device's NET_CLIENT_STATE into the buffer.
        /// </summary>
        public static bool DHQueryAlarmState(int aLoginId, IntPtr aBuffer, int aLength, ref int aReturned)
        {
            if (!Open(aLoginId) || aLength < Marshal.SizeOf(typeof(NET_CLIENT_STATE))) return false;
            Marshal.StructureToPtr(State(), aBuffer, false);
            aReturned = Marshal.SizeOf(typeof(NET_CLIENT_STATE));
            return true;
        }

        /// <summary>
        /// Sets an alarm input or a video-loss channel, then sends the alarm state to every
        /// listening login.
        /// </summary>
        public static void StubRaiseAlarm(int anInput, int aLostChannel, bool anActive = true)
        {
            if (anInput >= 0) Device.InputActive[anInput] = anActive;
            if (aLostChannel >= 0) Device.VideoLost[aLostChannel] = anActive;
            int aSize = Marshal.SizeOf(typeof(NET_CLIENT_STATE));
            IntPtr aBuffer = Marshal.AllocHGlobal(aSize);
            try
            {
                Marshal.StructureToPtr(State(), aBuffer, false);
                foreach (var aSession in theSessions)
                {
                    if (aSession.Value) theCallback?.Invoke(DH_COMM_ALARM, aSession.Key, aBuffer, (uint)aSize, IntPtr.Zero, Device.Port, 0);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(aBuffer);
            }
        }

        public static bool DHQueryDeviceTime(int aLoginId, ref NET_TIME aTime)
        {
            if (!Open(aLoginId)) return false;
            DateTime aNow = Device.Now;
            aTime = new NET_TIME { dwYear = (uint)aNow.Year, dwMonth = (uint)aNow.Month, dwDay = (uint)aNow.Day, dwHour = (uint)aNow.Hour, dwMinute = (uint)aNow.Minute, dwSecond = (uint)aNow.Second };
            return true;
        }

        private static int NewHandle()
        {
            int aHandle = System.Threading.Interlocked.Increment(ref theNextId);
            theHandles[aHandle] = true;
            return aHandle;
        }

        /// <summary>
        /// aWindow is ignored, where the real SDK would render the video into it.
        /// </summary>
        public static int DHRealPlay(int aLoginId, int aChannel, IntPtr aWindow)
        {
            return Open(aLoginId) && aChannel >= 0 && aChannel < Device.Channels ? NewHandle() : 0;
        }

        /// <summary>
        /// Writes a fixed text at once rather than saving the live stream as the real SDK does.
        /// </summary>
        public static bool DHSaveRealData(int aPlay, string aFile)
        {
            if (!theHandles.ContainsKey(aPlay)) return false;
            File.WriteAllText(aFile, "DH-STUB-VIDEO");
            return true;
        }

        public static bool DHStopSaveRealData(int aPlay) { return theHandles.ContainsKey(aPlay); }
        public static bool DHStopRealPlay(int aPlay) { return theHandles.TryRemove(aPlay, out _); }

        /// <summary>
        /// The whole clip is written at once, so its position is complete straight away.
        /// </summary>
        public static int DHDownloadByTime(int aLoginId, int aChannel, ref NET_TIME aStart, ref NET_TIME aStop, string aFile)
        {
            // The clip is fixed text written at once instead of being downloaded from the device's
            // recordings.
            if (!Open(aLoginId) || aChannel < 0 || aChannel >= Device.Channels) return 0;
            File.WriteAllText(aFile, "DH-STUB-VIDEO");
            return NewHandle();
        }

        /// <summary>
        /// Both sizes are a fixed 1024 for a known handle, so a download looks finished at once;
        /// the real SDK reports growing progress.
        /// </summary>
        public static bool DHGetDownloadPos(int aDownload, out int aTotalSize, out int aDownloadedSize)
        {
            aTotalSize = aDownloadedSize = theHandles.ContainsKey(aDownload) ? 1024 : 0;
            return theHandles.ContainsKey(aDownload);
        }

        public static bool DHStopDownload(int aDownload) { return theHandles.TryRemove(aDownload, out _); }
    }
}
