/*
 * Drives the alarm-centre servers (Manitou, SBN, VDM and S24) against local receivers and bare TCP
 * listeners. Each test builds a server and sets CommType to start its link. It then sends alarm or
 * status events and checks what the receiver got, along with Connected and CommType. Eventually
 * polls a condition until it holds or time runs out, and Quiet waits until the receiver's message
 * count settles; the device tests reuse Eventually. Servers are disposed in finally blocks, after
 * Quiet wherever keep-alives may still be in flight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DeviceLib;
using ReceiverStub;
using TorraTra.Model.Server;
using TorraTra.Model.Server.Manitou;
using TorraTra.Model.Server.S24;
using TorraTra.Model.Server.SBN;
using TorraTra.Model.Server.VDM;
using Xunit;

namespace TorraTra.Tests.TorraTra {
    public class ServerTests {
        /// <summary>
        /// Checks up to aMilliseconds / 50 times, 50 ms apart, stopping early once the condition
        /// holds, then returns one final check; the default 8000 allows at most 160 waits.
        /// </summary>
        public static async Task<bool> Eventually(Func<bool> aCondition, int aMilliseconds = 8000) {
            for (int i = 0; i < aMilliseconds / 50 && !aCondition(); i++)
                await Task.Delay(50);
            return aCondition();
        }

        // A server disposed while its keep-alive timer is sending crashes the process, so the
        // tests dispose only once the receiver has gone quiet.
        public static async Task Quiet(XmlReceiver aReceiver) {
            // Returns only after a 150 ms wait in which no new message arrived.
            int aCount;
            do {
                aCount = aReceiver.Received.Count;
                await Task.Delay(150);
            } while (aCount != aReceiver.Received.Count);
        }

        /// <summary>
        /// Points a server of the given kind at the receiver's address and port.
        /// </summary>
        private static ARCServer Create(string aKind, XmlReceiver aReceiver) => Create(aKind, aReceiver.Address, aReceiver.Port);

        /// <summary>
        /// Any kind other than Manitou or SBN builds a VDMServer.
        /// </summary>
        private static ARCServer Create(string aKind, string anAddress, int aPort) => aKind switch {
            "Manitou" => new ManitouServer(anAddress, aPort, 7, "T1"),
            "SBN" => new SBNServer(anAddress, aPort, 0, null, -1, true),
            _ => new VDMServer(anAddress, aPort, 0, null, -1, true),
        };

        /// <summary>
        /// The port was free when bound, and the listener is stopped so a later listener can take
        /// it.
        /// </summary>
        private static int FreePort() {
            var aListener = new TcpListener(IPAddress.Loopback, 0);
            aListener.Start();
            int aPort = ((IPEndPoint)aListener.LocalEndpoint).Port;
            aListener.Stop();
            return aPort;
        }

        [Theory]
        [InlineData("Manitou", CommType.CONTINOUS)]
        [InlineData("SBN", CommType.CONTINOUS)]
        [InlineData("VDM", CommType.DISCONTINOUS)]
        public async Task AlarmAndOnlineChangeReachTheReceiver(string aKind, CommType aMode) {
            // The receiver flag is true only for Manitou, the same choice the other receiver-based
            // tests make.
            using var aReceiver = new XmlReceiver(0, aKind == "Manitou");
            ARCServer aServer = Create(aKind, aReceiver);
            try {
                // Connected must be true right after CommType is set.
                aServer.CommType = aMode;
                Assert.True(aServer.Connected);
                // The receiver is read straight after these awaits, so both messages must have
                // arrived by then.
                await aServer.handleAlarmEvent("cam7", new List<Tuple<int, bool, int>> { Tuple.Create(3, true, 0) });
                await aServer.deviceOnlineStatusChange("cam7", Device.ConnectivityLevel.OFFLINE);
                string[] aTexts = aReceiver.Received.Select(d => d.ToString()).ToArray();
                Assert.Contains(aTexts, t => t.Contains("cam7") && t.Contains("ALRM_ON"));
                Assert.Contains(aTexts, t => t.Contains("cam7") && t.Contains("OFFLINE"));
                Assert.True(aServer.Connected);
                await Quiet(aReceiver);
            } finally {
                aServer.Dispose();
            }
        }

        [Fact]
        public async Task ContinuousLinkSendsKeepAlivesAndDisabledServerSendsNothing() {
            using var aReceiver = XmlReceiver.Manitou();
            // The final false builds a disabled server, which must send nothing, not even for an
            // alarm.
            var aServer = new ManitouServer(aReceiver.Address, aReceiver.Port, 7, "T1", -1, false);
            try {
                await aServer.handleAlarmEvent("cam7", new List<Tuple<int, bool, int>> { Tuple.Create(3, true, 0) });
                Assert.Empty(aReceiver.Received);
                // After Enabled and CommType are set, heartbeats must appear within the default
                // eight seconds.
                aServer.Enabled = true;
                aServer.CommType = CommType.CONTINOUS;
                Assert.True(await Eventually(() => aReceiver.Messages("Heartbeat").Count > 0));
                await Quiet(aReceiver);
            } finally {
                aServer.Dispose();
            }
        }

        [Theory]
        [InlineData("Manitou")]
        [InlineData("SBN")]
        [InlineData("VDM")]
        public void ReceiverDownMarksServerOffline(string aKind) {
            // Disposing the receiver at once leaves its port with no listener, so the server
            // cannot connect.
            var aReceiver = new XmlReceiver(0, aKind == "Manitou");
            aReceiver.Dispose();
            ARCServer aServer = Create(aKind, aReceiver);
            try {
                aServer.CommType = CommType.CONTINOUS;
                Assert.False(aServer.Connected);
                // A failed continuous connect must switch CommType to TIMEOUT.
                Assert.Equal(CommType.TIMEOUT, aServer.CommType);
            } finally {
                aServer.Dispose();
            }
        }

        [Fact]
        public async Task ACentreThatAcceptsButNeverAnswersTimesTheSendOutAndIsRedialled() {
            // The three kinds run in parallel, each with its own listener and server.
            await Task.WhenAll(new[] { "Manitou", "SBN", "VDM" }.Select(async aKind => {
                var aCentre = new TcpListener(IPAddress.Loopback, 0);
                aCentre.Start();
                var aLinks = new List<TcpClient>();
                _ = Task.Run(async () => {
                    // Records every accepted connection without reading or writing; Stop in the
                    // finally makes the accept throw, which ends the loop.
                    try { while (true) { TcpClient c = await aCentre.AcceptTcpClientAsync(); lock (aLinks) aLinks.Add(c); } } catch (Exception) { }
                });
                ARCServer aServer = Create(aKind, "127.0.0.1", ((IPEndPoint)aCentre.LocalEndpoint).Port);
                try {
                    aServer.CommType = CommType.CONTINOUS;
                    // The keep-alive sent on connecting gets no answer; after the retries the link is dialled again.
                    Assert.True(await Eventually(() => { lock (aLinks) return aLinks.Count >= 2; }, 40000), aKind);
                } finally {
                    aCentre.Stop();
                    lock (aLinks) aLinks.ForEach(c => c.Close());
                    await Task.Delay(1000);
                    aServer.Dispose();
                }
            }));
        }

        [Fact]
        public async Task AProbeAnsweredBeforeTheCentreFailsAgainKeepsTheCheckerProbing() {
            await Task.WhenAll(new[] { "Manitou", "SBN", "VDM" }.Select(async aKind => {
                int aPort = FreePort();
                ARCServer aServer = Create(aKind, "127.0.0.1", aPort);
                XmlReceiver aReceiver = null;
                try {
                    aServer.CommType = CommType.CONTINOUS;
                    // Nothing listens on the free port yet, so the first connect ends in TIMEOUT.
                    Assert.Equal(CommType.TIMEOUT, aServer.CommType);
                    // The centre answers the checker's probe and is gone when the link is dialled.
                    var aOnce = new TcpListener(IPAddress.Loopback, aPort);
                    aOnce.Start();
                    using (TcpClient aProbe = await aOnce.AcceptTcpClientAsync()) {
                        // The listener stops as soon as the probe is accepted, so the server's
                        // next dial to this port fails.
                        aOnce.Stop();
                        NetworkStream aStream = aProbe.GetStream();
                        await aStream.ReadAsync(new byte[4096]);
                        // The reply wraps an empty XML element between STX and ETX bytes.
                        await aStream.WriteAsync(new byte[] { 0x02, (byte)'<', (byte)'a', (byte)'/', (byte)'>', 0x03 });
                        // The second read waits for the prober to send more or close before this
                        // connection is disposed.
                        await aStream.ReadAsync(new byte[4096]);
                    }
                    // Only now does a real receiver listen on the port; within 15 seconds the
                    // server must be back to CONTINOUS and connected.
                    aReceiver = new XmlReceiver(aPort, aKind == "Manitou");
                    Assert.True(await Eventually(() => aServer.CommType == CommType.CONTINOUS && aServer.Connected, 15000), aKind);
                    await Quiet(aReceiver);
                } finally {
                    aServer.Dispose();
                    aReceiver?.Dispose();
                }
            }));
        }

        [Fact]
        public async Task ADiscontinuousSendToASBNCentreThatWentDownEnds() {
            var aReceiver = XmlReceiver.SBN();
            ARCServer aServer = Create("SBN", aReceiver);
            try {
                aServer.CommType = CommType.DISCONTINOUS;
                await Quiet(aReceiver);
                aReceiver.Dispose();
                // Running the send on its own task lets the 10-second race below catch a send that
                // never returns.
                Task aSend = Task.Run(() => aServer.handleAlarmEvent("cam7", new List<Tuple<int, bool, int>> { Tuple.Create(3, true, 0) }));
                Assert.Same(aSend, await Task.WhenAny(aSend, Task.Delay(10000)));
                // After the failed send the server must report itself not connected.
                Assert.False(aServer.Connected);
            } finally {
                aServer.Dispose();
            }
        }

        [Fact]
        public async Task S24LogsLocallyAndSendsSyslog() {
            using var aReceiver = new SyslogReceiver();
            // One new temp directory serves as both log paths.
            string aLogDir = Directory.CreateTempSubdirectory().FullName;
            var aServer = new S24Server(aReceiver.Address, aReceiver.Port, 0, aLogDir, aLogDir, true);
            try {
                aServer.CommType = CommType.CONTINOUS;
                Assert.True(aServer.Connected);
                // A17 is the raw number; it must appear in the syslog text and end the local log
                // line.
                await aServer.handleAlarmEvent("cam7", new List<Tuple<int, bool, int>> { Tuple.Create(3, true, 0) }, "A17");
                // A status change carries slot -1 and goes out as WARN_ON.
                await aServer.deviceStatusChange("cam7", Device.DeviceStatus.WRONG_CREDENTIALS);
                Assert.True(await Eventually(() => aReceiver.Received.Count == 2));
                Assert.Contains(aReceiver.Received, m => m.Contains("3:ALRM_ON - Raw No: A17"));
                Assert.Contains(aReceiver.Received, m => m.Contains("-1:WARN_ON"));
                // The local log is named by today's date in yyyyMMdd form plus _sdm.log; its lines
                // are semicolon-separated and end with device, slot, state and raw number, which
                // is empty for the status change.
                string[] aLines = File.ReadAllLines(aServer.LocalLogPath + DateTime.Now.ToString("yyyyMMdd") + "_sdm.log");
                Assert.EndsWith(";cam7;3;ALRM_ON;A17", aLines[0]);
                Assert.EndsWith(";cam7;-1;WARN_ON;", aLines[1]);
            } finally {
                aServer.Dispose();
            }
        }
    }
}
