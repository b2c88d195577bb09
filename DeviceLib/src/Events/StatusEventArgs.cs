/*
 * Event data holding one DeviceStatus, set in the constructor and exposed read-only.
 */
using System;

namespace DeviceLib.Events
{
    public class StatusEventArgs : EventArgs
    {
        public StatusEventArgs(Device.DeviceStatus deviceStatus)
        {
            DeviceStatus = deviceStatus;
        }

        public Device.DeviceStatus DeviceStatus { get; private set; }
    }
}
