/*
 * Base sbn_rd message that collects events, references and objects and turns itself into UTF-8 XML
 * bytes. Each add method creates its list on first use, so a list never added to stays null and
 * writes no elements. serialize builds the serializer from the runtime type, so a subclass such as
 * AliveDocument also writes its own fields.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace TorraTra.Model.Server.SBN.XML
{
    /// <summary>
    /// Declares AliveDocument as a known derived type for serializers built on Document.
    /// </summary>
    [XmlInclude(typeof(AliveDocument))]
    [XmlRoot("sbn_rd")]
    public class Document
    {
        private static readonly string SBN_NAMESPACE = "http://www.vendor.example/schemas/sbn_rd";

        private readonly XmlSerializerNamespaces _namespaces;

        [XmlNamespaceDeclarations]
        public XmlSerializerNamespaces Namespaces { get { return _namespaces; } }

        [XmlAttribute("version")]
        public int version = 1;

        [XmlElement("event")]
        public List<Event> Events { get; private set; }

        [XmlElement("reference")]
        public List<Media> References { get; private set; }

        [XmlElement("object")]
        public List<Media> Objects { get; private set; }

        public Document()
        {
            // Maps the empty prefix to the message namespace, so that namespace is declared as the
            // default xmlns and elements carry no prefix.
            _namespaces = new XmlSerializerNamespaces(new[] {
                new XmlQualifiedName(string.Empty, SBN_NAMESPACE)  // Namespace vuoto
            });
        }

        public void addEvent(Event newEvent)
        {
            if (Events == null)
            {
                Events = new List<Event>();
            }

            Events.Add(newEvent);
        }

        public void addReference(Media newReference)
        {
            if (References == null)
            {
                References = new List<Media>();
            }

            References.Add(newReference);
        }

        public void addObject(Media newObject)
        {
            if (Objects == null)
            {
                Objects = new List<Media>();
            }

            Objects.Add(newObject);
        }

        public byte[] serialize()
        {
            // Passing the namespace as the default puts every element of the message in it.
            XmlSerializer serializer = new XmlSerializer(GetType(), SBN_NAMESPACE);
            using (MemoryStream ms = new MemoryStream())
            {
                // With a null encoding, the writer emits UTF-8 and leaves the encoding attribute
                // out of the XML declaration.
                using (XmlTextWriter tw = new XmlTextWriter(ms, null))
                {
                    serializer.Serialize(tw, this, Namespaces);
                    return ms.ToArray();
                }
            }
        }
    }
}
