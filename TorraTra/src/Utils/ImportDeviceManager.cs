/*
 * Reads device entries from an XML file. Each element's attributes are mapped onto a DeviceEntity,
 * and elements that end with a non-empty domain are handed back through the ref list. The file is
 * first loaded whole into an XmlDocument to check that it is well formed, then streamed a second
 * time with an XmlTextReader to collect attributes. The work runs in a Task that is waited on at
 * once, so the call blocks like a direct call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
namespace TorraTra.Utils
{
    public class DeviceEntity
    {
        public int conection { get; set; }
        public int protocol { get; set; }
        public string password { get; set; }
        public string secretKey { get; set; }
        public string username { get; set; }
        public uint port { get; set; }
        public uint rtspPort { get; set; }
        public string domain { get; set; }
        public string deviceName { get; set; }
        public string notes { get; set; }
        /// <summary>
        /// Collects the values, not the names, of attributes the parser does not map.
        /// </summary>
        public List<object> unknownParameter = [];
    }

    public class ImportDeviceManager
    {
        public ImportDeviceManager() { }

        /// <summary>
        /// Returns false for malformed XML and true when parsing completes. aDevicesList is
        /// replaced whenever the task finishes, including the malformed case, where it gets
        /// whatever was collected.
        /// </summary>
        public bool GetDevicesToImport(string aCurrentFile, ref List<DeviceEntity> aDevicesList)
        {
            // The outer catch returns this starting value, which is true only for an empty path.
            bool result = aCurrentFile.Length == 0;
            bool aCorrectFormat = true;
            try
            {
                List<DeviceEntity> aResultDevicesList = [];
                DeviceEntity? device;
                
                Task.Run(() =>
                {
                    XmlDocument xmlDoc = new();
                    // With no resolver, external DTDs and entities are not fetched during loading.
                    xmlDoc.XmlResolver = null;
                    try
                    {
                        xmlDoc.Load(aCurrentFile);
                        using XmlTextReader xmlTrRader = new(aCurrentFile);
                        xmlTrRader.XmlResolver = null;
                        // Attributes are read only when the path contains "xml" in any letter
                        // case. Otherwise the file is just checked and an empty list is returned
                        // with true.
                        if (aCurrentFile.Contains("xml", StringComparison.OrdinalIgnoreCase))
                        {
                            while (xmlTrRader.Read())
                            {
                                if (xmlTrRader.NodeType == XmlNodeType.Element)
                                {
                                    // Every element gets a fresh entity, nested ones included; one
                                    // without a domain or ip attribute is dropped below.
                                    device = new();

                                    while (xmlTrRader.MoveToNextAttribute())
                                    {
                                        switch (xmlTrRader.Name)
                                        {
                                            // A non-numeric or out-of-range value makes Parse
                                            // throw a FormatException or OverflowException, not an
                                            // XmlException. It escapes the inner catch, and Wait
                                            // rethrows it inside an AggregateException. The outer
                                            // catch then returns the starting result and leaves
                                            // aDevicesList untouched.
                                            case "connect": device.conection = int.Parse(xmlTrRader.Value); break;
                                            case "protocol": device.protocol = int.Parse(xmlTrRader.Value); break;
                                            case "password": device.password = xmlTrRader.Value; break;
                                            case "username" or "user": device.username = xmlTrRader.Value; break;
                                            case "port": device.port = uint.Parse(xmlTrRader.Value); break;
                                            case "domain" or "ip": device.domain = xmlTrRader.Value; break;
                                            case "name" or "title": device.deviceName = xmlTrRader.Value; break;
                                            case "notes": device.notes = xmlTrRader.Value; break;
                                            // version is recognized and discarded so it does not
                                            // land in unknownParameter.
                                            case "version": break;
                                            default: device.unknownParameter.Add(xmlTrRader.Value); break;
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(device.domain))
                                        aResultDevicesList.Add(device);
                                }
                            }
                        }
                    }
                    catch (XmlException ex)
                    {
                        aCorrectFormat = false;
                        Console.WriteLine(ex.StackTrace);
                    }
                    return aResultDevicesList;
                }).Wait();
                aDevicesList = aResultDevicesList;
                result = aCorrectFormat;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                return result;
            }
            return result;
        }
    }
}
