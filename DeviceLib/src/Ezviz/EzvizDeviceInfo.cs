/*
 * One entry of the cloud platform's device list, read from its JSON reply with Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace DeviceLib.Ezviz
{
    public class EzvizDeviceInfo
    {
        [JsonProperty("id")]
        public string deviceId { get; set; }

        [JsonProperty("deviceSerial")]
        public string deviceSerial { get; set; }

        [JsonProperty("deviceName")]
        public string deviceName { get; set; }

        /// <summary>
        /// 1 when the device is shared with this account, 0 when the account owns it.
        /// </summary>
        [JsonProperty("isShared")]
        public int isShared { get; set; }

        /// <summary>
        /// 1 online, 0 offline.
        /// </summary>
        [JsonProperty("status")]
        public int status { get; set; }
    }
}
