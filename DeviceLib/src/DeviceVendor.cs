/*
 * A fixed set of vendor values, each pairing a numeric id with a display name, serves as
 * comparable constants for device brands. Equality and hashing depend only on the numeric id, so
 * two instances with the same id compare equal, and the public constructor yields a separate
 * object equal to UNKNOWN.
 */
using System;
using System.Collections.Generic;

namespace DeviceLib
{
    /// <summary>
    /// Represents a recognized brand of devices.
    /// </summary>
    public sealed class DeviceVendor
    {
        /// <summary>
        /// These strings must stay above the static instances. Static initializers run in textual
        /// order, so instances declared earlier would capture null names.
        /// </summary>
        public static readonly string UNKNOWN_STRING = "Autodetectar";
        public static readonly string FENDATOR_STRING = "Fendator";
        public static readonly string XSECURITY_STRING = "XSecurity";
        public static readonly string EZVIZ_STRING = "Ezviz";
        public static readonly string UNIVIEW_STRING = "Uniview";
        public static readonly string BRITELIO_STRING = "Britelio";
        public static readonly string T_SASM_STRING = "Fendator Smart";

        /// <summary>
        /// Device vendor with a representation string.
        /// </summary>
        private string vendorString;

        /// <summary>
        /// Device vendor representational ID.
        /// </summary>
        private int vendor;

        /// <summary>
        /// Possible internal representation value of an unknown vendor.
        /// </summary>
        public static readonly DeviceVendor UNKNOWN = new DeviceVendor( -1, UNKNOWN_STRING );

        /// <summary>
        /// Possible internal representation value of a Fendator vendor.
        /// </summary>
        public static readonly DeviceVendor FENDATOR = new DeviceVendor( 0, FENDATOR_STRING );

        /// <summary>
        /// Possible internal representation value of an XS vendor.
        /// </summary>
        public static readonly DeviceVendor XSECURITY = new DeviceVendor( 1, XSECURITY_STRING );

        /// <summary>
        /// Possible internal representation value of an Ezviz vendor.
        /// </summary>
        public static readonly DeviceVendor EZVIZ = new DeviceVendor( 2, EZVIZ_STRING );

        /// <summary>
        /// Possible internal representation value of an Uniview vendor.
        /// </summary>
        public static readonly DeviceVendor UNIVIEW = new DeviceVendor( 3, UNIVIEW_STRING );

        /// <summary>
        /// Possible internal representation value of an Britelio vendor.
        /// </summary>
        public static readonly DeviceVendor BRITELIO = new DeviceVendor( 4, BRITELIO_STRING );

        /// <summary>
        /// Possible internal representation value of an T-SASM vendor.
        /// </summary>
        public static readonly DeviceVendor T_SASM = new DeviceVendor( 5, T_SASM_STRING );

        /// <summary>
        /// Collection of supported vendors.
        /// </summary>
        public static readonly List< DeviceVendor > Vendors = new List< DeviceVendor >( ) { UNKNOWN, FENDATOR, XSECURITY, EZVIZ, UNIVIEW, BRITELIO, T_SASM };

        /// <summary>
        /// Constructor for this class.
        /// </summary>
        public DeviceVendor( )
        {
            // Copies UNKNOWN's id and name, so new DeviceVendor() equals UNKNOWN and hashes to -1
            // even though it is a different object. Reference comparisons against UNKNOWN fail for
            // it.
            vendor = UNKNOWN.vendor;
            vendorString = UNKNOWN.vendorString;
        }

        /// <summary>
        /// Constructor for this class.
        /// </summary>
        /// <param name="aVendorId">Vendor ID (int)</param>
        /// <param name="aVendorString">Vendor name (string).</param>
        private DeviceVendor( int aVendorId, string aVendorString )
        {
            // These ids differ from the flag indexes used by DeviceManager.Init. For example,
            // Fendator has id 0 but flag 1, and Uniview has id 3 but flag 0.
            vendor = aVendorId;
            vendorString = aVendorString;
        }

        /// <summary>
        /// Checks if another object is equal to the vendor of this device.
        /// </summary>
        /// <param name="obj">Other object.</param>
        /// <returns>True if other is same vendor as this device, false otherwise.</returns>
        public override bool Equals( object obj )
        {
            // Compares ids only and ignores the names. Null or any object that is not a
            // DeviceVendor gives false.
            return ( obj is DeviceVendor && this.vendor == ( (DeviceVendor) obj ).vendor );
        }

        /// <summary>
        /// Checks if another DeviceVendor is equal to the vendor of this device.
        /// </summary>
        /// <param name="obj">Other DeviceVendor.</param>
        /// <returns>True if other is same vendor as this device, false otherwise.</returns>
        public bool Equals( DeviceVendor obj )
        {
            // This overload is chosen when the argument is statically typed as DeviceVendor. It
            // uses the same id comparison, and null gives false.
            return ( ( obj != null ) && vendor == obj.vendor );
        }

        /// <summary>
        /// String representation of this class.
        /// </summary>
        /// <returns>Vendor name (string).</returns>
        public override string ToString( )
        {
            return vendorString;
        }

        /// <summary>
        /// Hash code for this class.
        /// </summary>
        /// <returns>Vendor id (int).</returns>
        public override int GetHashCode( )
        {
            // Returning the id keeps hashing consistent with Equals, and each predefined vendor
            // gets a distinct value from -1 to 5.
            return vendor;
        }
    }
}
