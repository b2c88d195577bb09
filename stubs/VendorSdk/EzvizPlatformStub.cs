/*
 * Stand-in for the cloud camera platform's HTTP API, listening on loopback at a port the caller
 * gives. It knows one account (app key and secret) and its devices, hands out a token to that
 * account only, and answers the calls the program makes: token/get, trust/token/get, device/list,
 * device/defence/set and device/info. Point EzvizDevice.PLATFORM_ADDRESS at Address to use it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;

namespace VendorSdkStub
{
    public class EzvizPlatformStub : IDisposable
    {
        public class CloudDevice
        {
            public string Serial;
            public string Name;
            public bool Online = true;
            public bool Armed;
        }

        private readonly HttpListener theListener = new HttpListener();
        private readonly string theAppKey;
        private readonly string theAppSecret;
        private readonly string theToken = Guid.NewGuid().ToString("N");
        public readonly List<CloudDevice> Devices = new List<CloudDevice>();
        public string Address { get; }

        public EzvizPlatformStub(int aPort, string anAppKey, string anAppSecret)
        {
            theAppKey = anAppKey;
            theAppSecret = anAppSecret;
            Address = "http://127.0.0.1:" + aPort;
            theListener.Prefixes.Add(Address + "/");
            theListener.Start();
            theListener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult aResult)
        {
            HttpListenerContext aContext;
            try
            {
                aContext = theListener.EndGetContext(aResult);
                theListener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            string aBody = new StreamReader(aContext.Request.InputStream).ReadToEnd();
            NameValueCollection aForm = HttpUtility.ParseQueryString(aBody);
            aForm.Add(aContext.Request.QueryString);
            byte[] aReply = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Answer(aContext.Request.Url.AbsolutePath, aForm)));
            aContext.Response.ContentType = "application/json";
            aContext.Response.OutputStream.Write(aReply, 0, aReply.Length);
            aContext.Response.Close();
        }

        private object Answer(string aPath, NameValueCollection aForm)
        {
            if (aPath == "/api/lapp/token/get" || aPath == "/api/lapp/trust/token/get")
                return aForm["appKey"] == theAppKey && aForm["appSecret"] == theAppSecret
                    ? new { code = "200", msg = "ok", data = new { accessToken = theToken, expireTime = DateTime.UtcNow.AddDays(7).Ticks.ToString() } }
                    : (object)new { code = "10017", msg = "appKey or appSecret wrong" };
            // The token never goes stale here: it is fixed for the life of the stub and only
            // compared for equality, while the platform's access tokens stop working once their
            // expiry time passes.
            if (aForm["accessToken"] != theToken)
                return new { code = "10002", msg = "accessToken expired or wrong" };
            CloudDevice aDevice;
            lock (Devices)
            {
                if (aPath == "/api/lapp/device/list")
                    return new { code = "200", msg = "ok", data = Devices.Select(d => new { id = d.Serial, deviceSerial = d.Serial, deviceName = d.Name, isShared = 0, status = d.Online ? 1 : 0 }).ToArray() };
                aDevice = Devices.FirstOrDefault(d => d.Serial == aForm["deviceSerial"]);
                if (aDevice == null)
                    return new { code = "20002", msg = "device not found" };
                if (aPath == "/api/lapp/device/defence/set")
                {
                    aDevice.Armed = aForm["isDefence"] == "1";
                    return new { code = "200", msg = "ok" };
                }
                if (aPath == "/api/lapp/device/info")
                    return new { code = "200", msg = "ok", data = new { deviceSerial = aDevice.Serial, deviceName = aDevice.Name, status = aDevice.Online ? 1 : 0, defence = aDevice.Armed ? 1 : 0 } };
            }
            return new { code = "404", msg = "unknown call" };
        }

        public void Dispose()
        {
            theListener.Close();
        }
    }
}
