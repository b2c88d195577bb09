/*
 * XML messages sent to a Manitou receiver. A Packet carries the account (device or test id), the
 * gateway and its Signal entries, with optional Binary attachments; a Heartbeat keeps a continuous
 * link alive. serialize writes the runtime type as UTF-8 XML without a namespace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace TorraTra.Model.Server.Manitou.XML
{
    /// <summary>
    /// These attributes let a serializer built for the Message type recognize both subclasses.
    /// </summary>
    [XmlInclude(typeof(Packet))]
    [XmlInclude(typeof(Heartbeat))]
    public abstract class Message
    {
        /// <summary>
        /// Builds the serializer from the runtime type, so the root element is Heartbeat or Packet.
        /// The empty namespace list stops the xsi and xsd declarations from being written. A null
        /// encoding on XmlTextWriter means UTF-8.
        /// </summary>
        public byte[] serialize()
        {
            XmlSerializer s = new XmlSerializer(this.GetType());
            XmlSerializerNamespaces aNoNamespaces = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });
            using (MemoryStream o = new MemoryStream())
            {
                using (XmlTextWriter w = new XmlTextWriter(o, null))
                {
                    s.Serialize(w, this, aNoNamespaces);
                }
                // Reads the bytes after the writer is disposed, so all output is flushed.
                // MemoryStream.ToArray still works on the stream the writer has closed.
                return o.ToArray();
            }
        }
    }

    /// <summary>
    /// Has no members, so it serializes as an empty Heartbeat element.
    /// </summary>
    [XmlRoot("Heartbeat")]
    public class Heartbeat : Message
    {
    }

    [XmlRoot("Packet")]
    public class Packet : Message
    {
        /// <summary>
        /// A null account is left out of the XML; gateway, being an int, is always written.
        /// </summary>
        [XmlAttribute("account")]
        public string account;

        [XmlAttribute("gateway")]
        public int gateway;

        /// <summary>
        /// XmlElement on a list writes each Signal directly under Packet with no wrapper element,
        /// and an empty list writes nothing.
        /// </summary>
        [XmlElement("Signal")]
        public List<Signal> signals = new List<Signal>();

        [XmlElement("Binary")]
        public List<Binary> binaries = new List<Binary>();

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor.
        /// </summary>
        public Packet()
        {
        }

        public Packet(string anAccount, int aGateway)
        {
            account = anAccount;
            gateway = aGateway;
        }

        public void addSignal(Signal aSignal)
        {
            signals.Add(aSignal);
        }

        public void addBinaryData(Binary aBinary)
        {
            binaries.Add(aBinary);
        }
    }

    public class Signal
    {
        /// <summary>
        /// Event codes for the event attribute. Most come in ON/OFF pairs; the movement and region
        /// codes stand alone.
        /// </summary>
        public static readonly string EVCODE_TEST = "TEST";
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

        [XmlAttribute("event")]
        public string eventCode;

        /// <summary>
        /// Zone or channel of the event; null is left out of the XML.
        /// </summary>
        [XmlAttribute("zone")]
        public string zone;

        [XmlAttribute("id")]
        public string alarmUniqueID;

        /// <summary>
        /// Local time without an offset, taken when the Signal is constructed, not when it is sent.
        /// </summary>
        [XmlAttribute("time")]
        public string time = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

        public Signal()
        {
        }

        public Signal(string anEventCode, string aZone = null, string anAlarmUniqueID = null)
        {
            eventCode = anEventCode;
            zone = aZone;
            alarmUniqueID = anAlarmUniqueID;
        }
    }

    public class Binary
    {
        [XmlAttribute("type")]
        public string type;

        /// <summary>
        /// Written as base64 text.
        /// </summary>
        [XmlText(DataType = "base64Binary")]
        public byte[] data;

        public Binary()
        {
        }

        /// <summary>
        /// Binary data is written as base64 text, and a null type attribute is omitted.
        /// </summary>
        public Binary(string aType, byte[] aData)
        {
            type = aType;
            data = aData;
        }
    }
}
