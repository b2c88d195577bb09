/*
 * Holds one health report of device totals, resource use, licence, version and a manufacturer
 * breakdown as a plain settable object. The constructor only copies its arguments into the
 * matching properties, with no checks or derived values.
 */
using System.Collections.Generic;

namespace TorraTra.Model
{
    public class HealthCheckData
    {
        public string ExecutionTime { get; set; }
        public string Date { get; set; }
        public int TotalDevices { get; set; }
        public int TotalConnected { get; set; }
        public int TotalWarning { get; set; }
        public int TotalOffline { get; set; }
        public int TotalUnknown { get; set; }
        /// <summary>
        /// Memory and processor use are kept as text, so their unit and format are whatever the
        /// caller passes.
        /// </summary>
        public string MemoryUsage { get; set; }
        public string CPUUsage { get; set; }
        public string LicenseNumber { get; set; }
        public string SDMVersion { get; set; }
        /// <summary>
        /// The constructor stores the given dictionary reference, so later changes made through
        /// that same dictionary show up here.
        /// </summary>
        public Dictionary<string, int> DevicesPerManufacturer { get; set; }

        public HealthCheckData(
            string executionTime,
            string date,
            int totalDevices,
            int totalConnected,
            int totalWarning,
            int totalOffline,
            int totalUnknown,
            string memoryUsage,
            string cpuUsage,
            string licenseNumber,
            string sdmVersion,
            Dictionary<string, int> devicesPerManufacturer)
        {
            ExecutionTime = executionTime;
            Date = date;
            // The totals are not checked against each other, so TotalDevices need not equal the
            // sum of the four state counts.
            TotalDevices = totalDevices;
            TotalConnected = totalConnected;
            TotalWarning = totalWarning;
            TotalOffline = totalOffline;
            TotalUnknown = totalUnknown;
            MemoryUsage = memoryUsage;
            CPUUsage = cpuUsage;
            LicenseNumber = licenseNumber;
            SDMVersion = sdmVersion;
            DevicesPerManufacturer = devicesPerManufacturer;
        }
    }
}
