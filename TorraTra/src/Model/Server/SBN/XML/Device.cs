/*
 * Identifies the source device of a Media item, written as the id and device_desc attributes of
 * its device element.
 */
using System.Xml.Serialization;

namespace TorraTra.Model.Server.SBN.XML
{
    public class Device
    {
        [XmlAttribute("id")]
        public string id;
        [XmlAttribute("device_desc")]
        public string desc;

        public Device() {}

        public Device(string id, string desc)
        {
            this.id = id;
            this.desc = desc;
        }
    }
}
