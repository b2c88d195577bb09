/*
 * The program's user settings, kept as JSON in the user's local application data folder and
 * written back by Save. A missing or unreadable file gives the defaults below.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TorraTra.Properties
{
    public sealed class Settings
    {
        /// <summary>
        /// The file sits under the per-user local application data folder, so each Windows user has
        /// separate settings.
        /// </summary>
        private static readonly string SETTINGS_FILE = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorraTra", "settings.json");

        /// <summary>
        /// Loaded once, on first use of the class; later edits to the file are not seen until the
        /// next run.
        /// </summary>
        public static Settings Default { get; } = Load();

        public bool EnabledUniview { get; set; } = true;
        public bool EnabledFendator { get; set; } = true;
        public bool EnabledXSecurity { get; set; } = true;
        public bool EnabledOpenSDK { get; set; } = true;
        public bool EnabledBritelio { get; set; } = true;
        public bool EnabledFendatorSmart { get; set; } = true;
        /// <summary>
        /// Unlike the vendor switches above, these four options default to false.
        /// </summary>
        public bool EnabledAlarmAndVideoAsync { get; set; }
        public bool RecordLiveIfSubstreamDownloadIsNotSupported { get; set; }
        public bool ForceTYPE_VIDEO_AVI { get; set; }
        public bool ResfreshARCServerConnection { get; set; }

        private static Settings Load()
        {
            try
            {
                // A JSON null yields null and falls back to the defaults. Keys missing from the
                // file keep their initializer values. A missing or malformed file goes to the
                // catch block.
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(SETTINGS_FILE)) ?? new Settings();
            }
            catch (Exception)
            {
                return new Settings();
            }
        }

        public void Save()
        {
            // Creates the folder first; unlike Load, Save lets write errors reach the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(SETTINGS_FILE));
            File.WriteAllText(SETTINGS_FILE, JsonSerializer.Serialize(this));
        }
    }
}
