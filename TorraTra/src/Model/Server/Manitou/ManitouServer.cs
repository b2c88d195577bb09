/*
 * Turns recorder events (status, online state, arming, alarms, disk errors, video loss, masking,
 * motion, line crossing, region entry and exit, intrusion) into Packet messages of Signal entries,
 * some with an image file attached, and sends each one over TCP framed between STX and ETX bytes.
 * Every send goes through sendToServerAsync, which holds theNetSem, retries and waits for a reply.
 * The CommType setter owns the link state: it rebuilds the client and starts either a heartbeat
 * timer (CONTINOUS) or a test timer (DISCONTINOUS). On failure the mode drops to TIMEOUT and a
 * checker timer probes the server until it answers, then restores the mode kept in auxCommType.
 */
extern alias SDM;
using SDM::SDM;
using static DeviceLib.Device;
using TorraTra.Model.Server.Manitou.XML;
using TorraTra.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace TorraTra.Model.Server.Manitou
{
    /// <summary>
    /// Implements a Manitou Server
    /// </summary>
    public sealed class ManitouServer : ARCServer
    {
        /// <summary>
        /// Fires sendHeartbeatAsync while in CONTINOUS mode. The CommType setter creates it, and it
        /// is disposed on every mode change, on a failed connect and in Dispose.
        /// </summary>
        private Timer heartbeatTimer;
        /// <summary>
        /// Fires sendTestMessageAsync every TestFrequency milliseconds while in DISCONTINOUS mode.
        /// It has the same lifecycle as heartbeatTimer, so once the setter finishes at most one of
        /// the two timers exists.
        /// </summary>
        private Timer testTimer;
        /// <summary>
        /// Backing field for CommType. The finally block in sendToServerAsync and the catch block
        /// of the setter read or write it directly, bypassing the setter's reconnect logic.
        /// </summary>
        private CommType commType;
        /// <summary>
        /// ASCII STX. Every outgoing buffer is laid out as STX, the serialized message bytes, then
        /// ETX, so a 100-byte message goes out as 102 bytes.
        /// </summary>
        private static readonly byte START_OF_TEXT = 0x02;
        /// <summary>
        /// ASCII ETX closing each frame; it is written into the last byte of the buffer after the
        /// message bytes are copied in.
        /// </summary>
        private static readonly byte END_OF_TEXT = 0x03;

        /// <summary>
        /// Assigning a value different from the current one closes the existing connection and
        /// timers and reconnects in the new mode. Assigning the current value does nothing at all,
        /// so it never forces a reconnect.
        /// </summary>
        public override CommType CommType
        {
            get
            {
                return commType;
            }

            set
            {
                if (value != commType)
                {
                    // The first value assigned while auxCommType is NONE becomes the mode that
                    // later TIMEOUT requests and the checker callback return to. If that first
                    // value is TIMEOUT, neither connect branch below runs.
                    commType = value;

                    //NSM-3250 - #H1169 ARC Manitou SDM Error in CommType Value

                    //if auxCommType is not set, set it to current config
                    if (auxCommType == CommType.NONE)
                    {
                        //save commType to local variable
                        auxCommType = commType;
                    }
                    //if type is timeout on initialize, set to configured commtype (either CONTINUOUS OR DISCONTINUOUS)
                    else if (commType == CommType.TIMEOUT)
                    {
                        // A request for TIMEOUT is turned back into the configured mode, so the
                        // code below tries to reconnect at once, and only the catch block leaves
                        // the field at TIMEOUT. Example: the configured mode is CONTINOUS and
                        // sendToServerAsync assigns TIMEOUT. The field becomes CONTINOUS and a new
                        // client and heartbeat timer are made if the connect succeeds; otherwise
                        // the checker timer is started.
                        commType = auxCommType;
                    }

                    // Old timers and the old client are released before the new mode's ones are
                    // created, so a successful mode change never leaves two keepalive timers
                    // running.
                    try
                    {
                        if (heartbeatTimer != null)
                        {
                            heartbeatTimer.Dispose();
                            heartbeatTimer = null;
                        }
                        if (testTimer != null)
                        {
                            testTimer.Dispose();
                            testTimer = null;
                        }
                        // The checker timer is stopped here too, which is how a successful switch
                        // out of TIMEOUT ends the periodic probing started in the catch block.
                        if (theTcpClientConnectionServerCheckerTimer != null)
                        {
                            theTcpClientConnectionServerCheckerTimer.Dispose();
                            theTcpClientConnectionServerCheckerTimer = null;
                        }
                        if (TcpClient != null)
                        {
                            TcpClient.Close();
                        }

                        if (commType == CommType.CONTINOUS)
                        {
                            // The TcpClient constructor connects synchronously. A refused or
                            // unreachable server throws here and lands in the catch block, which
                            // switches to TIMEOUT.
                            TcpClient = new TcpClient(Address, Port);
                            TcpClient.ReceiveTimeout = ACK_TIMEOUT_MS;
                            if (TcpClient != null)
                            {
                                if (heartbeatTimer == null)
                                {
                                    // A due time of 0 sends the first heartbeat immediately, then
                                    // one every KEEPALIVE_PERIOD milliseconds on this open
                                    // connection.
                                    heartbeatTimer = new Timer(async s => await sendHeartbeatAsync(), null, 0, KEEPALIVE_PERIOD);
                                }
                            }
                            // Connected is raised only after the connect succeeded and the timer
                            // exists. sendToServerAsync keeps reusing this client while Connected
                            // stays true.
                            Connected = true;
                        }
                        else if (commType == CommType.DISCONTINOUS)
                        {
                            // The using block disposes the client when the block ends, so in
                            // DISCONTINOUS mode this connect only proves the server is reachable;
                            // sendToServerAsync opens a fresh client for every message.
                            using (TcpClient = new TcpClient(Address, Port))
                            {
                                if (TcpClient != null)
                                {
                                    if (testTimer == null)
                                    {
                                        // A due time of 0 sends a test message right away, then
                                        // one every TestFrequency milliseconds, each over its own
                                        // short connection opened by sendToServerAsync.
                                        testTimer = new Timer(async s => await sendTestMessageAsync(), null, 0, TestFrequency);
                                    }
                                }
                                Connected = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Same teardown as at the start of the try block, repeated because the
                        // failure may have happened after a timer was already created.
                        if (testTimer != null)
                        {
                            testTimer.Dispose();
                            testTimer = null;
                        }
                        if (heartbeatTimer != null)
                        {
                            heartbeatTimer.Dispose();
                            heartbeatTimer = null;
                        }
                        if (theTcpClientConnectionServerCheckerTimer != null)
                        {
                            theTcpClientConnectionServerCheckerTimer.Dispose();
                            theTcpClientConnectionServerCheckerTimer = null;
                        }
                        if (TcpClient != null)
                        {
                            TcpClient.Close();
                        }
                        // Written to the field rather than through the setter, so this does not
                        // start another reconnect attempt; from here the checker timer below owns
                        // recovery.
                        commType = CommType.TIMEOUT;
                        // Runs ServerConnectionCheckerTimerCallback every CHECK_SERVER_TIMER
                        // milliseconds, the first time after one full period.
                        theTcpClientConnectionServerCheckerTimer = new Timer(ServerConnectionCheckerTimerCallback, null, CHECK_SERVER_TIMER, CHECK_SERVER_TIMER);

                        // Logged only on the transition from connected to disconnected, so
                        // repeated failed reconnects while already offline stay silent.
                        if (Connected)
                        {
                            SDMLogger.Error("CRA Manitou", e.StackTrace);
                        }
                        Connected = false;
                    }
                }
            }
        }

        /// <summary>
        /// Probes the server while in TIMEOUT by sending one test packet on a throwaway connection
        /// that is separate from TcpClient. Any reply restores the configured mode through the
        /// CommType setter, which reconnects and restarts the matching keepalive timer. A failed
        /// probe only lowers Connected, and the timer tries again next period.
        /// </summary>
        protected override void ServerConnectionCheckerTimerCallback(object aMessage)
        {
            try
            {
                // Built and framed like the packets from sendTestMessageAsync, but written
                // directly rather than through sendToServerAsync, so it neither takes theNetSem
                // nor uses the retry loop.
                var packet = new Packet(TestID, GatewayID);
                packet.addSignal(new Signal(Signal.EVCODE_TEST));
                var messageData = packet.serialize();

                var buffer = new byte[messageData.Length + 2];
                buffer[0] = START_OF_TEXT;
                Buffer.BlockCopy(messageData, 0, buffer, 1, messageData.Length);
                buffer[buffer.Length - 1] = END_OF_TEXT;

                using TcpClient testTcpClient = new TcpClient(Address, Port);

                // With a 3000 ms receive timeout, a server that accepts the connection but never
                // answers makes Read throw, and the catch block treats that as offline.
                testTcpClient.ReceiveTimeout = 3000;
                var serverStream = testTcpClient.GetStream();
                serverStream.Write(buffer, 0, buffer.Length);
                var recvBuffer = new byte[215];
                // The reply's content is not inspected. Any return from Read counts as success,
                // including zero bytes from a closed connection.
                serverStream.Read(recvBuffer, 0, recvBuffer.Length);

                //NSM-3250 - #H1169 ARC Manitou SDM Error in CommType Value
                this.CommType = auxCommType;

                // The setter above disposes and clears this field when the mode actually changes.
                // When its reconnect failed, it is back in TIMEOUT with a new checker timer, which
                // must keep probing, so this only acts once the link is up again.
                if (commType != CommType.TIMEOUT && theTcpClientConnectionServerCheckerTimer != null)
                {
                    theTcpClientConnectionServerCheckerTimer.Dispose();
                }
                serverStream.Close();
                testTcpClient.Close();

                Connected = commType != CommType.TIMEOUT;
            }
            catch (Exception e)
            {
                // The warning is written only on the transition to offline, so a server that stays
                // down does not log once per CHECK_SERVER_TIMER period.
                if (Connected)
                {
                    SDMLogger.Warning("CRA Manitou", string.Format("MANITOU SERVER {0}:{1} IS OFFLINE. EXCEPTION {2}", Address, Port, e.StackTrace));
                }
                Connected = false;
            }
        }

        /// <summary>
        /// Adds no setup beyond the base constructor. Connections in this class are opened only by
        /// the CommType setter, sendToServerAsync and the checker callback.
        /// </summary>
        public ManitouServer(string anAddress, int aPort, int aLineNumber, string aTestID = "0", int aTestFrequency = -1, bool anIsEnabled = true)
            : base(anAddress, aPort, aLineNumber, aTestID, aTestFrequency, anIsEnabled, false)
        {

        }

        /// <summary>
        /// Maps WRONG_CREDENTIALS, ACCOUNT_BLOCKED and MAX_USERS to one warning-on signal and EVERYTHING_OK to warning-off. Any
        /// other status builds a packet but sends nothing, which isStatusChanged tracks. Example:
        /// ACCOUNT_BLOCKED sends EVCODE_DEVICE_WARN_ON, and a later EVERYTHING_OK sends EVCODE_DEVICE_WARN_OFF.
        /// </summary>
        public override async Task deviceStatusChange(string deviceID, DeviceStatus status, string alarmUniqueID = null)
        {
            var isStatusChanged = false;
            // As in every event handler here, nothing is built or sent while Enabled is false.
            if (Enabled)
            {
                var messageModel = new Packet(deviceID, GatewayID);

                switch (status)
                {
                    case DeviceStatus.WRONG_CREDENTIALS:
                    case DeviceStatus.ACCOUNT_BLOCKED:
                    case DeviceStatus.MAX_USERS:
                        messageModel.addSignal(new Signal(Signal.EVCODE_DEVICE_WARN_ON));
                        isStatusChanged = true;
                        break;
                    case DeviceStatus.EVERYTHING_OK:
                        messageModel.addSignal(new Signal(Signal.EVCODE_DEVICE_WARN_OFF));
                        isStatusChanged = true;
                        break;
                }
                if (isStatusChanged)
                {
                    await sendToServerAsync(messageModel);
                }
            }
        }

        /// <summary>
        /// Only ONLINE is reported as online. Every other ConnectivityLevel value is sent as
        /// EVCODE_DEVICE_OFFLINE.
        /// </summary>
        public override async Task deviceOnlineStatusChange(string aDeviceID, ConnectivityLevel aConnectivityLevel, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                var aMessageModel = new Packet(aDeviceID, GatewayID);
                switch (aConnectivityLevel)
                {
                    case ConnectivityLevel.ONLINE:
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_DEVICE_ONLINE));
                        break;
                    default:
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_DEVICE_OFFLINE));
                        break;
                }
                await sendToServerAsync(aMessageModel);
            }
        }

        /// <summary>
        /// The signal carries armed.ToString(), that is "True" or "False", alongside the separate
        /// on or off event code and the alarm id.
        /// </summary>
        public override async Task handleArmedEvent(string aDeviceID, bool armed, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                var messageModel = new Packet(aDeviceID, GatewayID);

                if (armed)
                {
                    messageModel.addSignal(new Signal(Signal.EVCODE_ARMED_ON, armed.ToString(), alarmUniqueID));
                }
                else
                {
                    messageModel.addSignal(new Signal(Signal.EVCODE_ARMED_OFF, armed.ToString(), alarmUniqueID));
                }
                await sendToServerAsync(messageModel);
            }
        }

        /// <summary>
        /// Builds one packet with one signal per change: Item2 picks ALARM_ON or ALARM_OFF, and
        /// Item1 as text is the signal's second argument; Item3 is not read. Example:
        /// [(3,true,0),(5,false,0)] sends one packet holding ALARM_ON "3" and ALARM_OFF "5". An
        /// empty changeset still sends a packet with no signals.
        /// </summary>
        public override async Task handleAlarmEvent(string aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                var messageModel = new Packet(aDeviceID, GatewayID);
                foreach (var change in aChangeset)
                {
                    if (change.Item2)
                    {
                        messageModel.addSignal(new Signal(Signal.EVCODE_ALARM_ON, change.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        messageModel.addSignal(new Signal(Signal.EVCODE_ALARM_OFF, change.Item1.ToString(), alarmUniqueID));
                    }
                }
                await sendToServerAsync(messageModel);
            }
        }

        /// <summary>
        /// Sends one packet per attachment rather than one for the whole change. aChange supplies
        /// only the on or off state; the number in each signal comes from the attachment's Item1,
        /// and the image comes from the file path in its Item2. An empty attachment list sends
        /// nothing.
        /// </summary>
        public override async Task handleAlarmEvent(string aDeviceID, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                foreach (var attachment in aVideoAttachments)
                {
                    var messageModel = new Packet(aDeviceID, GatewayID);

                    if (aChange.Item2)
                    {
                        messageModel.addSignal(new Signal(Signal.EVCODE_ALARM_ON, attachment.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        messageModel.addSignal(new Signal(Signal.EVCODE_ALARM_OFF, attachment.Item1.ToString(), alarmUniqueID));
                    }

                    try
                    {
                        // A missing file is not an error; the packet goes out with the signal
                        // only.
                        if (File.Exists(attachment.Item2))
                        {
                            var binaryData = File.ReadAllBytes(attachment.Item2);

                            // Example: a path ending in snap.jpg becomes a Binary of type "jpg".
                            // An empty file adds no attachment but is still deleted below.
                            if (binaryData.Length != 0)
                            {
                                messageModel.addBinaryData(new Binary(Path.GetExtension(attachment.Item2).Replace(".", ""), binaryData));
                            }
                            // The file is removed after reading, so callers cannot rely on it
                            // existing afterwards. If reading throws, this line is skipped and the
                            // file stays on disk.
                            File.Delete(attachment.Item2);
                        }
                    }
                    catch (IOException e)
                    {
                        // Read or delete failures are only logged. The packet below is still sent,
                        // and it lacks the image only if the read itself failed.
                        SDMLogger.Error("CRA Manitou", e.StackTrace);
                    }
                    await sendToServerAsync(messageModel);
                }
            }
        }

        /// <summary>
        /// Same shape as the changeset alarm handler but with the HDD_ERROR codes. alarmUniqueID is
        /// not passed to these signals, so each carries only the Item1 text.
        /// </summary>
        public override async Task handleHardDiskEvent(string aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                var messageModel = new Packet(aDeviceID, GatewayID);
                foreach (var change in aChangeset)
                {
                    if (change.Item2)
                    {
                        messageModel.addSignal(new Signal(Signal.EVCODE_HDD_ERROR_ON, change.Item1.ToString()));
                    }
                    else
                    {
                        messageModel.addSignal(new Signal(Signal.EVCODE_HDD_ERROR_OFF, change.Item1.ToString()));
                    }
                }
                await sendToServerAsync(messageModel);
            }
        }

        /// <summary>
        /// One packet per call, with VIDEO_LOSS_ON or VIDEO_LOSS_OFF for each change chosen by
        /// Item2 and numbered by Item1.
        /// </summary>
        public override async Task handleVideoLossEvent(string aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                var aMessageModel = new Packet(aDeviceID, GatewayID);
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    if (change.Item2)
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_VIDEO_LOSS_ON, change.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_VIDEO_LOSS_OFF, change.Item1.ToString(), alarmUniqueID));
                    }
                }
                await sendToServerAsync(aMessageModel);
            }
        }

        /// <summary>
        /// Same pattern as the video loss handler, using the masking on and off codes.
        /// </summary>
        public override async Task handleVideoMaskingEvent(string aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                var aMessageModel = new Packet(aDeviceID, GatewayID);
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    if (change.Item2)
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_VIDEO_MASK_ON, change.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_VIDEO_MASK_OFF, change.Item1.ToString(), alarmUniqueID));
                    }
                }
                await sendToServerAsync(aMessageModel);
            }
        }

        /// <summary>
        /// Attachment variant of the masking handler. It sends one packet per file with the on or
        /// off masking signal chosen by aChange.Item2 and numbered by the attachment's Item1; file
        /// handling matches the alarm variant.
        /// </summary>
        public override async Task handleVideoMaskingEvent(string aDeviceID, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                foreach (var attachment in aVideoAttachments)
                {
                    var messageModel = new Packet(aDeviceID, GatewayID);

                    if (aChange.Item2)
                    {
                        messageModel.addSignal(new Signal(Signal.EVCODE_VIDEO_MASK_ON, attachment.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        messageModel.addSignal(new Signal(Signal.EVCODE_VIDEO_MASK_OFF, attachment.Item1.ToString(), alarmUniqueID));
                    }

                    try
                    {
                        if (File.Exists(attachment.Item2))
                        {
                            var binaryData = File.ReadAllBytes(attachment.Item2);
                            if (binaryData.Length != 0)
                            {
                                messageModel.addBinaryData(new Binary(Path.GetExtension(attachment.Item2).Replace(".", ""), binaryData));
                            }
                            File.Delete(attachment.Item2);
                        }
                    }
                    catch (IOException e)
                    {
                        SDMLogger.Error("CRA Manitou", e.StackTrace);
                    }
                    await sendToServerAsync(messageModel);
                }
            }
        }

        /// <summary>
        /// Every change is reported as MOVEMENT_DETECTED_ON. Item2 is never read, so the end of
        /// motion produces the same signal as its start.
        /// </summary>
        public override async Task handleMotionDetectionEvent(string aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                var aMessageModel = new Packet(aDeviceID, GatewayID);
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    aMessageModel.addSignal(new Signal(Signal.EVCODE_MOVEMENT_DETECTED_ON, change.Item1.ToString(), alarmUniqueID));
                }
                await sendToServerAsync(aMessageModel);
            }
        }

        /// <summary>
        /// Per-attachment motion packets. As in the changeset variant only the detected-on code is
        /// sent, so aChange is not read at all.
        /// </summary>
        public override async Task handleMotionDetectionEvent(string aDeviceID, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                foreach (var attachment in aVideoAttachments)
               {
                    var messageModel = new Packet(aDeviceID, GatewayID);
                    messageModel.addSignal(new Signal(Signal.EVCODE_MOVEMENT_DETECTED_ON, attachment.Item1.ToString(), alarmUniqueID));

                    try
                    {
                        if (File.Exists(attachment.Item2))
                        {
                            var binaryData = File.ReadAllBytes(attachment.Item2);
                            if (binaryData.Length != 0)
                            {
                                messageModel.addBinaryData(new Binary(Path.GetExtension(attachment.Item2).Replace(".", ""), binaryData));
                            }
                            File.Delete(attachment.Item2);
                        }
                    }
                    catch (IOException e)
                    {
                        SDMLogger.Error("CRA Manitou", e.StackTrace);
                    }
                    await sendToServerAsync(messageModel);
                }
            }
        }

        /// <summary>
        /// Both branches add EVCODE_LINE_CROSSING, so the server receives the same code whether
        /// Item2 is true or false; only Item1 and the alarm id vary between signals.
        /// </summary>
        public override async Task handleLineCrossingEvent(string aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                var aMessageModel = new Packet(aDeviceID, GatewayID);
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    if (change.Item2)
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_LINE_CROSSING, change.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_LINE_CROSSING, change.Item1.ToString(), alarmUniqueID));
                    }
                }
                await sendToServerAsync(aMessageModel);
            }
        }

        /// <summary>
        /// Per-attachment line crossing packets. aChange.Item2 makes no difference to the code
        /// sent, and file handling matches the alarm variant.
        /// </summary>
        public override async Task handleLineCrossingEvent(string aDeviceID, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                foreach (var attachment in aVideoAttachments)
                {
                    var aMessageModel = new Packet(aDeviceID, GatewayID);
                    if (aChange.Item2)
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_LINE_CROSSING, attachment.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_LINE_CROSSING, attachment.Item1.ToString(), alarmUniqueID));
                    }

                    try
                    {
                        if (File.Exists(attachment.Item2))
                        {
                            var binaryData = File.ReadAllBytes(attachment.Item2);
                            if (binaryData.Length != 0)
                            {
                                aMessageModel.addBinaryData(new Binary(Path.GetExtension(attachment.Item2).Replace(".", ""), binaryData));
                            }
                            File.Delete(attachment.Item2);
                        }
                    }
                    catch (IOException e)
                    {
                        SDMLogger.Error("CRA Manitou", e.StackTrace);
                    }
                    await sendToServerAsync(aMessageModel);
                }
            }
        }

        /// <summary>
        /// As in the line crossing handler, both branches use EVCODE_EXIT_REGION, with one signal
        /// per change numbered by Item1.
        /// </summary>
        public override async Task handleExitRegionEvent(string aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                var aMessageModel = new Packet(aDeviceID, GatewayID);
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    if (change.Item2)
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_EXIT_REGION, change.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_EXIT_REGION, change.Item1.ToString(), alarmUniqueID));
                    }
                }
                await sendToServerAsync(aMessageModel);
            }
        }

        /// <summary>
        /// Per-attachment exit region packets, with the same read, attach and delete steps as the
        /// alarm variant.
        /// </summary>
        public override async Task handleExitRegionEvent(string aDeviceID, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                foreach (var attachment in aVideoAttachments)
                {
                    var aMessageModel = new Packet(aDeviceID, GatewayID);
                    if (aChange.Item2)
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_EXIT_REGION, attachment.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_EXIT_REGION, attachment.Item1.ToString(), alarmUniqueID));
                    }

                    try
                    {
                        if (File.Exists(attachment.Item2))
                        {
                            var binaryData = File.ReadAllBytes(attachment.Item2);
                            if (binaryData.Length != 0)
                            {
                                aMessageModel.addBinaryData(new Binary(Path.GetExtension(attachment.Item2).Replace(".", ""), binaryData));
                            }
                            File.Delete(attachment.Item2);
                        }
                    }
                    catch (IOException e)
                    {
                        SDMLogger.Error("CRA Manitou", e.StackTrace);
                    }
                    await sendToServerAsync(aMessageModel);
                }
            }
        }

        /// <summary>
        /// One EVCODE_ENTER_REGION signal per change, whatever the value of Item2.
        /// </summary>
        public override async Task handleEnterRegionEvent(string aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                var aMessageModel = new Packet(aDeviceID, GatewayID);
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    if (change.Item2)
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_ENTER_REGION, change.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_ENTER_REGION, change.Item1.ToString(), alarmUniqueID));
                    }
                }
                await sendToServerAsync(aMessageModel);
            }
        }

        /// <summary>
        /// Per-attachment enter region packets, one per file; the code sent does not depend on
        /// aChange.Item2.
        /// </summary>
        public override async Task handleEnterRegionEvent(string aDeviceID, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                foreach (var attachment in aVideoAttachments)
                {
                    var aMessageModel = new Packet(aDeviceID, GatewayID);
                    if (aChange.Item2)
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_ENTER_REGION, attachment.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_ENTER_REGION, attachment.Item1.ToString(), alarmUniqueID));
                    }

                    try
                    {
                        if (File.Exists(attachment.Item2))
                        {
                            var binaryData = File.ReadAllBytes(attachment.Item2);
                            if (binaryData.Length != 0)
                            {
                                aMessageModel.addBinaryData(new Binary(Path.GetExtension(attachment.Item2).Replace(".", ""), binaryData));
                            }
                            File.Delete(attachment.Item2);
                        }
                    }
                    catch (IOException e)
                    {
                        SDMLogger.Error("CRA Manitou", e.StackTrace);
                    }
                    await sendToServerAsync(aMessageModel);
                }
            }
        }

        /// <summary>
        /// One EVCODE_INTRUSION signal per change, whatever the value of Item2.
        /// </summary>
        public override async Task handleIntrusionEvent(string aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                var aMessageModel = new Packet(aDeviceID, GatewayID);
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    if (change.Item2)
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_INTRUSION, change.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_INTRUSION, change.Item1.ToString(), alarmUniqueID));
                    }
                }
                await sendToServerAsync(aMessageModel);
            }
        }

        /// <summary>
        /// Per-attachment intrusion packets, with the same file handling as the other attachment
        /// variants.
        /// </summary>
        public override async Task handleIntrusionEvent(string aDeviceID, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                foreach (var attachment in aVideoAttachments)
                {
                    var aMessageModel = new Packet(aDeviceID, GatewayID);
                    if (aChange.Item2)
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_INTRUSION, attachment.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        aMessageModel.addSignal(new Signal(Signal.EVCODE_INTRUSION, attachment.Item1.ToString(), alarmUniqueID));
                    }

                    try
                    {
                        if (File.Exists(attachment.Item2))
                        {
                            var binaryData = File.ReadAllBytes(attachment.Item2);
                            if (binaryData.Length != 0)
                            {
                                aMessageModel.addBinaryData(new Binary(Path.GetExtension(attachment.Item2).Replace(".", ""), binaryData));
                            }
                            File.Delete(attachment.Item2);
                        }
                    }
                    catch (IOException e)
                    {
                        SDMLogger.Error("CRA Manitou", e.StackTrace);
                    }
                    await sendToServerAsync(aMessageModel);
                }
            }
        }

        /// <summary>
        /// Timer callback for DISCONTINOUS mode. keepAliveRunning, shared with sendHeartbeatAsync,
        /// is a one-slot guard: CompareExchange moves it from 0 to 1 only when no keepalive send is
        /// in progress. A tick that arrives while the previous test message is still waiting for
        /// theNetSem or a reply is therefore dropped rather than queued.
        /// </summary>
        private async Task sendTestMessageAsync()
        {
            if (Enabled && Interlocked.CompareExchange(ref keepAliveRunning, 1, 0) == 0)
            {
                try
                {
                    // The packet is addressed with TestID where the event handlers use a device
                    // id, the same id the checker callback uses for its probe.
                    var aMessageModel = new Packet(TestID, GatewayID);
                    aMessageModel.addSignal(new Signal(Signal.EVCODE_TEST));
                    await sendToServerAsync(aMessageModel);
                }
                finally
                {
                    // Reset in finally so that an exception from the send cannot leave the guard
                    // at 1 and block every later tick.
                    Interlocked.Exchange(ref keepAliveRunning, 0);
                }
            }
        }

        /// <summary>
        /// CONTINOUS-mode counterpart of sendTestMessageAsync. It sends a Heartbeat built with no
        /// arguments over the open connection, under the same keepAliveRunning guard.
        /// </summary>
        private async Task sendHeartbeatAsync()
        {
            if (Enabled && Interlocked.CompareExchange(ref keepAliveRunning, 1, 0) == 0)
            {
                try
                {
                    Heartbeat aMessageModel = new Heartbeat();

                    await sendToServerAsync(aMessageModel);
                }
                finally
                {
                    Interlocked.Exchange(ref keepAliveRunning, 0);
                }
            }
        }

        /// <summary>
        /// Frames the message, sends it and waits for an answer, holding theNetSem for the whole
        /// exchange so calls to this method never interleave on the socket. The inner loop retries
        /// the write and read up to MAX_RETRIES times on I/O errors; a failed connect ends the send.
        /// Once the retries are used up, the mode is switched to TIMEOUT and the method returns.
        /// </summary>
        private async Task sendToServerAsync(Message aMessage)
        {
            // Framing happens before the semaphore is taken, so only the network exchange is
            // serialized between callers.
            var aMessageData = aMessage.serialize();

            var aTmpMessageData = new byte[aMessageData.Length + 2];
            aTmpMessageData[0] = START_OF_TEXT;
            Buffer.BlockCopy(aMessageData, 0, aTmpMessageData, 1, aMessageData.Length);
            aTmpMessageData[aTmpMessageData.Length - 1] = END_OF_TEXT;

            try
            {
                // take the network semaphore prior to sending event
                await theNetSem.WaitAsync();

                // anIsRejected stays true only while the connect is refused or the retries keep
                // failing. anIsTimeout ends the outer loop once the mode has been switched to
                // TIMEOUT or the connect failed.
                bool anIsRejected = true;
                bool anIsTimeout = false;
                while (anIsRejected && !anIsTimeout)
                {
                    try
                    {
                        bool anIsResponseReceived = false;
                        // Reset on every pass of the outer loop.
                        int aNumberRetries = 0;
                        while (!anIsResponseReceived && aNumberRetries < MAX_RETRIES)
                        {
                            // DISCONTINOUS dials a new connection for every attempt. CONTINOUS
                            // reuses the open client unless it is null or Connected has dropped.
                            // In TIMEOUT neither condition holds, and the existing client is used
                            // as it is.
                            if ((this.CommType == CommType.DISCONTINOUS) ||
                                (this.CommType == CommType.CONTINOUS && (TcpClient == null || !Connected)))
                            {
                                // A connect failure here throws SocketException, which bypasses
                                // the inner catches and is handled by the outer catch below.
                                TcpClient = new TcpClient(Address, Port);
                                TcpClient.ReceiveTimeout = ACK_TIMEOUT_MS;
                            }
                            // Cleared before each attempt and set again by the catches below, so
                            // after the loop it reflects only the last attempt.
                            anIsRejected = false;
                            try
                            {
                                await TcpClient.GetStream().WriteAsync(aTmpMessageData, 0, aTmpMessageData.Length);
                                var aRecvBuffer = new byte[512];
                                // A single read of up to 512 bytes is taken as the whole answer. It is
                                // a blocking read, since only that one honours ReceiveTimeout: a
                                // server that never answers makes it throw IOException.
                                var aLength = TcpClient.GetStream().Read(aRecvBuffer, 0, aRecvBuffer.Length);
                                // Any completed read counts as an answer, even zero bytes from a
                                // closed connection. The reply is not checked for acceptance.
                                anIsResponseReceived = true;
                                // Strips the first and last byte as framing. Example: a 40-byte
                                // reply yields a 38-byte body copied from index 1. Replies of two
                                // bytes or fewer are not parsed.
                                if (aLength > 2)
                                {
                                    var aAnswerBuffer = new byte[aLength - 2];
                                    Buffer.BlockCopy(aRecvBuffer, 1, aAnswerBuffer, 0, aAnswerBuffer.Length);
                                    try
                                    {
                                        // The body is decoded as ASCII and the parsed document is
                                        // discarded. Parsing only detects a malformed answer,
                                        // which is logged without causing a retry.
                                        XDocument.Parse(System.Text.Encoding.ASCII.GetString(aAnswerBuffer));
                                    }
                                    catch (XmlException e)
                                    {
                                        SDMLogger.Error("CRA Manitou", e.StackTrace);
                                    }
                                }

                            }
                            //NSM-424 We need to catch potential errors regarding network communication
                            catch (System.InvalidOperationException e)
                            {
                                // A network error counts as one failed attempt and loops back. In
                                // CONTINOUS mode the same client is tried again, because Connected
                                // is not lowered inside this loop.
                                anIsRejected = true;
                                aNumberRetries++;
                                SDMLogger.Error("CRA Manitou", e.StackTrace);
                                SDMLogger.Error("CRA Manitou", e.Message);
                                SDMLogger.Error("CRA Manitou", "InvalidOperationException");
                            }
                            catch (IOException e)
                            {
                                anIsRejected = true;
                                aNumberRetries++;
                                SDMLogger.Error("CRA Manitou", e.StackTrace);
                                SDMLogger.Error("CRA Manitou", e.Message);
                                SDMLogger.Error("CRA Manitou", "IOException");
                            }
                            finally
                            {
                                // In DISCONTINOUS mode the connection is closed after each
                                // attempt, whether the attempt succeeded or failed.
                                if (commType == CommType.DISCONTINOUS)
                                {
                                    TcpClient.Close();
                                }
                            }
                        }
                        // Reached with anIsRejected still true only after MAX_RETRIES failed
                        // attempts, since any completed read clears it.
                        if (anIsRejected)
                        {
                            // Logs once, on the transition to offline, as elsewhere in this class.
                            if (Connected)
                            {
                                SDMLogger.Info("CRA Manitou", Resources.MessageConectionToServerFailed);
                            }
                            Connected = !anIsRejected;
                            //NSM-3250
                            this.CommType = CommType.TIMEOUT;
                            // The TIMEOUT assignment above goes through the setter, which retries
                            // the configured mode at once and falls back to the checker timer if
                            // that connect fails. Either way, this message is not sent again.
                            anIsTimeout = true;
                        }
                    }
                    catch (System.Net.Sockets.SocketException e)
                    {
                        // WSAECONNREFUSED keeps anIsRejected true, so Connected drops. Like any
                        // other socket error it ends the loop without another attempt.
                        anIsRejected = e.ErrorCode == WSAECONNREFUSED;
                        anIsTimeout = true;
                        SDMLogger.Error("CRA Manitou", e.StackTrace);
                    }
                    //This can catch a write error when we close the connection on discontinuous mode (shortly after receiving a message).
                    catch (IOException e)
                    {
                        SDMLogger.Error("CRA Manitou", e.StackTrace);
                    }
                    finally
                    {
                        // Runs after every outer pass, so Connected matches the last pass: false
                        // after a refused connect or exhausted retries, true otherwise.
                        Connected = !anIsRejected;
                    }
                }
            }
            finally
            {
                // Released in finally so that one failed send cannot block every later event and
                // keepalive.
                theNetSem.Release();
            }
        }

        /// <summary>
        /// Releases the unmanaged resources used by the ManitouServer and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                // Only the heartbeat and test timers are released in this override before the base
                // implementation is called; the checker timer and TcpClient are not touched here.
                if (disposing)
                {
                    if (heartbeatTimer != null)
                    {
                        heartbeatTimer.Dispose();
                        heartbeatTimer = null;
                    }
                    if (testTimer != null)
                    {
                        testTimer.Dispose();
                        testTimer = null;
                    }
                }

                // Call base class implementation.
                base.Dispose(true);
            }
        }
    }
}
