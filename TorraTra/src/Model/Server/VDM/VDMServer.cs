/*
 * Forwards device notifications to a remote server as serialized XML messages over TCP and tracks
 * whether that server can be reached. Each notification override builds EventMessages from its
 * arguments, optionally attaching media read from disk, and awaits sendToServerAsync for each one.
 * sendToServerAsync lets only one send run at a time through theNetSem, writes the bytes, waits
 * for a reply and retries up to MAX_RETRIES times. The CommType setter owns the connection: in
 * CONTINOUS mode it keeps one TcpClient open and starts a keep-alive timer, and in DISCONTINOUS
 * mode each send attempt opens its own connection. When connecting or sending fails the mode falls
 * to TIMEOUT, and a periodic checker probes the server until a reply arrives, then restores the
 * remembered mode through the setter.
 */
using System;
using System.Collections.Generic;
using static DeviceLib.Device;
using System.Xml.Linq;
using System.Xml;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TorraTra.Model.Server.VDM.XML;

namespace TorraTra.Model.Server.VDM
{
    /// <summary>
    /// Maps each device notification to an XML event code and owns the TCP connection to one server
    /// address and port, switching between connection modes as sends succeed or fail.
    /// </summary>
    public sealed class VDMServer : ARCServer
    {
        /// <summary>
        /// Fires sendKeepAliveAsync periodically while a connection mode is active; it is disposed
        /// and nulled whenever the mode changes, on connect failure and in Dispose.
        /// </summary>
        private Timer keepAliveTimer;
        /// <summary>
        /// Backing field for CommType; the failure path in the setter writes TIMEOUT here directly,
        /// so that write does not run the setter again.
        /// </summary>
        private CommType commType;
        /// <summary>
        /// Assigning a new mode closes the current client and timers and reconnects. auxCommType
        /// remembers the first mode set while it was zero. Later, an assignment of TIMEOUT is
        /// turned back into that remembered mode, so the setter immediately retries the remembered
        /// mode instead of going idle.
        /// </summary>
        public override CommType CommType
        {
            get => this.commType;
            set
            {
                // Assigning the current mode again is a no-op, so repeated TIMEOUT assignments
                // while already in TIMEOUT do not restart the checker timer.
                if (value != this.commType)
                {
                    this.commType = value;
                    // Example: auxCommType is zero and CONTINOUS is assigned, so CONTINOUS is
                    // remembered. A later assignment of TIMEOUT is rewritten to CONTINOUS by the
                    // next branch, and a reconnect is attempted.
                    if (this.auxCommType == 0)
                    {
                        this.auxCommType = this.commType;
                    }
                    else if (this.commType == CommType.TIMEOUT)
                    {
                        this.commType = this.auxCommType;
                    }

                    // Timers and the old client are released before any new connection is opened,
                    // so a keep-alive tick or a checker tick cannot run against a client that is
                    // being replaced.
                    try
                    {
                        if (this.keepAliveTimer != null)
                        {
                            this.keepAliveTimer.Dispose();
                            this.keepAliveTimer = null;
                        }

                        if (this.theTcpClientConnectionServerCheckerTimer != null)
                        {
                            this.theTcpClientConnectionServerCheckerTimer.Dispose();
                            this.theTcpClientConnectionServerCheckerTimer = null;
                        }

                        // The old client is only closed here, not nulled. In TIMEOUT mode
                        // TcpClient is left pointing at the closed instance.
                        if (this.TcpClient != null)
                        {
                            this.TcpClient.Close();
                        }

                        // Only CONTINOUS and DISCONTINOUS open a connection. Any other value,
                        // including a TIMEOUT that has no remembered mode to fall back to, leaves
                        // the server without a client or timers.
                        if (this.commType == CommType.CONTINOUS)
                        {
                            // The constructor connects synchronously. A refused or unreachable
                            // server throws here, which sends control to the catch block that
                            // starts the connection checker.
                            this.TcpClient = new System.Net.Sockets.TcpClient(this.Address, this.Port);
                            // Bounds how long a reply read on this shared client may wait.
                            this.TcpClient.ReceiveTimeout = ACK_TIMEOUT_MS;
                            if (this.TcpClient != null && this.keepAliveTimer == null)
                            {
                                // Due time 0 sends a keep-alive immediately after connecting, and
                                // KEEPALIVE_PERIOD then sets the interval. The first tick
                                // therefore also confirms that the new connection is usable.
                                this.keepAliveTimer = new Timer(
                                    async s => await this.sendKeepAliveAsync(),
                                    null,
                                    0,
                                    KEEPALIVE_PERIOD);
                            }
                            this.Connected = true;
                        }
                        else if (this.commType == CommType.DISCONTINOUS)
                        {
                            using (this.TcpClient = new System.Net.Sockets.TcpClient(this.Address, this.Port))
                            {
                                // In this mode sendToServerAsync opens a fresh client for every
                                // attempt, so the keep-alive timer started here reaches the server
                                // through those per-send connections.
                                if (this.TcpClient != null && this.keepAliveTimer == null)
                                {
                                    this.keepAliveTimer = new Timer(
                                        async s => await this.sendKeepAliveAsync(),
                                        null,
                                        0,
                                        KEEPALIVE_PERIOD);
                                }
                                this.Connected = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure path releases the same resources as the normal path, so no
                        // keep-alive keeps firing against a server that could not be reached.
                        if (this.keepAliveTimer != null)
                        {
                            this.keepAliveTimer.Dispose();
                            this.keepAliveTimer = null;
                        }
                        if (this.theTcpClientConnectionServerCheckerTimer != null)
                        {
                            this.theTcpClientConnectionServerCheckerTimer.Dispose();
                            this.theTcpClientConnectionServerCheckerTimer = null;
                        }
                        if (this.TcpClient != null)
                        {
                            this.TcpClient.Close();
                        }
                        // Written to the field rather than the property, so the setter does not
                        // recurse and no remembered-mode rewrite happens.
                        this.commType = CommType.TIMEOUT;
                        // The error is logged only on a transition from connected to disconnected.
                        // Repeated failed reconnects therefore do not flood the log.
                        if (this.Connected)
                        {
                            SDM.SDMLogger.Error("CRA VDM", ex.StackTrace);
                        }
                        this.Connected = false;
                        // Starts the periodic probe. ServerConnectionCheckerTimerCallback runs
                        // every CHECK_SERVER_TIMER until a probe succeeds and restores the mode.
                        this.theTcpClientConnectionServerCheckerTimer = new Timer(this.ServerConnectionCheckerTimerCallback, null, CHECK_SERVER_TIMER, CHECK_SERVER_TIMER);
                    }
                }
            }
        }

        /// <summary>
        /// Probes the server with one keep-alive on a separate, short-lived connection. It does not
        /// use the shared TcpClient, so it cannot disturb a send in progress.
        /// </summary>
        protected override void ServerConnectionCheckerTimerCallback(Object aMessage)
        {
            try
            {
                XML.KeepAliveMessage am = new XML.KeepAliveMessage();
                byte[] serializedMessage = am.serialize();
                // The 3000 ms receive timeout bounds how long a silent server can hold the probe
                // before the read throws.
                using System.Net.Sockets.TcpClient client =
                    new System.Net.Sockets.TcpClient(this.Address, this.Port) { ReceiveTimeout = 3000 };
                System.Net.Sockets.NetworkStream stream = client.GetStream();
                stream.Write(serializedMessage, 0, serializedMessage.Length);
                byte[] buffer = new byte[256];
                // Any completed read counts as proof of reachability. The reply bytes are not
                // inspected, and a zero-byte read also passes.
                stream.Read(buffer, 0, buffer.Length);
                this.Connected = true;
                // Going through the property runs the full setter. Because the field holds
                // TIMEOUT, the remembered mode differs from it, so the setter reconnects, disposes
                // this checker timer and restarts the keep-alive. When that reconnect fails, the
                // setter is back in TIMEOUT with a new checker timer, which is kept.
                this.CommType = this.auxCommType;
                if (this.commType != CommType.TIMEOUT && this.theTcpClientConnectionServerCheckerTimer != null)
                {
                    this.theTcpClientConnectionServerCheckerTimer.Dispose();
                }
                stream.Close();
                client.Close();
            }
            catch (Exception ex)
            {
                // Only Connected is updated on failure. The timer keeps its period, so the next
                // tick probes again.
                this.Connected = false;
                SDM.SDMLogger.Warning("CRA VDM", " VDM SERVER " + this.Address + ":" + this.Port + " IS OFFLINE. " +
                    "EXCEPTION " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Forwards all connection settings to the base constructor. The defaults are no test ID, a
        /// test frequency of -1 and enabled.
        /// </summary>
        public VDMServer(string anAddress, int aPort, int aLineNumber, string aTestID = null, int aTestFrequency = -1,
                          bool anEnabled = true) : 
            base(anAddress, aPort, aLineNumber, aTestID, aTestFrequency, anEnabled, false)
        {
        }

        #region Notifications
        /// <summary>
        /// Sends one device-warning event. WRONG_CREDENTIALS, ACCOUNT_BLOCKED and MAX_USERS all map to the
        /// same ON code, and EVERYTHING_OK maps to the OFF code.
        /// </summary>
        public override async Task deviceStatusChange(string deviceID, 
                                                      DeviceLib.Device.DeviceStatus status, 
                                                      string alarmUniqueID = null)
        {
            bool result = false;
            if (this.Enabled)
            {
                EventMessage message = null;
                // Example: status ACCOUNT_BLOCKED gives EVCODE_DEVICE_WARN_ON and sets result, so the
                // message is sent. Status EVERYTHING_OK gives EVCODE_DEVICE_WARN_OFF.
                switch (status)
                {
                    case (DeviceStatus.WRONG_CREDENTIALS):
                    case (DeviceStatus.ACCOUNT_BLOCKED):
                    case (DeviceStatus.MAX_USERS):
                        message = new EventMessage(XML.Event.EVCODE_DEVICE_WARN_ON, deviceID);
                        result = true;
                        break;
                    case (DeviceStatus.EVERYTHING_OK):
                        message = new EventMessage(XML.Event.EVCODE_DEVICE_WARN_OFF, deviceID);
                        result = true;
                        break;
                    // Any other status leaves result false, so nothing is sent and no connection
                    // is touched.
                    default:
                        break;
                }
                // The result flag keeps a null message from reaching sendToServerAsync, which
                // would fail when it serializes.
                if (result)
                {
                    await this.sendToServerAsync(message);
                }
            }
        }

        /// <summary>
        /// Every connectivity level other than ONLINE is reported as offline, so the server only
        /// ever sees two states.
        /// </summary>
        public override async Task deviceOnlineStatusChange(string aDeviceID, 
                                                            ConnectivityLevel aConnectivityLevel, 
                                                            string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                EventMessage message = null;
                switch (aConnectivityLevel)
                {
                    case ConnectivityLevel.ONLINE:
                        message = new EventMessage(XML.Event.EVCODE_DEVICE_ONLINE, aDeviceID);
                        break;
                    default:
                        message = new EventMessage(XML.Event.EVCODE_DEVICE_OFFLINE, aDeviceID);
                        break;
                }
                await this.sendToServerAsync(message);
            }
        }

        /// <summary>
        /// Sends a single armed or disarmed event. The boolean is also passed as text ("True" or
        /// "False") in the third message argument.
        /// </summary>
        public override async Task handleArmedEvent(string aDeviceID, Boolean armed, string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                EventMessage em = null;
                if (armed)
                {
                    em = new EventMessage(XML.Event.EVCODE_ARMED_ON, aDeviceID, armed.ToString());
                }
                else
                {
                    em = new EventMessage(XML.Event.EVCODE_ARMED_OFF, aDeviceID, armed.ToString());
                }
                await this.sendToServerAsync(em);
            }
        }

        /// <summary>
        /// Sends one event per tuple, in list order. Item2 chooses ON or OFF and Item1 is passed as
        /// text. Each send is awaited before the next is built, so the messages reach the server in
        /// the same order as the list. An empty list sends nothing.
        /// </summary>
        public override async Task handleAlarmEvent(string aDeviceID,
                                                    List<Tuple<int, Boolean, int>> aChangeset, 
                                                    string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                foreach (Tuple<int, Boolean, int> aChange in aChangeset)
                {
                    EventMessage em = null;
                    if (aChange.Item2)
                    {
                        em = new EventMessage(XML.Event.EVCODE_ALARM_ON, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    }
                    else
                    {
                        em = new EventMessage(XML.Event.EVCODE_ALARM_OFF, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    }
                    await this.sendToServerAsync(em);
                }
            }
        }

        /// <summary>
        /// Builds one alarm event for a single change and attaches the media files before sending.
        /// Each attachment tuple carries a number in Item1 and a file path in Item2.
        /// </summary>
        public override async Task handleAlarmEvent(string aDeviceID, 
                                                    Tuple<int, Boolean, int> aChange,
                                                    List<Tuple<int, string>> aVideoAttachments, 
                                                    string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                EventMessage em = null;
                if (aChange.Item2)
                {
                    em = new EventMessage(XML.Event.EVCODE_ALARM_ON, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                }
                else
                {
                    em = new EventMessage(XML.Event.EVCODE_ALARM_OFF, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                }

                // Attachments are processed one at a time. An IOException on one file is logged
                // and the loop moves on, so the remaining files are still attached.
                foreach (Tuple<int, string> aVideoAttachment in aVideoAttachments)
                {
                    try
                    {
                        // A path that does not exist is skipped silently and nothing is logged.
                        if (File.Exists(aVideoAttachment.Item2))
                        {
                            byte[] aBuffer = File.ReadAllBytes(aVideoAttachment.Item2);
                            // An empty file is not attached, but it is still deleted below.
                            if (aBuffer.Length > 0)
                            {
                                // The media type is the file extension without its dot. For
                                // example, "clip.mp4" gives "mp4", and a path with no extension
                                // gives an empty type. The attachment number is passed as text.
                                em.addMedia(new XML.Media(Path.GetExtension(aVideoAttachment.Item2).Replace(".", ""), aVideoAttachment.Item1.ToString(), aBuffer));
                            }
                            // The file is deleted as soon as it has been read, before the message
                            // is sent. If the send then fails, the media exists only inside this
                            // message.
                            File.Delete(aVideoAttachment.Item2);
                        }
                    }
                    catch (IOException ex)
                    {
                        SDM.SDMLogger.Error("CRA VDM", ex.StackTrace);
                    }
                }
                // The event is sent even when no attachment could be added.
                await this.sendToServerAsync(em);
            }
        }

        /// <summary>
        /// Same per-tuple pattern as the alarm list: one HDD error ON or OFF event for each change,
        /// sent in order.
        /// </summary>
        public override async Task handleHardDiskEvent(string aDeviceID, 
                                                       List<Tuple<int, Boolean, int>> aChangeset, 
                                                       string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                foreach (Tuple<int, Boolean, int> aChange in aChangeset)
                {
                    EventMessage em = null;
                    if (aChange.Item2)
                    {
                        em = new EventMessage(XML.Event.EVCODE_HDD_ERROR_ON, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    }
                    else
                    {
                        em = new EventMessage(XML.Event.EVCODE_HDD_ERROR_OFF, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    }
                    await this.sendToServerAsync(em);
                }
            }
        }

        /// <summary>
        /// One video-loss ON or OFF event is sent for each change in the list, chosen by Item2.
        /// </summary>
        public override async Task handleVideoLossEvent(string aDeviceID, 
                                                        List<Tuple<int, Boolean, int>> aChangeset, 
                                                        string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                for (int pos = 0; pos < aChangeset.Count; pos++)
                {
                    EventMessage em = null;
                    Tuple<int, Boolean, int> aChange = aChangeset[pos];
                    if (aChange.Item2)
                    {
                        em = new EventMessage(XML.Event.EVCODE_VIDEO_LOSS_ON, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    }
                    else
                    {
                        em = new EventMessage(XML.Event.EVCODE_VIDEO_LOSS_OFF, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    }
                    await this.sendToServerAsync(em);
                }
            }
        }

        /// <summary>
        /// One video-masking ON or OFF event is sent for each change in the list, in list order.
        /// </summary>
        public override async Task handleVideoMaskingEvent(string aDeviceID, 
                                                           List<Tuple<int, Boolean, int>> aChangeset, 
                                                           string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                for (int pos = 0; pos < aChangeset.Count; pos++)
                {
                    EventMessage em = null;
                    Tuple<int, Boolean, int> aChange = aChangeset[pos];
                    if (aChange.Item2)
                    {
                        em = new EventMessage(XML.Event.EVCODE_VIDEO_MASK_ON, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    }
                    else
                    {
                        em = new EventMessage(XML.Event.EVCODE_VIDEO_MASK_OFF, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    }
                    await this.sendToServerAsync(em);
                }
            }
        }

        /// <summary>
        /// Builds one video-masking event and attaches and deletes the media files before sending,
        /// in the same way as the single-change alarm overload.
        /// </summary>
        public override async Task handleVideoMaskingEvent(string aDeviceID, 
                                                           Tuple<int, Boolean, int> aChange,
                                                           List<Tuple<int, string>> aVideoAttachments, 
                                                           string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                EventMessage em = null;
                if (aChange.Item2)
                {
                    em = new EventMessage(XML.Event.EVCODE_VIDEO_MASK_ON, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                }
                else
                {
                    em = new EventMessage(XML.Event.EVCODE_VIDEO_MASK_OFF, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                }

                foreach (Tuple<int, string> aVideoAttachment in aVideoAttachments)
                {
                    try
                    {
                        if (File.Exists(aVideoAttachment.Item2))
                        {
                            byte[] aBuffer = File.ReadAllBytes(aVideoAttachment.Item2);
                            if (aBuffer.Length > 0)
                            {
                                em.addMedia(new XML.Media(Path.GetExtension(aVideoAttachment.Item2).Replace(".", ""), aVideoAttachment.Item1.ToString(), aBuffer));
                            }
                            File.Delete(aVideoAttachment.Item2);
                        }
                    }
                    catch (IOException ex)
                    {
                        SDM.SDMLogger.Error("CRA VDM", ex.StackTrace);
                    }
                }
                await this.sendToServerAsync(em);
            }
        }

        /// <summary>
        /// Each change in the list produces one movement-detected message with Item1 as text.
        /// </summary>
        public override async Task handleMotionDetectionEvent(string aDeviceID, 
                                                              List<Tuple<int, Boolean, int>> aChangeset, 
                                                              string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                for (int pos = 0; pos < aChangeset.Count; pos++)
                {
                    EventMessage em = null;
                    Tuple<int, Boolean, int> aChange = aChangeset[pos];
                    // Always uses EVCODE_MOVEMENT_DETECTED_ON, whatever the value of Item2.
                    em = new EventMessage(XML.Event.EVCODE_MOVEMENT_DETECTED_ON, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    await this.sendToServerAsync(em);
                }
            }
        }

        /// <summary>
        /// Single motion change with media: one movement-detected message, with the attachments
        /// read and their files deleted before the send.
        /// </summary>
        public override async Task handleMotionDetectionEvent(string aDeviceID, 
                                                              Tuple<int, Boolean, int> aChange,
                                                              List<Tuple<int, string>> aVideoAttachments, 
                                                              string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                EventMessage em = null;
                em = new EventMessage(XML.Event.EVCODE_MOVEMENT_DETECTED_ON, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);

                foreach (Tuple<int, string> aVideoAttachment in aVideoAttachments)
                {
                    try
                    {
                        if (File.Exists(aVideoAttachment.Item2))
                        {
                            byte[] aBuffer = File.ReadAllBytes(aVideoAttachment.Item2);
                            if (aBuffer.Length > 0)
                            {
                                em.addMedia(new XML.Media(Path.GetExtension(aVideoAttachment.Item2).Replace(".", ""), aVideoAttachment.Item1.ToString(), aBuffer));
                            }
                            File.Delete(aVideoAttachment.Item2);
                        }
                    }
                    catch (IOException ex)
                    {
                        SDM.SDMLogger.Error("CRA VDM", ex.StackTrace);
                    }
                }
                await this.sendToServerAsync(em);
            }
        }

        /// <summary>
        /// One line-crossing event is sent for each change, with Item1 as text.
        /// </summary>
        public override async Task handleLineCrossingEvent(string aDeviceID, 
                                                           List<Tuple<int, Boolean, int>> aChangeset, 
                                                           string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                for (int pos = 0; pos < aChangeset.Count; pos++)
                {
                    EventMessage em = null;
                    Tuple<int, Boolean, int> aChange = aChangeset[pos];
                    if (aChange.Item2)
                    {
                        em = new EventMessage(XML.Event.EVCODE_LINE_CROSSING, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    }
                    else
                    {
                        em = new EventMessage(XML.Event.EVCODE_LINE_CROSSING, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    }
                    await this.sendToServerAsync(em);
                }
            }
        }

        /// <summary>
        /// Single line-crossing change. Attachment files are read, attached if they are not empty,
        /// and deleted before the event is sent.
        /// </summary>
        public override async Task handleLineCrossingEvent(string aDeviceID, 
                                                           Tuple<int, Boolean, int> aChange,
                                                           List<Tuple<int, string>> aVideoAttachments, 
                                                           string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                EventMessage em = null;
                if (aChange.Item2)
                {
                    em = new EventMessage(XML.Event.EVCODE_LINE_CROSSING, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                }
                else
                {
                    em = new EventMessage(XML.Event.EVCODE_LINE_CROSSING, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                }

                foreach (Tuple<int, string> aVideoAttachment in aVideoAttachments)
                {
                    try
                    {
                        if (File.Exists(aVideoAttachment.Item2))
                        {
                            byte[] aBuffer = File.ReadAllBytes(aVideoAttachment.Item2);
                            if (aBuffer.Length > 0)
                            {
                                em.addMedia(new XML.Media(Path.GetExtension(aVideoAttachment.Item2).Replace(".", ""), aVideoAttachment.Item1.ToString(), aBuffer));
                            }
                            File.Delete(aVideoAttachment.Item2);
                        }
                    }
                    catch (IOException ex)
                    {
                        SDM.SDMLogger.Error("CRA VDM", ex.StackTrace);
                    }
                }
                await this.sendToServerAsync(em);
            }
        }

        /// <summary>
        /// One region-exit event is sent for each change in the list, in order.
        /// </summary>
        public override async Task handleExitRegionEvent(string aDeviceID, 
                                                         List<Tuple<int, Boolean, int>> aChangeset, 
                                                         string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                for (int pos = 0; pos < aChangeset.Count; pos++)
                {
                    EventMessage em = null;
                    Tuple<int, Boolean, int> aChange = aChangeset[pos];
                    if (aChange.Item2)
                    {
                        em = new EventMessage(XML.Event.EVCODE_EXIT_REGION, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    }
                    else
                    {
                        em = new EventMessage(XML.Event.EVCODE_EXIT_REGION, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    }
                    await this.sendToServerAsync(em);
                }
            }
        }

        /// <summary>
        /// Single region-exit change with media files attached and deleted before sending.
        /// </summary>
        public override async Task handleExitRegionEvent(string aDeviceID, 
                                                         Tuple<int, Boolean, int> aChange,
                                                         List<Tuple<int, string>> aVideoAttachments, 
                                                         string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                EventMessage em = null;
                if (aChange.Item2)
                {
                    em = new EventMessage(XML.Event.EVCODE_EXIT_REGION, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                }
                else
                {
                    em = new EventMessage(XML.Event.EVCODE_EXIT_REGION, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                }

                foreach (Tuple<int, string> aVideoAttachment in aVideoAttachments)
                {
                    try
                    {
                        if (File.Exists(aVideoAttachment.Item2))
                        {
                            byte[] aBuffer = File.ReadAllBytes(aVideoAttachment.Item2);
                            if (aBuffer.Length > 0)
                            {
                                em.addMedia(new XML.Media(Path.GetExtension(aVideoAttachment.Item2).Replace(".", ""), aVideoAttachment.Item1.ToString(), aBuffer));
                            }
                            File.Delete(aVideoAttachment.Item2);
                        }
                    }
                    catch (IOException ex)
                    {
                        SDM.SDMLogger.Error("CRA VDM", ex.StackTrace);
                    }
                }
                await this.sendToServerAsync(em);
            }
        }

        /// <summary>
        /// One region-entry event is sent for each change in the list, in order.
        /// </summary>
        public override async Task handleEnterRegionEvent(string aDeviceID, 
                                                          List<Tuple<int, Boolean, int>> aChangeset, 
                                                          string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                for (int pos = 0; pos < aChangeset.Count; pos++)
                {
                    EventMessage em = null;
                    Tuple<int, Boolean, int> aChange = aChangeset[pos];
                    if (aChange.Item2)
                    {
                        em = new EventMessage(XML.Event.EVCODE_ENTER_REGION, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    }
                    else
                    {
                        em = new EventMessage(XML.Event.EVCODE_ENTER_REGION, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    }
                    await this.sendToServerAsync(em);
                }
            }
        }

        /// <summary>
        /// Single region-entry change with media files attached and deleted before sending.
        /// </summary>
        public override async Task handleEnterRegionEvent(string aDeviceID, 
                                                          Tuple<int, Boolean, int> aChange,
                                                          List<Tuple<int, string>> aVideoAttachments, 
                                                          string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                EventMessage em = null;
                if (aChange.Item2)
                {
                    em = new EventMessage(XML.Event.EVCODE_ENTER_REGION, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                }
                else
                {
                    em = new EventMessage(XML.Event.EVCODE_ENTER_REGION, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                }

                foreach (Tuple<int, string> aVideoAttachment in aVideoAttachments)
                {
                    try
                    {
                        if (File.Exists(aVideoAttachment.Item2))
                        {
                            byte[] aBuffer = File.ReadAllBytes(aVideoAttachment.Item2);
                            if (aBuffer.Length > 0)
                            {
                                em.addMedia(new XML.Media(Path.GetExtension(aVideoAttachment.Item2).Replace(".", ""), aVideoAttachment.Item1.ToString(), aBuffer));
                            }
                            File.Delete(aVideoAttachment.Item2);
                        }
                    }
                    catch (IOException ex)
                    {
                        SDM.SDMLogger.Error("CRA VDM", ex.StackTrace);
                    }
                }
                await this.sendToServerAsync(em);
            }
        }

        /// <summary>
        /// One intrusion event is sent for each change in the list, in order.
        /// </summary>
        public override async Task handleIntrusionEvent(string aDeviceID, 
                                                        List<Tuple<int, Boolean, int>> aChangeset, 
                                                        string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                for (int pos = 0; pos < aChangeset.Count; pos++)
                {
                    EventMessage em = null;
                    Tuple<int, Boolean, int> aChange = aChangeset[pos];
                    if (aChange.Item2)
                    {
                        em = new EventMessage(XML.Event.EVCODE_INTRUSION, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    }
                    else
                    {
                        em = new EventMessage(XML.Event.EVCODE_INTRUSION, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                    }
                    await this.sendToServerAsync(em);
                }
            }
        }

        /// <summary>
        /// Single intrusion change with media files attached and deleted before sending.
        /// </summary>
        public override async Task handleIntrusionEvent(string aDeviceID, 
                                                        Tuple<int, Boolean, int> aChange,
                                                        List<Tuple<int, string>> aVideoAttachments, 
                                                        string alarmUniqueID = null)
        {
            if (this.Enabled)
            {
                EventMessage em = null;
                if (aChange.Item2)
                {
                    em = new EventMessage(XML.Event.EVCODE_INTRUSION, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                }
                else
                {
                    em = new EventMessage(XML.Event.EVCODE_INTRUSION, aDeviceID, aChange.Item1.ToString(), alarmUniqueID);
                }

                foreach (Tuple<int, string> aVideoAttachment in aVideoAttachments)
                {
                    try
                    {
                        if (File.Exists(aVideoAttachment.Item2))
                        {
                            byte[] aBuffer = File.ReadAllBytes(aVideoAttachment.Item2);
                            if (aBuffer.Length > 0)
                            {
                                em.addMedia(new XML.Media(Path.GetExtension(aVideoAttachment.Item2).Replace(".", ""), aVideoAttachment.Item1.ToString(), aBuffer));
                            }
                            File.Delete(aVideoAttachment.Item2);
                        }
                    }
                    catch (IOException ex)
                    {
                        SDM.SDMLogger.Error("CRA VDM", ex.StackTrace);
                    }
                }
                await this.sendToServerAsync(em);
            }
        }

        #endregion

        #region Communications

        /// <summary>
        /// Timer callback body. Ticks arrive on thread-pool threads and may overlap if a send takes
        /// longer than KEEPALIVE_PERIOD.
        /// </summary>
        private async Task sendKeepAliveAsync()
        {
            // CompareExchange lets only one keep-alive be in flight. A tick that finds
            // keepAliveRunning set to 1 returns at once and is dropped, not queued.
            if (this.Enabled && Interlocked.CompareExchange(ref this.keepAliveRunning, 1, 0) == 0)
            {
                try
                {
                    await this.sendToServerAsync(new XML.KeepAliveMessage());
                }
                finally
                {
                    // Resetting in finally keeps a failed send from leaving the flag stuck at 1,
                    // which would block every later keep-alive.
                    Interlocked.Exchange(ref this.keepAliveRunning, 0);
                }
            }
        }

        /// <summary>
        /// Sends a message to the VDM Server
        /// </summary>
        private async Task sendToServerAsync(XML.Message message)
        {
            // Serialization happens once, before the lock, and the same bytes are reused for every
            // retry.
            byte[] messageBytes = message.serialize();
            try
            {
                // Only one send may use the shared TcpClient at a time. Without this, a keep-alive
                // and a notification could interleave their writes and read each other's replies.
                await this.theNetSem.WaitAsync();
                Boolean anIsRejected = true;
                Boolean anIsTimeout = false;
                Boolean anIsResponseReceived;
                int aNumberRetries;
                // The outer loop ends when a message is accepted or a timeout is declared. An
                // IOException caught at this level sets neither, so the whole attempt repeats.
                while (anIsRejected && !anIsTimeout)
                {
                    try
                    {
                        anIsResponseReceived = false;
                        aNumberRetries = 0;
                        // Up to MAX_RETRIES write-and-read attempts. Example: with MAX_RETRIES of
                        // 3 and a read that fails three times, aNumberRetries reaches 3, this loop
                        // exits with anIsRejected still true, and the TIMEOUT handling below runs.
                        while (!anIsResponseReceived && aNumberRetries < MAX_RETRIES)
                        {
                            // Discontinuous mode opens a new connection for each attempt. If the
                            // server is unreachable the constructor throws SocketException outside
                            // the inner try, which ends the send straight away.
                            if (this.CommType == CommType.DISCONTINOUS)
                            {
                                this.TcpClient = new System.Net.Sockets.TcpClient(this.Address, this.Port);
                                this.TcpClient.ReceiveTimeout = ACK_TIMEOUT_MS;
                            }
                            // Cleared before the write. Only the two catch blocks below set it
                            // back to true, so a completed write and read means the message was
                            // accepted.
                            anIsRejected = false;
                            try
                            {
                                await this.TcpClient.GetStream().WriteAsync(messageBytes, 0, messageBytes.Length);

                                // The reply is read in one call of up to 512 bytes. A longer reply
                                // is only partly read here.
                                byte[] recvBuffer = new byte[512];
                                // The read blocks, since only a blocking read honours
                                // ReceiveTimeout; a silent server makes it throw IOException.
                                int recvCount = this.TcpClient.GetStream().Read(recvBuffer, 0, recvBuffer.Length);
                                // Any completed read marks the response as received, whatever its
                                // content.
                                anIsResponseReceived = true;
                                byte[] receivedBytes = new byte[recvCount];
                                System.Buffer.BlockCopy(recvBuffer, 0, receivedBytes, 0, recvCount);

                                try
                                {
                                    // The reply is parsed only to check that it is well-formed
                                    // XML. A malformed reply is logged but still counts as
                                    // delivered.
                                    XDocument.Parse(System.Text.Encoding.ASCII.GetString(receivedBytes));
                                }
                                catch (System.Xml.XmlException ex)
                                {
                                    SDM.SDMLogger.Error("CRA VDM", ex.StackTrace);
                                }
                            }
                            catch (System.InvalidOperationException ex)
                            {
                                // Write or read failures count as one retry. Both exception types
                                // are handled the same way, and each logs its stack trace.
                                anIsRejected = true;
                                aNumberRetries++;
                                SDM.SDMLogger.Error("CRA VDM", ex.StackTrace);
                            }
                            catch (System.IO.IOException ex)
                            {
                                anIsRejected = true;
                                aNumberRetries++;
                                SDM.SDMLogger.Error("CRA VDM", ex.StackTrace);
                            }
                            finally
                            {
                                // In discontinuous mode the per-attempt connection is closed after
                                // each try, whether it succeeded or failed.
                                if (this.commType == CommType.DISCONTINOUS)
                                {
                                    this.TcpClient.Close();
                                }
                            }
                        }
                        // All retries failed. The message is given up: it is not stored or resent
                        // after this loop ends.
                        if (anIsRejected)
                        {
                            // The failure is logged only when the server was thought to be
                            // connected, so an outage produces one log entry and not one per
                            // message.
                            if (this.Connected)
                            {
                                SDM.SDMLogger.Info("CRA VDM", Properties.Resources.MessageConectionToServerFailed);
                            }
                            this.Connected = !anIsRejected;
                            // Assigning TIMEOUT runs the setter. If a mode was remembered, the
                            // setter immediately tries to reconnect in it; otherwise its failure
                            // path starts the connection checker.
                            this.CommType = CommType.TIMEOUT;
                            anIsTimeout = true;
                        }
                    }
                    catch (System.Net.Sockets.SocketException ex)
                    {
                        // A connect failure ends this send at once, without using up the remaining
                        // retries.
                        SDM.SDMLogger.Error("CRA VDM", ex.StackTrace);
                        anIsTimeout = true;
                    }
                    catch (System.IO.IOException ex)
                    {
                        SDM.SDMLogger.Error("CRA VDM", ex.StackTrace);
                    }
                    finally
                    {
                        // Runs after every pass. Connected ends true only when the last attempt
                        // got a reply.
                        this.Connected = !anIsRejected;
                    }
                }
            }
            finally
            {
                // Released in finally so that an exception thrown anywhere in the send cannot
                // leave the semaphore held and block every later send.
                this.theNetSem.Release();
            }
        }
        #endregion



        /// <summary>
        /// Stops the keep-alive timer before the base cleanup runs, so no keep-alive starts on a
        /// server that is being disposed. The Disposed check makes repeated calls do nothing.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (!this.Disposed)
            {
                if (disposing && this.keepAliveTimer != null)
                {
                    this.keepAliveTimer.Dispose();
                    this.keepAliveTimer = null;
                }
                // Base cleanup is always called with true, even when this call came with disposing
                // false.
                base.Dispose(true);
            }
        }
    }
}
