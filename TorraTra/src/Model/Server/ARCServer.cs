/*
 * Forms the abstract base for a link to an alarm receiving centre, holding its address, port,
 * gateway and test settings. Derived classes supply the communication type, the connection checker
 * timer callback, and one asynchronous handler for each kind of device status, connectivity or
 * video-analytics event. The Connected property tells subscribers about each change in link state
 * through ServerConnectionEvent. Dispose releases the TCP client, the checker timer and the
 * network semaphore, and does so only once.
 */
using Link.S3LoggerModule;
using Link.S3LoggerModule.Extensions;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using static TorraTra.Model.Server.ARCServer;

namespace TorraTra.Model.Server
{
    public abstract class ARCServer
    {
        protected int keepAliveRunning;
        protected CommType auxCommType;
        protected const int CHECK_SERVER_TIMER = 5000;
        protected TcpClient TcpClient;
        protected Timer theTcpClientConnectionServerCheckerTimer;
        protected bool theConnected;
        protected bool Disposed;
        /// <summary>
        /// This matches the Winsock error number for a refused connection.
        /// </summary>
        protected static readonly int WSAECONNREFUSED = 10061;
        protected static readonly int MAX_CONNECTION_ATTEMPTS = 3;
        protected static readonly int MAX_RETRIES = 3;
        protected static readonly int ACK_TIMEOUT_MS = 5000;
        protected static readonly int KEEPALIVE_PERIOD = 30_000;
        /// <summary>
        /// The initial and maximum count of 1 let only one holder in at a time, so it acts as a
        /// lock that can also be awaited. Dispose sets it to null, so any use after disposal meets
        /// a null field.
        /// </summary>
        protected SemaphoreSlim theNetSem = new (1, 1);

        public delegate void ServerConnectionEventHandler(object sender, ServerConnectionEventArgs args);

        /// <summary>
        /// The constructor only records its settings and opens no connection or timer. Omitted
        /// optional arguments leave TestID null, TestFrequency -1, Enabled true and syslog off.
        /// </summary>
        protected ARCServer(string anAddress, int aPort, int aGatewayID, string? aTestID = default, int aTestFrequency = -1, bool anEnabled = true, bool aSyslogEnabled = false)
        {
            Address = anAddress;
            Port = aPort;
            GatewayID = aGatewayID;
            TestID = aTestID;
            TestFrequency = aTestFrequency;
            Enabled = anEnabled;
            SyslogEnabled = aSyslogEnabled;
        }

        public abstract CommType CommType { get; set; }

        public void Dispose()
        {
            // Passing true also closes the TCP client. SuppressFinalize then stops the runtime
            // from finalizing an object whose resources are already released.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Because Disposed is set at the end, a second call returns here and does nothing.
            if (Disposed)
                return;
            if (disposing)
            {
                // The TCP client is closed only when called with disposing true, while the timer
                // and semaphore below are released in both cases.
                if (TcpClient != null)
                {
                    TcpClient.Close();
                    TcpClient = null;
                }
            }
            if (theTcpClientConnectionServerCheckerTimer != null)
            {
                theTcpClientConnectionServerCheckerTimer.Dispose();
                // Each released field is set to null, so the null checks in a repeated or
                // overriding call see it as already gone.
                theTcpClientConnectionServerCheckerTimer = null;
            }
            if (theNetSem != null)
            {
                theNetSem.Dispose();
                theNetSem = null;
            }
            Disposed = true;
        }

        /// <summary>
        /// The signature matches System.Threading.TimerCallback, so an override can be handed
        /// straight to a Timer.
        /// </summary>
        protected abstract void ServerConnectionCheckerTimerCallback(object? aMessage);

        public string Address { get; protected set; }
        public int Port { get; protected set; }

        public event ServerConnectionEventHandler? ServerConnectionEvent;
        public bool Connected
        {
            get => theConnected;

            // Derived classes set the state, and an event is raised only on a real change. For
            // example, false then true fires once with IsOnline true, and a second true fires
            // nothing. Handlers run synchronously on the thread that sets the value.
            protected set
            {
                if (value != theConnected)
                {
                    theConnected = value;
                    ServerConnectionEvent?.Invoke(this, new ServerConnectionEventArgs(value));
                }
            }
        }

        public bool Enabled { get; set; }
        public int GatewayID { get; protected set; }
        public string TestID { get; protected set; }
        public int TestFrequency { get; protected set; }
        public string LocalRecordingPath { get; set; }
        public string LocalLogPath { get; set; }
        public bool SyslogEnabled { get; set; }
        /// <summary>
        /// Each handler returns a Task for the caller to await. alarmUniqueID is optional and
        /// defaults to null.
        /// </summary>
        public abstract Task deviceStatusChange(string aDeviceID, DeviceLib.Device.DeviceStatus status, string? alarmUniqueID = default);
        public abstract Task deviceOnlineStatusChange(string aDeviceID, DeviceLib.Device.ConnectivityLevel connectivityLevel, string? alarmUniqueID = default);

        /// <summary>
        /// Most event kinds come in two overloads: one takes a list of changes, and one takes a
        /// single change together with a list of video attachments.
        /// </summary>
        public abstract Task handleAlarmEvent(string aDeviceID, List<Tuple<int, bool, int>> changeset, string? alarmUniqueID = default);
        public abstract Task handleAlarmEvent(string aDeviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = default);

        public abstract Task handleHardDiskEvent(string aDeviceID, List<Tuple<int, bool, int>> changeset, string? alarmUniqueID = default);

        public abstract Task handleVideoLossEvent(string aDeviceID, List<Tuple<int, bool, int>> changeset, string? alarmUniqueID = default);

        public abstract Task handleVideoMaskingEvent(string aDeviceID, List<Tuple<int, bool, int>> changeset, string? alarmUniqueID = default);
        public abstract Task handleVideoMaskingEvent(string aDeviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = default);

        public abstract Task handleMotionDetectionEvent(string aDeviceID, List<Tuple<int, bool, int>> changeset, string? alarmUniqueID = default);
        public abstract Task handleMotionDetectionEvent(string aDeviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = default);

        public abstract Task handleLineCrossingEvent(string aDeviceID, List<Tuple<int, bool, int>> changeset, string? alarmUniqueID = default);
        public abstract Task handleLineCrossingEvent(string aDeviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = default);

        public abstract Task handleExitRegionEvent(string aDeviceID, List<Tuple<int, bool, int>> changeset, string? alarmUniqueID = default);
        public abstract Task handleExitRegionEvent(string aDeviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = default);

        public abstract Task handleEnterRegionEvent(string aDeviceID, List<Tuple<int, bool, int>> changeset, string? alarmUniqueID = default);
        /// <summary>
        /// Here the default is written as null, which for a string parameter is the same value as
        /// default.
        /// </summary>
        public abstract Task handleEnterRegionEvent(string aDeviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = null);

        public abstract Task handleIntrusionEvent(string aDeviceID, List<Tuple<int, bool, int>> changeset, string? alarmUniqueID = default);
        public abstract Task handleIntrusionEvent(string aDeviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = default);

        public abstract Task handleArmedEvent(string aDeviceID, bool armed, string? alarmUniqueID = default);
    }
    /// <summary>
    /// The arguments carry only the new online flag, which is set once in the constructor and is
    /// read-only after that.
    /// </summary>
    public class ServerConnectionEventArgs : EventArgs
    {
        public ServerConnectionEventArgs(bool deviceOnline)
        {
            this.deviceOnline = deviceOnline;
        }
        public bool IsOnline => deviceOnline;

        private readonly bool deviceOnline;
    }


}
