/*
 * Declares the managed bindings for one native recorder library. All but ShutdownSDK are imported
 * with the C calling convention, and every import returns an int that callers compare with the
 * error constants: zero is success and the listed failures are negative. A byte instance number
 * ties a session together: the value passed when connecting is the one later given to the control,
 * page, search, download and streaming calls. Variable-length results come back through unmanaged
 * buffers that the caller allocates and sizes with a ref count, then reads as the sequential
 * structures declared here. Callback delegates registered with the native side carry events,
 * frames and status back to managed code.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace XOSDK
{
    /// <summary>
    /// Holds only static imports, constants, enums, nested structures and delegate types, so it is
    /// never instantiated for state; each member is reached through the class name.
    /// </summary>
    public class XOSDKCS
    {
        /// <summary>
        /// Every DllImport in the class names this constant, so the library's location is changed
        /// in this one place; the path is relative and is resolved by the Windows loader.
        /// </summary>
        private const string ROUTE_XTRA = "britelio\\AdproXOaSDK.dll";

        #region SEARCH_STRUCTS
        /*
         * This structure is use during the video search to set the channel mask and search events.
         */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SSearchCrit
        {
            /// <summary>
            /// Sequential layout gives 24 bytes: the Int64 at offset 0, four UInt16 fields at
            /// offsets 8 to 15, the 4-byte BOOL at 16, and padding to a multiple of 8. VideoSearch
            /// receives the structure by value.
            /// </summary>
            public Int64 ui64CamMask;
            public UInt16 ui16SearchEvent1;      // Set search criteria bits in the Search Event
            public UInt16 ui16SearchEvent2;      // Set search criteria bits in the Search Event
            public UInt16 ui16SearchEvent3;      // Set search criteria bits in the Search Event
            public UInt16 ui16SearchEvent4;      // Set search criteria bits in the Search Event
            /// <summary>
            /// Marshaled as a 4-byte Win32 BOOL rather than a single byte, so the native field must
            /// be an int-sized flag.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool bSearchForLockedRecsOnly; // Only search for records that are locked.  For backup of Locked records before wiping.
            public override string ToString()
            {
                return "ui64CamMask: " + ui64CamMask.ToString() + "ui16SearchEvent1: " + ui16SearchEvent1.ToString() +
                    "bSearchForLockedRecsOnly: " + bSearchForLockedRecsOnly.ToString();
            }
        };

        /*
         * This structure is use during the video search to set the start time, end time and channel mask.
         */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SSearchTime
        {
            /// <summary>
            /// Six single-byte fields with no padding, 6 bytes in all, passed by value to
            /// VideoSearch for both ends of the range.
            /// </summary>
            public byte ucYear;     // i.e. 13 = 2013
            public byte ucMonth;    // 1-12
            public byte ucDay;      // 1-31
            public byte ucHour;     // 0-23
            public byte ucMin;      // 0-59
            public byte ucSec;      // 0-59

            public override string ToString()
            {
                return "ucYear: " + ucYear.ToString() + "ucMonth: " + ucMonth.ToString() + "ucDay: " + ucDay.ToString() + "ucHour: " + ucHour.ToString() +
                    "ucMin: " + ucMin.ToString() + "ucSec: " + ucSec.ToString();
            }
        };

        /// <summary>
        /// Two-byte event value plus one status byte, padded to 4 bytes; four of these sit at the
        /// end of each search result record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SSearchEvent
        {
            public Int16 ui16Event;        /* bit ranges defining events */
            public byte ucStatus;            /* event status 0=inactive, 1=active */
        }

        // this structure is used in the video search result
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SSearchResultRec
        {
            /// <summary>
            /// Marshaled size is 40 bytes. ucCamera is at 0, sFrom at 1 to 6, sTo at 7 to 12 and
            /// ucLocked at 13. ui64RecId is aligned to offset 16, and the four events take 24 to
            /// 39. A buffer for 100 results therefore needs 4000 bytes, stepped through in strides
            /// of 40.
            /// </summary>
            public byte ucCamera; // Record value is zero indexed, so 0 is 0, 1 is 10, 2 is 20, 3 is 30 ... 31 is 310.
            public SSearchTime sFrom;
            public SSearchTime sTo;
            public byte ucLocked;
            public Int64 ui64RecId;                      /* record id */
            /// <summary>
            /// Fixed at exactly four entries by SizeConst; Marshal.PtrToStructure fills a new
            /// four-element array for each record read from the result buffer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public SSearchEvent[] sEvent;
        }

        /// <summary>
        /// Two Int16 fields plus a 21-byte inline array give 25 bytes, padded to 26 by the 2-byte
        /// alignment of the first fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SSearchTriggerEventExtraData
        {
            public Int16 startTrigger;        /* start of trigger event.  (This could be a cam mask if multiple triggers) */
            public Int16 endTrigger;        /* end of trigger event.  (only for motion detect events.  resets to zero if no end trigger events) */
            /// <summary>
            /// Raw bytes, not a string, so a caller decodes the text itself, stopping at the first
            /// zero byte.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
            public byte[] triggerEventExtraData;        /* if the recording was triggered by events - id string of events */
        }

        #endregion


        #region SDKInstance


        /// <summary>
        /// Unlisted members take the previous value plus one, so the codes form runs rather than
        /// single points. The examples below trace those runs.
        /// </summary>
        public enum CallbackInfoType
        {
            SYSTEM_ARMED = 8,
            HARDDISK_FULL = 15,
            /// <summary>
            /// Implicitly 16, and HARDDISK_CORRUPT follows as 17.
            /// </summary>
            HARDDISK_ERROR,
            HARDDISK_CORRUPT,
            SMART_ERROR = 100,
            /// <summary>
            /// The next three members are 101, 102 and 103.
            /// </summary>
            SMART_HDD_ALERT,
            SMART_HDD_ALERT_TEMP,
            SMART_HDD_ERROR,
            GENERAL_POWER = 508,
            GENERAL_FAULT = 509,
            NO_VIDEO = 1024,
            SABOTAGE_EVENT,
            MOTION_1 = 1034,
            /// <summary>
            /// MOTION_2 to MOTION_4 are 1035 to 1037.
            /// </summary>
            MOTION_2,
            MOTION_3,
            MOTION_4,
            /// <summary>
            /// CAMERA_INPUT_0 continues the motion run at 1038. CAMERA_INPUT_7 is 1045, so input n
            /// is 1038 + n, and LOITER_EVENT becomes 1046. PERIMETER is set explicitly to 1048,
            /// leaving 1047 unnamed.
            /// </summary>
            CAMERA_INPUT_0,
            CAMERA_INPUT_1,
            CAMERA_INPUT_2,
            CAMERA_INPUT_3,
            CAMERA_INPUT_4,
            CAMERA_INPUT_5,
            CAMERA_INPUT_6,
            CAMERA_INPUT_7,
            LOITER_EVENT,
            PERIMETER = 1048,
            /// <summary>
            /// Only the two bounds are named. Codes 2576 through 2595 form a 20-value range, tested
            /// as a range rather than by enum equality.
            /// </summary>
            USBIO_MODULE_0_START = 2576,
            USBIO_MODULE_0_END = 2595
        }

        /// <summary>
        /// Default numbering gives PAGE_TYPE_INFO 0, PAGE_TYPE_COMMAND 1 and PAGE_TYPE_ISOLATION 2, which fit the byte page
        /// arguments after a cast.
        /// </summary>
        public enum PageType
        {
            PAGE_TYPE_INFO,
            PAGE_TYPE_COMMAND,
            PAGE_TYPE_ISOLATION
        }

        /// <summary>
        /// Search-event mask for VideoSearch: every event type.
        /// </summary>
        public enum CallbackEventType
        {
            CALLBACK_EVENT_TYPE_ALL = 0xFFFF
        }

        /// <summary>
        /// Transport of a decoded video stream.
        /// </summary>
        public enum CONNECTION_TYPE
        {
            UDP,
            TCP
        }

        /// <summary>
        /// Values are explicit and not contiguous. A cast from an arbitrary number can produce a
        /// value that matches no named member.
        /// </summary>
        public enum EHydraFileType
        {
            eUserFile = 1, /* User.dat */
            eLicense = 2, /* License.dat */
            eFirmware = 3,   /* Firmware.upd */
            eCameraDef = 5,    /* CameraDef.dat */
            eFileLicPortal = 6, /* FileLicDef.dat used by FileLic portal */
            /// <summary>
            /// The eight configuration members run without gaps from 224 to 231, so configuration n
            /// is (EHydraFileType)(224 + n) for n from 0 to 7.
            /// </summary>
            eConfig00 = 224,  /* Config00 is default setting */
            eConfig01 = 225,
            eConfig02 = 226,
            eConfig03 = 227,
            eConfig04 = 228,
            eConfig05 = 229,
            eConfig06 = 230,
            eConfig07 = 231,
            eCurrConfig = 252, /* current configuration */
            eClientTraceCfg = 254  /* client trace config */
        }

        /// <summary>
        /// Zero is the only success code defined. Each failure constant below is negative, and the
        /// groups are spaced so that a code's magnitude shows its group.
        /// </summary>
        public const int NO_ERROR = 0;
        public const int ERROR_NOT_ACTIVE = ( -5 );

        public const int ERROR_INVALID_VIDEO_CHANNEL = (-10);
        public const int ERROR_INVALID_VIDEO_RESOLUTION = (-11);
        public const int ERROR_INVALID_VIDEO_QUALITY = (-12);
        public const int ERROR_INVALID_VIDEO_BITRATE = (-13);
        public const int ERROR_INVALID_VIDEO_FRAMERATE = (-14);
        /// <summary>
        /// Distinct from ERROR_INVALID_IPADDR (-720), so a check for a bad address must test both
        /// values.
        /// </summary>
        public const int ERROR_INVALID_IPADDRESS = (-16);
        public const int ERROR_INVALID_PORTNUMBER = (-17);
        public const int ERROR_INVALID_USER = (-18);
        public const int ERROR_INVALID_USER_PASSWORD = (-19);
        public const int ERROR_INVALID_INSTANCE = (-20);
        public const int ERROR_INVALID_DECODER_NUMBER = (-21);
        public const int ERROR_INVALID_VOLUME = (-22);
        public const int ERROR_INVALID_OPERATION_MODE = (-23);
        public const int ERROR_NO_CONTROL_CONNECTION = (-24);
        public const int ERROR_INVALID_BITRANGE = (-25);
        public const int ERROR_BUFFER_TOO_SMALL = (-26);
        public const int ERROR_IN_USE = (-27);
        public const int ERROR_NOT_IN_USE = (-28);
        public const int ERROR_SEARCH_INVALID_CAMMASK = (-29);
        public const int ERROR_SEARCH_INVALID_TIME = (-30);
        public const int ERROR_SEARCH_INVALID_CONDITIONS = (-31);
        public const int ERROR_SEARCH_FAILED = (-32);
        public const int ERROR_INVALID_PAGE = (-33);
        public const int ERROR_INVALID_PARAM = (-34);
        public const int ERROR_GETTING_USERRIGHTS = (-35);
        public const int ERROR_INSUFFICIENT_USERRIGHTS = (-36);
        public const int ERROR_AUDIOTX_INUSE = (-37);
        public const int ERROR_AUDIOTX_NOT_INUSE = (-38);
        public const int ERROR_GETAUDIO_PARAMS = (-39);
        public const int ERROR_GETTING_CAMTYPE = (-41);
        public const int ERROR_GETTING_RESOLUTIONS = (-42);
        public const int ERROR_NOT_AVAILABLE = (-43);
        public const int ERROR_GET_FIRMWAREVERSION = (-44);
        public const int ERROR_GET_3PICS_DISTANCE = (-45);
        public const int ERROR_GET_AUDIO_CFG = (-46);
        public const int ERROR_NO_TIMESTAMP_FOUND = (-47);
        public const int ERROR_PICTURE_TAMPERED = (-48);
        public const int ERROR_NO_RESULTS = (-49);

        /* Transmission Error codes */
        public const int ERROR_CONNECT_RESOLVE_IP = (-50);
        public const int ERROR_CONNECT_FAILED = (-51);
        public const int ERROR_CONNECT_START_LISTEN = (-52);
        public const int ERROR_CONNECT_SEND_MESSAGE = (-53);
        public const int ERROR_CONNECT_INVALID_REPLY = (-54);
        public const int ERROR_CONNECT_USER_PASSWORD = (-55);
        public const int ERROR_SEND_FAILED = (-56);
        public const int ERROR_SEND_NO_REPLY = (-57);
        /// <summary>
        /// Distinct from ERROR_INVALID_PARAM (-34) and ERROR_INVALID_PARAMS_2 (-700); all three are
        /// separate codes.
        /// </summary>
        public const int ERROR_INVALID_PARAMS = (-58);
        public const int ERROR_INVALID_REPLY = (-59);
        public const int ERROR_COMMAND_FAILED = (-60);
        public const int ERROR_MAX_CONNECT_REACHED = (-61);
        public const int ERROR_OPEN_FILE = (-62);
        public const int ERROR_FILE_OPERATION = (-63);
        public const int ERROR_CONNECT_NOTECHNACCESS = (-64);
        public const int ERROR_COULD_NOT_ARM_DISARM = (-65);
        public const int ERROR_CANNOT_SWITCH_VM22A = (-66);
        public const int ERROR_UNKNOWN_COMMAND_SEND = (-67);
        public const int ERROR_CONNECT_USER_BLOCKED = (-68);
        public const int ERROR_PICS_EMPTY = (-69);
        public const int ERROR_PICS_INCOMPLETE = (-70);
        public const int ERROR_PICS_NOVIDEO = (-71);
        public const int ERROR_CONNECTED_BUTNOREPLY = (-72);
        public const int ERROR_KEY_VALUE = (-73);
        public const int ERROR_CMS_ACTIVE = (-74);

        /* DLL internal error codes */
        public const int ERROR_DLL_VERSION = (-100);
        public const int ERROR_NO_DDRAW_SUPPORT = (-110);
        public const int ERROR_NO_BLIT_SUPPORT = (-120);
        public const int ERROR_FILTER_GRAPH = (-130);
        public const int ERROR_START_SINK = (-140);
        public const int ERROR_START_YUV_TRANSFORM = (-150);
        public const int ERROR_START_DECODER_TRANSFORM = (-155);
        public const int ERROR_START_SOURCE = (-160);
        public const int ERROR_STOP_SOURCE = (-170);
        public const int ERROR_NO_SOURCE = (-180);

        /// <summary>
        /// Playback and recording failures from -190 to -610, mostly in steps of 10.
        /// </summary>
        public const int HIK_ERROR_PORT = (-190);
        public const int HIK_ERROR_INVALID_PARAM = (-200);
        public const int HIK_ERROR_INVALID_STATE = (-210);
        public const int HIK_ERROR_OPEN_FILE = (-220);
        public const int HIK_ERROR_CLOSE_FILE = (-230);
        public const int HIK_ERROR_ZERO_FILE_LEN = (-240);
        public const int HIK_ERROR_START_PLAY = (-250);
        public const int HIK_ERROR_STOP_PLAY = (-260);
        public const int HIK_ERROR_PAUZE_PLAY = (-270);
        public const int HIK_ERROR_CONTINUE_PLAY = (-280);
        public const int HIK_ERROR_NO_DATA = (-285);
        public const int HIK_ERROR_START_AUDIO = (-290);
        public const int HIK_ERROR_STOP_AUDIO = (-300);
        public const int HIK_ERROR_SET_AUDIOVOLUME = (-310);
        public const int HIK_ERROR_SET_FRAME = (-320);
        public const int HIK_ERROR_GET_VIDEOSIZE = (-330);
        public const int HIK_ERROR_GENERATE_DATA = (-350);
        public const int HIK_ERROR_GET_SAMPLE = (-360);
        public const int HIK_ERROR_DISPLAY_CALLBACK = (-370);
        public const int HIK_ERROR_HEADER = (-400);
        public const int HIK_ERROR_REC_START = (-410);
        public const int HIK_ERROR_REC_STOP = (-420);
        public const int HIK_ERROR_REC_OPEN = (-430);
        public const int HIK_ERROR_REC_WRITE = (-440);
        public const int HIK_ERROR_FILE_EXISTS = (-450);
        public const int HIK_ERROR_SET_OPERATIONMODE = (-460);
        public const int HIK_ERROR_SET_THROW_BFRAME = (-470);
        public const int HIK_ERROR_USERDATA_CALLBACK = (-480);
        public const int HIK_ERROR_NOTHING_RECORDED = (-490);
        public const int HIK_ERROR_ALLOC = (-500);
        public const int HIK_ERROR_SET_RESOLUTION_CHANGEMSG = (-510);
        public const int HIK_ERROR_SET_FILEEND_MSG = (-520);
        public const int HIK_ERROR_SET_WATERMARK_CALLBACK = (-530);
        public const int HIK_ERROR_SETSTREAMOPENMODE = (-550);
        public const int HIK_ERROR_OPENSTREAM = (-560);
        public const int HIK_ERROR_CLOSESTREAM = (-570);
        public const int HIK_ERROR_READHEADER = (-580);
        public const int HIK_ERROR_CLEAR_BUF = (-590);
        public const int HIK_ERROR_STOP_DECODING = (-600);
        public const int HIK_ERROR_RENDERER_SLOW = (-610);
        public const int ERROR_MISSING_H264_DECODER = (-660);
        public const int ERROR_MISSING_AAC_DECODER = (-670);
        public const int ERROR_INVALID_PARAMS_2 = (-700);
        public const int ERROR_INVALID_USERID = (-710);
        public const int ERROR_INVALID_IPADDR = (-720);
        public const int ERROR_SET_RTPOVERRTSP = (-730);
        public const int ERROR_SET_MULTICAST = (-740);
        public const int ERROR_INVALID_CHANNEL = (-750);

        /* future use */
        public const int ERROR_MAX_RENDERERS = (-760);
        public const int ERROR_UNKNOWN_RENDERER = (-770);
        public const int ERROR_WRONG_EXTENSION = (-780);

        /// <summary>
        /// Streaming-session failures from -800 to -920, each 10 apart.
        /// </summary>
        public const int LIVE_ERROR_CREATE_TASKSCHEDULER = (-800);
        public const int LIVE_ERROR_CREATE_BASICUSERENV = (-810);
        public const int LIVE_ERROR_CREATE_RTSPCLIENT = (-820);
        public const int LIVE_ERROR_DESCRIBE_URL = (-830);
        public const int LIVE_ERROR_CREATE_MEDIASESSION = (-840);
        public const int LIVE_ERROR_PLAY_MEDIASESSION = (-850);
        public const int LIVE_ERROR_INVALID_SESSION = (-860);
        public const int LIVE_ERROR_FORCE_STOP = (-870);
        public const int LIVE_ERROR_THREAD_START = (-880);
        public const int LIVE_ERROR_NO_VIDEO_CODEC_FOUND = (-890);
        public const int LIVE_ERROR_NO_AUDIO_CODEC_FOUND = (-900);
        public const int LIVE_ERROR_INVALID_SDP_LINE = (-910);
        public const int LIVE_ERROR_GET_CONFIG = (-920);

        /* error codes for view classes */
        public const int ERROR_FILEMAP_CREATE = (-950);
        public const int ERROR_NAMEDEVENT_CREATE = (-960);
        public const int ERROR_CREATE_PROCESS = (-970);
        public const int ERROR_NO_REPLY_FROM_PROCESS = (-980);

        public const int ERROR_RTSP_CONNECT_FAILED = (-990);



	    /* codec mapping error */
	    public const int CODEC_ERROR_NOT_FOUND = (-1000);
	    public const int ERROR_TOO_MANY_FRAMES_IN_QUEUE = (-1010);
	    public const int ERROR_CONNECTION_LOST = (-1020);

	    public const int ERROR_CHECK_RESULTCODES = (-1030);
	    public const int ERROR_ACTION_NOT_SUPPORTED = (-1040);
        public const int ERROR_NO_BOUNDINGBOX_SUPPORT = (-1050);
        public const int ERROR_STARTING_AUDIO_TX = (-1060);
        public const int ERROR_STARTING_MIC_CAPTURE = (-1070);
	    public const int ERROR_TOO_MANY_CONCATENATED_CMDS = (-1080);
        public const int ERROR_CANNOT_DEWARP_IMAGE = (-1090);
        public const int ERROR_CANNOT_INSTALL_64BIT = (-1120);

	    public const int ERROR_FILES_MUST_OVERLAP = (-1130);
	    public const int ERROR_P2P_CONNECTION_FAILED = (-1150);


        /// <summary>
        /// Explicit values 1 to 3 select a kind of analytics bounding box.
        /// </summary>
        public enum EAnalyticsBoundingBoxes
        {
            ePerimeterBoundingBoxes = 1,
            eLoiteringBoundingBoxes = 2,
            eFireBoundingBoxes = 3
        }

        /// <summary>
        /// Sets the length of the iResultCodes array in SHydraResultCodes: 32 ints, 128 bytes.
        /// </summary>
        private const int MAX_CAMERAS = 32;
        /// <summary>
        /// Sets the length of the iResultCodes array in SHydraResultCodesEx: 512 ints, 2048 bytes.
        /// </summary>
        private const int MAX_SERVER_INSTANCES = 512;

        /// <summary>
        /// Every name buffer below is this length plus one, 21 bytes, so a name holds at most 20
        /// characters followed by a terminating zero.
        /// </summary>
        private const int HYBRIDSDK_NAME_LEN = 20;
        /// <summary>
        /// Mask buffers are this length plus one, 41 bytes.
        /// </summary>
        private const int HYBRIDCAM_MASK_LEN = 40;  // Orion sends a 39 char string for the CamMask, so needs to be 40.

        /// <summary>
        /// Marshaled size is 28 bytes: the 21-byte name, padding to offset 24 for the BOOL, then
        /// the 4-byte BOOL. For 32 cameras the buffer passed to GetCamNamesExt needs 32 × 28 = 896
        /// bytes, read at offsets that are multiples of 28.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SCamNameExt
	    {
            /* name of the camera 12 chars (Orion) or 16 chars (NH) + null*/
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = HYBRIDSDK_NAME_LEN + 1)]
            public byte[] szCamName;

            /// <summary>
            /// Marshaled as a 4-byte BOOL.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool bEnabled;			/* camera enabled true|false */
	    };

        /// <summary>
        /// Only the 21-byte name, no padding, so entries sit 21 bytes apart in the GetCamNames
        /// buffer; 32 cameras need 672 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SCamName
        {
            /* name of the camera 12 chars (Orion) or 16 chars (NH) + null*/
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = HYBRIDSDK_NAME_LEN + 1)]
            public byte[] szCamName;
        };

        /// <summary>
        /// 21-byte name, one pad byte, then the Int16 at offset 22, giving 24 bytes per entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SPagesNamesAndID
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = HYBRIDSDK_NAME_LEN + 1)]
            public byte[] szBitName;			/* custom name for the bit names*/
            public Int16 uiBit;						/* bit number */
        };

        /// <summary>
        /// 21-byte name plus 41-byte mask is 62 bytes, then the Int16 at offset 62, giving 64 bytes
        /// per entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SPagesNamesAndIDExt
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = HYBRIDSDK_NAME_LEN + 1)]
            public byte[] szBitName;			/* custom name for the bit names*/

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = HYBRIDCAM_MASK_LEN + 1)]
            public byte[] szCamMask;			/* Orion sends a string for the cammask - "0,1,3"*/
            public Int16 uiBit;						/* bit number */
        };

        /// <summary>
        /// 21-byte name, pad to 22, then two Int16 fields at 22 and 24, giving 26 bytes per entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SPagesNamesAndIDAndMask
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = HYBRIDSDK_NAME_LEN + 1)]
            public byte[] szBitName;			/* custom name for the bit names*/
            public Int16 uiCamMask;						/* camera mask - 0 means all*/
            public Int16 uiBit;						/* bit number */
        };

        /// <summary>
        /// Returns Maximum number of supported cameras by XO Server OA
        /// </summary>
        /// <param name="puiMaxCameras"></param>
        /// <returns></returns>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetMaxCameras(ref uint puiMaxCameras);

        /// <summary>
        /// CharSet.Unicode does not change the strings here, because each carries an explicit LPStr
        /// and is sent as a null-terminated ANSI string. The user is given as a byte index, while
        /// ControlConnectByUserName takes a name.
        /// </summary>
        [DllImport(ROUTE_XTRA, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ControlConnectExt(byte ucInstance, [MarshalAs(UnmanagedType.LPStr)] String pszIP, uint uiControlPort, byte ucUser, [MarshalAs(UnmanagedType.LPStr)] String strPassword);

	    /// <summary>
	    /// Same session setup as ControlConnectExt, with the user identified by a string instead of
	    /// a byte index.
	    /// </summary>
	    [DllImport(ROUTE_XTRA, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ControlConnectByUserName(byte ucInstance, [MarshalAs(UnmanagedType.LPStr)] String pszIP, uint uiControlPort, [MarshalAs(UnmanagedType.LPStr)] String strUser, [MarshalAs(UnmanagedType.LPStr)] String strPassword);

	    /// <summary>
	    /// Applies to the given instance only; the unit of uiTimeOut is defined by the native
	    /// library.
	    /// </summary>
	    [DllImport(ROUTE_XTRA, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetControlTimeOut(byte ucInstance, uint uiTimeOut);

        /// <summary>
        /// Takes the same instance number that was passed when connecting.
        /// </summary>
        [DllImport(ROUTE_XTRA, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ControlDisconnect(byte ucInstance);

        /// <summary>
        /// The bool is marshaled as a 4-byte BOOL; true arms and false disarms.
        /// </summary>
        [DllImport(ROUTE_XTRA, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ArmDisarm(byte ucInstance, [MarshalAs(UnmanagedType.Bool)] bool bArm);

        /// <summary>
        /// Takes no instance number, unlike the session calls, and declares no calling convention,
        /// so the platform default applies.
        /// </summary>
        [DllImport(ROUTE_XTRA)]
        public static extern int ShutdownSDK();

        /// <summary>
        /// These delegates are handed to native code, which can call them after the registering
        /// call returns. The caller must keep a reference to each registered delegate for as long
        /// as it stays registered. Otherwise the garbage collector can reclaim it and the native
        /// side would call a freed thunk.
        /// </summary>
        public delegate void fnPAGECALLBACK(byte ucInstance, byte ucPage, UInt32 ulPageBit, byte ucStatus, UInt32 ulUser);
        public delegate void fnCMSPRIORITYCALLBACK( byte ucInstance, byte ucStatus, UInt32 ulUser);
        /// <summary>
        /// Receives the instance as a uint, unlike most callbacks here, which take a byte.
        /// </summary>
        public delegate void fnFINISHEDCALLBACK(uint uiInstance, UInt32 ulUser);
        public delegate void fnFILEINDEXCREATEDCALLBACK(byte ucInstance, UInt32 ulUser);
        public delegate void fnFILETAMPERCALLBACK(byte ucInstance, UInt32 ulUser);
        public delegate void fnFILESENDPROGRESSFINISHEDCALLBACK(byte ucInstance, byte ucCallBackType, int iValue, UInt32 ulUser);
        /// <summary>
        /// Only a pointer and length arrive, so a handler that keeps the image copies iLen bytes
        /// with Marshal.Copy inside the callback. Width, height, stamp and type arrive as Int64
        /// values.
        /// </summary>
        public delegate void fnBMPCALLBACK(IntPtr pucBMP, int iLen, Int64 lWidth, Int64 lHeight, Int64 lStamp, Int64 lType, UInt32 ulUser);
        public delegate void fnYUVCALLBACK(IntPtr pucYUV, int iLen, Int64 lWidth, Int64 lHeight, Int64 lStamp, Int64 lType, UInt32 ulUser);
        public delegate void fnPCMCALLBACK(IntPtr pucPCM, int iLen, Int64 lSampleRate, Int64 lBitsPerSample, Int64 lStamp, UInt32 ulUser);
        public delegate void fnAUDIOFRAMECALLBACK(IntPtr pucFrame, int iLen, UInt32 ulUser);
        public delegate void fnAUDIOTXDISCONNECTCALLBACK(int iError, UInt32 ulUser);
        public delegate void fnCLIENTSERVERAUDIOTXDISCONNECTCALLBACK(byte ucInstance, int iError, UInt32 ulUser);
        public delegate void fnSDKRESULTCALLBACK(IntPtr pucResult, int iLen);
        public delegate void fnSPEAKERCALLBACK(byte ucInstance, UInt32 ulUser);
        public delegate void fnRECONNECTCALLBACK(byte uiInstance, UInt32 uiStatus, UInt32 ulUser);
        /// <summary>
        /// The frame arrives as a pointer plus an Int32 length, with a type byte; the bytes are
        /// copied out with Marshal.Copy while the handler runs.
        /// </summary>
        public delegate void fnFRAMECALLBACK(uint uiInstance, IntPtr pucFrame, Int32 iLen, byte ucType, UInt32 ulUser);
        /// <summary>
        /// The user value is a uint here, the same width as the UInt32 used elsewhere.
        /// </summary>
        public delegate void fnSTREAMCALLBACK(byte ucInstance, byte ucChannel, byte ucStatus, uint ulUser);
        /// <summary>
        /// Carries the camera mask as a signed Int32, so a mask with the top bit set reads as a
        /// negative number.
        /// </summary>
        public delegate void fnALARMCALLBACK(byte instance, UInt32 pageBit, byte status, Int32 cameraMask, byte alarmMode, UInt32 user);

        /// <summary>
        /// The user value is an unsigned 32-bit integer, not a pointer, so it can carry a number
        /// such as an index but not a managed object reference.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetAlarmCallBack(byte instance, fnALARMCALLBACK alarmCallBack, UInt32 user);


        /// <summary>
        /// lpBuffer is unmanaged memory, for example from Marshal.AllocHGlobal of count ×
        /// Marshal.SizeOf(typeof(SCamNameExt)). puiNbrCams is passed by ref, so the count goes in
        /// and the native value comes back. Entry i is read with Marshal.PtrToStructure at lpBuffer
        /// + i × 28.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetCamNamesExt(byte ucInstance, IntPtr lpBuffer, ref UInt32 puiNbrCams);

        /// <summary>
        /// Same buffer pattern as GetCamNamesExt, with SCamName entries 21 bytes apart.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetCamNames(byte ucInstance, IntPtr lpBuffer, ref UInt32 puiNbrCams);

        /// <summary>
        /// A byte[] of blittable bytes is pinned for the call, so status bits written by the native
        /// side appear in the caller's array. uiStatusBufLen should be the array's real length, and
        /// the bit range selects which bits are reported.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetPageStatus(byte ucInstance, byte ucPage, byte[] pucStatusBuf, UInt32 uiStatusBufLen,
	    UInt32 uiBitrangeStart, UInt32 uiBitrangeEnd);

        /// <summary>
        /// Same pinned-buffer and bit-range pattern as GetPageStatus, with no page argument.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetPageStatusExt(byte ucInstance, byte[] pucStatusBuf, UInt32 uiStatusBufLen,
        UInt32 uiBitrangeStart, UInt32 uiBitrangeEnd);

        /// <summary>
        /// Registers the page-change handler for one instance; the delegate must stay referenced
        /// while registered.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetPageCallBack(byte sessionInstance, fnPAGECALLBACK del, UInt32 user);

        /// <summary>
        /// The handler type takes the instance as a uint even though this registration takes a
        /// byte.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetDownloadFinishedCallBack(byte sessionInstance, fnFINISHEDCALLBACK del, UInt32 user);

        /// <summary>
        /// The buffer holds SPagesNamesAndID entries of 24 bytes each. The count is passed by ref,
        /// as in GetCamNames, and the bit range limits which entries are requested.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetInputNameAndID(byte ucInstance, IntPtr pSPagesNamesAndID, ref UInt32 uiNbrPagesNamesIDS,
		UInt32 uiBitrangeStart, UInt32 uiBitrangeEnd);

		/// <summary>
		/// Same pattern as GetInputNameAndID for outputs.
		/// </summary>
		[DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetOutputNameAndID(byte ucInstance, IntPtr pSPagesNamesAndID, ref UInt32 uiNbrPagesNamesIDS, 
		UInt32 uiBitrangeStart, UInt32 uiBitrangeEnd);

        /// <summary>
        /// Entries are read as SPagesNamesAndIDAndMask, 26 bytes apart.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetOutputNameAndIDAndManualSetAndCamMasks(byte ucInstance, IntPtr psPagesNamesAndIDAndMasks, ref UInt32 uiNbrPagesNamesIDSAndMasks,
	    UInt32 uiBitrangeStart, UInt32 uiBitrangeEnd);

        /// <summary>
        /// Plain command strings for ExecuteCommand; uiCommandLen is their character count, for
        /// example 2 for this one.
        /// </summary>
        public const string COMMAND_ALL_AVAILABLE_COMMANDS = "HE";
        /* Retrieves the current system time and date */
        public const string COMMAND_GET_SYSTEM_TIME_DATE = "ST";
        public const string COMMAND_GET_HARDDISK_INFO = "TA,DISK";
        /// <summary>
        /// Template text: each word is replaced with a number before sending, and uiCommandLen is
        /// measured on the finished string.
        /// </summary>
        public const string COMMAND_SET_SYSTEM_TIME_DATE = "ST:year,month,day,hour,minute,seconds,REBOOT";

        /// <summary>
        /// Binds the same native ExecuteCommand entry under another managed name, with the reply
        /// buffer typed as a raw pointer. This lets IntPtr.Zero be passed where the other overload
        /// needs a StringBuilder; what the library writes to puiReplyBufLen in that case is defined
        /// natively.
        /// </summary>
        [DllImport(ROUTE_XTRA, EntryPoint = "ExecuteCommand", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ExecuteCommandLength(byte ucInstance, [MarshalAs(UnmanagedType.LPStr)] String pucCommand, UInt32 uiCommandLen, 
	    IntPtr lpNull, ref UInt32 puiReplyBufLen);

        /// <summary>
        /// The marshaler allocates the native reply buffer from the StringBuilder's Capacity and
        /// copies the text back up to the first zero byte. puiReplyBufLen should therefore not
        /// exceed Capacity.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ExecuteCommand(byte ucInstance, [MarshalAs(UnmanagedType.LPStr)] String pucCommand,
	    UInt32 uiCommandLen, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pucReplyBuf, ref UInt32 puiReplyBufLen);


	    /// <summary>
	    /// Only one year, month and day is passed, with from and to times on that day, so a
	    /// requested span cannot cross midnight. Spans that do need one call per day. pszFile names
	    /// the output.
	    /// </summary>
	    [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int StartSequenceDownloadExt(byte ucInstance, byte ucChannel, [MarshalAs(UnmanagedType.LPStr)] String pszAddress, UInt32 uiRtspPort,
	    byte ucUser, [MarshalAs(UnmanagedType.LPStr)] String pszPassword, [MarshalAs(UnmanagedType.LPStr)] String pszFile, byte ucYear, byte ucMonth, byte ucDay, byte ucFromHour, byte ucFromMin,
	    byte ucFromSec, byte ucToHour, byte ucToMin, byte ucToSec);

	    /// <summary>
	    /// Takes the same single-day time window as StartSequenceDownloadExt, but no file name.
	    /// </summary>
	    [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReceiveVideoSequenceExt(byte ucInstance, byte ucChannel, [MarshalAs(UnmanagedType.LPStr)] String pszAddress, UInt32 uiRtspPort,
	    byte ucUser, [MarshalAs(UnmanagedType.LPStr)] String pszPassword, byte ucYear, byte ucMonth, byte ucDay, byte ucFromHour, byte ucFromMin,
	    byte ucFromSec, byte ucToHour, byte ucToMin, byte ucToSec);

	    /// <summary>
	    /// Takes only the instance used to start the download.
	    /// </summary>
	    [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int StopDownload(byte ucInstance);

        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int StopRecording(byte ucInstance);

        /// <summary>
        /// The folder is sent as an ANSI string; StopRecording with the same instance ends the
        /// recording.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int StartRecording(byte ucInstance, [MarshalAs(UnmanagedType.LPStr)] String pszFolder);

        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetDownloadFolder(byte ucInstance, [MarshalAs(UnmanagedType.LPStr)] String pszFolder);

        /// <summary>
        /// The frame delegate must stay referenced while registered.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetRcvdFrameCallBack(byte ucInstance, fnFRAMECALLBACK fnFrameCallBack, UInt32 user);

        /// <summary>
        /// The start and end times and the criteria are copied by value. psResults is an unmanaged
        /// buffer of SSearchResultRec entries, 40 bytes each. The ref count goes in and comes back,
        /// and entries are read in 40-byte strides.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int VideoSearch(byte ucInstance, SSearchTime sFrom, SSearchTime sTo,
	    SSearchCrit sCrit, IntPtr psResults, ref UInt32 uiNbrPagesNamesIDS);

        /// <summary>
        /// The bool is marshaled as a 4-byte BOOL.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetStreamChannel(byte ucInstance, byte ucChannel, [MarshalAs(UnmanagedType.Bool)] bool bFollowRecorder);
        
        /// <summary>
        /// The address and password are ANSI strings, and the user is a byte index; ucMode's values
        /// are defined natively.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DecodeVideoStreamExt(byte ucInstance, byte ucChannel, [MarshalAs(UnmanagedType.LPStr)] String pszIP, UInt32 uiRtspPort,
	    byte ucUser, [MarshalAs(UnmanagedType.LPStr)] String strPassword, byte ucMode);

        /// <summary>
        /// hWnd is a native window handle, such as Control.Handle in Windows Forms, and must stay
        /// valid while the renderer uses it.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AddRenderer(byte ucInstance, IntPtr hWnd, byte ucExtra);

        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SelectVideoStream(byte instance, byte selectedStream);

        /// <summary>
        /// Takes only the instance passed to DecodeVideoStreamExt.
        /// </summary>
        [DllImport(ROUTE_XTRA, CallingConvention = CallingConvention.Cdecl)]
        public static extern int StopVideoStreamDecode(byte ucInstance);

        #endregion SDKInstance


        #region HYBRIDSDK


        #region PTZ

        /// <summary>
        /// Thirteen ints, 52 bytes, one per PTZ capability.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct PtzCapabilities
        {
            public int nPan;
            public int nTilt;
            public int nZoom;
            public int nIris;
            public int nFocus;
            public int nAutofocus;
            public int nPresetGoTo;
            public int nPresetSave;
            public int nHome;
            public int nWash;
            public int nWipe;
            public int nLights;
            public int nAuxiliary;
        }
        #endregion PTZ

        #region CONSTANTS

        
        #endregion

        #region STRUCTURES

        /*
        * Structure to give a start and end time for a backup.
        */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SDateTime
        {
            /// <summary>
            /// Seven ints, 28 bytes, with each part held as a full int rather than a byte.
            /// </summary>
            public int iYear;
            public int iMonth;
            public int iDay;
            public int iHour;
            public int iMin;
            public int iSec;
            public int imSec;
        }

        /// <summary>
        /// Mirrors the C library struct tm: nine ints, 36 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct tm
        {   /* time structure*/
            public int tm_sec; /* seconds -- [0, 61] */
            public int tm_min; /* minutes -- [0, 59] */
            public int tm_hour; /* hours	  -- [0, 23] */
            public int tm_mday; /* day of month	-- [1, 31] */
            /// <summary>
            /// Zero-based, unlike SSearchTime.ucMonth, so January is 0 here and 1 there; converting
            /// between them adds or subtracts 1.
            /// </summary>
            public int tm_mon; /* month 	-- [0, 11] */
            /// <summary>
            /// Counts from 1900, so the year 2000 is stored as 100.
            /// </summary>
            public int tm_year; /*  year 	-- since 1900 */
            public int tm_wday; /* day of week  -- [0, 6]  */
            public int tm_yday; /* day of year  -- [0, 365] */
            public int tm_isdst; /* daylight savings flag */
        }

        /// <summary>
        /// A 36-byte tm followed by the int milliseconds, giving 40 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SHydraTime
        {
            public tm sTime;
            public int iMilliSec;
        }

        /*
        * This structure can contain 32 error codes for each operation inputed. (16 info, 8 commands and 8 isolates) +
        */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SHydraResultCodes
        {
            /// <summary>
            /// Exactly MAX_CAMERAS ints, one result code per slot, each compared with the error
            /// constants.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_CAMERAS)]
            public int[] iResultCodes;
        }

        /*
        * This structure can contain 512 error codes for each operation inputed. (16 info, 8 commands and 8 isolates) +
        */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SHydraResultCodesEx
        {
            /// <summary>
            /// Exactly MAX_SERVER_INSTANCES ints.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_SERVER_INSTANCES)]
            public int[] iResultCodes;
        }

        /// <summary>
        /// The size depends on process bitness. Four ints take 16 bytes, followed by three
        /// pointers, so the structure is 28 bytes in a 32-bit process and 40 in a 64-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SQUADPics
        {
            public int iMode;						/* Zero if 1 single picture,
                                                        Two if two 16:9 pictures,
                                                        one if 1 single 16:9 picture*/
            public int iPic1Len;
            public int iPic2Len;
            public int iPic3Len;
            /// <summary>
            /// Each pointer pairs with the length field of the same number; the bytes are copied
            /// with Marshal.Copy(pucPic1, array, 0, iPic1Len).
            /// </summary>
            public IntPtr pucPic1;					/* Pointer do pictures..*/
            public IntPtr pucPic2;     /* Pointer do pictures..*/
            public IntPtr pucPic3;     /* Pointer do pictures..*/
        }
        #endregion

        #region STATIC_METHODS
        #endregion
        #endregion
    }
}
