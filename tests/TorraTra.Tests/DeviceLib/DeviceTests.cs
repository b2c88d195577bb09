/*
 * Tests the device library against simulated vendor devices on the loopback address: vendor
 * equality, the changeset arithmetic that turns old and new state bytes into (slot, active, code)
 * tuples, the TCP keep-alive checker, vendor detection by DeviceManager.CreateDevice, and the
 * events a managed device raises. Stand.Devices resets every simulated device and re-enables all
 * vendors. The two Devices-collection classes call it from their constructors, so each test starts
 * from that state. Because the simulated devices live in static state, those classes share the
 * Devices collection, which runs its tests one at a time. Several tests disconnect, or undo a
 * change to a simulated device, in finally blocks so a failed assertion leaves nothing behind for
 * the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DeviceLib;
using DeviceLib.Common;
using DeviceLib.Ezviz;
using VendorSdkStub;
using Xunit;

namespace TorraTra.Tests.DeviceLib {
    /// <summary>
    /// The SDK stand-ins hold one simulated device each in static state, so these tests run one at a time.
    /// </summary>
    [CollectionDefinition("Devices", DisableParallelization = true)]
    public class DevicesCollection { }

    /// <summary>
    /// Shared fixture data: the loopback host, one port per vendor, and native entry points that
    /// set up the Britelio simulated device and change its page bits and disk states from the test.
    /// </summary>
    public static class Stand {
        public const string Host = "127.0.0.1";
        /// <summary>
        /// Each vendor has its own port, and the CreateDevice theory expects the vendor it names to
        /// be detected at that port.
        /// </summary>
        public const int UniviewPort = 37777, FendatorPort = 8000, XSecurityPort = 37778, BritelioPort = 5000, SmartPort = 6036;

        /// <summary>
        /// Britelio is configured through these native exports, not through a managed Device
        /// property like the other four vendors.
        /// </summary>
        [DllImport("britelio\\AdproXOaSDK.dll")]
        public static extern void StubXO_SetDevice(string ip, uint port, string user, string pass, int cams, int inputs, int relays, int disks);
        [DllImport("britelio\\AdproXOaSDK.dll")]
        public static extern void StubXO_SetPageBit(uint bit, byte status);
        [DllImport("britelio\\AdproXOaSDK.dll")]
        public static extern void StubXO_SetDiskFailed(int disk, int failed);

        /// <summary>One device on each vendor's stand-in, all at this machine on their own ports.</summary>
        public static void Devices() {
            // Each SimulatedDevice takes address, port, user and password, then four counts; the
            // Britelio call below takes them in the same order, named cams, inputs, relays and
            // disks in its signature.
            UNVSDK.UNNetSDKCS.Device = new SimulatedDevice(Host, UniviewPort, "admin", "uni", 2, 2, 1, 1);
            HCNetSDK.CHCNetSDK.Device = new SimulatedDevice(Host, FendatorPort, "admin", "fen", 2, 2, 1, 1);
            DHNetSDK.DHClient.Device = new SimulatedDevice(Host, XSecurityPort, "admin", "xs", 2, 2, 1, 1);
            SASMSDK.SASMSDKCS.Device = new SimulatedDevice(Host, SmartPort, "admin", "smart", 2, 2, 1, 1);
            // Britelio logs in with user "1", so every Britelio login in these tests passes that
            // user.
            StubXO_SetDevice(Host, BritelioPort, "1", "brit", 2, 2, 1, 1);
            // The list holds six flags; all true lets CreateDevice probe every vendor, and one
            // test later calls Init with all false to stop every probe.
            DeviceManager.Init(new List<bool> { true, true, true, true, true, true });
        }
    }

    public class DeviceVendorTests {
        [Fact]
        public void Equality_ComparesIdsOnly() {
            // A default-constructed vendor equals UNKNOWN and FENDATOR equals Vendors[1], so
            // equality is by value, not instance; null or a string compares false.
            Assert.Equal(DeviceVendor.UNKNOWN, new DeviceVendor());
            Assert.True(DeviceVendor.FENDATOR.Equals(DeviceVendor.Vendors[1]));
            Assert.False(DeviceVendor.FENDATOR.Equals(DeviceVendor.XSECURITY));
            Assert.False(DeviceVendor.FENDATOR.Equals((DeviceVendor)null));
            Assert.False(DeviceVendor.FENDATOR.Equals("Fendator"));
        }
    }

    public class ChangesetTests {
        /// <summary>
        /// Only the changeset helpers are called, through a Device reference, so an unconnected
        /// EzvizDevice is enough.
        /// </summary>
        private readonly Device theDevice = new EzvizDevice();

        [Fact]
        public void CalculateChangeset_ReportsChangesOneBasedAndSkipsSentinelToInactive() {
            // Old state first, new second: slot 0 goes 99 to 1 and is reported active as 1, slot 1
            // stays 0, slot 2 goes 1 to 0 and is reported inactive as 3, and slot 3 goes 99 to 0
            // and is dropped; the 2 becomes each tuple's third item.
            var aChanges = theDevice.CalculateChangeset(new byte[] { 99, 0, 1, 99 }, new byte[] { 1, 0, 0, 0 }, 2);
            Assert.Equal(new[] { Tuple.Create(1, true, 2), Tuple.Create(3, false, 2) }, aChanges);
            // The Ex form reports the same changes with zero-based slots, 0 and 2.
            Assert.Equal(new[] { Tuple.Create(0, true, 2), Tuple.Create(2, false, 2) },
                theDevice.CalculateChangesetEx(new byte[] { 99, 0, 1, 99 }, new byte[] { 1, 0, 0, 0 }, 2));
        }

        [Fact]
        public void VideoLossChangeset_SilencesSentinelToActive() {
            // For video loss, slot 0 going 99 to 1 is silenced and only slot 1 going 0 to 1 is
            // reported, as 2 here and as 1 from the Ex form.
            Assert.Equal(new[] { Tuple.Create(2, true, 0) }, theDevice.CalculateVideoLossChangeset(new byte[] { 99, 0 }, new byte[] { 1, 1 }, 0));
            Assert.Equal(new[] { Tuple.Create(1, true, 0) }, theDevice.CalculateVideoLossChangesetEx(new byte[] { 99, 0 }, new byte[] { 1, 1 }, 0));
        }

        [Fact]
        public void CalculateChangeset_ComparesSharedPrefixAndToleratesNull() {
            // Only the slots both arrays share are compared: the one old byte against the first
            // new byte gives slot 1 active, and the two extra new bytes add nothing.
            Assert.Equal(new[] { Tuple.Create(1, true, 0) }, theDevice.CalculateChangeset(new byte[] { 0 }, new byte[] { 1, 1, 1 }, 0));
            // A null old array gives an empty result, not an exception.
            Assert.Empty(theDevice.CalculateChangeset(null, new byte[] { 1 }, 0));
        }
    }

    public class KeepAliveDeviceCheckerTests {
        [Fact]
        public void Check_TrueWhenTheHostAnswersFalseWhenClosed() {
            // Port 0 lets the system choose a free port, read back from LocalEndpoint.
            var aListener = new TcpListener(IPAddress.Loopback, 0);
            aListener.Start();
            int aPort = ((IPEndPoint)aListener.LocalEndpoint).Port;
            // This host serves one connection only: it reads the probe and answers with a single
            // byte, after which Check must return true.
            Task.Run(async () => { using var c = await aListener.AcceptTcpClientAsync(); var s = c.GetStream(); await s.ReadAsync(new byte[16]); await s.WriteAsync(new byte[] { 1 }); });
            Assert.True(new KeepAliveDeviceChecker(Stand.Host, aPort).Check(new byte[] { 0x55 }));
            aListener.Stop();
            // With the listener stopped the connection is refused, so the same check on the same
            // port returns false.
            Assert.False(new KeepAliveDeviceChecker(Stand.Host, aPort).Check(new byte[] { 0x55 }));
        }
    }

    [Collection("Devices")]
    public class DeviceManagerTests {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets fresh simulated devices
        /// and all vendors enabled.
        /// </summary>
        public DeviceManagerTests() { Stand.Devices(); }

        [Theory]
        [InlineData(Stand.UniviewPort, "uni", "Uniview")]
        [InlineData(Stand.FendatorPort, "fen", "Fendator")]
        [InlineData(Stand.XSecurityPort, "xs", "XSecurity")]
        [InlineData(Stand.BritelioPort, "brit", "Britelio")]
        [InlineData(Stand.SmartPort, "smart", "Fendator Smart")]
        public void CreateDevice_DetectsTheVendorAtTheAddress(int aPort, string aPassword, string aVendor) {
            // The vendor string must match the InlineData name and the status must be
            // EVERYTHING_OK.
            Device aDevice = DeviceManager.CreateDevice(Stand.Host, aPort, aPort == Stand.BritelioPort ? "1" : "admin", aPassword, 554);
            Assert.Equal(aVendor, aDevice.Vendor);
            Assert.Equal(Device.DeviceStatus.EVERYTHING_OK, aDevice.Status);
            aDevice.Disconnect();
        }

        [Fact]
        public async Task CreateDevice_RefusesAWrongPasswordAndGivesUnknownForNoDevice() {
            // A wrong password still yields a device, whose status is WRONG_CREDENTIALS.
            Assert.Equal(Device.DeviceStatus.WRONG_CREDENTIALS, DeviceManager.CreateDevice(Stand.Host, Stand.FendatorPort, "admin", "bad", 554).Status);
            Assert.Equal(Device.DeviceStatus.WRONG_CREDENTIALS, DeviceManager.CreateDevice(Stand.Host, Stand.XSecurityPort, "admin", "bad", 554).Status);
            // Nothing listens on port 1, so detection fails and an UnknownDevice comes back
            // instead of null or an exception.
            Device anUnknown = DeviceManager.CreateDevice(Stand.Host, 1, "admin", "uni", 554);
            Assert.IsType<UnknownDevice>(anUnknown);
            Task<Tuple<int, string>> aDownload = anUnknown.DownloadVideoAsync(1, DateTime.Now, DateTime.Now, "clip", false, 1, 554, 0);
            // WhenAny returning the download task itself proves it finished within two seconds;
            // its result must then be null.
            Assert.Same(aDownload, await Task.WhenAny(aDownload, Task.Delay(2000)));
            Assert.Null(aDownload.Result);
            // With no vendor enabled nothing is probed.
            DeviceManager.Init(new List<bool> { false, false, false, false, false, false });
            // Even correct Fendator credentials give an UnknownDevice once every flag is false.
            Assert.IsType<UnknownDevice>(DeviceManager.CreateDevice(Stand.Host, Stand.FendatorPort, "admin", "fen", 554));
        }


        [Fact]
        public void Alarm_ReachesFendatorAndXSecurityThroughTheManager() {
            var aGot = new List<string>();
            foreach (int aPort in new[] { Stand.FendatorPort, Stand.XSecurityPort }) {
                Device aDevice = DeviceManager.CreateDevice(Stand.Host, aPort, "admin", aPort == Stand.FendatorPort ? "fen" : "xs", 554);
                // The handler records the sender's vendor, so the list order shows which device
                // raised each alarm.
                aDevice.AlarmEvent += (s, e, id) => aGot.Add(((Device)s).Vendor);
                DeviceManager.ManageDevice(aDevice);
                Assert.True(aDevice.Arm());
            }
            // The assertion straight after these calls expects each alarm to reach its handler
            // before the call returns, Fendator's first.
            HCNetSDK.CHCNetSDK.StubRaiseAlarm(0, 1, -1, -1);
            DHNetSDK.DHClient.StubRaiseAlarm(1, -1);
            Assert.Equal(new[] { "Fendator", "XSecurity" }, aGot);
        }

        [Fact]
        public void Login_ListsTheCloudAccountsDevicesAndEmptyKeysFail() {
            // The platform listens on port 18431 and holds the key and secret given here.
            using var aPlatform = new EzvizPlatformStub(18431, "key", "secret");
            aPlatform.Devices.Add(new EzvizPlatformStub.CloudDevice { Serial = "D123", Name = "Door" });
            // Points EzvizDevice at the local platform; this static value stays set after the
            // test.
            EzvizDevice.PLATFORM_ADDRESS = aPlatform.Address;
            var anAccount = (EzvizDevice)DeviceManager.Login("key", "secret");
            Assert.Equal(Device.DeviceStatus.EVERYTHING_OK, anAccount.Status);
            // GetEzvizDevices must list the one cloud device added above, by serial.
            Assert.Equal("D123", anAccount.GetEzvizDevices().Single().deviceSerial);
            // Empty keys only need some status other than EVERYTHING_OK, while a wrong secret must
            // give exactly WRONG_CREDENTIALS.
            Assert.NotEqual(Device.DeviceStatus.EVERYTHING_OK, DeviceManager.Login("", "").Status);
            Assert.Equal(Device.DeviceStatus.WRONG_CREDENTIALS, DeviceManager.Login("key", "wrong").Status);
        }
    }

    [Collection("Devices")]
    public class DeviceEventTests {
        public DeviceEventTests() { Stand.Devices(); }

        /// <summary>
        /// Both events are subscribed before ManageDevice, and the list records event kinds in
        /// arrival order.
        /// </summary>
        private static (List<string>, Device) Watch(int aPort, string aUser, string aPassword) {
            var aGot = new List<string>();
            Device aDevice = DeviceManager.CreateDevice(Stand.Host, aPort, aUser, aPassword, 554);
            aDevice.ConnectionEvent += (s, e) => aGot.Add("connection");
            aDevice.AlarmEvent += (s, e, id) => aGot.Add("alarm");
            DeviceManager.ManageDevice(aDevice);
            return (aGot, aDevice);
        }

        [Fact]
        public void Uniview_ArmedDeviceRaisesPushedInputAlarmAndConnection() {
            var (aGot, aDevice) = Watch(Stand.UniviewPort, "admin", "uni");
            Assert.True(aDevice.Arm());
            // The SDK pushes the alarm and CheckStatus then polls; the expected order is alarm
            // first, connection second.
            UNVSDK.UNNetSDKCS.StubRaiseAlarm(UNVSDK.UNNetSDKCS.NETDEV_ALARM_EVENT_TYPE_E.NETDEV_EVENT_ALARM_IO_START, 1);
            aDevice.CheckStatus();
            Assert.Equal(new[] { "alarm", "connection" }, aGot);
            Assert.True(aDevice.Disarm());
            // Disarm must both succeed and clear IsArmed.
            Assert.False(aDevice.IsArmed);
        }

        [Fact]
        public void FendatorSmart_ArmedDeviceRaisesPushedAlarm() {
            var (aGot, aDevice) = Watch(Stand.SmartPort, "admin", "smart");
            Assert.True(aDevice.Arm());
            SASMSDK.SASMSDKCS.StubRaiseAlarm(SASMSDK.SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_SENSOR, 0, 0, 0);
            aDevice.CheckStatus();
            // Only the first two events are checked, since more may follow.
            Assert.Equal(new[] { "alarm", "connection" }, aGot.Take(2));
            Assert.True(aDevice.Disarm());
        }

        [Fact]
        public void Britelio_ArmedDeviceRaisesInputAlarmOnlyWhileArmed() {
            var (aGot, aDevice) = Watch(Stand.BritelioPort, "1", "brit");
            // A page bit set while the device is not armed must raise no alarm.
            Stand.StubXO_SetPageBit(2576, 1);
            Assert.DoesNotContain("alarm", aGot);
            Assert.True(aDevice.Arm());
            // Once armed, setting the next bit and polling must raise both an alarm and a
            // connection event, in either order.
            Stand.StubXO_SetPageBit(2577, 1);
            aDevice.CheckStatus();
            Assert.Contains("alarm", aGot);
            Assert.Contains("connection", aGot);
            Assert.True(aDevice.Disarm());
            aDevice.Disconnect();
        }

        [Fact]
        public void Britelio_CameraInputTakesTheSameSlotPushedAndPolled() {
            // Eight cameras instead of two, so camera inputs exist beside the two device inputs.
            Stand.StubXO_SetDevice(Stand.Host, Stand.BritelioPort, "1", "brit", 8, 2, 1, 1);
            Device aDevice = DeviceManager.CreateDevice(Stand.Host, Stand.BritelioPort, "1", "brit", 554);
            var aAlarms = new List<List<Tuple<int, bool, int>>>();
            aDevice.AlarmEvent += (s, e, id) => aAlarms.Add(e.Changeset);
            try {
                Assert.True(aDevice.Arm());
                // Input 0 of the first camera lies after the two USB inputs.
                Stand.StubXO_SetPageBit(1038, 1);
                // Assert.Single returns the one changeset, which must hold slot 3 active with 1038
                // as its code.
                Assert.Equal(new[] { Tuple.Create(3, true, 1038) }, Assert.Single(aAlarms));
                // The polling reads the same input into the same slot and raises nothing more.
                aDevice.CheckStatus();
                Assert.Single(aAlarms);
            } finally {
                // Disconnecting in finally keeps a failed assertion from leaving this device
                // connected.
                aDevice.Disconnect();
            }
        }

        [Fact]
        public void Britelio_ComingBackOnlineCountsOnlyAbsentDisksAsMissing() {
            // Two disks; no hard-disk event may be raised while the device drops out and returns.
            Stand.StubXO_SetDevice(Stand.Host, Stand.BritelioPort, "1", "brit", 2, 2, 1, 2);
            Device aDevice = DeviceManager.CreateDevice(Stand.Host, Stand.BritelioPort, "1", "brit", 554);
            var aDiskEvents = new List<List<Tuple<int, bool, int>>>();
            aDevice.HardDiskEvent += (s, e) => aDiskEvents.Add(e.Changeset);
            try {
                Assert.True(aDevice.Arm());
                // Both disks are there each time; the second time one of them has failed.
                for (int i = 0; i < 2; i++) {
                    // Setting bit 508 must make CheckConnectivity report false, and clearing it
                    // must make it report true, one offline and online cycle per pass.
                    Stand.StubXO_SetPageBit(508, 1);
                    Assert.False(aDevice.CheckConnectivity());
                    Stand.StubXO_SetPageBit(508, 0);
                    Assert.True(aDevice.CheckConnectivity());
                    // Disk 1 fails after the first pass, so the second return finds a present but
                    // failed disk, which must not be counted as missing.
                    Stand.StubXO_SetDiskFailed(1, 1);
                }
                Assert.Empty(aDiskEvents);
            } finally {
                // The failed disk is reset because the simulated device outlives this test.
                Stand.StubXO_SetDiskFailed(1, 0);
                aDevice.Disconnect();
            }
        }

        [Fact]
        public async Task Britelio_DownloadsAfterAReconnectWithAMultiDigitUserOnceFailedDownloadsHaveGivenBack() {
            // The two-digit user "12" is used both for the simulated device and for the login.
            Stand.StubXO_SetDevice(Stand.Host, Stand.BritelioPort, "12", "brit", 2, 2, 1, 1);
            Device aDevice = DeviceManager.CreateDevice(Stand.Host, Stand.BritelioPort, "12", "brit", 554);
            Assert.Equal(Device.DeviceStatus.EVERYTHING_OK, aDevice.Status);
            // Disconnect then Connect, so the downloads run after a reconnect.
            aDevice.Disconnect();
            aDevice.Connect();
            // A new GUID keeps each run's file name unique.
            string aPath = System.IO.Path.GetTempPath() + "\\clip" + Guid.NewGuid().ToString("N");
            // The clip window ends 20 seconds ago and lasts 10 seconds, so it lies wholly in the
            // past.
            DateTime anEnd = DateTime.Now.AddSeconds(-20);
            Task<int> aRun = Task.Run(async () => {
                // More failed downloads (no such channel) than the device has permits.
                for (int i = 0; i < 33; i++)
                    Assert.Equal(-1, (await aDevice.DownloadVideoAsync(99, anEnd.AddSeconds(-10), anEnd, aPath, false, 1, 554, 0)).Item1);
                // This download can start only if the 33 failures gave their permits back; its
                // handle must fall between 0 and 31.
                return (await aDevice.DownloadVideoAsync(1, anEnd.AddSeconds(-10), anEnd, aPath, false, 1, 554, 0)).Item1;
            });
            try {
                // The 15-second race keeps a stuck download from hanging the test.
                Assert.Same(aRun, await Task.WhenAny(aRun, Task.Delay(15000)));
                Assert.InRange(aRun.Result, 0, 31);
                // Progress is polled with the returned handle until it reaches 100.
                Assert.True(await global::TorraTra.Tests.TorraTra.ServerTests.Eventually(() => aDevice.GetDownloadProgress(aRun.Result, anEnd, anEnd) == 100));
                aDevice.StopDownload(aRun.Result, "");
            } finally {
                aDevice.Disconnect();
            }
        }
    }
}
