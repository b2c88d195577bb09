/*
 * Data model for one device event inside a VDM message. Event holds a protocol tag, an event type
 * code, an optional alarm number, the Device and any Media clips. Media holds one clip as base64
 * text that is written as a CDATA section. The non-default Event constructors stamp the BELTALIX
 * protocol, while the parameterless constructors leave every field null, as XmlSerializer needs.
 * Clips are appended with addMedia, which creates the list on first use.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace TorraTra.Model.Server.VDM.XML
{
    public class Event
    {
        public static readonly string EVPROTO_BELTALIX = "BELTALIX";

        /// <summary>
        /// Event type codes placed in the type element; S24Server declares the same strings for its
        /// log lines.
        /// </summary>
        public static readonly string EVCODE_DEVICE_ONLINE = "ONLINE";
        public static readonly string EVCODE_DEVICE_OFFLINE = "OFFLINE";
        public static readonly string EVCODE_DEVICE_WARN_ON = "WARN_ON";
        public static readonly string EVCODE_DEVICE_WARN_OFF = "WARN_OFF";
        public static readonly string EVCODE_ALARM_ON = "ALRM_ON";
        public static readonly string EVCODE_ALARM_OFF = "ALRM_OFF";
        public static readonly string EVCODE_HDD_ERROR_ON = "HDDERR_ON";
        public static readonly string EVCODE_HDD_ERROR_OFF = "HDDERR_OFF";
        public static readonly string EVCODE_VIDEO_LOSS_ON = "VLOSS_ON";
        public static readonly string EVCODE_VIDEO_LOSS_OFF = "VLOSS_OFF";
        public static readonly string EVCODE_VIDEO_MASK_ON = "VMASK_ON";
        public static readonly string EVCODE_VIDEO_MASK_OFF = "VMASK_OFF";
        public static readonly string EVCODE_MOVEMENT_DETECTED_ON = "MOVE_ON";
        public static readonly string EVCODE_LINE_CROSSING = "LINE_CROSS";
        public static readonly string EVCODE_INTRUSION = "INTRUSION";
        public static readonly string EVCODE_ENTER_REGION = "ENTER_REGION";
        public static readonly string EVCODE_EXIT_REGION = "EXIT_REGION";
        public static readonly string EVCODE_ARMED_ON = "ARMED_ON";
        public static readonly string EVCODE_ARMED_OFF = "ARMED_OFF";

        [XmlAttribute("proto")]
        public string proto;

        [XmlElement("type")]
        public string type;

        /// <summary>
        /// Left null when no alarm number is given, and XmlSerializer then drops the RawNo element.
        /// </summary>
        [XmlElement("RawNo")]
        public string rawNo;
        
        [XmlElement("device")]
        public Device device;

        /// <summary>
        /// Null until the first addMedia call, so an event without clips has no media elements in
        /// the XML.
        /// </summary>
        [XmlElement("media")]
        public List<Media> mediaElements
        { get; private set; }

        public Event()
        {
        }

        public Event(string type, string devID)
        {
            proto = EVPROTO_BELTALIX;
            this.type = type;
            this.device = new Device(devID);
        }

        public Event(string type, string devID, string devEventSrc)
        {
            proto = EVPROTO_BELTALIX;
            this.type = type;
            this.device = new Device(devID, devEventSrc);
        }
        /// <summary>
        /// A three-argument call binds to the previous constructor, because C# prefers an overload
        /// that needs no omitted optional arguments. This one therefore runs when the alarm number
        /// is passed as a fourth argument.
        /// </summary>
        public Event(string type, string devID, string devEventSrc, string alarmUniqueID = null)
        {
            proto = EVPROTO_BELTALIX;
            this.type = type;
            this.device = new Device(devID, devEventSrc);
            rawNo = alarmUniqueID;
        }

        public void addMedia(Media newMedia)
        {
            if (mediaElements == null)
            {
                mediaElements = new List<Media>();
            }

            mediaElements.Add(newMedia);
        }
    }

    public class Media
    {
        public static readonly string TYPE_AUDIO = "audio";
        public static readonly string TYPE_VIDEO = "video";
        /// <summary>
        /// Candidate values for the ext attribute.
        /// </summary>
        public static readonly string EXT_FENDATOR = "saf";
        public static readonly string EXT_ZENDATEC = "xsec";

        [XmlAttribute("type")]
        public string type;

        [XmlAttribute("ext")]
        public string ext;

        [XmlElement("channel")]
        public string channel;

        /// <summary>
        /// Holds the clip as base64 text. It is not serialized directly and reaches the XML only
        /// through the data property.
        /// </summary>
        [XmlIgnore]
        private string base64Data;

        [XmlElement("data")]
        public XmlCDataSection data
        {
            // Builds a fresh CDATA node on each read, so the base64 text is written inside CDATA
            // rather than as escaped element text.
            get
            {
                return (new XmlDocument()).CreateCDataSection(base64Data);
            }
            set
            {
                // On deserialization the CDATA text is stored back unchanged, so it is still
                // base64.
                base64Data = value.Value;
            }
        }

        public Media()
        {
        }

        /// <summary>
        /// The type is always video here. For example, the data bytes 01 02 03 are stored as the
        /// string AQID.
        /// </summary>
        public Media(string ext, string channel, byte[] data)
        {
            this.type = Media.TYPE_VIDEO;
            this.ext = ext;
            this.channel = channel;
            this.base64Data = System.Convert.ToBase64String(data);
        }
    }
}
