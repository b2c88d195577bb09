/*
 * Represents one alarm-receiver event: account, event code, zone and area, plus an optional time,
 * descriptions and free text. Every constructor except the empty one sets the protocol to
 * EVPROTO_BELTALIX, and the overloads differ only in which optional fields they fill. Fields left
 * null are omitted from the XML, so each overload yields a different set of child elements.
 */
using System;
using System.Xml.Serialization;

namespace TorraTra.Model.Server.SBN.XML
{
    public class Event
    {
        public static readonly string EVPROTO_BELTALIX = "BELTALIX";

        /// <summary>
        /// Codes written to the code element. Most come as _ON/_OFF pairs, but MOVE_ON has no OFF
        /// counterpart, and LINE_CROSS, INTRUSION, ENTER_REGION and EXIT_REGION stand alone.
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

        /// <summary>
        /// id is a value type, so it is always written. The parameterless constructor leaves id at
        /// 0 and protocol null, and a null protocol drops the protocol attribute.
        /// </summary>
        [XmlAttribute("id")]
        public uint id;
        [XmlAttribute("protocol")]
        public string protocol;
        [XmlElement("account")]
        public string account;
        [XmlElement("code")]
        public string code;
        [XmlElement("zone")]
        public string zone;
        [XmlElement("area")]
        public string area;
        /// <summary>
        /// Nullable so that an event can carry no time at all; ShouldSerializedateTime decides
        /// whether the element is written.
        /// </summary>
        [XmlElement("datetime")]
        public DateTime? dateTime;
        [XmlElement("zone_desc")]
        public string zoneDesc; 
        [XmlElement("area_desc")]
        public string areaDesc;
        [XmlElement("user_desc")]
        public string userDesc;

        [XmlElement("eventMsg")]
        public string message;


        /// <summary>
        /// XmlSerializer finds this method through the ShouldSerialize-plus-member-name pattern, so
        /// the name must keep the exact casing of dateTime. Returning false leaves the datetime
        /// element out when no time was given.
        /// </summary>
        public bool ShouldSerializedateTime()
        {
            return dateTime != null;
        }

        /// <summary>
        /// Used by XmlSerializer, which creates instances through a public parameterless
        /// constructor.
        /// </summary>
        public Event()
        {

        }

        public Event(uint id, string account, string code, string zone, string area)
        {
            this.id = id;
            this.protocol = EVPROTO_BELTALIX;
            this.account = account;
            this.code = code;
            this.zone = zone;
            this.area = area;
        }

        /// <summary>
        /// Same as the five-argument form but also stamps the given time. For example, new Event(7,
        /// acct, EVCODE_ALARM_ON, "1", "1", now) writes id="7", code ALRM_ON and a datetime
        /// element.
        /// </summary>
        public Event(uint id, string account, string code, string zone, string area, DateTime dateTime)
        {
            this.id = id;
            this.protocol = EVPROTO_BELTALIX;
            this.account = account;
            this.code = code;
            this.zone = zone;
            this.area = area;
            this.dateTime = dateTime;
        }

        public Event(uint id, string account, string code, string zone, string area, string zoneDesc, string areaDesc, string userDesc)
        {
            this.id = id;
            this.protocol = EVPROTO_BELTALIX;
            this.account = account;
            this.code = code;
            this.zone = zone;
            this.area = area;
            this.zoneDesc = zoneDesc;
            this.areaDesc = areaDesc;
            this.userDesc = userDesc;
        }

        public Event(uint id, string account, string code, string zone, string area, string message)
        {
            this.id = id;
            this.protocol = EVPROTO_BELTALIX;
            this.account = account;
            this.code = code;
            this.zone = zone;
            this.area = area;
            this.message = message; 
        }

        /// <summary>
        /// Fills every field, and dateTime is required here, so the datetime element is always
        /// present.
        /// </summary>
        public Event(uint id, string account, string code, string zone, string area, DateTime dateTime, string zoneDesc, string areaDesc, string userDesc, string message)
        {
            this.id = id;
            this.protocol = EVPROTO_BELTALIX;
            this.account = account;
            this.code = code;
            this.zone = zone;
            this.area = area;
            this.dateTime = dateTime;
            this.zoneDesc = zoneDesc;
            this.areaDesc = areaDesc;
            this.userDesc = userDesc;
            this.message = message;
        }
    }
}
