/*
 * Placeholder device returned when no vendor probe connects; it carries the address and
 * credentials but has no login. Its operations either do nothing or return a failure value such as
 * false, null, -1 or DateTime.MinValue, except SetStreamKey, which stores the key and reports
 * success.
 */
using System;
using System.Threading.Tasks;

namespace DeviceLib
{
    public class UnknownDevice : Device
    {
        internal UnknownDevice(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort) :
                        base(anAddress, aPort, anUser, aPassword, aRtspPort)
        {
            // DeviceManager.CreateDevice treats the UNKNOWN_DEVICE status as a failed probe. A
            // login id of -1 marks that no native session exists.
            DevVendor = DeviceVendor.UNKNOWN;
            Status = DeviceStatus.UNKNOWN_DEVICE;
            LoginId = -1;
            SupportsZeroChannel = false;
            SupportsExtraStreamRecording = false;
            SupportsParallelDownloads = false;
        }

        public override void StopLiveVideoSave(int liveVideoID) { }

        public override void Connect(string anAppKey = null, string aSecretKey = null) { }

        public override bool Arm()
        { return false; }

        public override bool Disarm()
        { return false; }

        public override bool Disconnect()
        { return false; }

        public override DateTime GetCurrentTime()
        {
            return DateTime.MinValue;
        }

        public override Tuple<int, string> StartLiveVideoSave(int aChannel, string aFilePath, bool anAddExtension)
        {
            return null;
        }

        public override int GetDownloadProgress(int aDownloadId, DateTime startTime, DateTime endTime)
        {
            return -1;
        }

        public override void CheckStatus() { }

        public override Task<Tuple<int, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, bool aWaitForVideo = false)
        {
            // The finished task yields null, so callers receive no download id or file path.
            return Task.FromResult<Tuple<int, string>>(null);
        }

        public override bool StopDownload(int aFileHandle, string filepath)
        { return false; }

        public override bool CheckConnectivity() { return false; }
        public override bool SetStreamKey(string aStreamKey)
        {
            // This is the only state this class changes after construction, and it always reports
            // success.
            StreamKey = aStreamKey;
            return true;
        }
    }
}
