/*
 * Event data holding one ConnectivityLevel, set in the constructor and exposed read-only.
 */
using System;

namespace DeviceLib.Events
{
    using static DeviceLib.Device;

    public class ConnectionEventArgs : EventArgs
    {
        private ConnectivityLevel connectivityLevel;
        
        public ConnectionEventArgs(ConnectivityLevel connectivityLevel)
        {
            this.connectivityLevel = connectivityLevel;
        }
        
        public ConnectivityLevel ConnectivityLevel
        {
            get { return this.connectivityLevel; }
        }        
    }
}
