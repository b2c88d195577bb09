/*
 * Stand-in support: the one recorder that an SDK stand-in simulates. It answers a login only at its
 * address and port, refuses any other user or password, and keeps its own channels, alarm inputs,
 * disks, arm state and clock. A test sets it on the SDK's Device field; a run can set it through
 * an environment variable holding "address,port,user,password,channels,inputs,outputs,disks".
 */
using System;

namespace VendorSdkStub
{
    public class SimulatedDevice
    {
        public string Address;
        public int Port;
        public string User;
        public string Password;
        public int Channels;
        public int AlarmInputs;
        public int AlarmOutputs;
        public bool Armed;
        public bool[] InputActive;
        public bool[] VideoLost;
        public bool[] Tampered;
        public bool[] DiskFailed;

        public SimulatedDevice(string anAddress, int aPort, string aUser, string aPassword, int aChannels, int anAlarmInputs, int anAlarmOutputs, int aDisks)
        {
            Address = anAddress;
            Port = aPort;
            User = aUser;
            Password = aPassword;
            Channels = aChannels;
            AlarmInputs = anAlarmInputs;
            AlarmOutputs = anAlarmOutputs;
            InputActive = new bool[anAlarmInputs];
            VideoLost = new bool[aChannels];
            Tampered = new bool[aChannels];
            DiskFailed = new bool[aDisks];
        }

        public int Disks { get { return DiskFailed.Length; } }

        public DateTime Now { get { return DateTime.Now; } }

        /// <summary>
        /// 0 when the login is accepted, 1 for a wrong user or password, -1 when nothing answers at
        /// that address and port.
        /// </summary>
        public int Login(string anAddress, int aPort, string aUser, string aPassword)
        {
            if (anAddress != Address || aPort != Port) return -1;
            return aUser == User && aPassword == Password ? 0 : 1;
        }

        public static SimulatedDevice FromEnvironment(string aVariable)
        {
            string aValue = Environment.GetEnvironmentVariable(aVariable);
            if (string.IsNullOrEmpty(aValue)) return null;
            string[] f = aValue.Split(',');
            return new SimulatedDevice(f[0], int.Parse(f[1]), f[2], f[3], int.Parse(f[4]), int.Parse(f[5]), int.Parse(f[6]), int.Parse(f[7]));
        }
    }
}
