/*
 * Declares the managed entry points into the native OpenNetStream library. It covers setup, login,
 * sessions, live and recorded playback, camera movement, sound, talk, snapshots, device lists and
 * pushed messages. Every method is a static extern whose call goes straight to the named export,
 * with no managed logic in between. Session-based calls take a session ID string. Native results
 * come back as return codes, as pointer-and-length pairs, or through delegate callbacks that the
 * library invokes later.
 */
using System;
using System.Runtime.InteropServices;

namespace MelraRia
{
    /// <summary>
    /// Holds only enums, delegates, a struct and static extern methods, so it is never instantiated
    /// for state; every import resolves against the single library name in ROUTE_ONS.
    /// </summary>
    public class MelraRia
    {
        /// <summary>
        /// Values must stay equal to the native constants because the message callback delivers
        /// them as a raw uint. The numbering has gaps, so casting an unlisted code gives an unnamed
        /// value. For example, MsgType 5 casts to INS_PLAY_ARCHIVE_END, while 6 gives an enum value
        /// with no name and needs a default branch.
        /// </summary>
        public enum MessageType
        {
            INS_PLAY_EXCEPTION = 0,
            INS_PLAY_RECONNECT = 1,
            INS_PLAY_RECONNECT_EXCEPTION = 2,
            INS_PLAY_START = 3,
            INS_PLAY_STOP = 4,
            INS_PLAY_ARCHIVE_END = 5,
            INS_VOICETALK_START = 16,
            INS_VOICETALK_STOP = 17,
            INS_VOICETALK_EXCEPTION = 18,
            INS_PTZ_EXCEPTION = 19,
            INS_RECORD_FILE	= 20,
            INS_RECORD_SEARCH_END	= 21,
            INS_RECORD_SEARCH_FAILED	= 22,
            INS_DEFENSE_SUCCESS = 23,
            INS_DEFENSE_FAILED = 24,
            INS_PLAY_ARCHIVE_EXCEPTION = 28,
            INS_PTZCTRL_SUCCESS	= 46,
            INS_PTZCTRL_FAILED = 47
        }
 
        /// <summary>
        /// Passed to OpenSDK_PTZCtrl by value as a 32-bit int, so each number is what the library
        /// receives. Reordering or renumbering would send a different movement.
        /// </summary>
        public enum PTZCommand
        {
            UP = 0,
            DOWN = 1,
            LEFT = 2,
            RIGHT = 3,
            UPLEFT = 4,
            DOWNLEFT = 5,
            UPRIGHT = 6,
            DOWNRIGHT = 7,
            ZOOMIN = 8,
            ZOOMOUT = 9,
            FOCUSNEAR = 10,
            FOCUSFAR = 11,
            IRISSTARTUP = 12,
            IRISSTOPDOWN = 13,
            LIGHT = 14,
            WIPER = 15,
            AUTO = 16
        }

        /// <summary>
        /// Sent as the action argument of OpenSDK_PTZCtrl alongside a PTZCommand. The int values 0
        /// and 1 are what cross the boundary.
        /// </summary>
        public enum PTZAction
        {
            START = 0,
            STOP = 1
        }

        /// <summary>
        /// Arrives as the first argument of OpenSDK_DataCallBack and tells the handler how to treat
        /// the accompanying pointer and length.
        /// </summary>
        public enum CallBackDataType
        {
            NET_DVR_SYSHEAD = 0,
            NET_DVR_STREAMDATA = 1,
            NET_DVR_RECV_END = 2
        }
        //设备视频清晰度
        public enum VideoLevel : int
        {
            VideoSmooth = 0,	//流畅
            VideoBalanced = 1,	//均衡
            VideoClear = 2		//高清
        }

        /// <summary>
        /// The library is located by the Windows loader search path on the first call to any
        /// import. If it cannot be found, that call throws DllNotFoundException rather than failing
        /// when the class loads.
        /// </summary>
        const string ROUTE_ONS = "OpenNetStream.dll";
        /*********************************************************功能函数***************************************/
        public delegate void OpenSDK_Push_MessageHandler(string szDesc, string szContent, string szDetail, IntPtr pUser);//推送消息回调
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_Push_SetAlarmCallBack")]
        public static extern int OpenSDK_Push_SetAlarmCallBack(OpenSDK_Push_MessageHandler CallBack, IntPtr pUser);
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_Push_SetDeviceStatusCallBack")]
        public static extern int OpenSDK_Push_SetDeviceStatusCallBack(OpenSDK_Push_MessageHandler CallBack, IntPtr pUser);
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_Push_SetTransparentChannelCallBack")]
        public static extern int OpenSDK_Push_SetTransparentChannelCallBack(OpenSDK_Push_MessageHandler CallBack, IntPtr pUser);
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_Push_StartRecvEx")]
        public static extern int OpenSDK_Push_StartRecvEx(string szPushSecret);
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_Push_StopRecv")]
        public static extern int OpenSDK_Push_StopRecv();

        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_InitLib")]
        public static extern int OpenSDK_InitLib(
           string AuthAddr,
           string Platform,
           string AppId);
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_FiniLib")]
        public static extern int OpenSDK_FiniLib();

        /// <summary>
        /// Both arguments are written by the library: pToken receives a pointer to the token text
        /// and TokenLth its length. The caller reads the text from that pointer, for example with
        /// Marshal.PtrToStringAnsi(pToken, TokenLth).
        /// </summary>
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_Mid_Login")]
        public static extern int OpenSDK_Mid_Login(
            ref IntPtr pToken,
            ref int TokenLth);
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_Logout")]
        public static extern int OpenSDK_Logout();
        /// <summary>
        /// Strings go out as null-terminated ANSI text, and the reply comes back as a native
        /// pointer plus length in iMessage and iLength, read in the same way as the login token.
        /// </summary>
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_HttpSendWithWait")]
        public static extern int OpenSDK_HttpSendWithWait(
            String szUri,
            String szHeaderParam,
            String szBody,
            ref IntPtr iMessage,
            ref int iLength);

        /// <summary>
        /// Returns the session ID as a native pointer and length, while most session calls here
        /// take SID as a string, so the caller converts it first. The bool is marshaled as a 4-byte
        /// Win32 BOOL. The callback delegate has the same lifetime rule as the push handlers.
        /// </summary>
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_AllocSession")]
        public static extern int OpenSDK_AllocSession(
            OpenSDK_MessageHandler CallBack,												// 事件处理
            IntPtr UserID,														// 用户定义参数
            ref IntPtr pSID,													// 会话编号
            ref int SIDLth,														// 会话编号长度
            [MarshalAs(UnmanagedType.Bool)] bool bSync,					// 同步设置
            uint timeout);													// 超时时间

        /// <summary>
        /// Same result shape as OpenSDK_AllocSession, but with out parameters and no sync flag or
        /// timeout. The returned pointer and length still have to be turned into a string before
        /// other session calls.
        /// </summary>
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_AllocSessionEx")]
        public static extern int OpenSDK_AllocSessionEx(
            OpenSDK_MessageHandler pHandle,					// [IN] 事件处理回调函数
            IntPtr pUser,										// [IN] 用户定义的参数
            out IntPtr pSession,								// [OUT] 会话ID
            out int iSessionLen);								// [OUT] 会话ID长度

        //释放会话ID
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_FreeSession")]
        public static extern int OpenSDK_FreeSession(string SID);
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_SetAccessToken")]
        public static extern int OpenSDK_SetAccessToken(string accessToken);
        /// <summary>
        /// 开启预览
        /// </summary>
        /// <param name="SID"></param>
        /// <param name="PlayWnd"></param>
        /// <param name="CameraId"></param>
        /// <param name="Token"></param>
        /// <param name="VideoLevel"></param>
        /// <param name="SafeKey"></param>
        /// <param name="AppKey"></param>
        /// <param name="pNSCBMsg"></param>
        /// <returns></returns>
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_StartRealPlay")]
        public static extern int OpenSDK_StartRealPlay(
            string SID,
            IntPtr PlayWnd,
            string CameraId,
            string Token,
            VideoLevel VideoLevel,
            string SafeKey,
            String AppKey,
            uint pNSCBMsg);
        /// <summary>
        /// Selects the camera by device serial and channel number instead of a camera ID and token.
        /// </summary>
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_StartRealPlayEx")]
        public static extern int OpenSDK_StartRealPlayEx(
            string SID,
            IntPtr PlayWnd,
            string szDevSerial,
            int iChannelNo,
            string szSafeKey);
        /// <summary>
        /// Adds an integer stream type to the serial-and-channel form of starting playback.
        /// </summary>
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_StartPlayWithStreamType")]
        public static extern int OpenSDK_StartPlayWithStreamType(
        string SID,
        IntPtr hPlayWnd,
        string szDevSerial,
        int iChannelNo,
        string szSafeKey,
        int iStreamType); //策略开启播放

        //停止预览
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_StopRealPlay")]
        public static extern int OpenSDK_StopRealPlay(string SID, uint pNSCBMsg);

        /// <summary>
        /// The speed and both enums are passed by value. Results may also be reported as
        /// INS_PTZCTRL_SUCCESS or INS_PTZCTRL_FAILED through the session message callback.
        /// </summary>
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_PTZCtrl")]
        public static extern int OpenSDK_PTZCtrl(
            string SID,
            string accessToken,
            string CameraId,
            PTZCommand enCommand,
            PTZAction enAction,
            int iSpeed,
            uint pNSCBMsg);

        //开启声音
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_OpenSound")]
        public static extern int OpenSDK_OpenSound(string SID);

        //关闭声音
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_CloseSound")]
        public static extern int OpenSDK_CloseSound(string SID);

        //扬声器音量调节
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_SetVolume")]
        public static extern int OpenSDK_SetVolume(string SID, short uVolume);

        //获取当前声音
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_GetVolume")]
        public static extern int OpenSDK_GetVolume(string SID);

        //开启语音对讲
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_StartVoiceTalk")]
        public static extern int OpenSDK_StartVoiceTalk(
            string SID,
            string accessToken,
            string CameraId
            );

        //退出对讲
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_StopVoiceTalk")]
        public static extern int OpenSDK_StopVoiceTalk(string SID);


        /// <summary>
        /// The library fills _STREAM_TIME in place, so its field order and sizes must match the
        /// native layout.
        /// </summary>
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_GetOSDTime")]
        public static extern int OpenSDK_GetOSDTime(
            string SID,
            out _STREAM_TIME pTime);


        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_CapturePicture")]
        public static extern int OpenSDK_CapturePicture(string SID, string szFileName);

        /*********************************************************回调函数***************************************/
        //消息回调
        public delegate void OpenSDK_MessageHandler(IntPtr SID, uint MsgType, uint Error, String Info, IntPtr pUser);

        /// <summary>
        /// Unlike the other session calls, this one takes the session as an IntPtr, and pUser is
        /// marshaled as a string and handed back to the callback as a string.
        /// </summary>
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_SetDataCallBack")]
        public static extern int OpenSDK_SetDataCallBack(IntPtr sessionId, OpenSDK_DataCallBack pDataCallBack, String pUser);

        /// <summary>
        /// dataContent points to dataLen bytes owned by the library. To keep the bytes, copy them
        /// with Marshal.Copy inside the handler.
        /// </summary>
        public delegate void OpenSDK_DataCallBack(
            CallBackDataType dataType,
            IntPtr dataContent,
            int dataLen,
             String pUser);

        /// <summary>
        /// 获取设备列表
        /// </summary>
        /// <param name="accessToken"></param>
        /// <param name="iPageStart"></param>
        /// <param name="iPageSize"></param>
        /// <param name="iMessage"></param>
        /// <param name="iLength"></param>
        /// <returns></returns>
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_Data_GetDevList")]
        public static extern int OpenSDK_Data_GetDevList(
               string accessToken,
               int iPageStart,
               int iPageSize,
          out IntPtr iMessage,
          out int iLength);

        /// <summary>
        /// 获取分享设备列表
        /// </summary>
        /// <param name="iPageStart"></param>
        /// <param name="iPageSize"></param>
        /// <param name="pBuf"></param>
        /// <param name="iLength"></param>
        /// <returns></returns>
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_Data_GetSharedDevList")]
        public static extern int OpenSDK_Data_GetSharedDevList(
               int iPageStart,
               int iPageSize,
          out IntPtr pBuf,
          out int iLength);
        /// <summary>
        /// 获取设备列表
        /// </summary>
        /// <param name="iPageStart"></param>
        /// <param name="iPageSize"></param>
        /// <param name="pBuf"></param>
        /// <param name="iLength"></param>
        /// <returns></returns>
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_Data_GetDevListEx")]
        public static extern int OpenSDK_Data_GetDevListEx(
               int iPageStart,
               int iPageSize,
          out IntPtr pBuf,
          out int iLength);
        /// <summary>
        /// Start and stop times are plain strings whose format is not checked on the managed side;
        /// the library interprets them.
        /// </summary>
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_StartPlayBack")]
        public static extern int OpenSDK_StartPlayBack(
            string SID,
            IntPtr PlayWnd,
            string CameraId,
            string Token,
            string SafeKey,
            string startTime,
            string stopTime,
            string AppKey,
            uint pNSCBMsg);

        //停止回放
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_StopPlayBack")]
        public static extern int OpenSDK_StopPlayBack(string SID, uint pNSCBMsg);

        //回放暂停恢复
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_PlayBackResume")]
        public static extern int OpenSDK_PlayBackResume(string SID);

         //回放暂停
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_PlayBackPause")]
        public static extern int OpenSDK_PlayBackPause(string SID);

         //删除设备
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_Data_DeleteDevice")]
        public static extern int OpenSDK_Data_DeleteDevice(string pToken,string szDeviceSerial);

        //获得最后一次系统错误号
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_GetLastErrorCode")]
        public static extern int OpenSDK_GetLastErrorCode();

        //获得最后一次系统错误信息
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_GetLastErrorDesc")]
        public static extern string OpenSDK_GetLastErrorDesc();

        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_Mid_Device_Add")]
        public static extern int OpenSDK_Mid_Device_Add(string pToken);

        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_AddDevice")]
        public static extern int OpenSDK_AddDevice(string szAccessToken, string szSerial, string szSafeCode);

        /// <summary>
        /// Six consecutive uint fields with the default sequential layout, giving a 24-byte
        /// blittable block. Adding or reordering fields would misalign what the library writes.
        /// </summary>
        public struct _STREAM_TIME
        {
            public uint iYear;
            public uint iMonth;
            public uint iDay;
            public uint iHour;
            public uint iMinute;
            public uint iSecond;
        }

        //启动设备录像检索
        [DllImport(ROUTE_ONS, EntryPoint = "OpenSDK_StartSearch")]
        public static extern int OpenSDK_StartSearch(
           string accessToken,
           string CameraId,
           string SID,
           string startTime,
           string stopTime,
           uint pNSCBMsg);


    }
}
