/*
 * Media item placed in a document's reference or object list: ids, extension, account, source
 * device, an optional part sequence, and the payload as text. Each constructor picks the type code
 * from the ForceTYPE_VIDEO_AVI setting and either takes the content string as is or Base64-encodes
 * raw bytes. The overloads that take sequence numbers add a Sequence for clips split into parts.
 * The payload is held privately and reaches the serializer only as a CDATA section.
 */
using TorraTra.Properties;
using System;
using System.Xml;
using System.Xml.Serialization;

namespace TorraTra.Model.Server.SBN.XML
{
    public class Media
    {
        /// <summary>
        /// Type codes: ForceTYPE_VIDEO_AVI true gives "300", false gives "399".
        /// </summary>
        private static readonly string TYPE_VIDEO_AVI = "300";
        private static readonly string TYPE_VIDEO_OTHER = "399";

        public static readonly string EXT_FENDATOR = "saf";
        public static readonly string EXT_XSECURITY = "xsec";

        [XmlAttribute("id")]
        public uint id;
        [XmlAttribute("type")]
        public string type;
        [XmlAttribute("ext")]
        public string ext;
        [XmlAttribute("event_id")]
        public uint eventId;
        [XmlElement("account")]
        public string account;
        [XmlElement("device")]
        public Device device;
        [XmlElement("sequence")]
        public Sequence sequence;

        [XmlIgnore]
        private string _content;

        /// <summary>
        /// Each get wraps the stored text in a new CDATA section, so the payload is written without
        /// escaping. The setter keeps only the section's text, which is how deserialization fills
        /// _content again.
        /// </summary>
        [XmlElement("content")]
        public XmlCDataSection content
        {
            get
            {
                return new XmlDocument().CreateCDataSection(_content);
            }

            set
            {
                _content = value.Value;
            }
        }

        public Media()
        {
        }

        public Media(uint id, string ext, uint eventId, string account, string deviceId, string deviceDesc, string content)
        {
            this.id = id;
            this.type = Settings.Default.ForceTYPE_VIDEO_AVI ? TYPE_VIDEO_AVI : TYPE_VIDEO_OTHER;
            this.ext = ext;
            this.eventId = eventId;
            this.account = account;

            this.device = new Device(deviceId, deviceDesc);
            this._content = content;
        }

        public Media(uint id, string ext, uint eventId, string account, string deviceId, string deviceDesc, byte[] content)
        {
            this.id = id;
            this.type = Settings.Default.ForceTYPE_VIDEO_AVI ? TYPE_VIDEO_AVI : TYPE_VIDEO_OTHER;
            this.ext = ext;
            this.eventId = eventId;
            this.account = account;

            this.device = new Device(deviceId, deviceDesc);
            // Base64 keeps binary clips valid inside XML text; for example, bytes 01 02 03 become
            // "AQID".
            this._content = Convert.ToBase64String(content);
        }

        public Media(uint id, string ext, uint eventId, string account, string deviceId, string deviceDesc, uint sequenceActual, uint sequenceTotal, string content)
        {
            this.id = id;
            this.type = Settings.Default.ForceTYPE_VIDEO_AVI ? TYPE_VIDEO_AVI : TYPE_VIDEO_OTHER;
            this.ext = ext;
            this.eventId = eventId;
            this.account = account;

            this.device = new Device(deviceId, deviceDesc);
            // Part numbers are stored as given, for example actual 2 and total 5 for the second of
            // five parts.
            this.sequence = new Sequence(sequenceActual, sequenceTotal);
            this._content = content;
        }

        public Media(uint id, string ext, uint eventId, string account, string deviceId, string deviceDesc, uint sequenceActual, uint sequenceTotal, byte[] content)
        {
            this.id = id;
            this.type = Settings.Default.ForceTYPE_VIDEO_AVI ? TYPE_VIDEO_AVI : TYPE_VIDEO_OTHER;
            this.ext = ext;
            this.eventId = eventId;
            this.account = account;

            this.device = new Device(deviceId, deviceDesc);
            this.sequence = new Sequence(sequenceActual, sequenceTotal);
            this._content = Convert.ToBase64String(content);
        }
    }
}
