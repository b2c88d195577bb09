/*
 * Keep-alive message: the sbn_rd document plus an alive element, which is written empty because it
 * starts as "" rather than null.
 */
using System.Xml;
using System.Xml.Serialization;

namespace TorraTra.Model.Server.SBN.XML
{
    [XmlRoot("sbn_rd")]
    public class AliveDocument: Document
    {
        [XmlElement("alive")]
        public string alive;

        public AliveDocument() : base()
        {
            alive = "";

        }

        
    }
}
