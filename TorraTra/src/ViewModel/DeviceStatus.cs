/*
 * Wraps each status code from the device library in one shared instance paired with a localized
 * description from the resources, so views can list the fixed set through Statuses and show a
 * status by its text. The constructor is private, so the six static fields are the only instances.
 * Equality and hashing go by Code alone, so two instances with the same code compare equal
 * whatever their descriptions.
 */
using DeviceLib;
using System.Collections.Generic;
using static DeviceLib.Device;
using Device = DeviceLib.Device;

namespace TorraTra.ViewModel
{
    /// <summary>
    /// Class to handle all possible status of a device
    /// </summary>
    public sealed class DeviceStatus
    {
        #region STATIC ATTRIBUTES
        /// <summary>
        /// EVERYTHING_OK has an empty description, so ToString shows no text for a healthy device.
        /// </summary>
        public static readonly DeviceStatus EVERYTHING_OK = new DeviceStatus(DeviceLib.Device.DeviceStatus.EVERYTHING_OK, "");
        public static readonly DeviceStatus WRONG_CREDENTIALS = new DeviceStatus(DeviceLib.Device.DeviceStatus.WRONG_CREDENTIALS, TorraTra.Properties.Resources.DeviceStatusWrongCredentials);
        public static readonly DeviceStatus ACCOUNT_BLOCKED = new DeviceStatus(DeviceLib.Device.DeviceStatus.ACCOUNT_BLOCKED, TorraTra.Properties.Resources.DeviceStatusAccountBlocked);
        public static readonly DeviceStatus DEVICE_OFFLINE = new DeviceStatus(DeviceLib.Device.DeviceStatus.DEVICE_OFFLINE, TorraTra.Properties.Resources.DeviceStatusOffline);
        public static readonly DeviceStatus MAX_USERS = new DeviceStatus(DeviceLib.Device.DeviceStatus.MAX_USERS, TorraTra.Properties.Resources.DeviceStatusMaxUsers);
        public static readonly DeviceStatus UNKNOWN_DEVICE = new DeviceStatus(DeviceLib.Device.DeviceStatus.UNKNOWN_DEVICE, TorraTra.Properties.Resources.DeviceStatusUnknown);

        /// <summary>
        /// Statuses are listed in this order, and a new status field must also be added here to
        /// appear in the list.
        /// </summary>
        public static readonly List<DeviceStatus> Statuses = new List<DeviceStatus>() { EVERYTHING_OK, WRONG_CREDENTIALS, ACCOUNT_BLOCKED, DEVICE_OFFLINE, MAX_USERS, UNKNOWN_DEVICE };
        #endregion STATIC ATTRIBUTES

        #region PROPERTIES
        public string Description { get; private set; }
        public DeviceLib.Device.DeviceStatus Code { get; private set; }
        #endregion PROPERTIES


        #region CONSTRUCTOR
        private DeviceStatus(DeviceLib.Device.DeviceStatus aDeviceStatus, string aDescription)
        {
            this.Code = aDeviceStatus;
            this.Description = aDescription;
        }
        #endregion CONSTRUCTOR

        #region METHODS
        public override bool Equals(object anObject)
        {
             DeviceStatus aDevice = anObject as DeviceStatus;
            if (aDevice == null)
            {
                return false;
            }
            return this.Code == aDevice.Code;
        }
        public bool Equals(DeviceStatus anObject)
        {
            if (anObject == null)
                return false;

            return this.Code == anObject.Code;
        }

        public override string ToString()
        {
            return this.Description;
        }
        /// <summary>
        /// The hash is the numeric enum value, which matches Equals because that also compares only
        /// Code.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)this.Code;
        }
        #endregion METHODS
    }
}
