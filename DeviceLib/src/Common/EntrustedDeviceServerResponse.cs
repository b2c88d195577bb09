/*
 * Shapes for reading a JSON reply with Newtonsoft.Json: a root object with data, code and msg
 * members, where data holds an access token, its expiry time and an area domain, all kept as
 * strings.
 */
using Newtonsoft.Json;

namespace DeviceLib.Common
{
    //Helper classes to deserialize response from Entrusted Device Server
    public static class EntrustedDeviceServerResponse
    {
        //For deserialization to work, JSON object paths must be exactly as declared in this class
        public class EntrustedDeviceServerResponseRootObject
        {
            /// <summary>
            /// Stays null when the reply has no data member, since the root object sets no default.
            /// </summary>
            [JsonProperty("data")]
            public EzvizDataInfo Data { get; set; }

            [JsonProperty(PropertyName = "code")]
            public string Code { get; set; }

            [JsonProperty(PropertyName = "msg")]
            public string Msg { get; set; }
        }
        public class EzvizDataInfo
        {
            //For deserialization to work,  Json and enitity variable names must EXACTLY match. Use renaming property if it doesn't match ("human" vs CamelCase)            
            [JsonProperty(PropertyName = "accessToken")]
            public string AccessToken { get; set; }
            /// <summary>
            /// Kept as the raw string from the reply; nothing here parses it into a time or number.
            /// </summary>
            [JsonProperty(PropertyName = "expireTime")]
            public string ExpireTime { get; set; }
            [JsonProperty(PropertyName = "areaDomain")]
            public string AreaDomain { get; set; }

            /// <summary>
            /// Copies the three values from another instance; passing null throws a
            /// NullReferenceException.
            /// </summary>
            public EzvizDataInfo(EzvizDataInfo anEzvizDataInfo)
            {
                AccessToken = anEzvizDataInfo.AccessToken;
                ExpireTime = anEzvizDataInfo.ExpireTime;
                AreaDomain = anEzvizDataInfo.AreaDomain;
            }
            /// <summary>
            /// Newtonsoft.Json uses this parameterless constructor, so a member missing from the
            /// reply stays an empty string rather than null: data holding only accessToken leaves
            /// ExpireTime and AreaDomain empty.
            /// </summary>
            public EzvizDataInfo()
            {
                AccessToken = string.Empty;
                ExpireTime = string.Empty;
                AreaDomain = string.Empty;
            }
            public EzvizDataInfo(string anAccessToken, string anExpireTime, string anAreaDomain)
            {
                AccessToken = anAccessToken;
                ExpireTime = anExpireTime;
                AreaDomain = anAreaDomain;
            }
        }
    }
}
