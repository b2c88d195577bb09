/*
 * Exercises the program's utility and period classes, with each test working on files in its own
 * temporary directory. The checks cover several areas: the synchronized device list raises change
 * notifications on the context it was created on, and the encrypted config store falls back to its
 * backup. They also check that file encryption round-trips, that CSV import and SDM export behave,
 * and that period view models validate, cancel edits and compute due times. The only state shared
 * beyond a test is the saved device config, which the export test may create and then delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TorraTra.Utils;
using TorraTra.ViewModel;
using TorraTra.ViewModel.Periods;
using Xunit;

namespace TorraTra.Tests.TorraTra {
    public class UtilsTests {
        /// <summary>
        /// Each call makes a fresh temporary subdirectory, so tests that reuse a file name never
        /// collide; the directories are left behind.
        /// </summary>
        private static string TempFile(string aName) => Path.Combine(Directory.CreateTempSubdirectory().FullName, aName);

        /// <summary>Stands for the window's context: work sent to it runs with it as the current context.</summary>
        private sealed class WindowContext : SynchronizationContext {
            public override void Send(SendOrPostCallback d, object state) {
                SynchronizationContext aPrevious = Current;
                SetSynchronizationContext(this);
                // The finally restores the previous context even if the callback throws, so the
                // calling thread is never left with this one as current.
                try { d(state); } finally { SetSynchronizationContext(aPrevious); }
            }
        }

        [Fact]
        public async Task DeviceListAnnouncesAChangeFromAnotherThreadOnTheContextThatCreatedIt() {
            // The collection is created while aWindow is current and the old context is restored
            // straight after, so only the collection, not the rest of the test, is tied to
            // aWindow.
            var aWindow = new WindowContext();
            SynchronizationContext aPrevious = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(aWindow);
            var aDevices = new SynchronizedObservableCollection<string>();
            SynchronizationContext.SetSynchronizationContext(aPrevious);
            var aSeenOn = new List<SynchronizationContext>();
            aDevices.CollectionChanged += (s, e) => aSeenOn.Add(SynchronizationContext.Current);
            // Add runs on a thread-pool thread; the seen list can hold exactly aWindow only if the
            // notification went through its Send, the one member that makes it current.
            await Task.Run(() => aDevices.Add("Grabador"));
            Assert.Equal(new[] { aWindow }, aSeenOn);
            Assert.Equal(new[] { "Grabador" }, aDevices);
        }

        [Fact]
        public void SecureConfigStoreLoadsRestoresAndReportsMissingOrUnreadable() {
            string aPath = TempFile("enc_server.cfg");
            // A path that was never saved must report Missing before any Save.
            Assert.Equal(ConfigLoadResult.Missing, SecureConfigStore.Load(aPath, out List<string> aValue));

            // Two saves in this order are needed: the corrupt-file step below expects the backup
            // to hold "first" while the main file holds "second".
            SecureConfigStore.Save(aPath, new List<string> { "first" });
            SecureConfigStore.Save(aPath, new List<string> { "second" });
            Assert.Equal(ConfigLoadResult.Loaded, SecureConfigStore.Load(aPath, out aValue));
            Assert.Equal(new[] { "second" }, aValue);

            // With the main file corrupted, Load returns the backup's content and a main file
            // exists again afterwards.
            File.WriteAllBytes(aPath, Encoding.ASCII.GetBytes("garbage"));
            Assert.Equal(ConfigLoadResult.RestoredFromBackup, SecureConfigStore.Load(aPath, out aValue));
            Assert.Equal(new[] { "first" }, aValue);
            Assert.True(File.Exists(aPath));

            // Emptying both the main file and its backup leaves nothing to fall back on, which
            // gives Unreadable.
            File.WriteAllBytes(aPath, new byte[0]);
            File.WriteAllBytes(SecureConfigStore.BackupPathFor(aPath), new byte[0]);
            Assert.Equal(ConfigLoadResult.Unreadable, SecureConfigStore.Load(aPath, out aValue));
        }

        [Fact]
        public void FileEncrypterRoundTripsFilesAndBytes() {
            string aPlain = TempFile("device.cfg"), aCipher = aPlain + ".enc", aBack = aPlain + ".dec";
            byte[] aData = Encoding.UTF8.GetBytes("Grabador 1;10.0.0.1;8000");
            File.WriteAllBytes(aPlain, aData);
            FileEncrypter.EncryptFile(aPlain, aCipher, Globals.SHARED_KEY);
            // Different bytes only show the file was transformed; the real check is that
            // decrypting returns the input, done for files here and for in-memory bytes below.
            Assert.NotEqual(aData, File.ReadAllBytes(aCipher));
            FileEncrypter.DecryptFile(aCipher, aBack, Globals.SHARED_KEY);
            Assert.Equal(aData, File.ReadAllBytes(aBack));
            Assert.Equal(aData, FileEncrypter.Decrypt(FileEncrypter.Encrypt(aData, Globals.SHARED_KEY), Globals.SHARED_KEY));
        }

        [Fact]
        public void CsvImportReadsEachRowAndReportsABadOne() {
            string aPath = TempFile("devices.csv");
            // Fields are separated by semicolons; the test expects the second to become DeviceID
            // and the seventh the RTSP port, and every imported device to get the group
            // "<IMPORTED>".
            File.WriteAllLines(aPath, new[] { "Grabador 1;dev1;127.0.0.1;1;admin;secret;554;key1" });
            var aDevices = ImportExportManager.FileToDeviceList(ImportExportManager.FILETYPE.CSV, aPath);
            var aDevice = Assert.Single(aDevices);
            Assert.Equal("dev1", aDevice.DeviceID);
            Assert.Equal("<IMPORTED>", aDevice.Group);
            Assert.Equal(554, aDevice.RTSPPort);

            // A non-numeric fourth field makes the whole import throw FormatException instead of
            // skipping the row, so no partial list is returned.
            File.AppendAllLines(aPath, new[] { "Grabador 2;dev2;127.0.0.1;notaport;admin;secret;554;key2" });
            Assert.Throws<FormatException>(() => ImportExportManager.FileToDeviceList(ImportExportManager.FILETYPE.CSV, aPath));
        }

        [Fact]
        public void ExportOverwritesAnExistingFileAndReportsAFailure() {
            // The export packs the saved encrypted device config, so a three-byte file is written
            // there if none exists and only that file is removed in the finally.
            string aSaved = Globals.ENCRYPT_DEVICE_CFG;
            bool aHadSaved = File.Exists(aSaved);
            if (!aHadSaved)
                File.WriteAllBytes(aSaved, new byte[] { 1, 2, 3 });
            try {
                string aPath = TempFile("devices.sdm");
                // The earlier text proves export replaces an existing file: the result must open
                // as a zip with exactly one entry.
                File.WriteAllText(aPath, "older export");
                ImportExportManager.DeviceListToSdmFile(aPath);
                using var aZip = System.IO.Compression.ZipFile.OpenRead(aPath);
                Assert.Equal("enc_device.cfg", Assert.Single(aZip.Entries).Name);
                // A place that cannot be written reaches the caller, which reports it.
                Assert.ThrowsAny<IOException>(() => ImportExportManager.DeviceListToSdmFile(Path.Combine(aPath + "_missing", "devices.sdm")));
            } finally {
                if (!aHadSaved)
                    File.Delete(aSaved);
            }
        }

        [Fact]
        public void PeriodRulesValidateBuildAndCancel() {
            // Hour 23 and minute 59 are the largest daily values that validate, and the
            // per-property indexer returns null when a property has no error.
            var aPeriod = new PeriodViewModel(3, PeriodType.Daily);
            aPeriod.Daily_hour = 23;
            aPeriod.Daily_minutes = 59;
            Assert.True(aPeriod.ValidateData());
            Assert.Null(aPeriod[nameof(PeriodViewModel.Daily_hour)]);
            // Hour 24 fails validation and shows an error through the indexer, and CancelEdit puts
            // back the 23 set before BeginEdit.
            aPeriod.BeginEdit();
            aPeriod.Daily_hour = 24;
            Assert.False(aPeriod.ValidateData());
            Assert.NotNull(aPeriod[nameof(PeriodViewModel.Daily_hour)]);
            aPeriod.CancelEdit();
            Assert.Equal(23, aPeriod.Daily_hour);
            Assert.IsType<Daily>(aPeriod.Period);
            // The description starts with "P3 - ", taken from the period number passed to the
            // constructor.
            Assert.StartsWith("P3 - ", aPeriod.Description);

            aPeriod.PeriodType = PeriodType.Weekly;
            // After switching to Weekly, 60 minutes is out of range.
            aPeriod.Weekly_minutes = 60;
            Assert.False(aPeriod.ValidateData());
            aPeriod.PeriodType = PeriodType.Hourly;
            Assert.Equal(TimeSpan.FromHours(1), aPeriod.Period.DueTime);
        }

        [Fact]
        public void DailyAndWeeklyDueTimesFallWithinOnePeriod() {
            // Aiming one minute in the past puts the next daily time just under a day ahead, for
            // example 09:59 seen at 10:00 is about 23 h 59 min away, and the weekly one between 6
            // and 7 days ahead.
            DateTime aSoon = DateTime.Now.AddMinutes(-1);
            TimeSpan aDaily = new Daily(aSoon.Hour, aSoon.Minute).DueTime;
            Assert.InRange(aDaily, TimeSpan.FromHours(23), TimeSpan.FromDays(1));
            TimeSpan aWeekly = new Weekly(aSoon.DayOfWeek, aSoon.Hour, aSoon.Minute).DueTime;
            Assert.InRange(aWeekly, TimeSpan.FromDays(6), TimeSpan.FromDays(7));
            // Never returns minus one millisecond, the value System.Threading.Timer treats as
            // infinite, so a timer using it does not fire.
            Assert.Equal(TimeSpan.FromMilliseconds(-1), new Never().DueTime);
        }
    }
}
