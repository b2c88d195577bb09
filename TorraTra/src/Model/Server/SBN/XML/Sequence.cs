/*
 * Gives the position of one part within a split media clip, written as the actual and total
 * attributes of the sequence element.
 */
using System.Xml.Serialization;

namespace TorraTra.Model.Server.SBN.XML
{
    public class Sequence
    {
        [XmlAttribute("actual")]
        public uint actual;
        [XmlAttribute("total")]
        public uint total;

        public Sequence()
        {
        }

        public Sequence(uint actual, uint total)
        {
            this.actual = actual;
            this.total = total;
        }
    }
}
