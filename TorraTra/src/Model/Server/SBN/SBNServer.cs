/*
 * Turns device status, arming, alarm and video-analytics notifications into XML documents and
 * writes them over TCP to the receiving centre, waiting for one reply per document. Every handler
 * does nothing when Enabled is false. Otherwise it builds one Document whose events all share an
 * ID derived from the alarm GUID, and hands it to sendToServerAsync. That method serialises sends
 * through theNetSem, retries up to MAX_RETRIES times and, in discontinuous mode, opens a fresh
 * connection for each attempt. The CommType setter owns the link: it reconnects and starts the
 * keep-alive timer, or switches to TIMEOUT and starts a checker timer that restores the remembered
 * mode once the centre answers again.
 */
using TorraTra.Model.Server.SBN.XML;
using TorraTra.Properties;

using SDM;

// .Net BCL
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// Third Party
using static DeviceLib.Device;
using System.Xml;
using System.Xml.Linq;

namespace TorraTra.Model.Server.SBN
{
    /// <summary>
    /// This class packs the alarm messages into XML documents and transfers them to a CRA device using the SBN protocol.
    /// </summary>
    sealed public class SBNServer : ARCServer
    {
        /// <summary>
        /// Fires sendKeepAliveAsync at once and then every KEEPALIVE_PERIOD ms while a mode is
        /// active. It is disposed on every mode change, on connection failure and in Dispose, and
        /// null means no keep-alive is running.
        /// </summary>
        private Timer keepAliveTimer;
        /// <summary>
        /// Holds the mode in effect. The catch in the setter writes TIMEOUT here directly, without
        /// going through the setter. A later assignment of the saved mode therefore counts as a
        /// change and triggers a reconnect.
        /// </summary>
        private CommType commType;

        /// <summary>
        /// Setting a value different from the current one rebuilds the connection from scratch.
        /// Assigning the value already held does nothing, so a reconnect happens only when the mode
        /// actually changes.
        /// </summary>
        public override CommType CommType
        {
            get => commType;
            set
            {
                if (value != commType)
                {
                    commType = value;
                    // auxCommType keeps the first mode ever assigned. The checker callback
                    // restores that mode after an outage.
                    if (auxCommType == CommType.NULL)
                    {
                        auxCommType = commType;
                    }
                    else
                    {
                        // Once a mode is remembered, a request for TIMEOUT is turned back into
                        // that mode. Example: mode CONTINOUS, a send times out and sets CommType =
                        // TIMEOUT, commType becomes CONTINOUS again, and the code below opens a
                        // new TcpClient straight away. Only the catch below leaves commType at
                        // TIMEOUT.
                        if (commType == CommType.TIMEOUT)
                        {
                            commType = auxCommType;
                        }
                    }

                    try
                    {
                        // The old timers and socket are released before the new connection is
                        // made. A mode change therefore never leaves two keep-alive timers
                        // running, or a checker still firing alongside a live link.
                        if (keepAliveTimer != null)
                        {
                            keepAliveTimer.Dispose();
                            keepAliveTimer = null;
                        }

                        if (theTcpClientConnectionServerCheckerTimer != null)
                        {
                            theTcpClientConnectionServerCheckerTimer.Dispose();
                            theTcpClientConnectionServerCheckerTimer = null;
                        }

                        // Closing here means the new client assigned below does not leave the
                        // previous socket open.
                        if (TcpClient != null)
                        {
                            TcpClient.Close();
                        }

                        if (commType == CommType.CONTINOUS)
                        {
                            // The constructor connects synchronously and throws when the centre is
                            // unreachable, which lands in the catch below. ACK_TIMEOUT_MS bounds
                            // how long a synchronous read on this client waits for a reply.
                            TcpClient = new TcpClient(Address, Port);
                            TcpClient.ReceiveTimeout = ACK_TIMEOUT_MS;
                            if ((TcpClient != null) && (keepAliveTimer == null))
                            {
                                // A due time of 0 sends the first alive document immediately,
                                // which also exercises the new link. Later ticks follow every
                                // KEEPALIVE_PERIOD ms.
                                keepAliveTimer = new Timer(async (s) => await sendKeepAliveAsync(), null, 0, KEEPALIVE_PERIOD);
                            }
                            Connected = true;
                        }
                        else if (commType == CommType.DISCONTINOUS)
                        {
                            // In discontinuous mode this connection only proves the centre can be
                            // reached. The using block disposes it at the end of the block, and
                            // sendToServerAsync opens its own client for each attempt.
                            using (TcpClient = new TcpClient(Address, Port))
                            {
                                if ((TcpClient != null) && (keepAliveTimer == null))
                                {
                                    // The keep-alive timer runs in this mode too. Each tick
                                    // therefore opens and closes its own connection inside
                                    // sendToServerAsync.
                                    keepAliveTimer = new Timer(async (s) => await sendKeepAliveAsync(), null, 0, KEEPALIVE_PERIOD);
                                }
                                Connected = true;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any exception while connecting ends up here. Everything is torn down
                        // again, commType is set to TIMEOUT through the field so the setter does
                        // not run recursively, and the checker timer takes over the job of finding
                        // the centre.
                        if (keepAliveTimer != null)
                        {
                            keepAliveTimer.Dispose();
                            keepAliveTimer = null;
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
                        commType = CommType.TIMEOUT;
                        // Logging only when the link was previously up means repeated failures
                        // while offline produce a single error entry. Connected is cleared
                        // immediately afterwards.
                        if (Connected)
                        {
                            SDMLogger.Error("CRA SBN", exception.StackTrace);
                        }
                        Connected = false;
                        // The checker first fires after CHECK_SERVER_TIMER ms and repeats at that
                        // interval until its callback restores the mode.
                        theTcpClientConnectionServerCheckerTimer = new System.Threading.Timer(
                                ServerConnectionCheckerTimerCallback,
                                null,
                                CHECK_SERVER_TIMER,
                                CHECK_SERVER_TIMER);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on each checker tick while the link is down. It uses a private short-lived client,
        /// not the TcpClient field, writes one alive document and blocks for up to 3000 ms waiting
        /// for a reply. Any exception, the read timeout included, keeps Connected false and leaves
        /// the timer to try again on its next tick.
        /// </summary>
        protected override void ServerConnectionCheckerTimerCallback(Object aMessage)
        {
            try
            {
                byte[] testBytes = new AliveDocument().serialize();
                using TcpClient testClient = new TcpClient(Address, Port) { ReceiveTimeout = 3000 };
                NetworkStream testStream = testClient.GetStream();
                testStream.Write(testBytes, 0, testBytes.Length);

                byte[] aRecvBuffer = new byte[256];
                // A single read is enough. The reply's content is not examined, and a read that
                // returns 0 bytes because the centre closed the connection still counts as
                // success.
                testStream.Read(aRecvBuffer, 0, aRecvBuffer.Length);


                // Connected is raised before the mode is restored. The next line assigns
                // auxCommType, which differs from the TIMEOUT left in commType, so the setter
                // reconnects and also disposes this checker timer. When that reconnect fails, the
                // setter is back in TIMEOUT with a new checker timer, which is kept.
                Connected = true; //Success
                //Change the communication type to the original if it is connected again.
                CommType = auxCommType;

                if (commType != CommType.TIMEOUT && theTcpClientConnectionServerCheckerTimer != null)
                {
                    theTcpClientConnectionServerCheckerTimer.Dispose();
                }

                testStream.Close();
                testClient.Close();

            }
            catch (Exception exception)
            {
                Connected = false;
                // Written at warning level on every tick for as long as the centre stays offline.
                SDMLogger.Warning("CRA SBN", String.Format("SBN SERVER {0}:{1} IS OFFLINE. EXCEPTION {2}", Address, Port, exception.StackTrace));
            }
        }

        /// <summary>
        /// The constructor body is empty. In this class a connection is opened only by the CommType
        /// setter, the checker callback and sendToServerAsync.
        /// </summary>
        public SBNServer(
            String address,
            int port,
            int lineNumber,
            string testID = null,
            int testFrequency = -1,
            bool enabled = true)
                : base(address, port, lineNumber, testID, testFrequency, enabled, false)
        { }

        /// <summary>
        /// Static, so one generator is shared by every SBNServer instance.
        /// </summary>
        static private Random EventIDGenerator = new Random();

        /// <summary>
        /// Only WRONG_CREDENTIALS, ACCOUNT_BLOCKED, MAX_USERS and EVERYTHING_OK produce an event. For any other DeviceStatus the
        /// document stays empty and the flag prevents it from being sent.
        /// </summary>
        public override async Task deviceStatusChange(String deviceID, DeviceStatus status, string alarmUniqueID = null)
        {
            bool aDocumentContainsEvents = false;
            // Computed before the Enabled check. The result is 0 when alarmUniqueID is null or not
            // a GUID; see SumOfGUIDCharacters.
            UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
            if (Enabled)
            {
                Document aDocument = new Document();
                switch (status)
                {
                    case DeviceStatus.WRONG_CREDENTIALS:
                    case DeviceStatus.ACCOUNT_BLOCKED:
                    case DeviceStatus.MAX_USERS:
                        {
                            // Status events pass "0" for both trailing fields. The alarm handlers
                            // below put the channel number in the first of these fields.
                            aDocument.addEvent(new XML.Event(
                                aEventID,
                                deviceID,
                                XML.Event.EVCODE_DEVICE_WARN_ON,
                                "0",
                                "0"));

                            aDocumentContainsEvents = true;
                        }
                        break;

                    case DeviceStatus.EVERYTHING_OK:
                        {
                            aDocument.addEvent(new XML.Event(
                                aEventID,
                                deviceID,
                                XML.Event.EVCODE_DEVICE_WARN_OFF,
                                "0",
                                "0"));

                            aDocumentContainsEvents = true;
                        }
                        break;
                }

                if (aDocumentContainsEvents)
                {
                    await this.sendToServerAsync(aDocument);
                }
            }
        }

        /// <summary>
        /// Only ConnectivityLevel.ONLINE is reported as online, and every other level becomes
        /// EVCODE_DEVICE_OFFLINE. Unlike deviceStatusChange, this method sends a document whenever
        /// Enabled is true.
        /// </summary>
        public override async Task deviceOnlineStatusChange(string deviceID, ConnectivityLevel connectivityLevel, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                switch (connectivityLevel)
                {
                    case ConnectivityLevel.ONLINE:
                        {
                            aDocument.addEvent(new XML.Event(
                                aEventID,
                                deviceID,
                                XML.Event.EVCODE_DEVICE_ONLINE,
                                "0",
                                "0"));
                        }
                        break;


                    default:
                        {
                            aDocument.addEvent(new XML.Event(
                                aEventID,
                                deviceID,
                                XML.Event.EVCODE_DEVICE_OFFLINE,
                                "0",
                                "0"));
                        }
                        break;
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// The event code already encodes the state, and the fourth field also carries
        /// armed.ToString(), which is "True" or "False".
        /// </summary>
        public override async Task handleArmedEvent(String aDeviceID, Boolean armed, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                if (armed)
                {
                    aDocument.addEvent(new XML.Event(
                        aEventID,
                        aDeviceID,
                        XML.Event.EVCODE_ARMED_ON,
                        armed.ToString(),
                        "0"));
                }
                else
                {
                    aDocument.addEvent(new XML.Event(
                        aEventID,
                        aDeviceID,
                        XML.Event.EVCODE_ARMED_OFF,
                        armed.ToString(),
                        "0"));
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// Each tuple is read as (channel, active, unused). Item1 goes into the channel field,
        /// Item2 chooses ON or OFF, and Item3 is ignored. Example: [(3,true,0),(5,false,0)] gives
        /// ALARM_ON "3" and ALARM_OFF "5" in one document under one event ID. An empty changeset
        /// still sends a document with no events.
        /// </summary>
        public override async Task handleAlarmEvent(String deviceID, List<Tuple<int, bool, int>> changeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                foreach (Tuple<int, bool, int> change in changeset)
                {
                    if (change.Item2)
                    {
                        aDocument.addEvent(new XML.Event(
                            aEventID,
                            deviceID,
                            XML.Event.EVCODE_ALARM_ON,
                            change.Item1.ToString(),
                            "0"));
                    }
                    else
                    {
                        aDocument.addEvent(new XML.Event(
                            aEventID,
                            deviceID,
                            XML.Event.EVCODE_ALARM_OFF,
                            change.Item1.ToString(),
                            "0"));
                    }
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// Single-change variant that also embeds video. The event is added first, then each
        /// readable attachment as a Media object under the same event ID, and the whole document
        /// goes out in one write.
        /// </summary>
        public override async Task handleAlarmEvent(
            String deviceID,
            Tuple<int, bool, int> change,
            List<Tuple<int, String>> videoAttachments,
            string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                if (change.Item2)
                {
                    aDocument.addEvent(new XML.Event(
                        aEventID,
                        deviceID,
                        XML.Event.EVCODE_ALARM_ON,
                        change.Item1.ToString(),
                        "0"));
                }
                else
                {
                    aDocument.addEvent(new XML.Event(
                        aEventID,
                        deviceID,
                        XML.Event.EVCODE_ALARM_OFF,
                        change.Item1.ToString(),
                        "0"));
                }

                // Each attachment is a (channel, file path) pair. A missing file is skipped
                // without a log entry. An existing file is read fully into memory and travels
                // inside the XML document.
                foreach (Tuple<int, string> aAttachment in videoAttachments)
                {
                    try
                    {
                        if (File.Exists(aAttachment.Item2))
                        {
                            byte[] aAttachmentBytes = File.ReadAllBytes(aAttachment.Item2);
                            if (aAttachmentBytes.Length != 0)
                            {
                                // The media type is the file extension without its dot, so
                                // "cam1.mp4" gives "mp4" and a name with no extension gives an
                                // empty type. The first argument is 0 for every attachment in this
                                // class.
                                aDocument.addObject(new Media(
                                    0,
                                    Path.GetExtension(aAttachment.Item2).Replace(".", ""),
                                    aEventID,
                                    deviceID,
                                    aAttachment.Item1.ToString(),
                                    String.Empty,
                                    aAttachmentBytes));
                            }
                            // The file is deleted once it has been read, even when it was empty.
                            // Each attachment is therefore consumed by this call whether or not
                            // the send later succeeds.
                            File.Delete(aAttachment.Item2);
                        }
                    }
                    catch (IOException aException)
                    {
                        // An IOException from reading or deleting is logged and the loop moves on
                        // to the next file; if ReadAllBytes failed, the file stays on disk.
                        // Exceptions that are not IOException, such as
                        // UnauthorizedAccessException, leave the method before anything is sent.
                        SDMLogger.Error("CRA SBN", aException.Message);
                        continue;
                    }
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// Uses the same (channel, active, unused) tuples as handleAlarmEvent, mapped to
        /// HDD_ERROR_ON or HDD_ERROR_OFF. Item1 is passed through as supplied by the caller.
        /// </summary>
        public override async Task handleHardDiskEvent(String deviceID, List<Tuple<int, bool, int>> changeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                foreach (Tuple<int, bool, int> change in changeset)
                {
                    if (change.Item2)
                    {
                        aDocument.addEvent(new XML.Event(
                            aEventID,
                            deviceID,
                            XML.Event.EVCODE_HDD_ERROR_ON,
                            change.Item1.ToString(),
                            "0"));
                    }
                    else
                    {
                        aDocument.addEvent(new XML.Event(
                            aEventID,
                            deviceID,
                            XML.Event.EVCODE_HDD_ERROR_OFF,
                            change.Item1.ToString(),
                            "0"));
                    }
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// The indexed loop behaves exactly like the foreach in handleAlarmEvent. There is one
        /// VIDEO_LOSS event per entry, and all entries go into one document sharing one event ID.
        /// </summary>
        public override async Task handleVideoLossEvent(String deviceID, List<Tuple<int, bool, int>> changeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                for (int i = 0; i < changeset.Count; i++)
                {
                    Tuple<int, bool, int> change = changeset[i];
                    if (change.Item2)
                    {
                        aDocument.addEvent(new XML.Event(
                            aEventID,
                            deviceID,
                            XML.Event.EVCODE_VIDEO_LOSS_ON,
                            change.Item1.ToString(),
                            "0"));
                    }
                    else
                    {
                        aDocument.addEvent(new XML.Event(
                            aEventID,
                            deviceID,
                            XML.Event.EVCODE_VIDEO_LOSS_OFF,
                            change.Item1.ToString(),
                            "0"));
                    }
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// Produces VIDEO_MASK_ON or VIDEO_MASK_OFF per entry. An empty changeset still results in
        /// a send.
        /// </summary>
        public override async Task handleVideoMaskingEvent(String deviceID, List<Tuple<int, bool, int>> changeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                for (int i = 0; i < changeset.Count; i++)
                {
                    Tuple<int, bool, int> change = changeset[i];
                    if (change.Item2)
                    {
                        aDocument.addEvent(new XML.Event(
                            aEventID,
                            deviceID,
                            XML.Event.EVCODE_VIDEO_MASK_ON,
                            change.Item1.ToString(),
                            "0"));
                    }
                    else
                    {
                        aDocument.addEvent(new XML.Event(
                            aEventID,
                            deviceID,
                            XML.Event.EVCODE_VIDEO_MASK_OFF,
                            change.Item1.ToString(),
                            "0"));
                    }
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// Attachment variant for masking. Its loop matches the one in the alarm overload,
        /// including deleting each file after reading it and the IOException handling.
        /// </summary>
        public override async Task handleVideoMaskingEvent(
            String deviceID,
            Tuple<int, bool, int> change,
            List<Tuple<int, String>> videoAttachments,
            string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                if (change.Item2)
                {
                    aDocument.addEvent(new XML.Event(
                        aEventID,
                        deviceID,
                        XML.Event.EVCODE_VIDEO_MASK_ON,
                        change.Item1.ToString(),
                        "0"));
                }
                else
                {
                    aDocument.addEvent(new XML.Event(
                        aEventID,
                        deviceID,
                        XML.Event.EVCODE_VIDEO_MASK_OFF,
                        change.Item1.ToString(),
                        "0"));
                }

                foreach (Tuple<int, string> aAttachment in videoAttachments)
                {
                    try
                    {
                        if (File.Exists(aAttachment.Item2))
                        {
                            byte[] aAttachmentBytes = File.ReadAllBytes(aAttachment.Item2);
                            if (aAttachmentBytes.Length != 0)
                            {
                                aDocument.addObject(new Media(
                                    0,
                                    Path.GetExtension(aAttachment.Item2).Replace(".", ""),
                                    aEventID,
                                    deviceID,
                                    aAttachment.Item1.ToString(),
                                    String.Empty,
                                    aAttachmentBytes));
                            }
                            File.Delete(aAttachment.Item2);
                        }
                    }
                    catch (IOException aException)
                    {
                        SDMLogger.Error("CRA SBN", aException.Message);
                        continue;
                    }
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// Item2 is not consulted. Every entry, active or not, becomes an
        /// EVCODE_MOVEMENT_DETECTED_ON event for the channel in Item1.
        /// </summary>
        public override async Task handleMotionDetectionEvent(String aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    aDocument.addEvent(new XML.Event(
                        aEventID,
                        aDeviceID,
                        XML.Event.EVCODE_MOVEMENT_DETECTED_ON,
                        change.Item1.ToString(),
                        "0"));
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// Reports only MOVEMENT_DETECTED_ON as well; change.Item2 is read nowhere in this
        /// overload. Attachments follow the same read, embed and delete steps as the other
        /// overloads.
        /// </summary>
        public override async Task handleMotionDetectionEvent(String deviceID, Tuple<int, bool, int> change, List<Tuple<int, String>> videoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                aDocument.addEvent(new XML.Event(
                        aEventID,
                        deviceID,
                        XML.Event.EVCODE_MOVEMENT_DETECTED_ON,
                        change.Item1.ToString(),
                        "0"));

                foreach (Tuple<int, string> aAttachment in videoAttachments)
                {
                    try
                    {
                        if (File.Exists(aAttachment.Item2))
                        {
                            byte[] aAttachmentBytes = File.ReadAllBytes(aAttachment.Item2);
                            if (aAttachmentBytes.Length != 0)
                            {
                                aDocument.addObject(new Media(
                                    0,
                                    Path.GetExtension(aAttachment.Item2).Replace(".", ""),
                                    aEventID,
                                    deviceID,
                                    aAttachment.Item1.ToString(),
                                    String.Empty,
                                    aAttachmentBytes));
                            }
                            File.Delete(aAttachment.Item2);
                        }
                    }
                    catch (IOException aException)
                    {
                        SDMLogger.Error("CRA SBN", aException.Message);
                        continue;
                    }
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// Both branches emit EVCODE_LINE_CROSSING, so entries differ only by the channel in Item1,
        /// not by their Item2 state.
        /// </summary>
        public override async Task handleLineCrossingEvent(String aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    if (change.Item2)
                    {
                        aDocument.addEvent(new XML.Event(
                            aEventID,
                            aDeviceID,
                            XML.Event.EVCODE_LINE_CROSSING,
                            change.Item1.ToString(),
                            "0"));
                    }
                    else
                    {
                        aDocument.addEvent(new XML.Event(
                            aEventID,
                            aDeviceID,
                            XML.Event.EVCODE_LINE_CROSSING,
                            change.Item1.ToString(),
                            "0"));
                    }
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// Attachment variant. As in the changeset form, the event code does not depend on
        /// change.Item2.
        /// </summary>
        public override async Task handleLineCrossingEvent(String deviceID, Tuple<int, bool, int> change, List<Tuple<int, String>> videoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                if (change.Item2)
                {
                    aDocument.addEvent(new XML.Event(
                        aEventID,
                        deviceID,
                        XML.Event.EVCODE_LINE_CROSSING,
                        change.Item1.ToString(),
                        "0"));
                }
                else
                {
                    aDocument.addEvent(new XML.Event(
                        aEventID,
                        deviceID,
                        XML.Event.EVCODE_LINE_CROSSING,
                        change.Item1.ToString(),
                        "0"));
                }

                foreach (Tuple<int, string> aAttachment in videoAttachments)
                {
                    try
                    {
                        if (File.Exists(aAttachment.Item2))
                        {
                            byte[] aAttachmentBytes = File.ReadAllBytes(aAttachment.Item2);
                            if (aAttachmentBytes.Length != 0)
                            {
                                aDocument.addObject(new Media(
                                    0,
                                    Path.GetExtension(aAttachment.Item2).Replace(".", ""),
                                    aEventID,
                                    deviceID,
                                    aAttachment.Item1.ToString(),
                                    String.Empty,
                                    aAttachmentBytes));
                            }
                            File.Delete(aAttachment.Item2);
                        }
                    }
                    catch (IOException aException)
                    {
                        SDMLogger.Error("CRA SBN", aException.Message);
                        continue;
                    }
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// Follows the line-crossing pattern. Each entry yields EVCODE_EXIT_REGION for its channel,
        /// whichever way Item2 points.
        /// </summary>
        public override async Task handleExitRegionEvent(String aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    if (change.Item2)
                    {
                        aDocument.addEvent(new XML.Event(
                            aEventID,
                            aDeviceID,
                            XML.Event.EVCODE_EXIT_REGION,
                            change.Item1.ToString(),
                            "0"));
                    }
                    else
                    {
                        aDocument.addEvent(new XML.Event(
                            aEventID,
                            aDeviceID,
                            XML.Event.EVCODE_EXIT_REGION,
                            change.Item1.ToString(),
                            "0"));
                    }
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// Attachment variant of exit region. The single event comes first, then each existing,
        /// non-empty clip is embedded, and every existing clip is deleted.
        /// </summary>
        public override async Task handleExitRegionEvent(String deviceID, Tuple<int, bool, int> change, List<Tuple<int, String>> videoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);

                if (change.Item2)
                {
                    aDocument.addEvent(new XML.Event(
                        aEventID,
                        deviceID,
                        XML.Event.EVCODE_EXIT_REGION,
                        change.Item1.ToString(),
                        "0"));
                }
                else
                {
                    aDocument.addEvent(new XML.Event(
                        aEventID,
                        deviceID,
                        XML.Event.EVCODE_EXIT_REGION,
                        change.Item1.ToString(),
                        "0"));
                }

                foreach (Tuple<int, string> aAttachment in videoAttachments)
                {
                    try
                    {
                        if (File.Exists(aAttachment.Item2))
                        {
                            byte[] aAttachmentBytes = File.ReadAllBytes(aAttachment.Item2);
                            if (aAttachmentBytes.Length != 0)
                            {
                                aDocument.addObject(new Media(
                                    0,
                                    Path.GetExtension(aAttachment.Item2).Replace(".", ""),
                                    aEventID,
                                    deviceID,
                                    aAttachment.Item1.ToString(),
                                    String.Empty,
                                    aAttachmentBytes));
                            }
                            File.Delete(aAttachment.Item2);
                        }
                    }
                    catch (IOException aException)
                    {
                        SDMLogger.Error("CRA SBN", aException.Message);
                        continue;
                    }
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// Each entry yields EVCODE_ENTER_REGION for its channel whatever its Item2 state. The
        /// entries are sent together in one document.
        /// </summary>
        public override async Task handleEnterRegionEvent(String aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    if (change.Item2)
                    {
                        aDocument.addEvent(new XML.Event(
                            aEventID,
                            aDeviceID,
                            XML.Event.EVCODE_ENTER_REGION,
                            change.Item1.ToString(),
                            "0"));
                    }
                    else
                    {
                        aDocument.addEvent(new XML.Event(
                            aEventID,
                            aDeviceID,
                            XML.Event.EVCODE_ENTER_REGION,
                            change.Item1.ToString(),
                            "0"));
                    }
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// Attachment variant of enter region. It uses the same event-then-media order and the same
        /// deletion of clips after reading.
        /// </summary>
        public override async Task handleEnterRegionEvent(String deviceID, Tuple<int, bool, int> change, List<Tuple<int, String>> videoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                if (change.Item2)
                {
                    aDocument.addEvent(new XML.Event(
                        aEventID,
                        deviceID,
                        XML.Event.EVCODE_ENTER_REGION,
                        change.Item1.ToString(),
                        "0"));
                }
                else
                {
                    aDocument.addEvent(new XML.Event(
                        aEventID,
                        deviceID,
                        XML.Event.EVCODE_ENTER_REGION,
                        change.Item1.ToString(),
                        "0"));
                }

                foreach (Tuple<int, string> aAttachment in videoAttachments)
                {
                    try
                    {
                        if (File.Exists(aAttachment.Item2))
                        {
                            byte[] aAttachmentBytes = File.ReadAllBytes(aAttachment.Item2);
                            if (aAttachmentBytes.Length != 0)
                            {
                                aDocument.addObject(new Media(
                                    0,
                                    Path.GetExtension(aAttachment.Item2).Replace(".", ""),
                                    aEventID,
                                    deviceID,
                                    aAttachment.Item1.ToString(),
                                    String.Empty,
                                    aAttachmentBytes));
                            }
                            File.Delete(aAttachment.Item2);
                        }
                    }
                    catch (IOException aException)
                    {
                        SDMLogger.Error("CRA SBN", aException.Message);
                        continue;
                    }
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// Each entry becomes EVCODE_INTRUSION for the channel in Item1, with one shared event ID
        /// and a single send per call.
        /// </summary>
        public override async Task handleIntrusionEvent(String aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    if (change.Item2)
                    {
                        aDocument.addEvent(new XML.Event(
                            aEventID,
                            aDeviceID,
                            XML.Event.EVCODE_INTRUSION,
                            change.Item1.ToString(),
                            "0"));
                    }
                    else
                    {
                        aDocument.addEvent(new XML.Event(
                            aEventID,
                            aDeviceID,
                            XML.Event.EVCODE_INTRUSION,
                            change.Item1.ToString(),
                            "0"));
                    }
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// Attachment variant for intrusion. An IOException on one clip skips only that clip, and
        /// the event is still sent.
        /// </summary>
        public override async Task handleIntrusionEvent(
            String deviceID,
            Tuple<int, bool, int> change,
            List<Tuple<int, String>> videoAttachments,
            string alarmUniqueID = null)
        {
            if (Enabled)
            {
                Document aDocument = new Document();
                UInt32 aEventID = this.SumOfGUIDCharacters(alarmUniqueID);
                if (change.Item2)
                {
                    aDocument.addEvent(new XML.Event(
                        aEventID,
                        deviceID,
                        XML.Event.EVCODE_INTRUSION,
                        change.Item1.ToString(),
                        "0"));
                }
                else
                {
                    aDocument.addEvent(new XML.Event(
                        aEventID,
                        deviceID,
                        XML.Event.EVCODE_INTRUSION,
                        change.Item1.ToString(),
                        "0"));
                }

                foreach (Tuple<int, string> aAttachment in videoAttachments)
                {
                    try
                    {
                        if (File.Exists(aAttachment.Item2))
                        {
                            byte[] aAttachmentBytes = File.ReadAllBytes(aAttachment.Item2);
                            if (aAttachmentBytes.Length != 0)
                            {
                                aDocument.addObject(new Media(
                                    0,
                                    Path.GetExtension(aAttachment.Item2).Replace(".", ""),
                                    aEventID,
                                    deviceID,
                                    aAttachment.Item1.ToString(),
                                    String.Empty,
                                    aAttachmentBytes));
                            }
                            File.Delete(aAttachment.Item2);
                        }
                    }
                    catch (IOException aException)
                    {
                        SDMLogger.Error("CRA SBN", aException.Message);
                        continue;
                    }
                }

                await this.sendToServerAsync(aDocument);
            }
        }

        /// <summary>
        /// Called on keepAliveTimer ticks. keepAliveRunning is swapped from 0 to 1 atomically, so a
        /// tick that arrives while an earlier alive document is still waiting for theNetSem or a
        /// reply returns at once instead of queueing another.
        /// </summary>
        private async Task sendKeepAliveAsync()
        {
            if (Enabled && Interlocked.CompareExchange(ref keepAliveRunning, 1, 0) == 0)
            {
                try
                {
                    AliveDocument aliveDocument = new AliveDocument();
                    await this.sendToServerAsync(aliveDocument);
                }
                finally
                {
                    // The reset happens in finally so an exception from sendToServerAsync cannot
                    // leave the flag at 1, which would silence every later keep-alive.
                    Interlocked.Exchange(ref keepAliveRunning, 0);
                }
            }
        }

        /// <summary>
        /// Delivers one document with retries. Serialising happens before the semaphore is taken.
        /// Holding theNetSem across the write and the read keeps each reply paired with its own
        /// document when keep-alives and alarms overlap.
        /// </summary>
        private async Task sendToServerAsync(Document doc)
        {

            byte[] docBytes = doc.serialize();
            try
            {
                await theNetSem.WaitAsync();
                bool anIsRejected = true;
                Boolean anIsTimeout = false;

                // The outer loop ends after a round that got a reply, which leaves anIsRejected
                // false. It also ends after a round that used up MAX_RETRIES, which sets
                // anIsTimeout, as does a SocketException that escapes a round. An IOException that
                // escapes a round starts a new one.
                while (anIsRejected && !anIsTimeout)
                {
                    try
                    {
                        Boolean anIsResponseReceived = false;
                        Int32 aNumberRetries = 0;
                        // At most MAX_RETRIES attempts, and only attempts that threw
                        // InvalidOperationException or IOException are counted. Say MAX_RETRIES is
                        // 3 and the centre never answers: three attempts fail, aNumberRetries
                        // reaches 3, and the loop exits with anIsRejected true.
                        while (!anIsResponseReceived && aNumberRetries < MAX_RETRIES)
                        {
                            #region DISCONTINOUS MODE ESTABLISHMENT
                            if (this.CommType == CommType.DISCONTINOUS)
                            {
                                // Discontinuous mode opens a new connection for each attempt. If
                                // this constructor throws SocketException, the inner catches do
                                // not handle it; the outer catch does, and anIsRejected keeps its
                                // previous value.
                                TcpClient = new TcpClient(Address, Port);
                                TcpClient.ReceiveTimeout = ACK_TIMEOUT_MS;
                            }
                            #endregion

                            // Cleared before each attempt and set back to true by the catches
                            // below. After the loop it tells whether the last attempt failed.
                            anIsRejected = false;
                            try
                            {
                                // In continuous mode this uses the long-lived client opened by the
                                // CommType setter. GetStream throws InvalidOperationException when
                                // that client is not connected, which counts as a failed attempt.
                                await TcpClient.GetStream().WriteAsync(docBytes, 0, docBytes.Length);

                                byte[] aRecvBuffer = new byte[512];
                                // One read of up to 512 bytes is taken as the whole reply. Any
                                // completed read, even one of 0 bytes, sets anIsResponseReceived
                                // and ends the retries. The read blocks, since only a blocking
                                // read honours ReceiveTimeout; a silent centre throws IOException.
                                Int32 bytesReceived = TcpClient.GetStream().Read(aRecvBuffer, 0, aRecvBuffer.Length);
                                anIsResponseReceived = true;

                                byte[] aAckResponse = new byte[bytesReceived];
                                System.Buffer.BlockCopy(aRecvBuffer, 0, aAckResponse, 0, bytesReceived);

                                try
                                {
                                    // The reply is only checked for being well-formed XML after
                                    // ASCII decoding. The parsed result is discarded, and a
                                    // malformed reply is logged but still treated as delivered.
                                    XDocument.Parse(System.Text.Encoding.ASCII.GetString(aAckResponse));
                                }
                                catch (XmlException exception)
                                {
                                    SDMLogger.Error("CRA SBN", exception.StackTrace);
                                }
                            }
                            catch (InvalidOperationException exception)
                            {
                                // InvalidOperationException comes from GetStream on a client that
                                // is closed or not connected, and it counts toward MAX_RETRIES.
                                anIsRejected = true;
                                ++aNumberRetries;
                                SDMLogger.Error("CRA SBN", exception.StackTrace);
                            }
                            catch (IOException exception)
                            {
                                // Write or read failures on the socket surface as IOException and
                                // also count as a retry.
                                anIsRejected = true;
                                ++aNumberRetries;
                                SDMLogger.Error("CRA SBN", exception.StackTrace);
                            }
                            finally
                            {
                                // In discontinuous mode a connected client is closed after every
                                // attempt, whether it succeeded or not. No socket is kept between
                                // sends in that mode.
                                if (commType == CommType.DISCONTINOUS)
                                {
                                    TcpClient.Close();
                                }
                            }
                        }

                        // Reached only when the retries ran out. The info line is logged only on
                        // the change from connected to disconnected. This method does not send the
                        // document again.
                        if (anIsRejected)
                        {
                            if (Connected)
                            {
                                SDMLogger.Info("CRA SBN", Resources.MessageConectionToServerFailed);
                            }
                            Connected = !anIsRejected;
                            // The assignment goes through the setter. With a saved mode, the
                            // setter reconnects in that mode at once, or starts the checker timer
                            // if that fails. A keep-alive timer started there waits on theNetSem
                            // until this call releases it.
                            CommType = CommType.TIMEOUT;
                            anIsTimeout = true;
                        }
                    }
                    catch (SocketException exception)
                    {
                        // A SocketException from the discontinuous-mode constructor lands here. It
                        // ends the send, as an unreachable centre would refuse every new round.
                        SDMLogger.Error("CRA SBN", exception.StackTrace);
                        anIsTimeout = true;
                        continue;
                    }
                    catch (IOException exception)
                    {
                        // It is logged and a new round begins.
                        SDMLogger.Error("CRA SBN", exception.StackTrace);
                        continue;
                    }
                    finally
                    {
                        // Runs after every round, so Connected follows the outcome of the latest
                        // attempt, including rounds that the catches above restart.
                        Connected = !anIsRejected;
                    }
                }

            }
            finally
            {
                // Released in finally so a failure anywhere in the send cannot block later
                // documents or keep-alives.
                theNetSem.Release();
            }
        }


        /// <summary>
        /// Guarded by Disposed. This override releases only the keep-alive timer, and only when
        /// disposing, before ARCServer's Dispose runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (disposing && (keepAliveTimer != null))
                {
                    keepAliveTimer.Dispose();
                    keepAliveTimer = null;
                }
                base.Dispose(true);
            }
        }

        /// <summary>
        /// Turns an alarm GUID string into an event ID by summing the character codes of every
        /// character except dashes. Input that Guid.TryParse rejects, null included, gives 0.
        /// Example: "11111111-1111-1111-1111-111111111111" gives 32 × 49 = 1568. Upper-case and
        /// lower-case spellings of one GUID give different sums, and GUIDs whose characters are
        /// rearrangements of each other give the same ID.
        /// </summary>
        public UInt32 SumOfGUIDCharacters(String inputGUID)
        {
            if (!Guid.TryParse(inputGUID, out Guid result))
            {
                return 0;
            }

            if (!String.IsNullOrWhiteSpace(inputGUID))
            {
                // Sums plain ints. A dashed GUID gives at most 32 × 102 = 3264, and every format
                // TryParse accepts is short, so the cast to UInt32 cannot wrap.
                UInt32 aGuidSum = (UInt32)((from char c in inputGUID where c != '-' select Convert.ToInt32(c)).Sum());
                if (aGuidSum < 0)
                {
                    return 0;
                }
                else
                {
                    return aGuidSum;
                }
            }
            else
            {
                return (UInt32)EventIDGenerator.Next();
            }
        }
    }

}
