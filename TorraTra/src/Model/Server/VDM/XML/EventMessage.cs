/*
 * Builds the XML message for one device event. Each constructor creates the inner Event with the
 * same arguments, addMedia forwards clips to it, and the inherited serialize turns the whole
 * message into bytes.
 */
using System.Xml.Serialization;


namespace TorraTra.Model.Server.VDM.XML
{
    [XmlRoot("message")]
    public class EventMessage : Message
    {
        [XmlElement("event")]
        public Event eventElement;

        public EventMessage()
        {
        }

        public EventMessage(string type, string devID)
        {
            eventElement = new Event(type, devID);
        }


        public EventMessage(string type, string devID, string devEventSrc)
        {
            eventElement = new Event(type, devID, devEventSrc);
        }

        public EventMessage(string type, string devID, string devEventSrc, string alarmUniqueID)
        {
            eventElement = new Event(type, devID, devEventSrc, alarmUniqueID);
        }

        /// <summary>
        /// Needs eventElement set by a non-default constructor or by deserialization; after the
        /// parameterless constructor it is null and this call throws NullReferenceException.
        /// </summary>
        public void addMedia(Media newMedia)
        {
            eventElement.addMedia(newMedia);
        }
    }
}
