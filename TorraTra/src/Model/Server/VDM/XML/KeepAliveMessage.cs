/*
 * A message whose only payload is a keepalive element; the empty string, unlike null, makes the
 * serializer write that element.
 */
using System.Xml.Serialization;

namespace TorraTra.Model.Server.VDM.XML
{
    [XmlRoot("message")]
    public class KeepAliveMessage : Message
    {
        [XmlElement("keepalive")]
        public string keepalive;

        public KeepAliveMessage()
        {
            keepalive = "";
        }
    }
}
