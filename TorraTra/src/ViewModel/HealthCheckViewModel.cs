/*
 * Builds a health report as indented JSON from the current device list and writes it to a
 * timestamped file in a folder chosen at construction; uploading is left to the injected logger.
 * GenerateJSON samples process memory and processor use, counts devices by status group and by
 * vendor, and packs these with uptime, licence key and assembly version into a HealthCheckData
 * object. CreateJSONFile then writes that string. Passing the same timestamp to both calls makes
 * the file name match the time inside the report.
 */
using DeviceLib;
using Link.S3LoggerModule;
using Microsoft.VisualBasic.Devices;
using TorraTra.Model;
using TorraTra.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;

namespace TorraTra.ViewModel
{
    public class HealthCheckViewModel
    {
        private string _filePath;
        private IS3Logger _logger;

        /// <summary>
        /// Creates the report folder if it is missing. A failure is only written to the console, so
        /// later file writes can fail and are reported the same way.
        /// </summary>
        public HealthCheckViewModel(string filePath, IS3Logger logger)
        {
            _filePath = filePath;
            _logger = logger;

            try
            {
                if (!Directory.Exists(_filePath))
                {
                    Directory.CreateDirectory(_filePath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }           
        }

        /// <summary>
        /// Takes about a second to return, because processor use is sampled over a one-second sleep
        /// on the calling thread.
        /// </summary>
        public string GenerateJSON(SynchronizedObservableCollection<DeviceViewModel> devices, DateTime currentDateTime, string licenseKey)
        {
            string memoryUsage = string.Empty;
            string cpuUsage = string.Empty;
            GetSystemUsage(out memoryUsage, out cpuUsage);

            string appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
             
            // Every device adds one to exactly one status counter, so connected + warning +
            // offline + unknown equals totalDevices. The vendor counters can sum to less, because
            // a vendor outside the six listed is not counted.
            int totalDevices = devices.Count;
            int totalDevicesConnected = 0;
            int totalDevicesWarning = 0;
            int totalDevicesOffline = 0;
            int totalDevicesUnknown = 0;
            int fendatorDevices = 0;
            int fendatorSmartDevices = 0;
            int xsecurityDevices = 0;
            int ezvizDevices = 0;
            int univiewDevices = 0;
            int britelioDevices = 0;

            foreach (DeviceViewModel device in devices)
            {
                ObtainStatus(device, ref totalDevicesConnected, ref totalDevicesWarning, ref totalDevicesOffline, ref totalDevicesUnknown);
                ObtainManufacturer(device, ref fendatorDevices, ref fendatorSmartDevices, ref xsecurityDevices, ref ezvizDevices, ref univiewDevices, ref britelioDevices);
            }

            // Keys are the vendor strings themselves, so each of the six vendors is present with
            // its count, even when the count is zero.
            Dictionary<string,int> devicesManufacturers = new Dictionary<string,int>()
            {
                { DeviceVendor.FENDATOR_STRING, fendatorDevices },
                { DeviceVendor.T_SASM_STRING, fendatorSmartDevices },
                { DeviceVendor.XSECURITY_STRING, xsecurityDevices },
                { DeviceVendor.EZVIZ_STRING, ezvizDevices },
                { DeviceVendor.UNIVIEW_STRING, univiewDevices },
                { DeviceVendor.BRITELIO_STRING, britelioDevices },
            };

            // Uptime is the TimeSpan text from GetExecutionTime, and the timestamp uses a fixed
            // year-month-day hour:minute:second pattern.
            HealthCheckData healthCheckData = new HealthCheckData(GetExecutionTime(currentDateTime), currentDateTime.ToString("yyyy-MM-dd HH:mm:ss"), totalDevices,
                totalDevicesConnected, totalDevicesWarning, totalDevicesOffline, totalDevicesUnknown, memoryUsage, cpuUsage, 
                licenseKey, appVersion, devicesManufacturers);

            string jsonString = JsonSerializer.Serialize(healthCheckData, new JsonSerializerOptions { WriteIndented = true });
            return jsonString;
        }

        public void CreateJSONFile(string jsonString, DateTime currentDateTime)
        {            
            try
            {
                // The file name uses whole seconds since the Unix epoch, and append is false, so
                // two reports made in the same second overwrite each other.
                using (StreamWriter writer = new StreamWriter(Path.Combine(_filePath, $"healtcheck_{DateTimeToEpoch(currentDateTime)}.json"), false))
                {
                    writer.Write(jsonString);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ocurrió un error al escribir el archivo: " + ex.Message);
            }          
        }

        /// <summary>
        /// Hands the upload entirely to the injected logger, and this class does not choose which
        /// files are sent.
        /// </summary>
        public void SendLogToS3()
        {
            _logger.SendLogToS3();
        }


        //Calcula Ss (en segundos) que han pasado desde el 1 de enero de 1970
        private string DateTimeToEpoch(DateTime dateTime)
        {
            //Fecha de EPOCH
            DateTime epochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            //Obtenemos la diferencia de segundos
            long unixTimeStamp = (long)((dateTime - epochStart).TotalSeconds);
            // The long cast drops fractions, so 90.7 seconds after the epoch gives "90". DateTime
            // subtraction ignores Kind, so the count starts from the clock value as passed,
            // whether local or UTC.
            return unixTimeStamp.ToString();
        }

        private string GetExecutionTime(DateTime currentDateTime)
        {
            using Process currentProcess = Process.GetCurrentProcess();
            // Uptime is the passed time minus the process start time. For example, 1 day, 2 hours,
            // 3 minutes and 4 seconds prints as "1.02:03:04", with fractional seconds added when
            // present.
            return (currentDateTime - currentProcess.StartTime).ToString();
        }

        private void GetSystemUsage(out string memoryUsage, out string cpuUsage)
        {
            memoryUsage = GetMemoryUsage();
            cpuUsage = GetCPUUsage();
        }

        private string GetCPUUsage()
        {
            using Process currentProcess = Process.GetCurrentProcess();

            TimeSpan startCPUTime = currentProcess.TotalProcessorTime;
            DateTime startTime = DateTime.Now;

            Thread.Sleep(1000); // Espera 1 segundo

            TimeSpan endCPUTime = currentProcess.TotalProcessorTime;
            DateTime endTime = DateTime.Now;

            double cpuUsedMs = (endCPUTime - startCPUTime).TotalMilliseconds;
            double totalMsPassed = (endTime - startTime).TotalMilliseconds;
            int numberOfProcessors = Environment.ProcessorCount;

            // Dividing by the processor count makes full use of every core read as 100 %. For
            // example, 1500 ms of CPU over 1000 ms on 4 processors gives 1500/1000*100/4 = 37.50
            // %.
            double cpuUsageTotal = (cpuUsedMs / totalMsPassed * 100) / numberOfProcessors;

            return string.Format("{0:F2} %", cpuUsageTotal);
        }

        private string GetMemoryUsage()
        {
            using Process currentProcess = Process.GetCurrentProcess();
            long appMemoryUsage = currentProcess.WorkingSet64;

            ulong totalPhysicalMemory = new ComputerInfo().TotalPhysicalMemory;

            // Working set as a share of installed physical memory. For example, 1 GiB used out of
            // 8 GiB gives 12.50 %.
            double memoryUsagePercentage = ((double)appMemoryUsage / totalPhysicalMemory) * 100;

            return string.Format("{0:F2} %", memoryUsagePercentage);
        }

        private void ObtainManufacturer(DeviceViewModel device, ref int fendatorDevices, ref int fendatorSmartDevices, ref int xsecurityDevices, ref int ezvizDevices, ref int univiewDevices, ref int britelioDevices)
        {
            // The first matching branch wins, and a vendor that matches none of the six leaves
            // every counter unchanged.
            if (DeviceVendor.FENDATOR_STRING == device.Vendor)
            {
                fendatorDevices++;
                return;
            }
            else if (DeviceVendor.T_SASM_STRING == device.Vendor)
            {
                fendatorSmartDevices++;
                return;
            }
            else if (DeviceVendor.XSECURITY_STRING == device.Vendor)
            {
                xsecurityDevices++;
                return;
            }
            else if (DeviceVendor.EZVIZ_STRING == device.Vendor)
            {
                ezvizDevices++;
                return;
            }
            else if (DeviceVendor.UNIVIEW_STRING == device.Vendor)
            {
                univiewDevices++;
                return;
            }
            else if (DeviceVendor.BRITELIO_STRING == device.Vendor)
            {
                britelioDevices++;
                return;
            }
        }

        private void ObtainStatus(DeviceViewModel device, ref int totalConnected, ref int totalWarning, ref int totalOffline, ref int totalUnknown)
        {
            // EVERYTHING_OK counts as connected, and offline and unknown have their own counters.
            // Every other code, such as WRONG_CREDENTIALS, ACCOUNT_BLOCKED or MAX_USERS, falls
            // through to warning.
            if (device.Status.Code == DeviceLib.Device.DeviceStatus.EVERYTHING_OK)
            {
                totalConnected++;
                return;
            }
            else if (DeviceLib.Device.DeviceStatus.DEVICE_OFFLINE == device.Status.Code)
            {
                totalOffline++;
                return;
            }
            else if (DeviceLib.Device.DeviceStatus.UNKNOWN_DEVICE == device.Status.Code)
            {
                totalUnknown++;
                return;
            }

            totalWarning++;
        }

    }
}
