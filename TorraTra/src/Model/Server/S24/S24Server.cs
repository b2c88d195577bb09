/*
 * Records device events for an alarm receiving centre. Each handler runs only when Enabled: it
 * maps the event and its on/off flag to a code and calls LogMessage. LogMessage appends a line to
 * a daily file under LocalLogPath and, when SyslogEnabled is passed as aRemote, sends the event as
 * syslog to Address and Port. Handlers that take video attachments first copy each clip into
 * LocalRecordingPath and log one line per clip naming the copy. Changeset tuples carry the channel
 * in Item1 and the on/off state in Item2. A timer started when CommType is set keeps Connected
 * true.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TorraTra.Model.Server.S24
{
    public sealed class S24Server : ARCServer
    {
        /// <summary>
        /// Codes written into the message field of each log line; their strings are the same as the
        /// EVCODE values in Event.
        /// </summary>
        public static readonly string EVCODE_DEVICE_ONLINE = "ONLINE";
        public static readonly string EVCODE_DEVICE_OFFLINE = "OFFLINE";
        public static readonly string EVCODE_DEVICE_WARN_ON = "WARN_ON";
        public static readonly string EVCODE_DEVICE_WARN_OFF = "WARN_OFF";
        public static readonly string EVCODE_ALARM_ON = "ALRM_ON";
        public static readonly string EVCODE_ALARM_OFF = "ALRM_OFF";
        public static readonly string EVCODE_HDD_ERROR_ON = "HDDERR_ON";
        public static readonly string EVCODE_HDD_ERROR_OFF = "HDDERR_OFF";
        public static readonly string EVCODE_VIDEO_LOSS_ON = "VLOSS_ON";
        public static readonly string EVCODE_VIDEO_LOSS_OFF = "VLOSS_OFF";
        public static readonly string EVCODE_VIDEO_MASK_ON = "VMASK_ON";
        public static readonly string EVCODE_VIDEO_MASK_OFF = "VMASK_OFF";
        public static readonly string EVCODE_MOVEMENT_DETECTED_ON = "MOVE_ON";
        public static readonly string EVCODE_LINE_CROSSING = "LINE_CROSS";
        public static readonly string EVCODE_INTRUSION = "INTRUSION";
        public static readonly string EVCODE_ENTER_REGION = "ENTER_REGION";
        public static readonly string EVCODE_EXIT_REGION = "EXIT_REGION";
        public static readonly string EVCODE_ARMED_ON = "ARMED_ON";
        public static readonly string EVCODE_ARMED_OFF = "ARMED_OFF";

        private static System.Random EventIDGenerator = new System.Random();

        public override CommType CommType
        {
            // The getter ignores any assigned value and always reports CONTINOUS.
            get => TorraTra.Model.Server.CommType.CONTINOUS;
            set
            {
                // The setter ignores value. Each assignment marks the server connected and starts
                // a new timer, disposing any earlier timer in the field.
                this.Connected = true;
                theTcpClientConnectionServerCheckerTimer?.Dispose();
                // The timer first fires after CHECK_SERVER_TIMER and then again every
                // CHECK_SERVER_TIMER, calling the override below.
                theTcpClientConnectionServerCheckerTimer = new Timer(ServerConnectionCheckerTimerCallback, null, S24Server.CHECK_SERVER_TIMER, S24Server.CHECK_SERVER_TIMER);
            }
        }

        /// <summary>
        /// Runs on a timer thread at each tick and only re-asserts Connected, so this check never
        /// marks the server disconnected.
        /// </summary>
        protected override void ServerConnectionCheckerTimerCallback(object aMessage)
        {
            Connected = true;
        }

        /// <summary>
        /// Stores both folders as given. LogMessage later appends a trailing backslash to
        /// LocalLogPath if it is missing, while LocalRecordingPath is used exactly as passed.
        /// </summary>
        public S24Server(string address, int port, int lineNumber, string localRecordingPath, string localLogPath, bool syslogEnabled, string testID = null, int testFrequency = -1, bool enabled = true) : base(address, port, lineNumber, testID, testFrequency, enabled, syslogEnabled)
        {
            LocalRecordingPath = localRecordingPath;
            LocalLogPath = localLogPath;
            SyslogEnabled = syslogEnabled;
        }

        /// <summary>
        /// Device-level events use channel -1 in the log. WRONG_CREDENTIALS, ACCOUNT_BLOCKED and
        /// MAX_USERS all log WARN_ON and EVERYTHING_OK logs WARN_OFF; any other status writes nothing.
        /// </summary>
        public override async Task deviceStatusChange(string deviceID, DeviceLib.Device.DeviceStatus status, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                switch (status)
                {
                    case DeviceLib.Device.DeviceStatus.WRONG_CREDENTIALS:
                    case DeviceLib.Device.DeviceStatus.ACCOUNT_BLOCKED:
                    case DeviceLib.Device.DeviceStatus.MAX_USERS:
                        LogMessage(deviceID.ToString(), S24Server.EVCODE_DEVICE_WARN_ON, -1, SyslogEnabled, alarmUniqueID);
                        break;
                    case DeviceLib.Device.DeviceStatus.EVERYTHING_OK:
                        LogMessage(deviceID.ToString(), S24Server.EVCODE_DEVICE_WARN_OFF, -1, SyslogEnabled, alarmUniqueID);
                        break;
                }
                // The logging above runs synchronously, and awaiting an already completed task
                // returns at once, so callers get a finished Task.
                await Task.CompletedTask;
            }
        }
        
        public override async Task deviceOnlineStatusChange(string deviceID, DeviceLib.Device.ConnectivityLevel connectivityLevel, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                // Any level other than ONLINE is logged as OFFLINE.
                if (connectivityLevel == DeviceLib.Device.ConnectivityLevel.ONLINE)
                {
                    LogMessage(deviceID.ToString(), S24Server.EVCODE_DEVICE_ONLINE, -1, SyslogEnabled, alarmUniqueID);
                }
                else
                {
                    LogMessage(deviceID.ToString(), S24Server.EVCODE_DEVICE_OFFLINE, -1, SyslogEnabled, alarmUniqueID);
                }
                await Task.CompletedTask;
            }
        }

        public override async Task handleArmedEvent(string aDeviceID, bool armed, string alarmUniqueID = null) 
        {
            if (Enabled)
            {
                // Armed logs ARMED_ON and disarmed logs ARMED_OFF, both on channel -1.
                if(armed)
                {
                    LogMessage(aDeviceID.ToString(), S24Server.EVCODE_ARMED_ON, -1, SyslogEnabled, alarmUniqueID);
                }
                else
                {
                    LogMessage(aDeviceID.ToString(), S24Server.EVCODE_ARMED_OFF, -1, SyslogEnabled, alarmUniqueID);
                }
                await Task.CompletedTask;
            }
        }

        /// <summary>
        /// Writes one line per change in list order, with Item1 as the channel and Item2 choosing
        /// ALRM_ON or ALRM_OFF. Item3 is not read, and an empty list writes nothing.
        /// </summary>
        public override async Task handleAlarmEvent(string deviceID, List<Tuple<int, bool, int>> changeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                foreach (Tuple<int, bool, int> change in changeset)
                {
                    if (change.Item2)
                    {
                        LogMessage(deviceID.ToString(), S24Server.EVCODE_ALARM_ON, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    else
                    {
                        LogMessage(deviceID.ToString(), S24Server.EVCODE_ALARM_OFF, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    await Task.CompletedTask;
                }
            }
        }

        /// <summary>
        /// Logs one line per attachment, all with the single change's channel and state. With an
        /// empty attachment list nothing is copied and the alarm itself is not logged.
        /// </summary>
        public override async Task handleAlarmEvent(string deviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                foreach (Tuple<int, string> attachment in videoAttachments)
                {
                    // Keeps the source file name with its leading backslash and appends it to
                    // LocalRecordingPath: a source C:\clips\cam1.mp4 with recording path D:\rec
                    // gives D:\rec\cam1.mp4. A source path without a backslash makes LastIndexOf
                    // return -1, and Substring then throws ArgumentOutOfRangeException.
                    string destFilename = string.Format("{0}{1}", LocalRecordingPath, attachment.Item2.Substring(attachment.Item2.LastIndexOf(@"\")));
                     
                    try
                    {
                        // File.Copy does not overwrite, so an existing file with the same name
                        // raises IOException. Other exceptions, such as
                        // UnauthorizedAccessException, are not caught here and leave the handler.
                        File.Copy(attachment.Item2.ToString(), destFilename);
                    }
                    catch (IOException exc)
                    {
                        // Only the stack trace is recorded, and processing goes on: the event is
                        // still logged with the intended destination name even though the copy
                        // failed.
                        SDM.SDMLogger.Error("CRA S24", exc.StackTrace);
                    }

                    if (change.Item2)
                    {
                        // The message is the code followed by the copy's path, e.g. ALRM_ON :
                        // VIDEO: D:\rec\cam1.mp4.
                        LogMessage(deviceID.ToString(), S24Server.EVCODE_ALARM_ON + " : VIDEO: " + destFilename, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    else
                    {
                        LogMessage(deviceID.ToString(), S24Server.EVCODE_ALARM_OFF + " : VIDEO: " + destFilename, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                }
                await Task.CompletedTask;
            }
        }

        /// <summary>
        /// Same per-change pattern as the plain alarm handler, with HDDERR_ON or HDDERR_OFF chosen
        /// by Item2 and Item1 as the channel.
        /// </summary>
        public override async Task handleHardDiskEvent(string deviceID, List<Tuple<int, bool, int>> changeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                foreach (Tuple<int, bool, int> change in changeset)
                {
                    if (change.Item2)
                    {
                        LogMessage(deviceID.ToString(), S24Server.EVCODE_HDD_ERROR_ON, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    else
                    {
                        LogMessage(deviceID.ToString(), S24Server.EVCODE_HDD_ERROR_OFF, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    await Task.CompletedTask;
                }
            }
        }

        /// <summary>
        /// Walks the changes by index, writing one VLOSS_ON or VLOSS_OFF line per change; an empty
        /// list writes nothing.
        /// </summary>
        public override async Task handleVideoLossEvent(string deviceID, List<Tuple<int, bool, int>> changeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                for (int i = 0; i < changeset.Count; i++)
                {
                    Tuple<int, bool, int> change = changeset[i];
                    if (change.Item2)
                    {
                        LogMessage(deviceID.ToString(), S24Server.EVCODE_VIDEO_LOSS_ON, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    else
                    {
                        LogMessage(deviceID.ToString(), S24Server.EVCODE_VIDEO_LOSS_OFF, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    await Task.CompletedTask;
                }
            }
        }

        /// <summary>
        /// One VMASK_ON or VMASK_OFF line per change, with the channel taken from Item1.
        /// </summary>
        public override async Task handleVideoMaskingEvent(string deviceID, List<Tuple<int, bool, int>> changeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                for (int i = 0; i < changeset.Count; i++)
                {
                    Tuple<int, bool, int> change = changeset[i];
                    if (change.Item2)
                    {
                        LogMessage(deviceID.ToString(), S24Server.EVCODE_VIDEO_MASK_ON, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    else
                    {
                        LogMessage(deviceID.ToString(), S24Server.EVCODE_VIDEO_MASK_OFF, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    await Task.CompletedTask;
                }
            }
        }

        /// <summary>
        /// Copies each clip the same way as the alarm overload and logs a VMASK code plus the
        /// copy's path, using the single change's channel and state for every line.
        /// </summary>
        public override async Task handleVideoMaskingEvent(string deviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                foreach(Tuple<int, string> attachment in videoAttachments)
                {
                    string destFilename = string.Format("{0}{1}", LocalRecordingPath, attachment.Item2.Substring(attachment.Item2.LastIndexOf(@"\")));

                    try
                    {
                        File.Copy(attachment.Item2.ToString(), destFilename);
                    }
                    catch (IOException exc)
                    {
                        SDM.SDMLogger.Error("CRA S24", exc.StackTrace);
                    }

                    if (change.Item2)
                    {
                        LogMessage(deviceID.ToString(), S24Server.EVCODE_VIDEO_MASK_ON + " : VIDEO: " + destFilename, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    else
                    {
                        LogMessage(deviceID.ToString(), S24Server.EVCODE_VIDEO_MASK_OFF + " : VIDEO: " + destFilename, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                }
                await Task.CompletedTask;
            }
        }

        /// <summary>
        /// Item2 is not read, so both starting and ending changes are logged as MOVE_ON.
        /// </summary>
        public override async Task handleMotionDetectionEvent(string aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    LogMessage(aDeviceID.ToString(), S24Server.EVCODE_MOVEMENT_DETECTED_ON, change.Item1, SyslogEnabled, alarmUniqueID);
                    await Task.CompletedTask;
                }
            }
        }

        /// <summary>
        /// Writes one MOVE_ON line per copied clip, whatever change.Item2 holds.
        /// </summary>
        public override async Task handleMotionDetectionEvent(string deviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                foreach (Tuple<int, string> attachment in videoAttachments)
                {
                    string destFilename = string.Format("{0}{1}", LocalRecordingPath, attachment.Item2.Substring(attachment.Item2.LastIndexOf(@"\")));

                    try
                    {
                        File.Copy(attachment.Item2.ToString(), destFilename);
                    }
                    catch (IOException exc)
                    {
                        SDM.SDMLogger.Error("CRA S24", exc.StackTrace);
                    }

                    LogMessage(deviceID.ToString(), S24Server.EVCODE_MOVEMENT_DETECTED_ON + " : VIDEO: " + destFilename, change.Item1, SyslogEnabled, alarmUniqueID);
                }
                await Task.CompletedTask;
            }
        }

        /// <summary>
        /// Both branches log the same LINE_CROSS code, so the on/off flag does not appear in the
        /// log; lines for different changes differ only by channel.
        /// </summary>
        public override async Task handleLineCrossingEvent(string aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    if (change.Item2)
                    {
                        LogMessage(aDeviceID.ToString(), S24Server.EVCODE_LINE_CROSSING, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    else
                    { 
                        LogMessage(aDeviceID.ToString(), S24Server.EVCODE_LINE_CROSSING, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    await Task.CompletedTask;
                }
            }
        }

        /// <summary>
        /// Logs LINE_CROSS with the copy's path for each clip, using change.Item1 as the channel;
        /// change.Item2 is not read.
        /// </summary>
        public override async Task handleLineCrossingEvent(string deviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                foreach (Tuple<int, string> attachment in videoAttachments)
                {
                    string destFilename = string.Format("{0}{1}", LocalRecordingPath, attachment.Item2.Substring(attachment.Item2.LastIndexOf(@"\")));

                    try
                    {
                        File.Copy(attachment.Item2.ToString(), destFilename);
                    }
                    catch (IOException exc)
                    {
                        SDM.SDMLogger.Error("CRA S24", exc.StackTrace);
                    }

                    LogMessage(deviceID.ToString(), S24Server.EVCODE_LINE_CROSSING + " : VIDEO: " + destFilename, change.Item1, SyslogEnabled, alarmUniqueID);
                }
                await Task.CompletedTask;
            }
        }

        /// <summary>
        /// Both branches write EXIT_REGION, so an ending change logs the same text as a starting
        /// one.
        /// </summary>
        public override async Task handleExitRegionEvent(string aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    if (change.Item2)
                    {
                        LogMessage(aDeviceID.ToString(), S24Server.EVCODE_EXIT_REGION, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    else
                    {
                        LogMessage(aDeviceID.ToString(), S24Server.EVCODE_EXIT_REGION, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    await Task.CompletedTask;
                }
            }
        }

        /// <summary>
        /// One EXIT_REGION line per copied clip on the change's channel; with no attachments
        /// nothing is logged.
        /// </summary>
        public override async Task handleExitRegionEvent(string deviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                foreach (Tuple<int, string> attachment in videoAttachments)
                {
                    string destFilename = string.Format("{0}{1}", LocalRecordingPath, attachment.Item2.Substring(attachment.Item2.LastIndexOf(@"\")));

                    try
                    {
                        File.Copy(attachment.Item2.ToString(), destFilename);
                    }
                    catch (IOException exc)
                    {
                        SDM.SDMLogger.Error("CRA S24", exc.StackTrace);
                    }

                    LogMessage(deviceID.ToString(), S24Server.EVCODE_EXIT_REGION + " : VIDEO: " + destFilename, change.Item1, SyslogEnabled, alarmUniqueID);
                }
                await Task.CompletedTask;
            }
        }

        /// <summary>
        /// Both branches write ENTER_REGION, so only the channel in Item1 varies between lines.
        /// </summary>
        public override async Task handleEnterRegionEvent(string aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    if (change.Item2)
                    {
                        LogMessage(aDeviceID.ToString(), S24Server.EVCODE_ENTER_REGION, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    else
                    {
                        LogMessage(aDeviceID.ToString(), S24Server.EVCODE_ENTER_REGION, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    await Task.CompletedTask;
                }
            }
        }

        /// <summary>
        /// One ENTER_REGION line per copied clip on the change's channel; change.Item2 is not read.
        /// </summary>
        public override async Task handleEnterRegionEvent(string deviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                foreach (Tuple<int, string> attachment in videoAttachments)
                {
                    string destFilename = string.Format("{0}{1}", LocalRecordingPath, attachment.Item2.Substring(attachment.Item2.LastIndexOf(@"\")));

                    try
                    {
                        File.Copy(attachment.Item2.ToString(), destFilename);
                    }
                    catch (IOException exc)
                    {
                        SDM.SDMLogger.Error("CRA S24", exc.StackTrace);
                    }

                    LogMessage(deviceID.ToString(), S24Server.EVCODE_ENTER_REGION + " : VIDEO: " + destFilename, change.Item1, SyslogEnabled, alarmUniqueID);
                }
                await Task.CompletedTask;
            }
        }

        /// <summary>
        /// Both branches write INTRUSION, so the on/off flag in Item2 leaves no trace in the log.
        /// </summary>
        public override async Task handleIntrusionEvent(string aDeviceID, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    Tuple<int, bool, int> change = aChangeset[i];
                    if (change.Item2)
                    {
                        LogMessage(aDeviceID.ToString(), S24Server.EVCODE_INTRUSION, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    else
                    {
                        LogMessage(aDeviceID.ToString(), S24Server.EVCODE_INTRUSION, change.Item1, SyslogEnabled, alarmUniqueID);
                    }
                    await Task.CompletedTask;
                }
            }
        }

        /// <summary>
        /// Copies and logs each clip like the other attachment overloads, except for where the
        /// logged channel comes from.
        /// </summary>
        public override async Task handleIntrusionEvent(string deviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string alarmUniqueID = null)
        {
            if (Enabled)
            {
                foreach (Tuple<int, string> attachment in videoAttachments)
                {
                    string destFilename = string.Format("{0}{1}", LocalRecordingPath, attachment.Item2.Substring(attachment.Item2.LastIndexOf(@"\")));

                    try
                    {
                        File.Copy(attachment.Item2.ToString(), destFilename);
                    }
                    catch (IOException exc)
                    {
                        SDM.SDMLogger.Error("CRA S24", exc.StackTrace);
                    }

                    // The channel written here is the attachment's Item1, not change.Item1, so
                    // each line can carry a different channel.
                    LogMessage(deviceID.ToString(), S24Server.EVCODE_INTRUSION + " : VIDEO: " + destFilename, attachment.Item1, SyslogEnabled, alarmUniqueID);
                }
                await Task.CompletedTask;
            }
        }

        /// <summary>
        /// Appends one line to the current day's local log and, when aRemote is true, sends the
        /// same event to syslog. Every handler in this class passes SyslogEnabled as aRemote.
        /// </summary>
        public void LogMessage(string deviceID, string msg, int channelID, bool aRemote, string alarmUniqueID = null)
        {
            // Normalises the stored LocalLogPath so the file name can be appended directly, and
            // the change persists for later calls. A null LocalLogPath throws
            // NullReferenceException here.
            if (!LocalLogPath.EndsWith(@"\"))
            {
                LocalLogPath += @"\";
            }

            // Uses one file per local calendar day, named from the yyyyMMdd digits plus _sdm.log;
            // AppendText creates the file if it is absent. This call sits outside the try, so a
            // missing folder or a locked file throws out of LogMessage into the calling handler.
            StreamWriter writer = File.AppendText(LocalLogPath + DateTime.Now.ToString("yyyyMMdd") + "_sdm.log");

            try
            {
                // The line layout is time;device;channel;message;alarm number, for example
                // <dd/MM/yyyy - HH:mm:ss>;cam7;2;ALRM_ON;A17. A null alarm number leaves the last
                // field empty.
                var logInstance = string.Format("{0:G};{1};{2};{3};{4}", DateTime.Now.ToString("dd/MM/yyyy - HH:mm:ss"), deviceID, channelID, msg, alarmUniqueID);

                writer.WriteLine(logInstance);
            }
            catch (Exception)
            { }
            finally
            {
                // Runs even when WriteLine throws, so the file handle is released; the write error
                // itself is swallowed by the empty catch.
                writer.Close();
            }

            // LOGGING ON SYSLOG
            if (aRemote)
            {
                try
                {
                    // The syslog text is channel:message - Raw No: number, e.g. 2:ALRM_ON - Raw
                    // No: A17. It is sent with the machine name, the app domain's friendly name
                    // and the device id to this server's Address and Port.
                    TorraTra.Utils.SyslogManager.SendMessage(System.Environment.MachineName, AppDomain.CurrentDomain.FriendlyName, deviceID, string.Format("{0}:{1} - Raw No: {2}", channelID, msg, alarmUniqueID),
                        DateTime.Now.ToString("dd/MM/yyyy - HH:mm:ss"), string.Empty, Address, Port, "5424", "udp");
                }
                catch (Exception exc1)
                {
                    // Only the exception message is recorded, so a syslog failure never stops the
                    // handler after the local line has been written.
                    SDM.SDMLogger.Error("CRA S24", exc1.Message);
                }
            }
        }

        /// <summary>
        /// Skips the work when Disposed is already true; otherwise base.Dispose receives true,
        /// whatever value disposing had.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                base.Dispose(true);
            }
        }
    }
}
