/*
 * Runs device and server view models against the recorder simulators set up by Stand and an
 * XmlReceiver that records what the server sends. Eventually and Quiet come from ServerTests. The
 * "Devices" collection keeps these tests from running in parallel with other classes in that
 * collection. Server opens a continuous Manitou connection to the receiver, and Got searches what
 * the receiver recorded. The tests cover arm and alarm reporting, Britelio clip download, wrong
 * credentials, server edit validation, an unlicensed start and health check counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DeviceLib;
using Link.Licensing;
using Link.Licensing.Extensions;
using Link.S3LoggerModule;
using Link.S3LoggerModule.Extensions;
using Microsoft.Extensions.DependencyInjection;
using ReceiverStub;
using TorraTra.Tests.DeviceLib;
using TorraTra.ViewModel;
using TorraTra.Utils;
using TorraTra.ViewModel.Periods;
using Xunit;
using static TorraTra.Tests.TorraTra.ServerTests;

namespace TorraTra.Tests.TorraTra {
    [Collection("Devices")]
    public class ViewModelTests {
        /// <summary>
        /// xUnit builds a new instance for each test, so Stand.Devices runs before every one.
        /// </summary>
        public ViewModelTests() { Stand.Devices(); }

        private static ServerViewModel Server(XmlReceiver aReceiver) {
            // Gateway id 7 is the value the edit test expects after CancelEdit; ReinitServer
            // connects with these settings, so callers can check Connected at once.
            var aServer = new ServerViewModel(ServerType.Manitou) {
                ServerAddress = aReceiver.Address, ServerPort = aReceiver.Port, ServerGatewayID = 7,
                ServerCommType = ServerCommType.Continuous
            };
            aServer.ReinitServer();
            return aServer;
        }

        /// <summary>
        /// The match is on each item's text, so any message that mentions both the device id and
        /// the code counts, wherever they appear.
        /// </summary>
        private static bool Got(XmlReceiver aReceiver, string aDevice, string aCode) =>
            aReceiver.Received.Any(d => d.ToString().Contains(aDevice) && d.ToString().Contains(aCode));

        [Fact]
        public async Task DeviceAlarmAndArmStateReachTheServer() {
            using var aReceiver = XmlReceiver.Manitou();
            ServerViewModel aServer = Server(aReceiver);
            Assert.True(aServer.Connected);
            // The test only waits after this, so constructing the view model is enough to start
            // its connection to the simulator.
            var aDevice = new DeviceViewModel("Grabador", "dev1", Stand.Host, Stand.FendatorPort, "admin", "fen", "Grupo", "",
                new PeriodViewModel(0, PeriodType.Always), 554, "");
            Assert.True(await Eventually(() => aDevice.ConnectivityLevel == Device.ConnectivityLevel.ONLINE));
            // Subscribed and rebuilt as a reconnect does, so the server hears the connection.
            aServer.SubscribeToEvents(aDevice);
            aDevice.ReinitDevice(true);
            Assert.True(await Eventually(() => Got(aReceiver, "dev1", "ONLINE")));
            // The vendor is detected from the Fendator simulator, and with the Always period the
            // device is armed.
            Assert.Equal("Fendator", aDevice.Vendor);
            Assert.True(aDevice.IsArmed);

            // The alarm goes out at once and again when the clip of channel 1 is downloaded.
            global::TorraTra.Properties.Settings.Default.EnabledAlarmAndVideoAsync = true;
            // VideoMatrix must return the same instance each time, or the channel selection set on
            // the next line would be lost.
            Assert.Same(aDevice.VideoMatrix, aDevice.VideoMatrix);
            aDevice.VideoMatrix.Items[0].ChannelsSelected[1] = true;
            HCNetSDK.CHCNetSDK.StubRaiseAlarm(0, 0, -1, -1);
            Assert.True(await Eventually(() => Got(aReceiver, "dev1", "ALRM_ON")));

            // Assigning period 1 disarms the device; Quiet is awaited before the disconnect.
            aDevice.AssignedPeriod = new PeriodViewModel(1);
            Assert.False(aDevice.IsArmed);
            await Quiet(aReceiver);
            aServer.DisconnectArcServer();
        }

        [Fact]
        public async Task BritelioAlarmDownloadsTheClipOfItsSelectedChannel() {
            // The program takes a Britelio recorder's own arm state, so the recorder is armed first.
            Device aRecorder = DeviceManager.CreateDevice(Stand.Host, Stand.BritelioPort, "1", "brit", 554);
            // The recorder is armed over its own connection, which is closed before the view model
            // connects.
            Assert.True(aRecorder.Arm());
            aRecorder.Disconnect();
            var aDevice = new DeviceViewModel("Grabador", "dev5", Stand.Host, Stand.BritelioPort, "1", "brit", "Grupo", "",
                new PeriodViewModel(0, PeriodType.Always), 554, "");
            // Waiting for IsArmed as well shows the view model took over the recorder's own arm
            // state.
            Assert.True(await Eventually(() => aDevice.ConnectivityLevel == Device.ConnectivityLevel.ONLINE && aDevice.IsArmed));
            var aClips = new List<Tuple<int, string>>();
            // The list is locked because the event and the polling in Eventually can run on
            // different threads; a null attachment list counts as empty.
            aDevice.AlarmEvent += (s, e, id) => { lock (aClips) aClips.AddRange(e.VideoAttachments ?? new List<Tuple<int, string>>()); };
            aDevice.VideoMatrix.Items[0].ChannelsSelected[1] = true;
            // This page bit on the Britelio simulator is what the test expects to raise the alarm.
            Stand.StubXO_SetPageBit(2576, 1);
            // The recorder holds the clip once its end, 10 s after the alarm, has passed.
            Assert.True(await Eventually(() => { lock (aClips) return aClips.Any(c => c.Item1 == 1); }, 60000));
            // The device is destroyed so its connection does not carry into later tests.
            aDevice.DestroyDevice();
        }

        [Fact]
        public async Task WrongPasswordShowsAsStatusAndReachesTheServer() {
            using var aReceiver = XmlReceiver.Manitou();
            ServerViewModel aServer = Server(aReceiver);
            var aDevice = new DeviceViewModel("Grabador", "dev2", Stand.Host, Stand.FendatorPort, "admin", "wrong", "Grupo", "",
                new PeriodViewModel(0, PeriodType.Always), 554, "");
            // A wrong password shows as WRONG_CREDENTIALS status, and after subscribing and
            // rebuilding the server receives WARN_ON for dev2.
            Assert.True(await Eventually(() => aDevice.Status == DeviceStatus.WRONG_CREDENTIALS));
            aServer.SubscribeToEvents(aDevice);
            aDevice.ReinitDevice(true);
            Assert.True(await Eventually(() => Got(aReceiver, "dev2", "WARN_ON")));
            await Quiet(aReceiver);
            aServer.DisconnectArcServer();
        }

        [Fact]
        public async Task ServerSettingsValidateAndAChangedEditDisconnects() {
            using var aReceiver = XmlReceiver.Manitou();
            ServerViewModel aServer = Server(aReceiver);
            Assert.True(aServer.ValidateData());
            aServer.BeginEdit();
            // Gateway id 0 fails for Manitou but passes once SBN is selected, so the rule depends
            // on the server type.
            aServer.ServerGatewayID = 0;
            Assert.False(aServer.ValidateData());
            aServer.SelectedServer = ServerType.SBN;
            Assert.True(aServer.ValidateData());
            // CancelEdit restores both fields and the connection stays up because nothing was
            // committed.
            aServer.CancelEdit();
            Assert.Equal(7, aServer.ServerGatewayID);
            Assert.Equal(ServerType.Manitou, aServer.SelectedServer);
            Assert.True(aServer.Connected);

            await Quiet(aReceiver);
            aServer.BeginEdit();
            // Committing a changed port with EndEdit leaves the server disconnected.
            aServer.ServerPort = aReceiver.Port + 1;
            aServer.EndEdit();
            Assert.False(aServer.Connected);
            aServer.DisconnectArcServer();
        }
    
        [Fact]
        public void AnUnlicensedStartRefusesEveryKeyAndStaysUnlicensed() {
            // As MainWindow builds it; Init runs only on a valid licence.
            var aServices = new ServiceCollection();
            aServices.AddLicensing();
            aServices.AddS3Logger(o => o.App = Link.S3LoggerModule.Model.Enums.Application.SDM);
            var aProvider = aServices.BuildServiceProvider();
            var aMonitor = new DeviceMonitorViewModel(aProvider.GetRequiredService<ILicenseValidator>(),
                aProvider.GetRequiredService<ILicenseKeyGenerator>(), aProvider.GetRequiredService<IS3Logger>());
            LicensingViewModel aLicensing = aMonitor.LicensingViewModel;
            // Deleting the licence file first makes ValidateLicense report a missing key whatever
            // earlier runs left.
            File.Delete(LicensingViewModel.LICENSE_FILE);
            Assert.Equal((int)LicensingViewModel.ValidationExceptionResponse.MISSING_LICENSE_KEY, aLicensing.ValidateLicense(false));
            Assert.False(aLicensing.LicenseIsValid);

            // An empty key fails at generation and a malformed one is refused as invalid, and
            // neither attempt writes a licence file.
            aLicensing.LicenseKey = "";
            Assert.Equal((int)LicensingViewModel.ValidationExceptionResponse.GENERATION_KEY_LICENSE_ERROR, aLicensing.CreateLicense());
            aLicensing.LicenseKey = "ABCD-1234-EFGH-5678";
            Assert.Equal((int)LicensingViewModel.ValidationExceptionResponse.INVALID_LICENSE_NUMBER, aLicensing.CreateLicense());
            Assert.False(aLicensing.LicenseIsValid);
            Assert.False(File.Exists(LicensingViewModel.LICENSE_FILE));
        }

        [Fact]
        public async Task HealthCheckCountsDevicesByStateAndVendor() {
            // Both devices use the same Fendator simulator, one with a wrong password, which gives
            // 2 in total, 1 connected, 1 warning and 2 under the Fendator vendor.
            var aDevices = new SynchronizedObservableCollection<DeviceViewModel> {
                new DeviceViewModel("Grabador", "dev3", Stand.Host, Stand.FendatorPort, "admin", "fen", "Grupo", "", new PeriodViewModel(0, PeriodType.Always), 554, ""),
                new DeviceViewModel("Grabador", "dev4", Stand.Host, Stand.FendatorPort, "admin", "wrong", "Grupo", "", new PeriodViewModel(0, PeriodType.Always), 554, "")
            };
            Assert.True(await Eventually(() => aDevices[0].ConnectivityLevel == Device.ConnectivityLevel.ONLINE
                && aDevices[1].Status == DeviceStatus.WRONG_CREDENTIALS));
            // A new GUID per run gives the health check a folder of its own.
            string aFolder = Path.Combine(Path.GetTempPath(), "healthcheck-" + Guid.NewGuid());
            var aHealthCheck = new HealthCheckViewModel(aFolder, new S3Logger(new Link.S3LoggerModule.Model.Configuration.S3LoggerOptions()));
            using JsonDocument aReport = JsonDocument.Parse(aHealthCheck.GenerateJSON(aDevices, DateTime.Now, "KEY"));
            JsonElement aRoot = aReport.RootElement;
            Assert.Equal(2, aRoot.GetProperty("TotalDevices").GetInt32());
            Assert.Equal(1, aRoot.GetProperty("TotalConnected").GetInt32());
            Assert.Equal(1, aRoot.GetProperty("TotalWarning").GetInt32());
            Assert.Equal("KEY", aRoot.GetProperty("LicenseNumber").GetString());
            Assert.Equal(2, aRoot.GetProperty("DevicesPerManufacturer").GetProperty(DeviceVendor.FENDATOR_STRING).GetInt32());
        }
}
}
