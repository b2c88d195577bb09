using System;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Threading;
using ProtoBuf;

namespace TorraTra.Utils
{
    /// <summary>
    /// Persists encrypted configuration files atomically. A new version is first
    /// written to "&lt;file&gt;.tmp", verified and then swapped into place
    /// together with the previous copy (kept as "&lt;file&gt;_bck") by File.Replace.
    /// A crash or power loss therefore leaves the previous version (or its backup)
    /// intact instead of an empty or half written file.
    /// </summary>
    public static class SecureConfigStore
    {
        private const int REPLACE_ATTEMPTS = 5;
        private const int REPLACE_RETRY_DELAY_MS = 100;

        private static readonly ConcurrentDictionary<string, object> theLocks =
            new(StringComparer.OrdinalIgnoreCase);

        public static string BackupPathFor(string aPath) => aPath + "_bck";
        public static string TempPathFor(string aPath) => aPath + ".tmp";

        /// <summary>
        /// Atomically replaces the configuration file at aPath with aValue.
        /// The previous content is preserved as a backup.
        /// </summary>
        public static void Save<T>(string aPath, T aValue)
        {
            lock (LockFor(aPath))
            {
                byte[] plain;
                using (MemoryStream memory = new())
                {
                    Serializer.Serialize(memory, aValue);
                    plain = memory.ToArray();
                }

                byte[] cipher = FileEncrypter.Encrypt(plain, Globals.SHARED_KEY);

                string directory = Path.GetDirectoryName(aPath);
                Directory.CreateDirectory(directory);

                string tempPath = TempPathFor(aPath);
                try
                {
                    using (FileStream stream = new(tempPath, FileMode.Create, FileAccess.Write, FileShare.None,
                                                   4096, FileOptions.WriteThrough))
                    {
                        stream.Write(cipher, 0, cipher.Length);
                        stream.Flush(true);
                    }

                    // Full round trip verification of what was written to disk
                    byte[] written = File.ReadAllBytes(tempPath);
                    if (!FileEncrypter.Decrypt(written, Globals.SHARED_KEY).SequenceEqual(plain))
                        throw new IOException("Verification of " + tempPath + " failed");

                    ReplaceWithRetry(tempPath, aPath);
                }
                finally
                {
                    DeleteQuietly(tempPath);
                }
            }
        }

        /// <summary>
        /// Loads the configuration from aPath. When the main file is missing or
        /// corrupt, the backup created by Save is used and copied back over the
        /// main file. A corrupt file is moved aside so it can be inspected later.
        /// </summary>
        public static ConfigLoadResult Load<T>(string aPath, out T aValue)
        {
            lock (LockFor(aPath))
            {
                aValue = default;

                // A leftover temp file is never valid, the Save that produced it
                // did not complete, so it is removed before trying to load.
                DeleteQuietly(TempPathFor(aPath));

                string backupPath = BackupPathFor(aPath);
                bool mainExists = File.Exists(aPath);
                bool backupExists = File.Exists(backupPath);

                if (!mainExists && !backupExists)
                    return ConfigLoadResult.Missing;

                if (mainExists)
                {
                    if (TryRead(aPath, out aValue))
                        return ConfigLoadResult.Loaded;

                    string corruptPath = aPath + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    try
                    {
                        File.Move(aPath, corruptPath);
                        SDM.SDMLogger.Error("SecureConfigStore", "Unreadable config file moved to " + corruptPath);
                    }
                    catch (Exception ex)
                    {
                        SDM.SDMLogger.Error("SecureConfigStore", "Cannot move unreadable config file " + aPath, ex);
                    }
                }

                if (backupExists && TryRead(backupPath, out aValue))
                {
                    File.Copy(backupPath, aPath, true);
                    SDM.SDMLogger.Warning("SecureConfigStore", "Config restored from backup " + backupPath);
                    return ConfigLoadResult.RestoredFromBackup;
                }

                SDM.SDMLogger.Error("SecureConfigStore", "No readable copy of " + aPath);
                return ConfigLoadResult.Unreadable;
            }
        }

        private static object LockFor(string aPath) =>
            theLocks.GetOrAdd(Path.GetFullPath(aPath), _ => new object());

        private static bool TryRead<T>(string aPath, out T aValue)
        {
            aValue = default;
            try
            {
                byte[] cipher = File.ReadAllBytes(aPath);
                if (cipher.Length == 0) return false;

                byte[] plain = FileEncrypter.Decrypt(cipher, Globals.SHARED_KEY);
                using MemoryStream memory = new(plain);
                aValue = Serializer.Deserialize<T>(memory);
                return true;
            }
            catch (Exception ex)
            {
                SDM.SDMLogger.Error("SecureConfigStore", "Cannot read " + aPath, ex);
                return false;
            }
        }

        /// <summary>
        /// Swaps the new version in, keeping the previous one as backup. When no
        /// file exists yet the new version is simply moved into place. Transient
        /// IO or access errors are retried a few times after a short delay.
        /// </summary>
        private static void ReplaceWithRetry(string aTempPath, string aPath)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (File.Exists(aPath))
                        File.Replace(aTempPath, aPath, BackupPathFor(aPath), true);
                    else
                        File.Move(aTempPath, aPath);
                    return;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException)
                                           && attempt < REPLACE_ATTEMPTS)
                {
                    Thread.Sleep(REPLACE_RETRY_DELAY_MS);
                }
            }
        }

        private static void DeleteQuietly(string aPath)
        {
            try { File.Delete(aPath); } catch { }
        }
    }
}
