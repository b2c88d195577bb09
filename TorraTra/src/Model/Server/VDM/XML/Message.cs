/*
 * Base XML envelope for VDM messages. Subclasses add their payload fields, and serialize writes
 * the runtime type under a message root in the VDM default namespace with a version attribute.
 * Device carries a device id and an optional event source for an event.
 */
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace TorraTra.Model.Server.VDM.XML
{
    public class Device
    {
        [XmlElement("id")]
        public string id;

        [XmlElement("eventSrc")]
        public string eventSrc;

        public Device()
        {
        }

        public Device(string id)
        {
            this.id = id;
        }

        /// <summary>
        /// A null eventSrc is left out of the XML, because XmlSerializer skips null fields.
        /// </summary>
        public Device(string id, string eventSrc)
            : this(id)
        {
            this.eventSrc = eventSrc;
        }
    }

    [XmlInclude(typeof(KeepAliveMessage))]
    [XmlInclude(typeof(Event))]
    [XmlRoot("message")]
    public class Message
    {
        private static readonly string VDM_NAMESPACE = "http://www.vdm-schemas.example/schemas/vdm";

        readonly XmlSerializerNamespaces _namespaces;

        public Message()
        {
            // Maps the empty prefix to the VDM namespace, so elements are written unprefixed under
            // a default xmlns declaration.
            _namespaces = new XmlSerializerNamespaces(
                new XmlQualifiedName[] { new XmlQualifiedName(string.Empty, VDM_NAMESPACE) });
        }

        [XmlNamespaceDeclarations]
        public XmlSerializerNamespaces Namespaces
        {
            get { return _namespaces; }
        }

        [XmlAttribute("version")]
        public string version = "1.0";

        public byte[] serialize()
        {
            byte[] outbytes;
            // Uses the runtime type, so a KeepAliveMessage or EventMessage serializes its own
            // fields as well as the base ones.
            XmlSerializer s = new XmlSerializer(this.GetType(), VDM_NAMESPACE);
            using (MemoryStream o = new MemoryStream())
            {
                // A null encoding makes the writer use UTF-8.
                using (XmlTextWriter w = new XmlTextWriter(o, null))
                {
                    s.Serialize(w, this, Namespaces);
                    outbytes = o.ToArray();
                }
            }
            return outbytes;
        }
    }
}
