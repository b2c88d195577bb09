/*
 * Moves device lists in and out of files in two formats. Export zips the already encrypted device
 * file from the cfg folder as a single entry. SDM import reverses this: it unzips into a temporary
 * folder, decrypts with Globals.SHARED_KEY and deserializes the protobuf list. CSV import builds
 * view models from semicolon-separated rows. FileToDeviceList picks the reader by FILETYPE and,
 * like export, logs and rethrows errors; the SDM reader instead logs its own errors and returns an
 * empty list.
 */
using System;
using TorraTra.ViewModel;
using System.IO;
using System.IO.Compression;
using ProtoBuf;

namespace TorraTra.Utils
{
    public static class ImportExportManager
    {
        public enum FILETYPE
        {
            CSV,
            SDM
        };

        private static readonly string ENCRYPT_DEV_FILE_NAME = "enc_device.cfg";
        private static readonly string DEV_FILE_NAME = "device.cfg";
        /// <summary>
        /// Same folder as Globals.CFG_BASEDIR, built from the same parts.
        /// </summary>
        private static readonly string DEV_FILE_PATH = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + Globals.MANUFACTURER + "\\" + Globals.PRODUCT_NAME + "\\cfg";

        /// <summary>
        /// File.Create overwrites an existing archive, and disposing the archive also closes the
        /// stream it was given.
        /// </summary>
        public static void DeviceListToSdmFile(string aPath)
        {
            try
            {
                using ZipArchive? archive = new(File.Create(aPath), ZipArchiveMode.Create);
                archive.CreateEntryFromFile(string.Format("{0}\\{1}", DEV_FILE_PATH, ENCRYPT_DEV_FILE_NAME), ENCRYPT_DEV_FILE_NAME);
            }
            catch (Exception ex)
            {
                SDM.SDMLogger.Error("ImportExportManager", ex.StackTrace);
                throw;
            }
        }
        public static SynchronizedObservableCollection<DeviceViewModel> FileToDeviceList(FILETYPE aFiletype, string aPath)
        {
            SynchronizedObservableCollection<DeviceViewModel> result = [];
            try
            {
                switch (aFiletype)
                {
                    case FILETYPE.CSV:
                        result = CsvFileToDeviceList(aPath);
                        break;
                    case FILETYPE.SDM:
                        result = SdmFileToDeviceList(aPath);
                        break;
                    // Unreachable for the two defined values; any other cast value is read as CSV.
                    default:
                        result = CsvFileToDeviceList(aPath);
                        break;
                }
            }
            catch (Exception ex)
            {
                SDM.SDMLogger.Error("ImportExportManager", ex.StackTrace);
                throw;
            }
            return result;
        }

        private static SynchronizedObservableCollection<DeviceViewModel> SdmFileToDeviceList(string aPath)
        {
            SynchronizedObservableCollection<DeviceViewModel> devicesList = [];
            // The folder sits beside the archive, so "list.sdm" unpacks into "list.sdm_dir".
            string tmpFolderPath = string.Format("{0}_dir", aPath);
            try
            {
                // A leftover folder is removed first because ExtractToDirectory throws when a file
                // it extracts already exists.
                if (Directory.Exists(tmpFolderPath))
                    Directory.Delete(tmpFolderPath, true);
                ZipFile.ExtractToDirectory(aPath, tmpFolderPath);

                string encDevFilePath = string.Format("{0}\\{1}", tmpFolderPath, ENCRYPT_DEV_FILE_NAME);
                string devFilePath = string.Format("{0}\\{1}", tmpFolderPath, DEV_FILE_NAME);
                // DecryptFile swallows its own errors, so a wrong key shows up at the next step as
                // a missing or unparsable device.cfg, which the catch below handles.
                FileEncrypter.DecryptFile(encDevFilePath, devFilePath, Globals.SHARED_KEY);

                using FileStream file = File.OpenRead(devFilePath);
                // The file stream ends with the try block, so the file is closed before the folder
                // is deleted.
                devicesList = Serializer.Deserialize<SynchronizedObservableCollection<DeviceViewModel>>(file);
            }
            catch (Exception ex)
            {
                SDM.SDMLogger.Error("ImportExportManager", ex.StackTrace);
            }
            // Cleanup runs after success and failure alike; after an error, devicesList is still
            // empty.
            if (Directory.Exists(tmpFolderPath))
                Directory.Delete(tmpFolderPath, true);
            return devicesList;
        }

        /// <summary>
        /// Each line needs at least eight semicolon-separated fields, and fields 3 and 6 must be
        /// integers. For example, "a;b;c;80;d;e;2;f" passes 80 and 2. A short line or a non-numeric
        /// field throws, and FileToDeviceList logs and rethrows that error.
        /// </summary>
        private static SynchronizedObservableCollection<DeviceViewModel> CsvFileToDeviceList(string aPath)
        {
            SynchronizedObservableCollection<DeviceViewModel> devicesList = [];

            using StreamReader file = new(aPath);
            while (!file.EndOfStream)
            {
                string[] row = file.ReadLine().Split(';');
                devicesList.Add(new(row[0],
                                    row[1],
                                    row[2],
                                    Convert.ToInt32(row[3]),
                                    row[4],
                                    row[5],
                                    "<IMPORTED>",
                                    string.Empty,
                                    new PeriodViewModel(0, ViewModel.Periods.PeriodType.Always),
                                    Convert.ToInt32(row[6]),
                                    row[7]));
            }
            return devicesList;
        }
    }
}
