/*
 * Wraps one recorder session of the vendor SDK behind the Device base class. Connect logs in,
 * either directly by address and port or through a relay when the address is a bare alphanumeric
 * identifier. It then sizes the per-input status arrays and registers MessageCallbackEx as the SDK
 * alarm callback. CheckConnectivity probes reachability, while CheckStatus raises connection
 * events, replays the current alarm statuses through MessageCallbackEx and re-counts disks.
 * Recorded clips are fetched by time range and live streams are saved to files, using channel
 * numbers mapped through InternalChannel, which Connect must have built first. A LoginId of -1
 * marks no session and gates most calls.
 */
namespace DeviceLib.FendatorSmart
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;

    using SASMSDK;

    using DeviceLib.Events;

    /// <summary>
    /// Keeps its state in fields of Device that this class fills: LoginId, the status byte arrays,
    /// InternalChannel and theDeviceInfo are set by Connect for this device type and read by the
    /// polling and event code.
    /// </summary>
    internal class FendatorSmartDevice : Device
    {
        /// <summary>
        /// Relay host that Connect logs into, on a fixed port, when the configured address is a
        /// bare identifier; the identifier itself is then passed as the last login argument.
        /// </summary>
        public static readonly string DEF_P2P_SERVER_NAT2 = "c2020.autonat.com";

        /// <summary>
        /// Suffix added to output file names when the caller asks for the extension; otherwise
        /// DEF_FILE_EXT is used, and failure results always name DEF_FILE_EXT.
        /// </summary>
        private readonly string FENDATOR_SMART_FILE_EXT = ".avi.sasm";
        private readonly string DEF_FILE_EXT = ".avi";

        /// <summary>
        /// Matches only strings made entirely of ASCII letters and digits, so a value such as
        /// ABC123XYZ selects the relay login, while any address containing dots, colons or hyphens
        /// goes through the direct login.
        /// </summary>
        private readonly Regex theP2PRegex = new Regex(@"^[a-zA-Z0-9]+$");

        /// <summary>
        /// Handle from NET_SDK_SetupAlarmChan; -1 means no channel is open, which Arm, Disarm and
        /// Disconnect all test before acting.
        /// </summary>
        private int alarmChannelID;
        /// <summary>
        /// Set by Connect when the relay login is chosen and not cleared there; it makes
        /// CheckConnectivity probe by querying the device time instead of contacting the address
        /// directly.
        /// </summary>
        private bool isP2PDevice;

        /// <summary>
        /// Holds the delegate passed to NET_SDK_SetDVRMessageCallBackEx so it stays reachable from
        /// managed code for as long as native code may call it.
        /// </summary>
        private SASMSDKCS.NET_MESSAGE_CALLBACK_EX theMessageCallbackEx;
        /// <summary>
        /// Held for the same reason, for every download's NET_SDK_GetFileByTimeEx.
        /// </summary>
        private readonly SASMSDKCS.BACKUP_DATA_CALLBACK theBackupDataCallback;

        /// <summary>
        /// Only records the connection parameters and a not-logged-in state; no SDK call happens
        /// until Connect.
        /// </summary>
        internal FendatorSmartDevice(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort)
            : base(anAddress, aPort, anUser, aPassword, aRtspPort)
        {
            this.DevVendor = DeviceVendor.T_SASM;
            this.theBackupDataCallback = new SASMSDKCS.BACKUP_DATA_CALLBACK(this.BackupDataCallBack);
            this.Status = DeviceStatus.UNKNOWN_DEVICE;
            // -1 is the no-session marker tested throughout the class.
            this.LoginId = -1;
            this.SupportsZeroChannel = false;
            this.SupportsExtraStreamRecording = false;
            this.SupportsParallelDownloads = true;
            this.alarmChannelID = -1;
        }

        /// <summary>
        /// Marks the device armed even when no session exists, so a later CheckConnectivity still
        /// sees IsArmed, but the result is false without a session. An alarm channel is opened only
        /// once per session: if one is already open the method returns true without another SDK
        /// call, and if opening fails the ID stays -1 so the next Arm tries again.
        /// </summary>
        public override bool Arm()
        {
            this.IsArmed = true;
            bool answ = this.LoginId == -1 ? false : true;

            if (this.LoginId != -1 && this.alarmChannelID == -1)
            {
                this.alarmChannelID = SASMSDKCS.NET_SDK_SetupAlarmChan(this.LoginId);
                answ = this.alarmChannelID == -1 ? false : true;
            }
            return answ;
        }

        /// <summary>
        /// Probes reachability, stores the result and reports whether the device is online now.
        /// Because it sets theConnectionStatus together with ConnLevel, a change detected here does
        /// not make CheckStatus raise a connection event; only changes to ConnLevel made elsewhere,
        /// such as by Connect or Disconnect, do.
        /// </summary>
        public override bool CheckConnectivity()
        {
            ConnectivityLevel aCon = this.ConnLevel;
            // For relay logins Address holds the identifier given to the relay, so reachability is
            // judged by whether the session answers a time query.
            if (this.isP2PDevice == true)
            {
                aCon = this.P2PPing();
            }
            else
            {
                aCon = this.Ping();
            }
            if (this.ConnLevel != aCon)
            {
                this.ConnLevel = aCon;
                this.theConnectionStatus = aCon;
                // Disk presence is re-counted here only on a transition to online while armed; a
                // device that stays online is re-counted by CheckStatus instead.
                if(this.IsArmed && aCon == ConnectivityLevel.ONLINE)
                {
                    this.InformOfMissingDisksStatus();
                }
            }
            return this.ConnLevel == ConnectivityLevel.ONLINE;
        }

        /// <summary>
        /// Treats any readable device time as online; GetCurrentTime returns DateTime.MinValue when
        /// the query fails or throws, which maps to offline.
        /// </summary>
        private ConnectivityLevel P2PPing()
        {
            if (this.GetCurrentTime() == DateTime.MinValue)
            {
                return ConnectivityLevel.OFFLINE;
            }
            return ConnectivityLevel.ONLINE;
        }

        /// <summary>
        /// Builds a new KeepAliveDeviceChecker for the current address and port on every call, so a
        /// changed address or port takes effect on the next probe, and reports online only when
        /// Check returns true for the fixed request bytes below.
        /// </summary>
        private ConnectivityLevel Ping()
        {
            ConnectivityLevel answ = ConnectivityLevel.OFFLINE;

            theDeviceChecker = new DeviceLib.Common.KeepAliveDeviceChecker(this.Address, this.Port);
            // Sent unchanged on every probe; whether the reply counts as success is decided inside
            // Check.
            byte[] aMessage = {
            0x47, 0x45, 0x54, 0x20, 0x2F, 0x20, 0x48, 0x54, 0x54, 0x50, 0x2F, 0x31, 0x2E, 0x31, 0x0D, 0x0A,
            0x48, 0x6F, 0x73, 0x74, 0x3A, 0x20, 0x32, 0x30, 0x33, 0x2E, 0x30, 0x2E, 0x31, 0x31, 0x33, 0x2E,
            0x31, 0x30, 0x0D, 0x0A, 0x43, 0x6F, 0x6E, 0x6E, 0x65, 0x63, 0x74, 0x69, 0x6F,
            0x6E, 0x3A, 0x20, 0x6B, 0x65, 0x65, 0x70, 0x2D, 0x61, 0x6C, 0x69, 0x76, 0x65, 0x0D, 0x0A, 0x55, 0x70,
            0x67, 0x72, 0x61, 0x64, 0x65, 0x2D, 0x49, 0x6E, 0x73, 0x65, 0x63, 0x75, 0x72, 0x65, 0x2D, 0x52, 0x65,
            0x71, 0x75, 0x65, 0x73, 0x74, 0x73, 0x3A, 0x20, 0x31, 0x0D, 0x0A, 0x55, 0x73, 0x65,
            0x72, 0x2D, 0x41, 0x67, 0x65, 0x6E, 0x74, 0x3A, 0x20, 0x4D, 0x6F, 0x7A, 0x69, 0x6C, 0x6C, 0x61, 0x2F,
            0x35, 0x2E, 0x30, 0x20, 0x28, 0x57, 0x69, 0x6E, 0x64, 0x6F, 0x77, 0x73, 0x20, 0x4E, 0x54, 0x20,
            0x31, 0x30, 0x2E, 0x30, 0x3B, 0x20, 0x57, 0x69, 0x6E, 0x36, 0x34, 0x3B, 0x20, 0x78, 0x36, 0x34, 0x29,
            0x20, 0x41, 0x70, 0x70, 0x6C, 0x65, 0x57, 0x65, 0x62, 0x4B, 0x69, 0x74, 0x2F, 0x35, 0x33, 0x37, 0x2E,
            0x33, 0x36, 0x20, 0x28, 0x4B, 0x48, 0x54, 0x4D, 0x4C, 0x2C, 0x20, 0x6C, 0x69, 0x6B,
            0x65, 0x20, 0x47, 0x65, 0x63, 0x6B, 0x6F, 0x29, 0x20, 0x43, 0x68, 0x72, 0x6F, 0x6D, 0x65, 0x2F, 0x31,
            0x30, 0x38, 0x2E, 0x30, 0x2E, 0x30, 0x2E, 0x30, 0x20, 0x53, 0x61, 0x66, 0x61, 0x72, 0x69, 0x2F,
            0x35, 0x33, 0x37, 0x2E, 0x33, 0x36, 0x20, 0x4F, 0x50, 0x52, 0x2F, 0x39, 0x34, 0x2E, 0x30, 0x2E,
            0x30, 0x2E, 0x30, 0x0D, 0x0A, 0x41, 0x63, 0x63, 0x65, 0x70, 0x74, 0x3A, 0x20, 0x74, 0x65, 0x78, 0x74,
            0x2F, 0x68, 0x74, 0x6D, 0x6C, 0x2C, 0x61, 0x70, 0x70, 0x6C, 0x69, 0x63, 0x61, 0x74, 0x69, 0x6F, 0x6E,
            0x2F, 0x78, 0x68, 0x74, 0x6D, 0x6C, 0x2B, 0x78, 0x6D, 0x6C, 0x2C, 0x61, 0x70, 0x70, 0x6C, 0x69,
            0x63, 0x61, 0x74, 0x69, 0x6F, 0x6E, 0x2F, 0x78, 0x6D, 0x6C, 0x3B, 0x71, 0x3D, 0x30, 0x2E, 0x39, 0x2C,
            0x69, 0x6D, 0x61, 0x67, 0x65, 0x2F, 0x61, 0x76, 0x69, 0x66, 0x2C, 0x69, 0x6D, 0x61, 0x67, 0x65, 0x2F,
            0x77, 0x65, 0x62, 0x70, 0x2C, 0x69, 0x6D, 0x61, 0x67, 0x65, 0x2F, 0x61, 0x70, 0x6E, 0x67,
            0x2C, 0x2A, 0x2F, 0x2A, 0x3B, 0x71, 0x3D, 0x30, 0x2E, 0x38, 0x2C, 0x61, 0x70, 0x70, 0x6C, 0x69, 0x63,
            0x61, 0x74, 0x69, 0x6F, 0x6E, 0x2F, 0x73, 0x69, 0x67, 0x6E, 0x65, 0x64, 0x2D, 0x65, 0x78, 0x63, 0x68,
            0x61, 0x6E, 0x67, 0x65, 0x3B, 0x76, 0x3D, 0x62, 0x33, 0x3B, 0x71, 0x3D, 0x30, 0x2E, 0x39, 0x0D, 0x0A, 0x41,
            0x63, 0x63, 0x65, 0x70, 0x74, 0x2D, 0x45, 0x6E, 0x63, 0x6F, 0x64, 0x69, 0x6E, 0x67, 0x3A, 0x20, 0x67, 0x7A, 0x69,
            0x70, 0x2C, 0x20, 0x64, 0x65, 0x66, 0x6C, 0x61, 0x74, 0x65, 0x0D, 0x0A, 0x41, 0x63, 0x63, 0x65, 0x70, 0x74, 0x2D, 0x4C,
            0x61, 0x6E, 0x67, 0x75, 0x61, 0x67, 0x65, 0x3A, 0x20, 0x65, 0x73, 0x2D, 0x45, 0x53, 0x2C, 0x65, 0x73, 0x3B, 0x71, 0x3D,
            0x30, 0x2E, 0x39, 0x0D, 0x0A, 0x43, 0x6F, 0x6F, 0x6B, 0x69, 0x65, 0x3A, 0x20, 0x73,
            0x65, 0x73, 0x73, 0x69, 0x6F, 0x6E, 0x49, 0x64, 0x3D, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
            0x2D, 0x30, 0x30, 0x30, 0x30, 0x2D, 0x30, 0x30, 0x30, 0x30, 0x2D, 0x30, 0x30, 0x30, 0x30, 0x2D, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
            0x30, 0x30, 0x30, 0x30, 0x30, 0x30};
            if (theDeviceChecker.Check(aMessage))
            {
                answ = ConnectivityLevel.ONLINE;
            }
            return answ;
        }

        /// <summary>
        /// Counts the disks the recorder reports as usable and compares that count with the length
        /// of theDiskErrorStatus to mark disks that went missing or came back. Disks are tracked by
        /// position only: the last theMissingDisks slots are treated as the missing ones. A disk
        /// counts when its diskStatus is 0 and its total space is above 0. An SDK exception ends
        /// the count early with what was counted so far, so a failure mid-scan reads as fewer
        /// disks.
        /// </summary>
        private void InformOfMissingDisksStatus()
        {
            int aConnectedCount = 0;
            byte[] aCurrentStatus;

            try
            {
                // The find handle is closed only when NET_SDK_GetNextDiskInfo reports no more
                // entries; that call returning false is also the only way out of the loop.
                long nFindFile = SASMSDKCS.NET_SDK_FindDisk(this.LoginId);
                while (true)
                {
                    IntPtr ptrDiskInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SASMSDKCS.NET_SDK_DISK_INFO)));
                    bool diskResult = SASMSDKCS.NET_SDK_GetNextDiskInfo(nFindFile, ptrDiskInfo);
                    if (!diskResult)
                    {
                        Marshal.FreeHGlobal(ptrDiskInfo);
                        SASMSDKCS.NET_SDK_FindDiskClose(nFindFile);
                        break;
                    }
                    SASMSDKCS.NET_SDK_DISK_INFO currentDiskInfo = (SASMSDKCS.NET_SDK_DISK_INFO)Marshal.PtrToStructure(ptrDiskInfo, typeof(SASMSDKCS.NET_SDK_DISK_INFO));
                    Marshal.FreeHGlobal(ptrDiskInfo);

                    if (currentDiskInfo.diskStatus == 0)
                    {
                        if (currentDiskInfo.diskTotalSpace > 0)
                        {
                            aConnectedCount++;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }

            // Fresh array of zeros sized to the current count; only the shrinking branch writes 1s
            // into it.
            aCurrentStatus = new byte[aConnectedCount];

            // Fewer disks than tracked: aDiffCount is how many are missing now. Example: 4
            // tracked, 2 previously missing and 3 now found give aDiffCount 1; since 2 > 1 the
            // loop runs for i from 4 - 2 = 2 while i < 4 - 1 = 3, so only slot 2 is set to 1. The
            // upper bound equals aConnectedCount, which keeps the index inside aCurrentStatus.
            if (theDiskErrorStatus.Length > aConnectedCount)
            {
                int aDiffCount = theDiskErrorStatus.Length - aConnectedCount;
                if (theMissingDisks > aDiffCount)
                {
                    for (int i = theDiskErrorStatus.Length - theMissingDisks; i < theDiskErrorStatus.Length - aDiffCount; i++)
                    {
                        aCurrentStatus[i] = 1;
                    }
                }
                // Remembered for the next call, where it fixes the start of the slot range above.
                this.theMissingDisks = aDiffCount;
            }
            else if (aConnectedCount > theDiskErrorStatus.Length)
            {
                // More disks than tracked: the tracking array grows to the new count, keeping old
                // entries and starting new slots at 0, and theDeviceInfo.NumDisks is updated to
                // match, so afterwards both arrays have aConnectedCount entries.
                this.theDeviceInfo.NumDisks = aConnectedCount;
                byte[] aTempStatus = new byte[this.theDeviceInfo.NumDisks];
                Array.Copy(this.theDiskErrorStatus, aTempStatus, this.theDiskErrorStatus.Length);
                this.theDiskErrorStatus = aTempStatus;
                this.theMissingDisks = 0;
            }
            else
            {
                // Same count as tracked: if disks had been missing, the count has recovered and
                // the missing tally is reset; aCurrentStatus is already all zeros, so the loop
                // leaves its values unchanged.
                if (theMissingDisks > 0)
                {
                    for (int i = theDiskErrorStatus.Length - this.theMissingDisks; i < theDiskErrorStatus.Length; i++)
                    {
                        aCurrentStatus[i] = 0;
                    }
                    this.theMissingDisks = 0;
                }
            }

            // CalculateChangeset compares the stored statuses with the new ones; only a non-empty
            // result commits the new array and raises one ERROR event carrying that list, so
            // repeated calls with no change raise nothing.
            List<Tuple<int,bool,int>> anErrorDisks = this.CalculateChangeset(this.theDiskErrorStatus, aCurrentStatus, 0);

            if (anErrorDisks.Count > 0)
            {
                Device.CommitState(aCurrentStatus, this.theDiskErrorStatus);
                this.RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent.ERROR, anErrorDisks);
            }
        }

        /// <summary>
        /// Reads the recorder's defense setting through the transparent-config call and returns
        /// true when the device counts as armed, which is when defenseSwitch is false. A failed
        /// call or a missing or unparsable node returns false, while an exception returns the
        /// current IsArmed unchanged. The buffer is freed in the finally block on every path, early
        /// returns included.
        /// </summary>
        private bool CheckIfIsArmed()
        {
            string anEndpoint = "querySystemDisArmParam";
            // Fixed 102400-byte reply buffer; the same size is passed to the SDK as the limit, and
            // only aReturnedLength bytes are copied out.
            IntPtr aBuffer = Marshal.AllocHGlobal(102400);
            int aReturnedLength = 0;

            try
            {
                if (!SASMSDKCS.NET_SDK_TransparentConfig(this.LoginId, "", anEndpoint, aBuffer, 102400, ref aReturnedLength))
                {
                    Console.WriteLine("Get Perimeter Config failed! - Endpoint: querySystemDisArmParam");
                    return false;
                }

                byte[] aData = new byte[aReturnedLength];
                Marshal.Copy(aBuffer, aData, 0, aReturnedLength);
                // The reply may carry trailing NUL characters, which are trimmed before XML
                // parsing.
                string aXml = Encoding.UTF8.GetString(aData).TrimEnd(char.MinValue);

                XmlDocument aDocument = new XmlDocument();
                // With no resolver the parser does not fetch external resources referenced by the
                // reply.
                aDocument.XmlResolver = null;
                aDocument.LoadXml(aXml);

                XmlNode aSwitchNode = aDocument.SelectSingleNode("/response/content/defenseSwitch");
                bool aDefenseSwitch;
                if (aSwitchNode != null && bool.TryParse(aSwitchNode.InnerText, out aDefenseSwitch))
                {
                    // Inverted: a true defenseSwitch means disarmed here, so the text true yields
                    // false and false yields true; bool.TryParse ignores case and surrounding
                    // spaces, so True also parses.
                    return !aDefenseSwitch;
                }

                Console.WriteLine("Failed to retrieve or parse defenseSwitch node.");
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                return this.IsArmed;
            }
            finally
            {
                Marshal.FreeHGlobal(aBuffer);
            }
        }

        /// <summary>
        /// Periodic poll. It first raises a connection event if ConnLevel changed since the last
        /// report; then, only when online, it reads the recorder's current alarm statuses, feeds
        /// each one to MessageCallbackEx as if the SDK had delivered it, and re-counts disks.
        /// Exceptions in the online part are swallowed, and one thrown from the status loop also
        /// skips the disk re-count.
        /// </summary>
        public override void CheckStatus()
        {
            if (this.theConnectionStatus != this.ConnLevel)
            {
                this.theConnectionStatus = this.ConnLevel;
                this.RaiseConnectionEvent(this.theConnectionStatus);
            }

            if (this.ConnLevel == ConnectivityLevel.ONLINE)
            {
                // Buffer sized for one extended status record; that size is also the limit passed
                // to the SDK.
                IntPtr pAlarmStatus = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SASMSDKCS.DD_ALARM_STATUS_INFO_EX)));

                int bytesReturned = 0;
                int number = 0;

                try
                {
                    if (SASMSDKCS.NET_SDK_GetAlarmStatusEx(this.LoginId, pAlarmStatus, (uint)Marshal.SizeOf(typeof(SASMSDKCS.DD_ALARM_STATUS_INFO_EX)), ref bytesReturned, ref number))
                    {
                        // The reply holds number extended records followed by plain status
                        // records; the plain count is the remaining bytes divided by one record's
                        // size. For example, with number 1, an extended record of 40 bytes and
                        // plain records of 16 bytes, 72 returned bytes give (72 - 40) / 16 = 2
                        // records starting 40 bytes into the buffer.
                        int numberStatuses = (bytesReturned - number * Marshal.SizeOf(typeof(SASMSDKCS.DD_ALARM_STATUS_INFO_EX))) / Marshal.SizeOf(typeof(SASMSDKCS.DD_ALARM_STATUS_INFO));
                        IntPtr ptrToAlarmStatusInfo = pAlarmStatus + number * Marshal.SizeOf(typeof(SASMSDKCS.DD_ALARM_STATUS_INFO_EX));

                        for (int i = 0; i < numberStatuses; i++)
                        {
                            IntPtr ptrCache = new IntPtr(ptrToAlarmStatusInfo.ToInt64() + i * Marshal.SizeOf(typeof(SASMSDKCS.DD_ALARM_STATUS_INFO)));
                            SASMSDKCS.DD_ALARM_STATUS_INFO temp = (SASMSDKCS.DD_ALARM_STATUS_INFO)Marshal.PtrToStructure(ptrCache, typeof(SASMSDKCS.DD_ALARM_STATUS_INFO));
                            // Each record is passed with command 0 and its own size, so
                            // MessageCallbackEx treats it as a one-record alarm message; lUserID
                            // is this session's LoginId, which is how the callback finds this
                            // device.
                            this.MessageCallbackEx(0, this.LoginId, ptrCache, (uint)Marshal.SizeOf(typeof(SASMSDKCS.DD_ALARM_STATUS_INFO)), IntPtr.Zero);
                        }
                    }

                    this.InformOfMissingDisksStatus();
                }
                catch (Exception)
                {
                    //ignored
                }
                finally
                {
                    Marshal.FreeHGlobal(pAlarmStatus);
                }
            }
        }

        /// <summary>
        /// Logs in only when no session exists; a second call while logged in does nothing. The
        /// login outcome is read from NET_SDK_GetLastError and applied by UpdateStatus; on success
        /// the disk count, capability counts, status arrays and channel map are built and the alarm
        /// callback is registered, in that order.
        /// </summary>
        public override void Connect(string anAppKey = null, string aSecretKey = null)
        {
            if (this.LoginId == -1)
            {
                // Disconnect cleared the vendor.
                this.DevVendor = DeviceVendor.T_SASM;
                SASMSDKCS.NET_SDK_DEVICEINFO aDevInfo = new SASMSDKCS.NET_SDK_DEVICEINFO();

                try
                {
                    //CHeck if is we use a P2P connection then switch to a different call
                    if(this.theP2PRegex.IsMatch(this.Address) == true)
                    {
                        this.isP2PDevice = true;
                        try
                        {
                            this.LoginId = SASMSDKCS.NET_SDK_LoginEx(DEF_P2P_SERVER_NAT2, (ushort)7968,  this.Username, this.Password, ref aDevInfo, SASMSDKCS.NET_SDK_CONNECT_TYPE.NET_SDK_CONNECT_NAT20, this.Address);
                        }
                        catch(Exception ex)
                        {
                            Console.WriteLine(ex.StackTrace);
                        }
                    }
                    else
                    {
                        this.LoginId = SASMSDKCS.NET_SDK_Login(this.Address, (ushort)this.Port, this.Username, this.Password, ref aDevInfo);
                    }
                    // Runs after either login path, so the error code of the last SDK call decides
                    // Status and ConnLevel; a non-zero code also resets LoginId to -1.
                    this.UpdateStatus((int)SASMSDKCS.NET_SDK_GetLastError());
                }
                catch (Exception)
                {
                    //ignored
                }

                // Both checks are needed: UpdateStatus sets EVERYTHING_OK from error code 0 alone,
                // and LoginId confirms that a session handle was returned.
                if (this.Status == DeviceStatus.EVERYTHING_OK && this.LoginId != -1)
                {
                    int aDisksCount = 0;

                    try
                    {
                        // Same usable-disk rule as InformOfMissingDisksStatus (status 0 and space
                        // above 0); this count sizes theDiskErrorStatus, whose length later
                        // re-counts compare against.
                        long nFindFile = SASMSDKCS.NET_SDK_FindDisk(this.LoginId);
                        while (true)
                        {
                            IntPtr ptrDiskInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SASMSDKCS.NET_SDK_DISK_INFO)));
                            bool diskResult = SASMSDKCS.NET_SDK_GetNextDiskInfo(nFindFile, ptrDiskInfo);

                            if (!diskResult)
                            {
                                Marshal.FreeHGlobal(ptrDiskInfo);
                                SASMSDKCS.NET_SDK_FindDiskClose(nFindFile);
                                break;
                            }

                            SASMSDKCS.NET_SDK_DISK_INFO currentDiskInfo = (SASMSDKCS.NET_SDK_DISK_INFO)Marshal.PtrToStructure(ptrDiskInfo, typeof(SASMSDKCS.NET_SDK_DISK_INFO));
                            Marshal.FreeHGlobal(ptrDiskInfo);

                            if (currentDiskInfo.diskStatus == 0)
                            {
                                if (currentDiskInfo.diskTotalSpace > 0)
                                {
                                    aDisksCount++;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    this.theDeviceInfo = new DeviceInfo(aDevInfo.sensorInputNum, 0, aDisksCount, aDevInfo.localVideoInputNum, aDevInfo.netVideoInputNum, aDevInfo.sensorOutputNum);

                    // Alarm-input statuses cover local plus IP alarm inputs, and each per-channel
                    // array covers analog plus IP channels, which sets the ranges
                    // MessageCallbackEx checks against.
                    this.theAlarmInStatus = new byte[this.theDeviceInfo.NumAlarmInputs + this.theDeviceInfo.NumIpAlarmInputs];
                    this.theDiskErrorStatus = new byte[this.theDeviceInfo.NumDisks];
                    this.theChannelVLossStatus = new byte[this.theDeviceInfo.NumAnalogChannels + this.theDeviceInfo.NumIPChannels];
                    this.theChannelVMaskingStatus = new byte[this.theDeviceInfo.NumAnalogChannels + this.theDeviceInfo.NumIPChannels];
                    this.theChannelMDStatus = new byte[this.theDeviceInfo.NumAnalogChannels + this.theDeviceInfo.NumIPChannels];

                    this.IsOnline = true;
                    this.IsShared = false;

                    // Every status slot starts at 99 instead of 0 or 1, the values the disk logic
                    // writes, so no slot begins equal to a real reading.
                    for (int i = 0; i < this.theAlarmInStatus.Length; i++)
                    {
                        this.theAlarmInStatus[i] = UNKNOWN_STATUS;
                    }
                    for (int i = 0; i < this.theDiskErrorStatus.Length; i++)
                    {
                        this.theDiskErrorStatus[i] = UNKNOWN_STATUS;
                    }
                    for (int i = 0; i < this.theChannelVLossStatus.Length; i++)
                    {
                        this.theChannelVLossStatus[i] = UNKNOWN_STATUS;
                        this.theChannelVMaskingStatus[i] = UNKNOWN_STATUS;
                        this.theChannelMDStatus[i] = UNKNOWN_STATUS;
                    }

                    // Maps the 1-based channel numbers callers use to 0-based SDK channels; slot 0
                    // is left at 0. Example: 4 analog and 4 IP channels give a 9-entry array where
                    // InternalChannel[1] is 0 and InternalChannel[8] is 7.
                    this.InternalChannel = new int[this.theDeviceInfo.NumAnalogChannels + this.theDeviceInfo.NumIPChannels + 1];

                    for (int i = 0; i < (this.theDeviceInfo.NumAnalogChannels + this.theDeviceInfo.NumIPChannels); i++)
                    {
                        this.InternalChannel[i + 1] = i;
                    }

                    // Registered after all arrays exist because the callback indexes them; the
                    // registration takes no login ID and a zero user pointer, so each message is
                    // routed by its own login ID instead.
                    this.theMessageCallbackEx = new SASMSDKCS.NET_MESSAGE_CALLBACK_EX(this.MessageCallbackEx);

                    SASMSDKCS.NET_SDK_SetDVRMessageCallBackEx(this.theMessageCallbackEx, (IntPtr)0);
                }
            }
        }

        /// <summary>
        /// Handles alarm messages for any device: the login ID is turned into a device key and
        /// looked up in DeviceManager, and unknown IDs are dropped. Only command 0 is processed.
        /// Each fixed-size record is decoded in turn and mapped to one event on the looked-up
        /// device, with channel and sensor numbers made 1-based and disk numbers left as reported.
        /// </summary>
        internal void MessageCallbackEx(Int32 lCommand, Int32 lUserID, IntPtr pBuf, UInt32 dwBufLen, IntPtr pUser)
        {
            SASMSDKCS.NET_SDK_ALARMINFO_EX[] aInfo;
            Device aCurrentDevice = DeviceManager.GetDevice(Device.CalculateKey(DeviceVendor.T_SASM, lUserID));
            if (aCurrentDevice == null)
            {
                return;
            }

            if (lCommand == 0)
            {
                // Refreshed once per message, before any record is read, so every record in the
                // buffer is filtered by the same value.
                aCurrentDevice.IsArmed = ((FendatorSmartDevice)aCurrentDevice).CheckIfIsArmed();
                int singleInfoSize = Marshal.SizeOf(typeof(SASMSDKCS.NET_SDK_ALARMINFO_EX));
                // Whole records only: integer division drops a trailing partial record, so a
                // length of 2.5 records yields 2.
                long noOfMessages = dwBufLen / singleInfoSize;
                aInfo = new SASMSDKCS.NET_SDK_ALARMINFO_EX[noOfMessages];
                IntPtr aBufferCache = pBuf;

                // When the device is disarmed, records of these five types are skipped without an
                // event; all other types are reported whatever the armed state.
                HashSet<SASMSDKCS.NET_SDK_N9000_ALARM_TYPE> allowedWhenDisarmed = new HashSet<SASMSDKCS.NET_SDK_N9000_ALARM_TYPE>
                {
                    SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_AOILEAVE,
                    SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_AOIENTRY,
                    SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_PEA_PERIMETER,
                    SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_PEA_TRIPWIRE,
                    SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_MOTION
                };

                for (int i = 0; i < noOfMessages; i++)
                {
                    aInfo[i] = (SASMSDKCS.NET_SDK_ALARMINFO_EX)Marshal.PtrToStructure(aBufferCache, typeof(SASMSDKCS.NET_SDK_ALARMINFO_EX));

                    var aTime = RemoveEmptyChar(Encoding.UTF8.GetString(aInfo[i].alarmTime));

                    SASMSDKCS.NET_SDK_N9000_ALARM_TYPE aType = (SASMSDKCS.NET_SDK_N9000_ALARM_TYPE)((int)aInfo[i].dwAlarmType);

                    if (!aCurrentDevice.IsArmed && allowedWhenDisarmed.Contains(aType))
                    {
                        // The pointer must still advance past the skipped record, or the next pass
                        // would read the same record again.
                        aBufferCache = aBufferCache + singleInfoSize;
                        continue;
                    }

                    // Range checks for the index each event type uses; a record whose index is out
                    // of range raises nothing. Channels pass when dwChannel + 1 is below
                    // InternalChannel.Length, that is when dwChannel is below the channel count:
                    // with 8 channels, 0 to 7 pass and 8 does not.
                    bool aSensorInEvent = (aInfo[i].dwSensorIn < (uint)aCurrentDevice.theAlarmInStatus.Length);
                    bool aVideoInEvent = (aInfo[i].dwChannel + 1 < (uint)aCurrentDevice.InternalChannel.Length);
                    // Disk indexes are checked against NumDisks and reported 0-based, unlike
                    // sensors and channels.
                    bool aDiskEvent = (aInfo[i].dwDisk < (uint)aCurrentDevice.NumDisks);

                    switch (aType)
                    {
                        // The sensor index is made 1-based, so SDK input 0 is reported as alarm
                        // input 1.
                        case SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_SENSOR:
                            if (aSensorInEvent)
                            {
                                List<Tuple<int, bool, int>> anAlarmInSwitch = new List<Tuple<int, bool, int>>();
                                anAlarmInSwitch.Add(new Tuple<int, bool, int>(Convert.ToInt32(aInfo[i].dwSensorIn + 1), true, 0));
                                aCurrentDevice.RaiseAlarmEvent(anAlarmInSwitch, null);
                            }
                            break;
                        case SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_DISK_UNFORMATTED_ALARM:
                            if (aDiskEvent)
                            {
                                List<Tuple<int, bool, int>> anHardDiskInfo = new List<Tuple<int, bool, int>>();
                                anHardDiskInfo.Add(new Tuple<int, bool, int>(Convert.ToInt32(aInfo[i].dwDisk), true, 0));
                                aCurrentDevice.RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent.NOT_FORMATTED, anHardDiskInfo);
                            }
                            break;
                        case SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_DISK_FULL_ALARM:
                            if (aDiskEvent)
                            {
                                List<Tuple<int, bool, int>> anHardDiskInfo = new List<Tuple<int, bool, int>>();
                                anHardDiskInfo.Add(new Tuple<int, bool, int>(Convert.ToInt32(aInfo[i].dwDisk), true, 0));
                                aCurrentDevice.RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent.FULL, anHardDiskInfo);
                            }
                            break;
                        case SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_DISK_ERROR_ALARM:
                            if (aDiskEvent)
                            {
                                List<Tuple<int, bool, int>> anHardDiskInfo = new List<Tuple<int, bool, int>>();
                                anHardDiskInfo.Add(new Tuple<int, bool, int>(Convert.ToInt32(aInfo[i].dwDisk), true, 0));
                                aCurrentDevice.RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent.ERROR, anHardDiskInfo);
                            }
                            break;
                        // Video loss and front-end offline both raise the same video-loss event.
                        case SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_VLOSS:
                        case SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_FRONT_OFFLINE:
                            if (aVideoInEvent)
                            {
                                List<Tuple<int, bool, int>> anAlarmVLoss = new List<Tuple<int, bool, int>>();
                                anAlarmVLoss.Add(new Tuple<int, bool, int>(Convert.ToInt32(aInfo[i].dwChannel + 1), true, 0));
                                aCurrentDevice.RaiseVideoLossEvent(anAlarmVLoss);
                            }
                            break;
                        case SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_MOTION:
                            if (aVideoInEvent)
                            {
                                List<Tuple<int, bool, int>> anMotionArea = new List<Tuple<int, bool, int>>();
                                anMotionArea.Add(new Tuple<int, bool, int>(Convert.ToInt32(aInfo[i].dwChannel + 1), true, 0));
                                aCurrentDevice.RaiseVideoMotionDetectionEvent(anMotionArea, null);
                            }
                            break;
                        // All four listed video-diagnosis types raise one masking event.
                        case SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_AVD:
                        case SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_AVD_SCENE:
                        case SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_AVD_CLARITY:
                        case SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_AVD_COLOR:
                            if (aVideoInEvent)
                            {
                                List<Tuple<int, bool, int>> aVideoMaskingArea = new List<Tuple<int, bool, int>>();
                                aVideoMaskingArea.Add(new Tuple<int, bool, int>(Convert.ToInt32(aInfo[i].dwChannel + 1), true, 0));
                                aCurrentDevice.RaiseVideoMaskingEvent(aVideoMaskingArea, null);
                            }
                            break;
                        case SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_PEA_TRIPWIRE:
                            if (aVideoInEvent)
                            {
                                List<Tuple<int, bool, int>> aVideoLineCrossingArea = new List<Tuple<int, bool, int>>();
                                aVideoLineCrossingArea.Add(new Tuple<int, bool, int>(Convert.ToInt32(aInfo[i].dwChannel + 1), true, 0));
                                aCurrentDevice.RaiseVideoLineCrossingEvent(aVideoLineCrossingArea, null);
                            }
                            break;
                        case SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_PEA_PERIMETER:
                            if (aVideoInEvent)
                            {
                                List<Tuple<int, bool, int>> aVideoRegionDetection = new List<Tuple<int, bool, int>>();
                                aVideoRegionDetection.Add(new Tuple<int, bool, int>(Convert.ToInt32(aInfo[i].dwChannel + 1), true, 0));
                                aCurrentDevice.RaiseVideoIntrusionEvent(aVideoRegionDetection, null);
                            }
                            break;
                        case SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_AOIENTRY:
                            if (aVideoInEvent)
                            {
                                List<Tuple<int, bool, int>> aVideoEnterArea = new List<Tuple<int, bool, int>>();
                                aVideoEnterArea.Add(new Tuple<int, bool, int>(Convert.ToInt32(aInfo[i].dwChannel + 1), true, 0));
                                aCurrentDevice.RaiseVideoEnterRegionEvent(aVideoEnterArea, null);
                            }
                            break;
                        case SASMSDKCS.NET_SDK_N9000_ALARM_TYPE.NET_SDK_N9000_ALARM_TYPE_AOILEAVE:
                            if (aVideoInEvent)
                            {
                                List<Tuple<int, bool, int>> aVideoExitArea = new List<Tuple<int, bool, int>>();
                                aVideoExitArea.Add(new Tuple<int, bool, int>(Convert.ToInt32(aInfo[i].dwChannel + 1), true, 0));
                                aCurrentDevice.RaiseVideoExitRegionEvent(aVideoExitArea, null);
                            }
                            break;
                        // Other types are only written to the console, and they still incur the
                        // pause below.
                        default:
                            Console.WriteLine(string.Format("Unhandled alarm type: {0}", aInfo[i].dwAlarmType));
                            break;
                    }

                    // Pauses three seconds on the calling thread after each record that reaches
                    // the switch, so a buffer of 4 such records takes at least 12 seconds; records
                    // skipped while disarmed take the continue path and do not pause.
                    Thread.Sleep(3000);
                    aBufferCache = aBufferCache + singleInfoSize;
                }
            }
        }

        /// <summary>
        /// Maps the SDK's last error after login to Status and ConnLevel. Code 0 is the only
        /// success and the only case that keeps LoginId. The listed credential, user-limit and
        /// blocked codes mean the recorder answered, so ConnLevel stays ONLINE though no session
        /// exists; any other code, including ones not listed, marks the device offline.
        /// </summary>
        private void UpdateStatus(int aLoginError)
        {
            switch (aLoginError)
            {
                case 0:
                    {
                        this.Status = DeviceStatus.EVERYTHING_OK;
                        this.ConnLevel = ConnectivityLevel.ONLINE;
                        break;
                    }
                case 1:
                case 2:
                case 92:
                case 93:
                case 94:
                    {
                        this.LoginId = -1;
                        this.Status = DeviceStatus.WRONG_CREDENTIALS;
                        this.ConnLevel = ConnectivityLevel.ONLINE;
                        break;
                    }
                case 5:
                case 55:
                    {
                        this.LoginId = -1;
                        this.Status = DeviceStatus.MAX_USERS;
                        this.ConnLevel = ConnectivityLevel.ONLINE;
                        break;
                    }
                case 6:
                case 95:
                    {
                        this.LoginId = -1;
                        this.Status = DeviceStatus.ACCOUNT_BLOCKED;
                        this.ConnLevel = ConnectivityLevel.ONLINE;
                        break;
                    }
                default:
                    {
                        this.LoginId = -1;
                        this.Status = DeviceStatus.DEVICE_OFFLINE;
                        this.ConnLevel = ConnectivityLevel.OFFLINE;
                        break;
                    }
            }
        }

        /// <summary>
        /// Clears IsArmed first, even if closing the channel later fails. With no channel open it
        /// returns true; if the close call returns false the ID is kept so a later Disarm can
        /// retry, and if the call throws the result stays true.
        /// </summary>
        public override bool Disarm()
        {
            this.IsArmed = false;
            bool answ = true;
            try
            {
                if (this.alarmChannelID != -1)
                {
                    answ = SASMSDKCS.NET_SDK_CloseAlarmChan(this.alarmChannelID);
                    if (answ == true)
                    {
                        this.alarmChannelID = -1;
                    }
                }
            }
            catch (Exception)
            {
                //ignored
            }
            return answ;
        }

        /// <summary>
        /// Closes the alarm channel before logging out, then resets LoginId, Status, ConnLevel,
        /// IsOnline and DevVendor whether or not the logout succeeded. The return is the logout
        /// result, or true when there was no session; DevVendor becomes a default DeviceVendor
        /// rather than T_SASM.
        /// </summary>
        public override bool Disconnect()
        {
            bool answ = true;
            if (this.alarmChannelID != -1)
            {
                this.Disarm();
            }
            if (this.LoginId != -1)
            {
                try
                {
                    answ = SASMSDKCS.NET_SDK_Logout(this.LoginId);
                }
                catch (Exception)
                {
                    //ignored
                }
                this.LoginId = -1;
                this.Status = DeviceStatus.UNKNOWN_DEVICE;
                this.ConnLevel = ConnectivityLevel.UNKNOWN;
                this.IsOnline = false;
                this.DevVendor = new DeviceVendor();
            }
            return answ;
        }

        /// <summary>
        /// Finds how far recordings on an SDK channel reach by searching a window from one hour
        /// before to one hour after the device's current time, returning the stop time of the last
        /// file the search yields. DateTime.MinValue means the device time was unreadable or
        /// nothing usable was found.
        /// </summary>
        private DateTime GetLatestRecordedTimeAvailable(int aChannel)
        {
            DateTime ans = DateTime.MinValue;
            long aFileFindHandle = 0;
            try
            {
                DateTime aStartTime = this.GetCurrentTime();
                DateTime aTempDT = aStartTime;
                DateTime aStopTime = this.GetCurrentTime().AddHours(1);

                if (aStartTime == DateTime.MinValue)
                {
                    return DateTime.MinValue;
                }

                // Guarded separately because subtracting an hour from a time near
                // DateTime.MinValue throws; in that case the window starts at the device time
                // itself.
                try
                {
                    aTempDT = aStartTime.AddHours(-1);
                }
                catch(Exception)
                {
                    //ignored
                }

                if (aStopTime == DateTime.MinValue)
                {
                    aStopTime = DateTime.MaxValue;
                }

                SASMSDKCS.DD_TIME st = new SASMSDKCS.DD_TIME();
                // DD_TIME stores the year as an offset from 1900 and the month 0-based, each in a
                // byte, while day, hour, minute and second are copied as they are; a December time
                // is stored with month 11.
                st.year = (byte)(aTempDT.Year - 1900);
                st.month = (byte)(aTempDT.Month - 1);
                st.mday = (byte)aTempDT.Day;
                st.hour = (byte)aTempDT.Hour;
                st.minute = (byte)aTempDT.Minute;
                st.second = (byte)aTempDT.Second;
                SASMSDKCS.DD_TIME et = new SASMSDKCS.DD_TIME();
                et.year = (byte)(aStopTime.Year - 1900);
                et.month = (byte)(aStopTime.Month - 1);
                et.mday = (byte)aStopTime.Day;
                et.hour = (byte)aStopTime.Hour;
                et.minute = (byte)aStopTime.Minute;
                et.second = (byte)aStopTime.Second;

                aFileFindHandle = SASMSDKCS.NET_SDK_FindFile(this.LoginId, aChannel, ref st, ref et);

                // A zero handle means the search did not start, and ans stays MinValue.
                if (aFileFindHandle != 0)
                {
                    SASMSDKCS.NET_SDK_REC_FILE recFile = new SASMSDKCS.NET_SDK_REC_FILE();

                    // The loop keeps calling NET_SDK_FindNextFile while the result is 85, so
                    // recFile ends with whatever the last call left in it.
                    long findResult = 85;
                    do
                    {
                        findResult = SASMSDKCS.NET_SDK_FindNextFile(aFileFindHandle, ref recFile);
                    } while (findResult == 85);

                    // Converted back from the 1900 and 0-based offsets. If no record was written
                    // into recFile, its zero day makes the DateTime constructor throw and the
                    // catch returns MinValue; the search is closed either way.
                    ans = new DateTime(recFile.stopTime.year + 1900, recFile.stopTime.month + 1, recFile.stopTime.mday, recFile.stopTime.hour, recFile.stopTime.minute, recFile.stopTime.second);
                }
            }
            catch (Exception)
            {
                //ignored
            }
            finally
            {
                SASMSDKCS.NET_SDK_FindClose(aFileFindHandle);
            }
            return ans;
        }

        /// <summary>
        /// Saves a recorded span of one channel to a file and returns the SDK download handle with
        /// the file name, or -1 with the path plus DEF_FILE_EXT. aChannel is the caller's 1-based
        /// number and is mapped through InternalChannel first; an out-of-range number throws and is
        /// caught, giving the failure result.
        /// </summary>
        public override async Task<Tuple<int, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, bool aWaitForVideo = false)
        {
            Tuple<int, string> answ = Tuple.Create(-1, string.Format("{0}{1}", aFilePath, this.DEF_FILE_EXT));
            try
            {
                aChannel = this.InternalChannel[aChannel];

                // Optionally waits for footage past aStopTime: up to 10 probes with
                // aDownloadAsyncWaiting seconds between them, so a value of 5 waits at most about
                // 50 seconds. The download is abandoned only when the final probe returned
                // MinValue; if footage exists but never passes aStopTime, the download still goes
                // ahead.
                if (aWaitForVideo == true)
                {
                    DateTime latestTimestampAvailable = DateTime.MinValue;
                    int retries = 10;

                    while (retries > 0)
                    {
                        latestTimestampAvailable = GetLatestRecordedTimeAvailable(aChannel);
                        if (latestTimestampAvailable > aStopTime && latestTimestampAvailable != DateTime.MinValue)
                        {
                            break;
                        }
                        else
                            await Task.Delay(aDownloadAsyncWaiting * 1000);
                        retries--;
                    }

                    if (latestTimestampAvailable == DateTime.MinValue)
                    {
                        return answ;
                    }
                }

                // Same DD_TIME encoding as in GetLatestRecordedTimeAvailable, applied to the
                // caller's start and stop times.
                SASMSDKCS.DD_TIME st = new SASMSDKCS.DD_TIME();
                st.year = (byte)(aStartTime.Year - 1900);
                st.month = (byte)(aStartTime.Month - 1);
                st.mday = (byte)aStartTime.Day;
                st.hour = (byte)aStartTime.Hour;
                st.minute = (byte)aStartTime.Minute;
                st.second = (byte)aStartTime.Second;
                SASMSDKCS.DD_TIME et = new SASMSDKCS.DD_TIME();
                et.year = (byte)(aStopTime.Year - 1900);
                et.month = (byte)(aStopTime.Month - 1);
                et.mday = (byte)aStopTime.Day;
                et.hour = (byte)aStopTime.Hour;
                et.minute = (byte)aStopTime.Minute;
                et.second = (byte)aStopTime.Second;

                // The extension choice affects only the actual download name; the failure result
                // keeps DEF_FILE_EXT.
                string aTemporaryFileName = string.Format("{0}{1}", aFilePath, anAddExtension ? this.FENDATOR_SMART_FILE_EXT : DEF_FILE_EXT);

                // Up to 10 attempts, with the same delay after each failure; the first handle
                // other than -1 is returned, and StopDownload takes that handle.
                int retriesDownload = 10;

                while (retriesDownload > 0)
                {
                    Int32 aFileHandle = (Int32)SASMSDKCS.NET_SDK_GetFileByTimeEx(this.LoginId, aChannel, ref st, ref et, aTemporaryFileName, false, false, this.theBackupDataCallback, (IntPtr)0);
                    if (aFileHandle != -1)
                    {
                        answ = Tuple.Create(aFileHandle, aTemporaryFileName);
                        break;
                    }
                    else
                        await Task.Delay(aDownloadAsyncWaiting * 1000);
                    retriesDownload--;
                }
            }
            catch (Exception)
            {
                //Ignore
            }
            return answ;
        }

        private void BackupDataCallBack(Int64 lFileHandle, UInt32 dataType, IntPtr pBuffer, UInt32 dataLen, IntPtr pUser)
        {

        }

        /// <summary>
        /// Returns the device clock as a DateTime of unspecified kind, or DateTime.MinValue when
        /// the SDK call returns false or anything throws; P2PPing and
        /// GetLatestRecordedTimeAvailable rely on MinValue as their failure signal.
        /// </summary>
        public override DateTime GetCurrentTime()
        {
            DateTime devTime = DateTime.MinValue;
            SASMSDKCS.DD_TIME aTime = new SASMSDKCS.DD_TIME();
            try
            {
                if (SASMSDKCS.NET_SDK_GetDeviceTime(this.LoginId, ref aTime))
                {
                    devTime = new DateTime(aTime.year + 1900, aTime.month + 1, aTime.mday, aTime.hour, aTime.minute, aTime.second);
                }
            }
            catch (Exception)
            {
                //ignored
            }
            return devTime;
        }

        /// <summary>
        /// Returns 0 for every download, whatever the arguments.
        /// </summary>
        public override int GetDownloadProgress(int aDownloadId, DateTime startTime, DateTime endTime)
        {
            return 0;
        }

        /// <summary>
        /// Returns false for every key; nothing is sent to the device.
        /// </summary>
        public override bool SetStreamKey(string aStreamKey)
        {
            return false;
        }

        /// <summary>
        /// Starts an undecoded live stream with no display window and saves it to a file, returning
        /// the live handle as an int with the file name, or -1 with the path plus DEF_FILE_EXT. The
        /// main stream is tried first, and the sub stream only when the main stream returns handle
        /// 0. As with downloads, aChannel is the caller's 1-based number mapped through
        /// InternalChannel. A live play whose saving does not start is stopped again.
        /// </summary>
        public override Tuple<int, string> StartLiveVideoSave(int aChannel, string aFilePath, bool anAddExtension)
        {
            Tuple<int, string> answ = new Tuple<int, string>(-1, string.Format("{0}{1}", aFilePath, this.DEF_FILE_EXT));
            try
            {
                aChannel = this.InternalChannel[aChannel];
                string aTemporaryFileName = string.Format("{0}{1}", aFilePath, anAddExtension ? this.FENDATOR_SMART_FILE_EXT : DEF_FILE_EXT);
                long lrealHandle = 0;
                SASMSDKCS.NET_SDK_CLIENTINFO aClientInfo = new SASMSDKCS.NET_SDK_CLIENTINFO();
                aClientInfo.lChannel = aChannel;
                aClientInfo.streamType = (int)SASMSDKCS.NET_SDK_STREAM_TYPE.NET_SDK_MAIN_STREAM;
                aClientInfo.bNoDecode = 1;
                aClientInfo.hPlayWnd = new IntPtr();
                lrealHandle = SASMSDKCS.NET_SDK_LivePlay(this.LoginId, ref aClientInfo, null, IntPtr.Zero);
                if(lrealHandle == 0)
                {
                    aClientInfo.lChannel = aChannel;
                    aClientInfo.streamType =(int)SASMSDKCS.NET_SDK_STREAM_TYPE.NET_SDK_SUB_STREAM;
                    lrealHandle = SASMSDKCS.NET_SDK_LivePlay(this.LoginId, ref aClientInfo, null, IntPtr.Zero);
                }
                if (lrealHandle != 0 && SASMSDKCS.NET_SDK_SaveLiveData(lrealHandle, aTemporaryFileName))
                {
                    answ = new Tuple<int, string>(Convert.ToInt32(lrealHandle), aTemporaryFileName);
                }
                else if (lrealHandle != 0)
                {
                    SASMSDKCS.NET_SDK_StopLivePlay(lrealHandle);
                }
            }
            catch (Exception)
            {
                //ignored
            }
            return answ;
        }

        /// <summary>
        /// Takes the handle returned by DownloadVideoAsync and returns false if the SDK call fails
        /// or throws.
        /// </summary>
        public override bool StopDownload(int aFileHandle, string filepath)
        {
            bool answ = false;
            try
            {
                answ = SASMSDKCS.NET_SDK_StopGetFile(aFileHandle);
            }
            catch (Exception)
            {
                //ignored
            }
            return answ;
        }

        /// <summary>
        /// Takes the ID returned by StartLiveVideoSave and stops the saving, then the live play; the
        /// SDK results and any exception are discarded, so the caller gets no confirmation.
        /// </summary>
        public override void StopLiveVideoSave(int aLiveVideoId)
        {
            try
            {
                SASMSDKCS.NET_SDK_StopSaveLiveData(aLiveVideoId);
                SASMSDKCS.NET_SDK_StopLivePlay(aLiveVideoId);
            }
            catch (Exception)
            {
                //ignored
            }
        }

        /// <summary>
        /// Strips the trailing NUL padding left when a fixed-size byte field is decoded as a
        /// string; NULs inside the text are kept.
        /// </summary>
        public static string RemoveEmptyChar(string value)
        {
            return value.TrimEnd(char.MinValue);
        }
    }
}
