/*
 * A camera or recorder reached through the Ezviz cloud. The account device made by
 * DeviceManager.Login signs in with the app key and secret: it asks the platform's HTTP API for
 * an access token, hands it to the OpenSDK (MelraRia) and takes a session id; GetEzvizDevices
 * then lists the account's devices. Each listed device is built from its serial with the account's
 * token and session, and arms, disarms and checks its state through the platform API; live video
 * and downloads come through the OpenSDK session as data callbacks written to a file.
 */
namespace DeviceLib.Ezviz
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Http;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using static DeviceLib.Common.EntrustedDeviceServerResponse;

    public class EzvizDevice : Device
    {
        /// <summary>
        /// Cloud addresses: AUTH_ADDRESS for the OpenSDK, PLATFORM_ADDRESS for the HTTP API.
        /// EZVIZ_AUTH_ADDRESS and EZVIZ_PLATFORM_ADDRESS override them, e.g. to point a run at a
        /// local stand-in.
        /// </summary>
        public static string AUTH_ADDRESS = Environment.GetEnvironmentVariable("EZVIZ_AUTH_ADDRESS") ?? "https://openauth.ezvizlife.com";
        public static string PLATFORM_ADDRESS = Environment.GetEnvironmentVariable("EZVIZ_PLATFORM_ADDRESS") ?? "https://open.ezvizlife.com";

        private const string CODE_OK = "200";
        private const int DEVICE_CHANNEL = 1;
        private readonly string DEF_FILE_EXT = ".mp4";
        private static readonly HttpClient theClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Open recording files by id, and whether each one's data has ended.
        /// </summary>
        private readonly ConcurrentDictionary<int, FileStream> theRecordings = new ConcurrentDictionary<int, FileStream>();
        private readonly ConcurrentDictionary<int, bool> theFinished = new ConcurrentDictionary<int, bool>();
        private int theNextRecording;
        private MelraRia.MelraRia.OpenSDK_DataCallBack theDataCallBack;
        private string theAppKey;

        /// <summary>
        /// The account device, not yet signed in.
        /// </summary>
        public EzvizDevice()
        {
            this.DevVendor = DeviceVendor.EZVIZ;
            this.IsCloud = true;
        }

        /// <summary>
        /// A device of the account, known by its serial and reached with the account's token and
        /// session.
        /// </summary>
        public EzvizDevice(string aSerial, string anAccessToken, string aSessionId)
        {
            this.DevVendor = DeviceVendor.EZVIZ;
            this.IsCloud = true;
            this.Address = aSerial;
            this.AccessTokenStr = anAccessToken;
            this.SessionIdStr = aSessionId;
            this.LoginId = 0;
            this.Status = DeviceStatus.EVERYTHING_OK;
            this.IsOnline = true;
            this.theDeviceInfo = new DeviceInfo(0, 0, 0, 0, 1, 0);
            this.InternalChannel = new int[] { 0, DEVICE_CHANNEL };
            this.theDataCallBack = this.DataCallBack;
        }

        /// <summary>
        /// Posts a form to the platform API and returns the reply, or null when the platform
        /// cannot be reached.
        /// </summary>
        private static JObject Post(string aPath, Dictionary<string, string> aForm)
        {
            try
            {
                HttpResponseMessage aResponse = theClient.PostAsync(PLATFORM_ADDRESS + aPath, new FormUrlEncodedContent(aForm)).Result;
                aResponse.EnsureSuccessStatusCode();
                return JObject.Parse(aResponse.Content.ReadAsStringAsync().Result);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Signs the account in. Empty keys leave the device unknown; keys the platform refuses
        /// give WRONG_CREDENTIALS, and an unreachable platform DEVICE_OFFLINE.
        /// </summary>
        public override void Connect(string anAppKey = null, string aSecretKey = null)
        {
            if (String.IsNullOrEmpty(anAppKey) || String.IsNullOrEmpty(aSecretKey))
                return;

            JObject aReply = Post("/api/lapp/token/get", new Dictionary<string, string> { { "appKey", anAppKey }, { "appSecret", aSecretKey } });
            if (aReply == null)
            {
                this.Status = DeviceStatus.DEVICE_OFFLINE;
                this.ConnLevel = ConnectivityLevel.OFFLINE;
                return;
            }

            EntrustedDeviceServerResponseRootObject aToken = aReply.ToObject<EntrustedDeviceServerResponseRootObject>();
            this.ConnLevel = ConnectivityLevel.ONLINE;
            if (aToken.Code != CODE_OK || aToken.Data == null)
            {
                this.Status = DeviceStatus.WRONG_CREDENTIALS;
                return;
            }

            this.AccessTokenStr = aToken.Data.AccessToken;
            this.theAppKey = anAppKey;
            try
            {
                if (MelraRia.MelraRia.OpenSDK_InitLib(AUTH_ADDRESS, PLATFORM_ADDRESS, anAppKey) == 0 &&
                    MelraRia.MelraRia.OpenSDK_SetAccessToken(this.AccessTokenStr) == 0)
                {
                    IntPtr aSession;
                    int aLength;
                    if (MelraRia.MelraRia.OpenSDK_AllocSessionEx(null, IntPtr.Zero, out aSession, out aLength) == 0)
                        this.SessionIdStr = Marshal.PtrToStringAnsi(aSession, aLength);
                }
            }
            catch (Exception)
            {
            }
            this.LoginId = 0;
            this.Status = DeviceStatus.EVERYTHING_OK;
            this.IsOnline = true;
        }

        /// <summary>
        /// The account's devices, empty when the platform refuses the token or cannot be reached.
        /// </summary>
        public List<EzvizDeviceInfo> GetEzvizDevices()
        {
            JObject aReply = Post("/api/lapp/device/list", new Dictionary<string, string> { { "accessToken", this.AccessTokenStr ?? string.Empty } });
            if (aReply == null || (string)aReply["code"] != CODE_OK || aReply["data"] == null)
                return new List<EzvizDeviceInfo>();
            return aReply["data"].ToObject<List<EzvizDeviceInfo>>();
        }

        private bool SetDefence(bool anArm)
        {
            JObject aReply = Post("/api/lapp/device/defence/set", new Dictionary<string, string> {
                { "accessToken", this.AccessTokenStr ?? string.Empty }, { "deviceSerial", this.Address }, { "isDefence", anArm ? "1" : "0" } });
            return aReply != null && (string)aReply["code"] == CODE_OK;
        }

        public override bool Arm()
        {
            this.IsArmed = true;
            return SetDefence(true);
        }

        public override bool Disarm()
        {
            this.IsArmed = false;
            return SetDefence(false);
        }

        public override bool Disconnect()
        {
            bool output = this.LoginId != -1;
            this.LoginId = -1;
            this.Status = DeviceStatus.UNKNOWN_DEVICE;
            this.ConnLevel = ConnectivityLevel.UNKNOWN;
            this.IsOnline = false;
            return output;
        }

        /// <summary>
        /// Asks the platform for the device's state: status 1 is ONLINE, anything else OFFLINE.
        /// </summary>
        public override bool CheckConnectivity()
        {
            JObject aReply = Post("/api/lapp/device/info", new Dictionary<string, string> { { "accessToken", this.AccessTokenStr ?? string.Empty }, { "deviceSerial", this.Address } });
            ConnectivityLevel aLevel = aReply != null && (string)aReply["code"] == CODE_OK && (int?)aReply["data"]?["status"] == 1 ? ConnectivityLevel.ONLINE : ConnectivityLevel.OFFLINE;
            if (this.ConnLevel != aLevel)
            {
                this.ConnLevel = aLevel;
                this.theConnectionStatus = aLevel;
            }
            return aLevel == ConnectivityLevel.ONLINE;
        }

        public override void CheckStatus()
        {
            if (this.theConnectionStatus != this.ConnLevel)
            {
                this.theConnectionStatus = this.ConnLevel;
                this.RaiseConnectionEvent(this.theConnectionStatus);
            }
        }

        /// <summary>
        /// Cloud devices keep the platform's time, so a signed-in device reports the local clock.
        /// </summary>
        public override DateTime GetCurrentTime()
        {
            return this.LoginId != -1 ? DateTime.Now : DateTime.MinValue;
        }

        /// <summary>
        /// Stream data is appended to the recording named by aUser, the recording's id; the end of
        /// the data closes it.
        /// </summary>
        private void DataCallBack(MelraRia.MelraRia.CallBackDataType aType, IntPtr aData, int aLength, string aUser)
        {
            int anId = int.Parse(aUser);
            FileStream aFile;
            if (!this.theRecordings.TryGetValue(anId, out aFile))
                return;
            if (aType == MelraRia.MelraRia.CallBackDataType.NET_DVR_RECV_END)
            {
                this.theFinished[anId] = true;
                aFile.Dispose();
                return;
            }
            byte[] aBuffer = new byte[aLength];
            Marshal.Copy(aData, aBuffer, 0, aLength);
            lock (aFile)
                aFile.Write(aBuffer, 0, aLength);
        }

        private int OpenRecording(string aFile)
        {
            int anId = System.Threading.Interlocked.Increment(ref this.theNextRecording);
            this.theRecordings[anId] = new FileStream(aFile, FileMode.Create, FileAccess.Write, FileShare.Read);
            this.theFinished[anId] = false;
            IntPtr aSession = Marshal.StringToHGlobalAnsi(this.SessionIdStr);
            try
            {
                MelraRia.MelraRia.OpenSDK_SetDataCallBack(aSession, this.theDataCallBack, anId.ToString());
            }
            finally
            {
                Marshal.FreeHGlobal(aSession);
            }
            return anId;
        }

        private void CloseRecording(int anId)
        {
            FileStream aFile;
            if (this.theRecordings.TryRemove(anId, out aFile))
                aFile.Dispose();
        }

        public override Tuple<int, string> StartLiveVideoSave(int aChannel, string aFilePath, bool anAddExtension)
        {
            string aFile = string.Format("{0}{1}", aFilePath, DEF_FILE_EXT);
            try
            {
                int anId = OpenRecording(aFile);
                if (MelraRia.MelraRia.OpenSDK_StartRealPlayEx(this.SessionIdStr, IntPtr.Zero, this.Address, this.InternalChannel[aChannel], this.StreamKey) == 0)
                    return Tuple.Create(anId, aFile);
                CloseRecording(anId);
            }
            catch (Exception)
            {
            }
            return Tuple.Create(-1, aFile);
        }

        public override void StopLiveVideoSave(int aLiveVideoId)
        {
            try
            {
                MelraRia.MelraRia.OpenSDK_StopRealPlay(this.SessionIdStr, 0);
            }
            catch (Exception)
            {
            }
            CloseRecording(aLiveVideoId);
        }

        public override async Task<Tuple<int, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, bool aWaitForVideo = false)
        {
            string aFile = string.Format("{0}{1}", aFilePath, DEF_FILE_EXT);
            try
            {
                for (int aTry = 0; aTry < DOWNLOAD_ASYNC_TRIES; aTry++)
                {
                    int anId = OpenRecording(aFile);
                    if (MelraRia.MelraRia.OpenSDK_StartPlayBack(this.SessionIdStr, IntPtr.Zero, this.Address, this.AccessTokenStr, this.StreamKey,
                        aStartTime.ToString("yyyy-MM-dd HH:mm:ss"), aStopTime.ToString("yyyy-MM-dd HH:mm:ss"), this.theAppKey, 0) == 0)
                        return Tuple.Create(anId, aFile);
                    CloseRecording(anId);
                    await Task.Delay(aDownloadAsyncWaiting * 1000);
                }
            }
            catch (Exception)
            {
            }
            return Tuple.Create(-1, aFile);
        }

        /// <summary>
        /// 100 once the data has ended, 0 before, -1 for an unknown id.
        /// </summary>
        public override int GetDownloadProgress(int aDownloadId, DateTime startTime, DateTime endTime)
        {
            bool aFinished;
            return this.theFinished.TryGetValue(aDownloadId, out aFinished) ? (aFinished ? 100 : 0) : -1;
        }

        public override bool StopDownload(int aFileHandle, string filepath)
        {
            try
            {
                MelraRia.MelraRia.OpenSDK_StopPlayBack(this.SessionIdStr, 0);
            }
            catch (Exception)
            {
            }
            CloseRecording(aFileHandle);
            return this.theFinished.TryRemove(aFileHandle, out _);
        }

        public override bool SetStreamKey(string aStreamKey)
        {
            this.StreamKey = aStreamKey;
            return true;
        }
    }
}
