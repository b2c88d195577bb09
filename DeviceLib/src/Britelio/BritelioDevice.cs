/*
 * Drives one networked recorder through the XOSDK native API. Connect claims a process-wide
 * instance number, logs in, registers the page callback and sizes the channel, alarm and disk
 * status arrays that every later check compares against. Status reaches those arrays by two paths:
 * CheckStatus polls the info page and a disk-list command, and BritelioPageCallback pushes single
 * page bits into ProcessInfoPage. Both paths build a fresh buffer, derive a changeset against the
 * stored array, commit it and raise an event. CheckConnectivity probes reachability through the
 * SDK, then TCP, then ICMP. Downloads and live recordings share a per-device semaphore of 32
 * permits and a static pool of 32 download ids, and failures are generally swallowed by empty
 * catch blocks that leave a default result.
 */
using DeviceLib.Events;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using XOSDK;
using static XOSDK.XOSDKCS;
using static DeviceLib.Britelio.BritelioPageMatrix;

namespace DeviceLib.Britelio
{
    /// <summary>
    /// Ties one recorder to one SDK instance number, theInstance, which every SDK control call is
    /// addressed with; LoginId is -1 while there is no session and holds that same instance number
    /// after a successful Connect.
    /// </summary>
    public class BritelioDevice : Device
    {
        /// <summary>
        /// Download and live-record ids 0 to 31, shared by every device object in the process; an
        /// id in the set is in use until StopDownload or StopLiveVideoSave removes it.
        /// </summary>
        private static HashSet<int> theDownloadIdSet = new HashSet<int>();
        /// <summary>
        /// Every access to theDownloadIdSet in this class takes this lock.
        /// </summary>
        private static object theDownloadIdSetLock = new object();

        /// <summary>
        /// SDK instance numbers held by device objects across the process, so that a number picked
        /// in Connect is not reused while another device holds it.
        /// </summary>
        private static HashSet<byte> theInstanceSet = new HashSet<byte>();
        /// <summary>
        /// Held while Connect picks and claims a number and while Disconnect gives it back.
        /// </summary>
        private static object theInstanceSetLock = new object();
        /// <summary>
        /// Shared generator for instance numbers; it is only used inside the theInstanceSetLock
        /// block in Connect, which keeps calls to the non-thread-safe Random from overlapping.
        /// </summary>
        private static Random theRandom = new Random();

        /// <summary>
        /// Disk-list command; Connect reads the disk count from its reply, and
        /// InformOfMissingDisksStatus, CheckStatus and ProcessInfoPage read the per-disk states
        /// from it.
        /// </summary>
        private const string TA_DISK_COMMAND = "TA,DISK";
        /// <summary>
        /// Command whose reply GetCurrentTime splits on commas into the device clock fields.
        /// </summary>
        private const string DATE_COMMAND = "ST";
        /// <summary>
        /// Separator between disk entries in the TA,DISK reply; the split loops stop once the
        /// remaining text no longer contains it.
        /// </summary>
        private const string HDD_INFO_DELIMIT = "|disk";
        /// <summary>
        /// A disk entry that contains this text counts as working (status 0); any other entry
        /// counts as a problem (status 1).
        /// </summary>
        private const string HDD_ACTIVE = "ACTIVE";
        /// <summary>
        /// First info-page bit of the USB IO alarm inputs; ProcessInfoPage treats the 20 bits from
        /// here as inputs 0 to 19, so bit 2579 is input 3.
        /// </summary>
        private const int CALLBACK_ALARM_INPUT0_OFFSET = 2576;

        /// <summary>
        /// Kept in fields so the delegates handed to the native SDK stay referenced and are not
        /// garbage collected while the SDK can still call them.
        /// </summary>
        XOSDKCS.fnPAGECALLBACK thePageCallback;
        /// <summary>
        /// Registered per download in DownloadVideoAsync; it returns a semaphore permit and marks
        /// that download's progress as 100.
        /// </summary>
        XOSDKCS.fnFINISHEDCALLBACK theFinishedCallback;
        /// <summary>
        /// Caps this device at 32 concurrent downloads or live recordings, matching
        /// MAX_DOWNLOAD_INSTANCES and the length of theDownloadProgress. A permit is taken before
        /// an id is claimed and is returned by BritelioFinishCallback, by the download failure
        /// branches or by StopLiveVideoSave.
        /// </summary>
        Semaphore theDownloadSemaphore = new Semaphore(32, 32);
        /// <summary>
        /// SDK instance number for this device, -1 until Connect picks one, and converted to a byte
        /// for each SDK control call.
        /// </summary>
        int theInstance = -1;
        /// <summary>
        /// Appended to every download and recording path handed back to callers.
        /// </summary>
        readonly string DEF_FILE_EXT = ".hbox";
        /// <summary>
        /// Upper bound on instance numbers claimed across the process.
        /// </summary>
        readonly int MAX_INSTANCES = 255;
        /// <summary>
        /// Number of download ids scanned when claiming one, so ids run from 0 to 31.
        /// </summary>
        readonly int MAX_DOWNLOAD_INSTANCES = 32;
        /// <summary>
        /// Progress per download id: DownloadVideoAsync writes 0 when a download starts and the
        /// finished callback writes 100; no intermediate values are set here.
        /// </summary>
        int[] theDownloadProgress = new int[32];

        /// <summary>
        /// Sets the vendor and a not-connected state, and reports no zero-channel, extra-stream or
        /// parallel-download support to callers. LoginId -1 is the precondition Connect checks
        /// before it logs in.
        /// </summary>
        internal BritelioDevice(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort) : base(anAddress, aPort, anUser, aPassword, aRtspPort)
        {
            DevVendor = DeviceVendor.BRITELIO;
            Status = DeviceStatus.UNKNOWN_DEVICE;
            LoginId = -1;
            SupportsZeroChannel = false;
            SupportsExtraStreamRecording = false;
            SupportsParallelDownloads = false;
        }

        public override void Connect(string anAppKey = null, string aSecretKey = null)
        {
            // Does nothing when a session already exists or the process-wide instance pool is
            // full.
            if (this.LoginId == -1 && theInstanceSet.Count < MAX_INSTANCES)
            {
                // Disconnect cleared the vendor.
                DevVendor = DeviceVendor.BRITELIO;
                lock (theInstanceSetLock)
                {
                    // Next(0, 254) yields 0 to 253; the loop redraws until it finds a number that
                    // no other device holds.
                    byte randomInstance = Convert.ToByte(theRandom.Next(0, 254));
                    while (theInstanceSet.Contains(randomInstance) && theInstanceSet.Count < MAX_INSTANCES)
                    {
                        randomInstance = Convert.ToByte(theRandom.Next(0, 254));
                    }
                    theInstance = randomInstance;

                    // The number is claimed only while the pool has room, and once it is in the
                    // set other devices' Connect calls skip it.
                    if (theInstanceSet.Count < MAX_INSTANCES)
                    {
                        theInstanceSet.Add(Convert.ToByte(theInstance));
                    }
                }

                if ((theInstance != -1) && (theInstanceSet.Count <= MAX_INSTANCES))
                {
                    try
                    {
                        // The extended login takes the user as a byte, so it is tried only when
                        // every character of Username is a digit, and it throws into the empty
                        // catch when Username is not a number from 0 to 255.
                        if (Username.All(char.IsDigit))
                        {
                            LoginId = XOSDKCS.ControlConnectExt(Convert.ToByte(theInstance), Address, (uint)Port, Convert.ToByte(Username), Password);
                        }
                    }
                    catch (Exception) { }
                    finally
                    {
                        // LoginId is still negative when the extended login was skipped, threw or
                        // returned a negative code, so the name-based login runs as the fallback.
                        if (LoginId < 0)
                        {
                            try
                            {
                                LoginId = XOSDKCS.ControlConnectByUserName(Convert.ToByte(theInstance), Address, (uint)Port, Username, Password);
                            }
                            catch (Exception) { }
                        }
                    }

                    // The login return is read as an error code: 0 means success, and every
                    // non-zero code resets LoginId to -1 and sets a failure status.
                    UpdateStatus(LoginId);
                    if (Status == DeviceStatus.EVERYTHING_OK && LoginId != -1)
                    {
                        // From here LoginId holds the instance number instead of the login return,
                        // which was 0.
                        this.LoginId = theInstance;
                        thePageCallback = BritelioPageCallback;
                        theFinishedCallback = BritelioFinishCallback;
                        // Disconnect disposed the previous session's semaphore.
                        if (theDownloadSemaphore == null)
                            theDownloadSemaphore = new Semaphore(32, 32);

                        try
                        {
                            // Registers BritelioPageCallback for this instance with 0 as user data,
                            // so pushed page changes start reaching ProcessInfoPage.
                            XOSDKCS.SetControlTimeOut(Convert.ToByte(theInstance), 2000);
                            XOSDKCS.SetPageCallBack(Convert.ToByte(theInstance), thePageCallback, 0);

                            // get number of channels
                            uint nChannels = 0;
                            // Two-call pattern: the call with a zero buffer returns the number of
                            // camera-name slots in nChannels, and a second call fills a buffer
                            // sized for them.
                            if (XOSDKCS.GetCamNamesExt(Convert.ToByte(theInstance), IntPtr.Zero, ref nChannels) == 0)
                            {
                                // Zero-initialized structures whose only use is to seed the
                                // per-structure blocks below.
                                XOSDKCS.SCamNameExt[] camList = new XOSDKCS.SCamNameExt[nChannels];

                                IntPtr[] pointers = new IntPtr[nChannels];
                                // One block sized for nChannels structures, plus one block per
                                // structure whose address is written into the leading slots of the
                                // first block; every block is freed after the read.
                                IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(XOSDKCS.SCamNameExt)) * camList.Length);
                                for (int i = 0; i < camList.Length; i++)
                                {
                                    pointers[i] = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(XOSDKCS.SCamNameExt)));
                                    Marshal.StructureToPtr(camList[i], pointers[i], true);

                                    Marshal.WriteIntPtr(ptr, i * IntPtr.Size, pointers[i]);
                                }

                                if (XOSDKCS.GetCamNamesExt(Convert.ToByte(theInstance), ptr, ref nChannels) == 0)
                                {
                                    nChannels = 0;
                                    // Counts only named slots: a name whose first decoded
                                    // character is NUL is skipped, so 8 slots with 5 names give
                                    // nChannels 5. If the second call fails, nChannels keeps the
                                    // slot count from the first call.
                                    for (int i = 0; i < camList.Length; i++)
                                    {
                                        IntPtr cur = new IntPtr(ptr.ToInt64() + (i * Marshal.SizeOf(typeof(XOSDKCS.SCamNameExt))));
                                        camList[i] = (XOSDKCS.SCamNameExt)Marshal.PtrToStructure(cur, typeof(XOSDKCS.SCamNameExt));
                                        nChannels += Encoding.UTF8.GetString(camList[i].szCamName, 0, camList[i].szCamName.Length).Substring(0, 1).Equals("\0") ? 0U : 1U;
                                    }
                                }

                                Marshal.FreeHGlobal(ptr);
                                foreach (IntPtr point in pointers)
                                {
                                    Marshal.FreeHGlobal(point);
                                }
                            }

                            // number of alarms
                            uint nAlarms = 0;
                            // Called with a zero buffer only to learn the input count in nAlarms;
                            // the return code is not checked.
                            XOSDKCS.GetInputNameAndID(Convert.ToByte(theInstance), IntPtr.Zero, ref nAlarms, 0, 0);

                            // number of relays
                            uint nRelays = 0;
                            // Same count-only call for outputs, filling nRelays; the return code
                            // is not checked.
                            XOSDKCS.GetOutputNameAndIDAndManualSetAndCamMasks(Convert.ToByte(theInstance), IntPtr.Zero, ref nRelays, 0, 4095);

                            // disk info
                            uint length = 0;
                            int disks = 0;
                            // Two-call pattern again: the first call reports the reply length, and
                            // the second writes the reply into a StringBuilder whose capacity is
                            // raised to that length.
                            if (XOSDKCS.ExecuteCommandLength(Convert.ToByte(theInstance), TA_DISK_COMMAND, (uint)TA_DISK_COMMAND.Length, IntPtr.Zero, ref length) == 0)
                            {
                                StringBuilder response = new StringBuilder();
                                response.EnsureCapacity((int)length);
                                if (XOSDKCS.ExecuteCommand(Convert.ToByte(theInstance), TA_DISK_COMMAND, (uint)TA_DISK_COMMAND.Length, response, ref length) == 0)
                                {
                                    try
                                    {
                                        // For a reply such as '|disks=2|disk0=ACTIVE|disk1=FAIL|',
                                        // removing '|disks=' leaves '2|disk0=...', and the text
                                        // before the first '|' gives disks = 2; a reply without
                                        // that shape throws and disks stays 0.
                                        disks = Convert.ToInt32(response.ToString().Replace("|disks=", string.Empty).Substring(0, response.ToString().Replace("|disks=", string.Empty).IndexOf("|")));
                                    }
                                    catch (Exception) { }
                                }
                            }

                            // The channel count goes in at two argument positions and 0 at
                            // another; the Num* properties used below are read back from this
                            // object.
                            theDeviceInfo = new DeviceInfo((int)nAlarms,
                                                           (int)nChannels,
                                                           disks,
                                                           0,
                                                           (int)nChannels,
                                                           (int)nRelays);

                            // Alarm slots cover USB plus IP alarm inputs, channel arrays cover
                            // analog plus IP channels, and disk slots follow the disk count read
                            // above.
                            theAlarmInStatus = new byte[theDeviceInfo.NumAlarmInputs + theDeviceInfo.NumIpAlarmInputs];
                            theDiskErrorStatus = new byte[theDeviceInfo.NumDisks];
                            theChannelVLossStatus = new byte[theDeviceInfo.NumAnalogChannels + theDeviceInfo.NumIPChannels];
                            theChannelMDStatus = new byte[theDeviceInfo.NumAnalogChannels + theDeviceInfo.NumIPChannels];
                            theChannelVMaskingStatus = new byte[theDeviceInfo.NumAnalogChannels + theDeviceInfo.NumIPChannels];

                            IsOnline = true;
                            IsShared = false;

                            // Seeded with 99 rather than 0, so a slot starts out unequal to a
                            // reading of 0 or 1.
                            for (int i = 0; i < theAlarmInStatus.Length; i++)
                                theAlarmInStatus[i] = UNKNOWN_STATUS;

                            for (int i = 0; i < theDiskErrorStatus.Length; i++)
                                theDiskErrorStatus[i] = UNKNOWN_STATUS;

                            for (int i = 0; i < theChannelVLossStatus.Length; i++)
                            {
                                theChannelVLossStatus[i] = UNKNOWN_STATUS;
                                theChannelVMaskingStatus[i] = UNKNOWN_STATUS;
                                theChannelMDStatus[i] = UNKNOWN_STATUS;
                            }

                            // create map of non-skipped channels for accurate mapping to sdk commands
                            InternalChannel = new int[theDeviceInfo.NumAnalogChannels + theDeviceInfo.NumIPChannels + 1];

                            // Index 0 is left unused so one-based channel numbers index directly;
                            // with 4 channels the array has length 5 and maps 1 to 1 through 4 to
                            // 4. Downloads and live recording read their SDK channel through this
                            // map.
                            for (int i = 1; i <= theDeviceInfo.NumAnalogChannels + theDeviceInfo.NumIPChannels; i++)
                            {
                                InternalChannel[i] = i;
                            }

                            // determine whether the device is armed - arm/disarm partially not considered
                            byte[] pageBuffer = new byte[4096];
                            // Byte 1 of the info page holds the arm flag. BitArray puts the least
                            // significant bit at index 0, so bits[7] is the top bit: 0x80 reads as
                            // armed and 0x7F does not.
                            if (XOSDKCS.GetPageStatus(Convert.ToByte(theInstance), Convert.ToByte(PageType.PAGE_TYPE_INFO), pageBuffer, (uint)pageBuffer.Length, 0, 4095) == 0)
                            {
                                int[] bits = new BitArray(new byte[] { pageBuffer[1] })
                                            .Cast<bool>()
                                            .Select(bit => bit ? 1 : 0).ToArray();

                                IsArmed = bits[7] == 1;
                            }
                        }
                        catch (Exception) { }
                    }
                    else
                    {
                        // Login failed, so the number claimed above goes back to the pool for
                        // other devices.
                        lock (theInstanceSetLock)
                        {
                            theInstanceSet.Remove(Convert.ToByte(theInstance));
                        }
                    }
                }
                else
                {
                    lock (theInstanceSetLock)
                    {
                        theInstanceSet.Remove(Convert.ToByte(theInstance));
                    }
                }
            }
        }

        /// <summary>
        /// Maps a login return code to Status and ConnLevel. The blocked, user-limit and
        /// wrong-credential codes leave ConnLevel ONLINE, any code not listed marks the device
        /// OFFLINE, and only 0 leaves LoginId untouched.
        /// </summary>
        private void UpdateStatus(int aLoginError)
        {
            switch (aLoginError)
            {
                case -68:
                case -36:
                    LoginId = -1;
                    Status = DeviceStatus.ACCOUNT_BLOCKED;
                    ConnLevel = ConnectivityLevel.ONLINE;
                    break;
                case -35:
                    LoginId = -1;
                    Status = DeviceStatus.MAX_USERS;
                    ConnLevel = ConnectivityLevel.ONLINE;
                    break;
                case -55:
                case -19:
                case -18:
                    LoginId = -1;
                    Status = DeviceStatus.WRONG_CREDENTIALS;
                    ConnLevel = ConnectivityLevel.ONLINE;
                    break;
                case 0:
                    Status = DeviceStatus.EVERYTHING_OK;
                    ConnLevel = ConnectivityLevel.ONLINE;
                    break;
                default:
                    LoginId = -1;
                    Status = DeviceStatus.DEVICE_OFFLINE;
                    ConnLevel = ConnectivityLevel.OFFLINE;
                    break;
            }
        }

        /// <summary>
        /// IsArmed is set to true before the SDK call and stays true even with no session or a
        /// failed call; the method returns true only when ArmDisarm returns 0.
        /// </summary>
        public override bool Arm()
        {
            IsArmed = true;
            bool result = false;
            if (LoginId != -1)
            {
                try
                {
                    result = XOSDKCS.ArmDisarm(Convert.ToByte(theInstance), true) == 0;
                }
                catch (Exception) { }
            }
            return result;
        }

        /// <summary>
        /// Works like Arm, except that with no session it reports true, because result starts out
        /// true.
        /// </summary>
        public override bool Disarm()
        {
            IsArmed = false;
            bool result = true;
            if (LoginId != -1)
            {
                try
                {
                    result = XOSDKCS.ArmDisarm(Convert.ToByte(theInstance), false) == 0;
                }
                catch (Exception) { }
            }
            return result;
        }

        /// <summary>
        /// Acts only on an open session: it clears the callback delegates, disposes the download
        /// semaphore, closes the SDK connection, resets status and returns the instance number to
        /// the shared pool. The return value reflects only ControlDisconnect.
        /// </summary>
        public override bool Disconnect()
        {
            bool result = true;
            if (LoginId != -1)
            {
                thePageCallback = null;
                theFinishedCallback = null;

                // After disposal any WaitOne or Release on this semaphore throws
                // ObjectDisposedException; the finished callback catches it. The next Connect
                // makes a new one.
                theDownloadSemaphore.Dispose();
                theDownloadSemaphore = null;

                try
                {
                    result = XOSDKCS.ControlDisconnect(Convert.ToByte(theInstance)) == 0;
                }
                catch (Exception) { }
                // LoginId -1 lets a later Connect pick a new instance number.
                LoginId = -1;
                Status = DeviceStatus.UNKNOWN_DEVICE;
                ConnLevel = ConnectivityLevel.UNKNOWN;
                IsOnline = false;
                DevVendor = new DeviceVendor();

                lock (theInstanceSetLock)
                {
                    theInstanceSet.Remove(Convert.ToByte(theInstance));
                }
            }

            return result;
        }

        /// <summary>
        /// Probes with Ping and acts only when the result differs from ConnLevel: it stores the new
        /// level in ConnLevel and theConnectionStatus and, on a change to ONLINE while armed,
        /// reconciles the missing disks. Returns whether the stored level is ONLINE.
        /// </summary>
        public override bool CheckConnectivity()
        {
            ConnectivityLevel lvl = Ping();
            if (ConnLevel != lvl)
            {
                ConnLevel = lvl;
                theConnectionStatus = lvl;

                if (IsArmed && lvl == ConnectivityLevel.ONLINE)
                {
                    InformOfMissingDisksStatus();
                }
            }

            return ConnLevel == ConnectivityLevel.ONLINE;
        }

        /// <summary>
        /// Three-stage probe. A successful SDK info-page read decides between ONLINE and FUNCTIONAL
        /// from bytes 508 and 509. If the read fails, a TCP connect to Address and Port counts as
        /// ONLINE; if that fails too, an ICMP echo gives ONLINE on success and FUNCTIONAL on any
        /// other reply status. The level stays OFFLINE when the ICMP send throws a PingException.
        /// Before the first Connect there is no instance number, so the SDK read is skipped.
        /// </summary>
        private ConnectivityLevel Ping()
        {
            ConnectivityLevel lvl = ConnectivityLevel.OFFLINE;
            try
            {
                byte[] pageBuffer = new byte[4096];
                if (theInstance != -1 && XOSDKCS.GetPageStatus(Convert.ToByte(theInstance), Convert.ToByte(PageType.PAGE_TYPE_INFO), pageBuffer, (uint)pageBuffer.Length, 0, 4095) == 0)
                {
                    // Both bytes zero gives ONLINE; any non-zero value gives FUNCTIONAL, which
                    // CheckConnectivity does not count as online.
                    lvl = (pageBuffer[508] == 0 && pageBuffer[509] == 0) ? ConnectivityLevel.ONLINE : ConnectivityLevel.FUNCTIONAL;
                }
                else
                {
                    try
                    {
                        // Opening and disposing the connection is enough; no data is exchanged.
                        using (TcpClient tc = new TcpClient(Address, Port))
                        {
                            lvl = ConnectivityLevel.ONLINE;
                        }
                    }
                    catch (SocketException) { }
                    finally
                    {
                        if (lvl != ConnectivityLevel.ONLINE)
                        {
                            Ping ping = null;
                            try
                            {
                                ping = new Ping();
                                PingReply rep = ping.Send(this.Address);
                                lvl = rep.Status == IPStatus.Success ? ConnectivityLevel.ONLINE : ConnectivityLevel.FUNCTIONAL;
                            }
                            catch (PingException) { }
                            finally { ping?.Dispose(); }
                        }
                    }
                }
            }
            catch (PingException) { }

            return lvl;
        }

        /// <summary>
        /// Re-reads the disk list and reconciles theMissingDisks, and the size of
        /// theDiskErrorStatus, with it. It raises one hard-disk ERROR event for the slots whose
        /// missing state changed; each changeset entry carries a one-based disk number, a flag and
        /// 0.
        /// </summary>
        private void InformOfMissingDisksStatus()
        {
            List<Tuple<int, int>> diskStatus_new = new List<Tuple<int, int>>();
            try
            {
                uint length = 0;
                if (XOSDKCS.ExecuteCommandLength(Convert.ToByte(theInstance), TA_DISK_COMMAND, (uint)TA_DISK_COMMAND.Length, IntPtr.Zero, ref length) == 0)
                {
                    StringBuilder response = new StringBuilder();
                    response.EnsureCapacity((int)length);
                    if (XOSDKCS.ExecuteCommand(Convert.ToByte(theInstance), TA_DISK_COMMAND, (uint)TA_DISK_COMMAND.Length, response, ref length) == 0)
                    {
                        try
                        {
                            // Drops the '|disks=' prefix and the count up to the first '|', so
                            // '|disks=2|disk0=ACTIVE|disk1=FAIL|' becomes
                            // 'disk0=ACTIVE|disk1=FAIL|'.
                            string hddInfo = response.ToString().Replace("|disks=", string.Empty).Substring(response.ToString().Replace("|disks=", string.Empty).IndexOf("|") + 1);
                            List<string> individualDiskInfo = new List<string>();

                            // Cuts off one entry for each '|disk' found: in the example
                            // 'disk0=ACTIVE' is taken and hddInfo becomes 'disk1=FAIL|', after
                            // which no '|disk' remains and the loop stops.
                            while (true)
                            {
                                int delim = hddInfo.IndexOf("|disk");
                                if (delim == -1)
                                    break;

                                individualDiskInfo.Add(hddInfo.Substring(0, delim));
                                hddInfo = hddInfo.Substring(delim + 1);

                                if (!hddInfo.Contains(HDD_INFO_DELIMIT))
                                    break;
                            }
                            // The last entry loses its final character, the trailing '|' in the
                            // example, giving 'disk1=FAIL'.
                            individualDiskInfo.Add(hddInfo.Substring(0, hddInfo.Length - 1));

                            foreach (string line in individualDiskInfo)
                            {
                                // The id is the text between 'disk' and '=', so 'disk1=FAIL'
                                // yields id 1 with status 1.
                                int begin = line.IndexOf("disk") + "disk".Length;
                                int end = line.IndexOf("=");
                                int diskId = Convert.ToInt32(line.Substring(begin, end - begin));
                                int diskStatus = line.Contains(HDD_ACTIVE) ? 0 : 1; // 1 means not active ie there is a problem
                                diskStatus_new.Add(new Tuple<int, int>(diskId, diskStatus));
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }

            // If parsing threw, diskStatus_new holds only the entries read before the failure, and
            // the comparison below works on that partial list.
            List<Tuple<int, bool, int>> hddChangeset = new List<Tuple<int, bool, int>>();
            // First branch: fewer inactive disks than slots. missingDisks is the slot count
            // minus the reported disks, never below 0, and theMissingDisks moves to missingDisks.
            // For example, with 4 slots, 2 reported disks and theMissingDisks 0, missingDisks is 2,
            // so disks 3 and 4 get flag true and theMissingDisks becomes 2.
            if (theDiskErrorStatus.Length > diskStatus_new.Count(x => x.Item2 == 1))
            {
                int missingDisks = Math.Max(0, theDiskErrorStatus.Length - diskStatus_new.Count);
                if (this.theMissingDisks < missingDisks)
                {
                    for (int i = diskStatus_new.Count; i < theDiskErrorStatus.Length - theMissingDisks; i++)
                    {
                        hddChangeset.Add(new Tuple<int, bool, int>(i + 1, true, 0));
                    }
                    this.theMissingDisks = missingDisks;
                }
                else if (this.theMissingDisks > missingDisks)
                {
                    // When the count falls, the slots between the old and new missing counts get
                    // flag false.
                    for (int i = theDiskErrorStatus.Length - theMissingDisks; i < theDiskErrorStatus.Length - missingDisks; i++)
                    {
                        hddChangeset.Add(new Tuple<int, bool, int>(i + 1, false, 0));
                    }
                    this.theMissingDisks = missingDisks;
                }
            }
            else if (theDiskErrorStatus.Length < diskStatus_new.Count)
            {
                theDeviceInfo.NumDisks = diskStatus_new.Count;
                byte[] diskBuff = new byte[theDeviceInfo.NumDisks];
                Array.Copy(theDiskErrorStatus, diskBuff, theDiskErrorStatus.Length);
                theDiskErrorStatus = diskBuff;

                if (theMissingDisks > 0)
                {
                    for (int i = theDiskErrorStatus.Length - theMissingDisks; i < theDiskErrorStatus.Length; i++)
                    {
                        hddChangeset.Add(new Tuple<int, bool, int>(i + 1, false, 0));
                    }
                    this.theMissingDisks = 0;
                }
            }
            else if (theMissingDisks > 0)
            {
                for (int i = theDiskErrorStatus.Length - theMissingDisks; i < theDiskErrorStatus.Length; i++)
                {
                    hddChangeset.Add(new Tuple<int, bool, int>(i + 1, false, 0));
                }
                this.theMissingDisks = 0;
            }
            // An event is raised only when some slot changed.
            if (hddChangeset.Count > 0)
            {
                RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent.ERROR, hddChangeset);
            }
        }

        /// <summary>
        /// Polling path. It first reports any connection change, then, while ONLINE, reads the info
        /// page once to rebuild the video-loss, masking and alarm buffers, queries the disk list,
        /// and reads the page again for the arm flag. Each section has its own try, so a failure in
        /// one does not stop the others. Unlike ProcessInfoPage, these checks run whether or not
        /// the device is armed.
        /// </summary>
        public override void CheckStatus()
        {
            // theConnectionStatus is brought in line before the event, so each change is reported
            // once.
            if (theConnectionStatus != ConnLevel)
            {
                theConnectionStatus = ConnLevel;
                RaiseConnectionEvent(theConnectionStatus);
            }

            if (ConnLevel == ConnectivityLevel.ONLINE)
            {
                byte[] pageBuffer = new byte[4096];
                try
                {
                    if (XOSDKCS.GetPageStatus(Convert.ToByte(theInstance), Convert.ToByte(PageType.PAGE_TYPE_INFO), pageBuffer, (uint)pageBuffer.Length, 0, 4095) == 0)
                    {
                        // video loss
                        try
                        {
                            // Each channel reads the page byte at its VIDEO_LOSS_MATRIX entry.
                            // ProcessInfoPage matches the same entries against ulPageBit, so here
                            // page bit numbers serve as byte indexes into the 4096-byte buffer.
                            byte[] vLossBuff = new byte[theDeviceInfo.NumAnalogChannels + theDeviceInfo.NumIPChannels];
                            for (int i = 0; i < theChannelVLossStatus.Length; i++)
                            {
                                int res = pageBuffer[(int)VIDEO_LOSS_MATRIX[i]];
                                vLossBuff[i] = Convert.ToByte(res);
                            }
                            // The stored state is committed and the event raised only when the
                            // changeset is non-empty.
                            List<Tuple<int, bool, int>> videoLossChangeset = CalculateVideoLossChangeset(theChannelVLossStatus, vLossBuff, 0);

                            if (videoLossChangeset.Count > 0)
                            {
                                CommitState(vLossBuff, theChannelVLossStatus);
                                RaiseVideoLossEvent(videoLossChangeset);
                            }
                        }
                        catch (Exception) { }

                        // video masking
                        try
                        {
                            // Same per-channel lookup through VIDEO_SABOTAGE_MATRIX, compared
                            // against the masking state.
                            byte[] vSabotageBuff = new byte[theDeviceInfo.NumAnalogChannels + theDeviceInfo.NumIPChannels];
                            for (int i = 0; i < theChannelVMaskingStatus.Length; i++)
                            {
                                int res = pageBuffer[(int)VIDEO_SABOTAGE_MATRIX[i]];
                                vSabotageBuff[i] = Convert.ToByte(res);
                            }
                            List<Tuple<int, bool, int>> videoMaskingChangeset = CalculateChangeset(theChannelVMaskingStatus, vSabotageBuff, 0);

                            if (videoMaskingChangeset.Count > 0)
                            {
                                CommitState(vSabotageBuff, theChannelVMaskingStatus);
                                RaiseVideoMaskingEvent(videoMaskingChangeset);
                            }
                        }
                        catch (Exception) { }

                        // alarm
                        try
                        {
                            // USB inputs fill the first NumAlarmInputs slots, and the eight
                            // camera-input slots are written starting NumIpAlarmInputs from the
                            // end.
                            byte[] alarmBuff = new byte[theDeviceInfo.NumAlarmInputs + theDeviceInfo.NumIpAlarmInputs];

                            for (int i = 0; i < theDeviceInfo.NumAlarmInputs; i++)
                            {
                                alarmBuff[i] = pageBuffer[(int)BritelioPageMatrix.USBIO_MODULE_0[i]];
                            }

                            bool inputActive = false;
                            // The slot for camera input 0 becomes 1 when any page byte listed in
                            // CAMERA_INPUT_0 equals 1.
                            foreach (var item in BritelioPageMatrix.CAMERA_INPUT_0)
                            {
                                int index = (int)item;
                                inputActive |= pageBuffer[index] == 1;
                            }
                            // The eight writes need NumIpAlarmInputs of at least 8; otherwise one
                            // of them falls outside the buffer and the catch drops this whole
                            // alarm pass.
                            alarmBuff[alarmBuff.Length - theDeviceInfo.NumIpAlarmInputs] = Convert.ToByte(inputActive);

                            inputActive = false;
                            foreach (var item in BritelioPageMatrix.CAMERA_INPUT_1)
                            {
                                int index = (int)item;
                                inputActive |= pageBuffer[index] == 1;
                            }
                            alarmBuff[alarmBuff.Length - theDeviceInfo.NumIpAlarmInputs + 1] = Convert.ToByte(inputActive);

                            inputActive = false;
                            foreach (var item in BritelioPageMatrix.CAMERA_INPUT_2)
                            {
                                int index = (int)item;
                                inputActive |= pageBuffer[index] == 1;
                            }
                            alarmBuff[alarmBuff.Length - theDeviceInfo.NumIpAlarmInputs + 2] = Convert.ToByte(inputActive);

                            inputActive = false;
                            foreach (var item in BritelioPageMatrix.CAMERA_INPUT_3)
                            {
                                int index = (int)item;
                                inputActive |= pageBuffer[index] == 1;
                            }
                            alarmBuff[alarmBuff.Length - theDeviceInfo.NumIpAlarmInputs + 3] = Convert.ToByte(inputActive);

                            inputActive = false;
                            foreach (var item in BritelioPageMatrix.CAMERA_INPUT_4)
                            {
                                int index = (int)item;
                                inputActive |= pageBuffer[index] == 1;
                            }
                            alarmBuff[alarmBuff.Length - theDeviceInfo.NumIpAlarmInputs + 4] = Convert.ToByte(inputActive);

                            inputActive = false;
                            foreach (var item in BritelioPageMatrix.CAMERA_INPUT_5)
                            {
                                int index = (int)item;
                                inputActive |= pageBuffer[index] == 1;
                            }
                            alarmBuff[alarmBuff.Length - theDeviceInfo.NumIpAlarmInputs + 5] = Convert.ToByte(inputActive);

                            inputActive = false;
                            foreach (var item in BritelioPageMatrix.CAMERA_INPUT_6)
                            {
                                int index = (int)item;
                                inputActive |= pageBuffer[index] == 1;
                            }
                            alarmBuff[alarmBuff.Length - theDeviceInfo.NumIpAlarmInputs + 6] = Convert.ToByte(inputActive);

                            inputActive = false;
                            foreach (var item in BritelioPageMatrix.CAMERA_INPUT_7)
                            {
                                int index = (int)item;
                                inputActive |= pageBuffer[index] == 1;
                            }
                            alarmBuff[alarmBuff.Length - theDeviceInfo.NumIpAlarmInputs + 7] = Convert.ToByte(inputActive);

                            // Alarm state is committed and reported only when a slot changed.
                            List<Tuple<int, bool, int>> alarmInChangeset = CalculateChangeset(theAlarmInStatus, alarmBuff, 0);
                            if (alarmInChangeset.Count > 0)
                            {
                                CommitState(alarmBuff, theAlarmInStatus);
                                RaiseAlarmEvent(alarmInChangeset);
                            }
                        }
                        catch (Exception) { }

                        // hard disk errors
                        try
                        {
                            // Same disk-list query and parsing as InformOfMissingDisksStatus, but
                            // without touching theMissingDisks.
                            uint length = 0;
                            if (XOSDKCS.ExecuteCommandLength(Convert.ToByte(theInstance), TA_DISK_COMMAND, (uint)TA_DISK_COMMAND.Length, IntPtr.Zero, ref length) == 0)
                            {
                                StringBuilder response = new StringBuilder();
                                response.EnsureCapacity((int)length);
                                if (XOSDKCS.ExecuteCommand(Convert.ToByte(theInstance), TA_DISK_COMMAND, (uint)TA_DISK_COMMAND.Length, response, ref length) == 0)
                                {
                                    string hddInfo = response.ToString().Replace("|disks=", string.Empty).Substring(response.ToString().Replace("|disks=", string.Empty).IndexOf("|") + 1);
                                    List<string> individualDiskInfo = new List<string>();

                                    while (true)
                                    {
                                        int delim = hddInfo.IndexOf("|disk");
                                        if (delim == -1)
                                            break;

                                        individualDiskInfo.Add(hddInfo.Substring(0, delim));
                                        hddInfo = hddInfo.Substring(delim + 1);

                                        if (!hddInfo.Contains(HDD_INFO_DELIMIT))
                                            break;
                                    }
                                    individualDiskInfo.Add(hddInfo.Substring(0, hddInfo.Length - 1));

                                    List<Tuple<int, int>> diskStatus_new = new List<Tuple<int, int>>();
                                    foreach (string line in individualDiskInfo)
                                    {
                                        int begin = line.IndexOf("disk") + "disk".Length;
                                        int end = line.IndexOf("=");
                                        int diskId = Convert.ToInt32(line.Substring(begin, end - begin));
                                        int diskStatus = line.Contains(HDD_ACTIVE) ? 0 : 1; // 1 means not active ie there is a problem
                                        diskStatus_new.Add(new Tuple<int, int>(diskId, diskStatus));
                                    }

                                    // Disk ids index diskBuff directly, so ids must run from 0 to
                                    // NumDisks - 1; a larger id throws and the catch skips this
                                    // disk check. Disks that are not listed stay 0.
                                    byte[] diskBuff = new byte[theDeviceInfo.NumDisks];
                                    foreach (Tuple<int, int> st in diskStatus_new)
                                    {
                                        diskBuff[st.Item1] = Convert.ToByte(st.Item2);
                                    }

                                    // The comparison is against theDiskErrorStatus, which
                                    // InformOfMissingDisksStatus may have grown.
                                    List<Tuple<int, bool, int>> hddChangeset = CalculateChangeset(theDiskErrorStatus, diskBuff, 0);
                                    if (hddChangeset.Count > 0)
                                    {
                                        CommitState(diskBuff, theDiskErrorStatus);
                                        RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent.ERROR, hddChangeset);
                                    }
                                }
                            }
                        }
                        catch (Exception) { }

                        // determine whether the device is armed - arm/disarm partially not considered
                        try
                        {
                            // Reads the page again, overwriting pageBuffer, and sets IsArmed from
                            // the top bit of byte 1.
                            if (XOSDKCS.GetPageStatus(Convert.ToByte(theInstance), Convert.ToByte(PageType.PAGE_TYPE_INFO), pageBuffer, (uint)pageBuffer.Length, 0, 4095) == 0)
                            {
                                int[] bits = new BitArray(new byte[] { pageBuffer[1] })
                                            .Cast<bool>()
                                            .Select(bit => bit ? 1 : 0).ToArray();

                                IsArmed = bits[7] == 1;
                            }
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Runs when the SDK reports a finished download: it returns a semaphore permit, swallowing
        /// the exception when the semaphore is disposed or already full, and marks that download's
        /// progress as 100. The id stays in theDownloadIdSet until StopDownload removes it.
        /// </summary>
        private void BritelioFinishCallback(uint ucInstance, uint ulUser)
        {
            try
            {
                theDownloadSemaphore.Release();
            }
            catch (Exception) { }
            theDownloadProgress[ucInstance] = 100;
        }

        /// <summary>
        /// Entry point the SDK calls for page changes. Only the page type picks the handler, other
        /// page types are ignored, and ucInstance and ulUser are not read.
        /// </summary>
        internal void BritelioPageCallback(byte ucInstance, byte ucPage, uint ulPageBit, byte ucStatus, uint ulUser)
        {
            switch ((PageType)ucPage)
            {
                case PageType.PAGE_TYPE_INFO:
                    ProcessInfoPage(ulPageBit, ucStatus);
                    break;
                case PageType.PAGE_TYPE_COMMAND:
                    ProcessCommandPage(ulPageBit, ucStatus);
                    break;
                case PageType.PAGE_TYPE_ISOLATION:
                    ProcessIsolationPage(ulPageBit, ucStatus);
                    break;
            }
        }

        private void ProcessIsolationPage(uint ulPageBit, byte ucStatus)
        {
        }

        private void ProcessCommandPage(uint ulPageBit, byte ucStatus)
        {
        }

        /// <summary>
        /// Handles one pushed page bit at a time. The arm bit updates IsArmed. Alarm, video-loss,
        /// masking and motion bits each build a zeroed buffer with only the slot for this bit set,
        /// and hard-disk bits trigger a full disk-list query. Apart from the arm bit, nothing
        /// happens while the device is disarmed.
        /// </summary>
        private void ProcessInfoPage(uint ulPageBit, byte ucStatus)
        {
            try
            {
                // page bits 1024 to 2047 hold one block of 32 bits per camera:
                // 0 video loss, 1 masking, 10-13 motion, 14-21 camera inputs, 22 loitering, 24 perimeter
                switch (ulPageBit)
                {
                    #region arming

                    // DS_ARM
                    case 8:
                        // Any status other than 1 reads as disarmed.
                        IsArmed = Convert.ToInt32(ucStatus) == 1;
                        break;

                    #endregion arming

                    #region alarm inputs

                    // USB IO module inputs
                    case uint bit when bit >= CALLBACK_ALARM_INPUT0_OFFSET && bit < CALLBACK_ALARM_INPUT0_OFFSET + 20:
                        if (this.IsArmed)
                        {
                            try
                            {
                                // The modulo maps bits 2576 to 2595 to slots 0 to 19; a slot
                                // beyond the buffer throws and the catch drops it.
                                int iBufferStart = (int)ulPageBit % CALLBACK_ALARM_INPUT0_OFFSET;

                                // Only the reported input is set; the other slots are 0 in this
                                // buffer.
                                byte[] alarmBuff = new byte[theDeviceInfo.NumAlarmInputs + theDeviceInfo.NumIpAlarmInputs];
                                alarmBuff[iBufferStart] = ucStatus;

                                List<Tuple<int, bool, int>> alarmInChangeset = CalculateChangeset(theAlarmInStatus, alarmBuff, ulPageBit);

                                if (alarmInChangeset.Count > 0)
                                {
                                    Device.CommitState(alarmBuff, theAlarmInStatus);
                                    RaiseAlarmEvent(alarmInChangeset);
                                }
                            }
                            catch (Exception) { }
                        }
                        break;

                    // CAMERA INPUTS 0 to 7
                    case uint bit when bit >= 1024 && bit < 2048 && bit % 32 >= 14 && bit % 32 <= 21:
                        if (this.IsArmed)
                        {
                            try
                            {
                                // Camera input 0 to 7 is bit % 32 minus 14, placed after the USB
                                // inputs as the polling does: with 4 USB inputs, bit 1038
                                // (1038 % 32 = 14) lands in slot 4.
                                int iBufferStart = theDeviceInfo.NumAlarmInputs + (int)(ulPageBit % 32) - 14;

                                byte[] alarmBuff = new byte[theDeviceInfo.NumAlarmInputs + theDeviceInfo.NumIpAlarmInputs];
                                alarmBuff[iBufferStart] = ucStatus;

                                List<Tuple<int, bool, int>> alarmInChangeset = CalculateChangeset(theAlarmInStatus, alarmBuff, ulPageBit);

                                if (alarmInChangeset.Count > 0)
                                {
                                    Device.CommitState(alarmBuff, theAlarmInStatus);
                                    RaiseAlarmEvent(alarmInChangeset);
                                }
                            }
                            catch (Exception) { }
                        }
                        break;

                    #endregion alarm inputs

                    #region VIDEO_LOSS

                    // VIDEO_LOSS
                    case uint bit when bit >= 1024 && bit < 2048 && bit % 32 == 0:
                        if (IsArmed)
                        {
                            try
                            {
                                byte[] vLossBuff = new byte[theDeviceInfo.NumAnalogChannels + theDeviceInfo.NumIPChannels];

                                // Finds the channel whose VIDEO_LOSS_MATRIX entry equals this bit
                                // and stops at the first match; if none matches, the buffer stays
                                // all zero.
                                for (int i = 0; i < VIDEO_LOSS_MATRIX.Length; i++)
                                {
                                    if (VIDEO_LOSS_MATRIX[i] == ulPageBit)
                                    {
                                        vLossBuff[i] = ucStatus;
                                        break;
                                    }
                                }

                                // The page bit is passed on so the changeset can be tied to the
                                // bit that arrived.
                                List<Tuple<int, bool, int>> videoLossChangeset = CalculateVideoLossChangeset(theChannelVLossStatus, vLossBuff, ulPageBit);

                                if (videoLossChangeset.Count > 0)
                                {
                                    CommitState(vLossBuff, theChannelVLossStatus);
                                    RaiseVideoLossEvent(videoLossChangeset);
                                }
                            }
                            catch (Exception) { }
                        }
                        break;

                    #endregion VIDEO_LOSS

                    #region CALLBACK_INFO_HARD_DRIVE

                    // CALLBACK_INFO_HARD_DRIVE
                    case 15:
                    // Any of these bits, together with 15, re-runs the full TA,DISK query rather
                    // than reading one disk from the bit, so each such bit while armed costs one
                    // command round trip.
                    case 16:
                    case 17:
                    case 100:
                    case 101:
                    case 102:
                    case 103:
                        if (IsArmed)
                        {
                            try
                            {
                                uint length = 0;
                                if (XOSDKCS.ExecuteCommandLength(Convert.ToByte(theInstance), TA_DISK_COMMAND, (uint)TA_DISK_COMMAND.Length, IntPtr.Zero, ref length) == 0)
                                {
                                    StringBuilder response = new StringBuilder();
                                    response.EnsureCapacity((int)length);
                                    if (XOSDKCS.ExecuteCommand(Convert.ToByte(theInstance), TA_DISK_COMMAND, (uint)TA_DISK_COMMAND.Length, response, ref length) == 0)
                                    {
                                        try
                                        {
                                            string hddInfo = response.ToString().Replace("|disks=", string.Empty).Substring(response.ToString().Replace("|disks=", string.Empty).IndexOf("|") + 1);
                                            List<string> individualDiskInfo = new List<string>();

                                            while (true)
                                            {
                                                int delim = hddInfo.IndexOf("|disk");
                                                if (delim == -1)
                                                    break;

                                                individualDiskInfo.Add(hddInfo.Substring(0, delim));
                                                hddInfo = hddInfo.Substring(delim + 1);

                                                if (!hddInfo.Contains(HDD_INFO_DELIMIT))
                                                    break;
                                            }
                                            individualDiskInfo.Add(hddInfo.Substring(0, hddInfo.Length - 1));

                                            List<Tuple<int, int>> diskStatus_new = new List<Tuple<int, int>>();
                                            foreach (string line in individualDiskInfo)
                                            {
                                                int begin = line.IndexOf("disk") + "disk".Length;
                                                int end = line.IndexOf("=");
                                                int diskId = Convert.ToInt32(line.Substring(begin, end - begin));
                                                int diskStatus = line.Contains(HDD_ACTIVE) ? 0 : 1; // 1 means not active ie there is a problem

                                                diskStatus_new.Add(new Tuple<int, int>(diskId, diskStatus));
                                            }

                                            // Same rule as the polling path: disk ids are used as
                                            // zero-based slots in a NumDisks-long buffer.
                                            byte[] diskBuff = new byte[theDeviceInfo.NumDisks];
                                            foreach (Tuple<int, int> st in diskStatus_new)
                                            {
                                                diskBuff[st.Item1] = Convert.ToByte(st.Item2);
                                            }

                                            List<Tuple<int, bool, int>> hddChangeset = CalculateChangeset(theDiskErrorStatus, diskBuff, ulPageBit);

                                            if (hddChangeset.Count > 0)
                                            {
                                                CommitState(diskBuff, theDiskErrorStatus);
                                                RaiseHardDiskEvent(HardDiskEventArgs.HardDiskEvent.ERROR, hddChangeset);
                                            }
                                        }
                                        catch (Exception) { }
                                    }
                                }
                            }
                            catch (Exception) { }
                        }
                        break;

                    #endregion CALLBACK_INFO_HARD_DRIVE

                    #region video masking

                    // VIDEO_SABOTAGE
                    case uint bit when bit >= 1024 && bit < 2048 && bit % 32 == 1:
                        if (IsArmed)
                        {
                            try
                            {
                                // Same single-slot lookup as video loss, through
                                // VIDEO_SABOTAGE_MATRIX, compared against the masking state.
                                byte[] vSabotageBuff = new byte[theDeviceInfo.NumAnalogChannels + theDeviceInfo.NumIPChannels];

                                for (int i = 0; i < VIDEO_SABOTAGE_MATRIX.Length; i++)
                                {
                                    if (VIDEO_SABOTAGE_MATRIX[i] == ulPageBit)
                                    {
                                        vSabotageBuff[i] = ucStatus;
                                        break;
                                    }
                                }

                                List<Tuple<int, bool, int>> videoMaskingChangeset = CalculateChangeset(theChannelVMaskingStatus, vSabotageBuff, ulPageBit);

                                if (videoMaskingChangeset.Count > 0)
                                {
                                    CommitState(vSabotageBuff, theChannelVMaskingStatus);
                                    RaiseVideoMaskingEvent(videoMaskingChangeset);
                                }
                            }
                            catch (Exception) { }
                        }
                        break;

                    #endregion video masking

                    #region MARKER_PERIMETER

                    // MARKER_PERIMETER
                    case uint bit when bit >= 1024 && bit < 2048 && bit % 32 == 24:
                        if (IsArmed)
                        {
                            try
                            {
                                // Perimeter, loitering and the four motion bits all feed
                                // theChannelMDStatus and raise motion events, so any of them on a
                                // channel sets that channel's one motion slot.
                                byte[] vMotionBuff = new byte[theDeviceInfo.NumAnalogChannels + theDeviceInfo.NumIPChannels];

                                for (int i = 0; i < PERIMETER.Length; i++)
                                {
                                    if (PERIMETER[i] == ulPageBit)
                                    {
                                        vMotionBuff[i] = ucStatus;
                                        break;
                                    }
                                }

                                List<Tuple<int, bool, int>> videoMotionChangeset = CalculateChangeset(theChannelMDStatus, vMotionBuff, ulPageBit);

                                if (videoMotionChangeset.Count > 0)
                                {
                                    CommitState(vMotionBuff, theChannelMDStatus);
                                    RaiseVideoMotionDetectionEvent(videoMotionChangeset);
                                }
                            }
                            catch (Exception) { }
                        }
                        break;

                    #endregion MARKER_PERIMETER

                    #region LOITER_EVENT

                    // LOITER_EVENT
                    case uint bit when bit >= 1024 && bit < 2048 && bit % 32 == 22:
                        if (IsArmed)
                        {
                            try
                            {
                                // Loitering bits are looked up through LOITER_EVENT and share the
                                // motion state with the perimeter and motion bits.
                                byte[] vMotionBuff = new byte[theDeviceInfo.NumAnalogChannels + theDeviceInfo.NumIPChannels];

                                for (int i = 0; i < LOITER_EVENT.Length; i++)
                                {
                                    if (LOITER_EVENT[i] == ulPageBit)
                                    {
                                        vMotionBuff[i] = ucStatus;
                                        break;
                                    }
                                }

                                List<Tuple<int, bool, int>> videoMotionChangeset = CalculateChangeset(theChannelMDStatus, vMotionBuff, ulPageBit);

                                if (videoMotionChangeset.Count > 0)
                                {
                                    CommitState(vMotionBuff, theChannelMDStatus);
                                    RaiseVideoMotionDetectionEvent(videoMotionChangeset);
                                }
                            }
                            catch (Exception) { }
                        }
                        break;

                    #endregion LOITER_EVENT

                    #region VIEW_MOTION 1

                    // VIEW_MOTION
                    case uint bit when bit >= 1024 && bit < 2048 && bit % 32 == 10:
                        if (IsArmed)
                        {
                            try
                            {
                                // Motion zone bits 10 to 13 each have their own matrix but write
                                // into the same per-channel motion slot.
                                byte[] vMotionBuff = new byte[theDeviceInfo.NumAnalogChannels + theDeviceInfo.NumIPChannels];
                                for (int i = 0; i < VIDEO_MOTION_1_MATRIX.Length; i++)
                                {
                                    if (VIDEO_MOTION_1_MATRIX[i] == ulPageBit)
                                    {
                                        vMotionBuff[i] = ucStatus;
                                        break;
                                    }
                                }

                                List<Tuple<int, bool, int>> videoMotionChangeset = CalculateChangeset(theChannelMDStatus, vMotionBuff, ulPageBit);

                                if (videoMotionChangeset.Count > 0)
                                {
                                    CommitState(vMotionBuff, theChannelMDStatus);
                                    RaiseVideoMotionDetectionEvent(videoMotionChangeset);
                                }
                            }
                            catch (Exception) { }
                        }
                        break;

                    #endregion VIEW_MOTION 1

                    #region VIEW_MOTION 2

                    // VIEW_MOTION
                    case uint bit when bit >= 1024 && bit < 2048 && bit % 32 == 11:
                        if (IsArmed)
                        {
                            try
                            {
                                byte[] vMotionBuff = new byte[theDeviceInfo.NumAnalogChannels + theDeviceInfo.NumIPChannels];
                                for (int i = 0; i < VIDEO_MOTION_2_MATRIX.Length; i++)
                                {
                                    if (VIDEO_MOTION_2_MATRIX[i] == ulPageBit)
                                    {
                                        vMotionBuff[i] = ucStatus;
                                        break;
                                    }
                                }

                                List<Tuple<int, bool, int>> videoMotionChangeset = CalculateChangeset(theChannelMDStatus, vMotionBuff, ulPageBit);

                                if (videoMotionChangeset.Count > 0)
                                {
                                    CommitState(vMotionBuff, theChannelMDStatus);
                                    RaiseVideoMotionDetectionEvent(videoMotionChangeset);
                                }
                            }
                            catch (Exception) { }
                        }
                        break;

                    #endregion VIEW_MOTION 2

                    #region VIEW_MOTION 3

                    // VIEW_MOTION
                    case uint bit when bit >= 1024 && bit < 2048 && bit % 32 == 12:
                        if (IsArmed)
                        {
                            try
                            {
                                byte[] vMotionBuff = new byte[theDeviceInfo.NumAnalogChannels + theDeviceInfo.NumIPChannels];
                                for (int i = 0; i < VIDEO_MOTION_3_MATRIX.Length; i++)
                                {
                                    if (VIDEO_MOTION_3_MATRIX[i] == ulPageBit)
                                    {
                                        vMotionBuff[i] = ucStatus;
                                        break;
                                    }
                                }

                                List<Tuple<int, bool, int>> videoMotionChangeset = CalculateChangeset(theChannelMDStatus, vMotionBuff, ulPageBit);

                                if (videoMotionChangeset.Count > 0)
                                {
                                    CommitState(vMotionBuff, theChannelMDStatus);
                                    RaiseVideoMotionDetectionEvent(videoMotionChangeset);
                                }
                            }
                            catch (Exception) { }
                        }
                        break;

                    #endregion VIEW_MOTION 3

                    #region VIEW_MOTION 4

                    // VIEW_MOTION
                    case uint bit when bit >= 1024 && bit < 2048 && bit % 32 == 13:
                        if (IsArmed)
                        {
                            try
                            {
                                byte[] vMotionBuff = new byte[theDeviceInfo.NumAnalogChannels + theDeviceInfo.NumIPChannels];
                                for (int i = 0; i < VIDEO_MOTION_4_MATRIX.Length; i++)
                                {
                                    if (VIDEO_MOTION_4_MATRIX[i] == ulPageBit)
                                    {
                                        vMotionBuff[i] = ucStatus;
                                        break;
                                    }
                                }

                                List<Tuple<int, bool, int>> videoMotionChangeset = CalculateChangeset(theChannelMDStatus, vMotionBuff, ulPageBit);

                                if (videoMotionChangeset.Count > 0)
                                {
                                    CommitState(vMotionBuff, theChannelMDStatus);
                                    RaiseVideoMotionDetectionEvent(videoMotionChangeset);
                                }
                            }
                            catch (Exception) { }
                        }
                        break;

                    #endregion VIEW_MOTION 4
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reads the arm flag straight from the info page without changing IsArmed; returns false
        /// when the read fails or throws.
        /// </summary>
        public bool IsDeviceArmed()
        {
            bool armed = false;

            byte[] pageBuffer = new byte[4096];
            try
            {
                if (XOSDKCS.GetPageStatus(Convert.ToByte(theInstance), Convert.ToByte(PageType.PAGE_TYPE_INFO), pageBuffer, (uint)pageBuffer.Length, 0, 4095) == 0)
                {
                    int[] bits = new BitArray(new byte[] { pageBuffer[1] })
                                .Cast<bool>()
                                .Select(bit => bit ? 1 : 0).ToArray();

                    armed = bits[7] == 1;
                }
            }
            catch (Exception) { }

            return armed;
        }

        /// <summary>
        /// Searches for footage in the time range, then starts an SDK sequence download into the
        /// folder of aFilePath. The tuple holds the download id on success or -1, plus aFilePath
        /// with .hbox appended. On success the permit is returned by the finished callback and the
        /// id by StopDownload; the failure branches give both back here. anAddExtension and
        /// aWaitForVideo are not read, and aPageBit is replaced.
        /// </summary>
        public override async Task<Tuple<int, string>> DownloadVideoAsync(int aChannel, DateTime aStartTime, DateTime aStopTime, string aFilePath, bool anAddExtension, int aDownloadAsyncWaiting, int aRtspPort, int aPageBit, bool aWaitForVideo = false)
        {
            Tuple<int, string> result = Tuple.Create(-1, string.Format("{0}{1}", aFilePath, DEF_FILE_EXT));
            byte iInstance = 0;
            bool aPermitTaken = false;

            try
            {
                // Blocks the calling thread, not just the task, while 32 transfers are active on
                // this device.
                theDownloadSemaphore.WaitOne();
                aPermitTaken = true;

                lock (theDownloadIdSetLock)
                {
                    // Claims the lowest free id from the process-wide pool; if all 32 are held,
                    // iInstance stays 0.
                    for (int i = 0; i < MAX_DOWNLOAD_INSTANCES; i++)
                    {
                        if (!theDownloadIdSet.Contains(i))
                        {
                            theDownloadIdSet.Add(i);
                            iInstance = Convert.ToByte(i);
                            break;
                        }
                    }
                }

                // Maps the caller's one-based channel through InternalChannel.
                aChannel = InternalChannel[aChannel];
                // Progress is reset for the claimed id before the search, so a stale 100 from an
                // earlier download on the same id is cleared.
                theDownloadProgress[iInstance] = 0;

                // Splits on backslashes: C:\clips\cam1 gives fileName cam1 and folderPath
                // C:\clips, and a path with no backslash leaves folderPath empty.
                string[] split_aFilePath = aFilePath.Split('\\');
                string fileName = split_aFilePath[split_aFilePath.Length - 1];
                string folderPath = "";

                for (int i = 0; i < split_aFilePath.Length - 1; i++)
                {
                    folderPath += split_aFilePath[i];
                    if (i != split_aFilePath.Length - 2)
                    {
                        folderPath += "\\";
                    }
                }

                if (XOSDKCS.SetDownloadFolder(iInstance, folderPath) == 0)
                {
                    SSearchTime sStart = new SSearchTime();
                    sStart.ucDay = Convert.ToByte(aStartTime.Day);
                    sStart.ucMonth = Convert.ToByte(aStartTime.Month);
                    // Years are sent as an offset from 2000, so 2024 becomes 24; a year before
                    // 2000 or after 2255 makes Convert.ToByte throw, and the method returns the -1
                    // result.
                    sStart.ucYear = Convert.ToByte(aStartTime.Year - 2000);
                    sStart.ucHour = Convert.ToByte(aStartTime.Hour);
                    sStart.ucMin = Convert.ToByte(aStartTime.Minute);
                    sStart.ucSec = Convert.ToByte(aStartTime.Second);

                    SSearchTime sStop = new SSearchTime();
                    sStop.ucDay = Convert.ToByte(aStopTime.Day);
                    sStop.ucMonth = Convert.ToByte(aStopTime.Month);
                    sStop.ucYear = Convert.ToByte(aStopTime.Year - 2000);
                    sStop.ucHour = Convert.ToByte(aStopTime.Hour);
                    sStop.ucMin = Convert.ToByte(aStopTime.Minute);
                    sStop.ucSec = Convert.ToByte(aStopTime.Second);

                    // aPageBit is overwritten, so all four event fields of the search use
                    // CALLBACK_EVENT_TYPE_ALL.
                    aPageBit = (int)CallbackEventType.CALLBACK_EVENT_TYPE_ALL;
                    // The camera mask has one bit per camera: channel 1 gives 1, channel 2 gives 2,
                    // channel 3 gives 4.
                    double bin = Math.Pow(2, aChannel - 1);
                    SSearchCrit sCrit = new SSearchCrit();
                    sCrit.ui16SearchEvent1 = Convert.ToUInt16(aPageBit);
                    sCrit.ui16SearchEvent2 = Convert.ToUInt16(aPageBit);
                    sCrit.ui16SearchEvent3 = Convert.ToUInt16(aPageBit);
                    sCrit.ui16SearchEvent4 = Convert.ToUInt16(aPageBit);
                    sCrit.bSearchForLockedRecsOnly = false;
                    sCrit.ui64CamMask = Convert.ToInt64(bin);

                    // A zero pointer is passed, so the search serves here only to fill the clip
                    // count in ucNoOfClips.
                    IntPtr ptr = System.IntPtr.Zero;
                    uint ucNoOfClips = 0;

                    // Up to 10 searches; each empty result waits aDownloadAsyncWaiting × 2000 ms,
                    // so a value of 1 gives 2 s between tries and about 20 s before giving up.
                    int retry = 10;
                    while (retry > 0)
                    {
                        XOSDKCS.VideoSearch(Convert.ToByte(theInstance), sStart, sStop, sCrit, ptr, ref ucNoOfClips);
                        if (ucNoOfClips == 0)
                        {
                            await Task.Delay(aDownloadAsyncWaiting * 2000);
                        }
                        else
                        {
                            break;
                        }

                        --retry;
                    }

                    if (ucNoOfClips > 0)
                    {
                        int iRtn = -1;
                        // Up to 5 start attempts; a failed start is stopped and followed by a 5 s
                        // pause before the next.
                        retry = 5;
                        while (retry > 0)
                        {
                            // Only the stop time of day is passed, and the user goes in as its
                            // numeric value, as at login.
                            iRtn = XOSDKCS.StartSequenceDownloadExt(iInstance,
                                                                    Convert.ToByte(aChannel),
                                                                    Address,
                                                                    (uint)aRtspPort,
                                                                    Convert.ToByte(Username),
                                                                    Password,
                                                                    string.Format("{0}{1}", fileName, DEF_FILE_EXT),
                                                                    Convert.ToByte(aStartTime.Year - 2000),
                                                                    Convert.ToByte(aStartTime.Month),
                                                                    Convert.ToByte(aStartTime.Day),
                                                                    Convert.ToByte(aStartTime.Hour),
                                                                    Convert.ToByte(aStartTime.Minute),
                                                                    Convert.ToByte(aStartTime.Second),
                                                                    Convert.ToByte(aStopTime.Hour),
                                                                    Convert.ToByte(aStopTime.Minute),
                                                                    Convert.ToByte(aStopTime.Second));

                            // download start is 0 on success
                            if (iRtn == 0)
                            {
                                // The finished callback is registered only after a successful
                                // start, with this device's instance number as user data.
                                XOSDKCS.SetDownloadFinishedCallBack(iInstance, theFinishedCallback, Convert.ToUInt16(theInstance));
                                break;
                            }
                            else
                            {
                                XOSDKCS.StopDownload(Convert.ToByte(iInstance));
                                await Task.Delay(5000);
                            }

                            --retry;
                        }

                        // The returned id is the handle later passed to GetDownloadProgress and
                        // StopDownload.
                        if (iRtn == 0)
                        {
                            result = Tuple.Create(Convert.ToInt32(iInstance), string.Format("{0}{1}", aFilePath, DEF_FILE_EXT));
                        }
                        else
                        {
                            // No start attempt succeeded, so the permit and the id are given back.
                            aPermitTaken = false;
                            theDownloadSemaphore.Release();
                            StopDownload(iInstance, string.Empty);
                        }
                    }
                    else
                    {
                        // No clips found, so the permit and the id are given back.
                        aPermitTaken = false;
                        theDownloadSemaphore.Release();
                        StopDownload(iInstance, string.Empty);
                    }
                }
                else
                {
                    // The download folder was rejected, so the permit and the id are given back.
                    aPermitTaken = false;
                    theDownloadSemaphore.Release();
                    StopDownload(iInstance, string.Empty);
                }
            }
            catch (Exception)
            {
                // A step that threw gives the permit and the id back too, unless a branch above
                // already did or the download started.
                if (aPermitTaken && result.Item1 == -1)
                {
                    theDownloadSemaphore.Release();
                    StopDownload(iInstance, string.Empty);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns DateTime.MinValue when there is no session or any step fails.
        /// </summary>
        public override DateTime GetCurrentTime()
        {
            DateTime result = DateTime.MinValue;
            if (LoginId != -1)
            {
                try
                {
                    uint length = 0;
                    if (XOSDKCS.ExecuteCommandLength(Convert.ToByte(theInstance), DATE_COMMAND, (uint)DATE_COMMAND.Length, IntPtr.Zero, ref length) == 0)
                    {
                        StringBuilder response = new StringBuilder();
                        response.EnsureCapacity((int)length);
                        if (XOSDKCS.ExecuteCommand(Convert.ToByte(theInstance), DATE_COMMAND, (uint)DATE_COMMAND.Length, response, ref length) == 0)
                        {
                            // The reply's first six comma-separated fields are read as year,
                            // month, day, hour, minute and second; fewer fields or non-numeric
                            // text throw and leave MinValue.
                            string[] split = response.ToString().Split(',');
                            result = new DateTime(Convert.ToInt32(split[0]), Convert.ToInt32(split[1]), Convert.ToInt32(split[2]),
                                                  Convert.ToInt32(split[3]), Convert.ToInt32(split[4]), Convert.ToInt32(split[5]));
                        }
                    }
                }
                catch (Exception) { }
            }

            return result;
        }

        /// <summary>
        /// Returns the value written by DownloadVideoAsync or the finished callback, so it is 0 or
        /// 100. The time arguments are not used, and an id outside 0 to 31 throws.
        /// </summary>
        public override int GetDownloadProgress(int aDownloadId, DateTime startTime, DateTime endTime)
        {
            return theDownloadProgress[aDownloadId];
        }

        /// <summary>
        /// Decodes a channel's live stream and records it to aFilePath plus .hbox, holding a permit
        /// and a download id like a download does. On success the tuple carries the id to pass to
        /// StopLiveVideoSave; when an SDK step returns non-zero, StopLiveVideoSave runs here to
        /// give both back and -1 is returned.
        /// </summary>
        public override Tuple<int, string> StartLiveVideoSave(int aChannel, string aFilePath, bool anAddExtension)
        {
            Tuple<int, string> result = Tuple.Create(-1, string.Format("{0}{1}", aFilePath, DEF_FILE_EXT));
            byte iInstance = 0;

            // Waits for a permit outside any try block, blocking the caller while 32 transfers are
            // active on this device.
            theDownloadSemaphore.WaitOne();

            lock (theDownloadIdSetLock)
            {
                for (int i = 0; i < MAX_DOWNLOAD_INSTANCES; i++)
                {
                    if (!theDownloadIdSet.Contains(i))
                    {
                        theDownloadIdSet.Add(i);
                        iInstance = Convert.ToByte(i);
                        break;
                    }
                }
            }

            aChannel = InternalChannel[aChannel];

            // split name and path
            string[] split = aFilePath.Split('\\');
            // Only the folder part is kept, and the full aFilePath goes to StartRecording.
            string folderPath = "";

            for (int i = 0; i < split.Length - 1; i++)
            {
                folderPath += split[i];
                if (i != split.Length - 2)
                {
                    folderPath += "\\";
                }
            }

            aChannel = InternalChannel[aChannel];
            try
            {
                // Channels are passed zero-based, so channel 1 is sent as 0. Stream selection uses
                // the control instance, while decoding, the folder and recording use the download
                // id.
                int firstResponse = XOSDKCS.SetStreamChannel(Convert.ToByte(theInstance), (byte)(aChannel - 1), false);
                // The whole Username is converted to a byte, so a non-numeric user throws into the
                // catch, which gives the permit and the id back, and the -1 result is returned.
                int secondResponse = XOSDKCS.DecodeVideoStreamExt(iInstance, (byte)(aChannel - 1), Address, (uint)RtspPort, Convert.ToByte(Username), Password, (byte)CONNECTION_TYPE.TCP);
                int thirdResponse = XOSDKCS.SetDownloadFolder(iInstance, folderPath);

                // Recording starts only if stream selection, decoding and the folder call all
                // returned 0.
                if (firstResponse == 0 && secondResponse == 0 && thirdResponse == 0)
                {
                    string formattedFilePath = string.Format("{0}{1}", aFilePath, DEF_FILE_EXT);
                    int fourthResponse = XOSDKCS.StartRecording(iInstance, formattedFilePath);
                    if (fourthResponse == 0)
                    {
                        result = Tuple.Create(Convert.ToInt32(iInstance), formattedFilePath);
                    }
                    else
                    {
                        StopLiveVideoSave(Convert.ToInt32(iInstance));
                    }
                }
                else
                {
                    StopLiveVideoSave(Convert.ToInt32(iInstance));
                }
            }
            catch (Exception)
            {
                StopLiveVideoSave(Convert.ToInt32(iInstance));
            }

            return result;
        }

        /// <summary>
        /// Stops the SDK transfer for that id and removes the id from the shared pool. The id is
        /// removed only if the stop call does not throw, no permit is returned here, and filepath
        /// is not read.
        /// </summary>
        public override bool StopDownload(int aFileHandle, string filepath)
        {
            bool result = false;
            try
            {
                result = XOSDKCS.StopDownload(Convert.ToByte(aFileHandle)) == 0;
                lock (theDownloadIdSetLock)
                {
                    theDownloadIdSet.Remove(aFileHandle);
                }
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// Frees the id first, then stops recording and decoding for it and returns one permit to
        /// the semaphore.
        /// </summary>
        public override void StopLiveVideoSave(int aLiveVideoId)
        {
            lock (theDownloadIdSetLock)
            {
                theDownloadIdSet.Remove(aLiveVideoId);
            }

            try
            {
                XOSDKCS.StopRecording(Convert.ToByte(aLiveVideoId));
                XOSDKCS.StopVideoStreamDecode(Convert.ToByte(aLiveVideoId));
            }
            catch (Exception) { }

            // Released unconditionally, so a call without a matching permit throws
            // SemaphoreFullException once the count is back at 32.
            theDownloadSemaphore.Release();
        }

        /// <summary>
        /// Stores the key and always reports success; nothing here sends it to the device.
        /// </summary>
        public override bool SetStreamKey(string aStreamKey)
        {
            StreamKey = aStreamKey;
            return true;
        }
    }
}
