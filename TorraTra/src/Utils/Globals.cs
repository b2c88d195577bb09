/*
 * Builds fixed folder and file paths under the machine-wide application data folder, copies data
 * from a second fixed folder into the base folder, and encrypts or decrypts files and byte arrays
 * with a Rijndael cipher keyed from a string. The cfg file names come in groups of three: plain,
 * encrypted, and encrypted backup. Each backup name is its encrypted name plus "_bck", the same
 * suffix SecureConfigStore.BackupPathFor adds. All four crypto methods turn the key string into
 * bytes the same way, so data encrypted with one key string decrypts only with that same string.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace TorraTra.Utils
{
    public static class Globals
    {
        /// <summary>
        /// Every encrypt and decrypt call in these files uses this value. Its UTF-8 bytes serve as
        /// both key and IV, so it must encode to exactly 16 bytes to match the default 128-bit
        /// block size, or CreateEncryptor and CreateDecryptor throw.
        /// </summary>
        public static readonly string SHARED_KEY = "CHANGE_ME_16CHAR";

        public static readonly string MANUFACTURER = "Fendator Labs";
        public static readonly string PRODUCT_NAME = "TorraTra";

        /// <summary>
        /// Static field initializers run in textual order, so MANUFACTURER and PRODUCT_NAME are
        /// already set when these base paths are joined with backslashes.
        /// </summary>
        public static readonly string VIDEO_TEMP_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + MANUFACTURER + "\\" + PRODUCT_NAME + "\\video";
        public static readonly string APP_BASEDIR = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + MANUFACTURER + "\\" + PRODUCT_NAME;
        public static readonly string CFG_BASEDIR = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + MANUFACTURER + "\\" + PRODUCT_NAME + "\\cfg";
        public static readonly string LOG_BASEDIR = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + MANUFACTURER + "\\" + PRODUCT_NAME + "\\log";

        /// <summary>
        /// These read CFG_BASEDIR and APP_BASEDIR, so they must stay below those fields; placed
        /// above them, they would be built from a null base and end up as bare file names.
        /// </summary>
        public static readonly string SERVER_CFG = CFG_BASEDIR + @"\server.cfg";
        public static readonly string ENCRYPT_SERVER_CFG_BCK = CFG_BASEDIR + @"\enc_server.cfg_bck";
        public static readonly string ENCRYPT_SERVER_CFG = CFG_BASEDIR + @"\enc_server.cfg";
        public static readonly string DEVICE_CFG = CFG_BASEDIR + @"\device.cfg";
        public static readonly string ENCRYPT_DEVICE_CFG_BCK = CFG_BASEDIR + @"\enc_device.cfg_bck";
        public static readonly string ENCRYPT_DEVICE_CFG = CFG_BASEDIR + @"\enc_device.cfg";
        public static readonly string PERIOD_CFG = CFG_BASEDIR + @"\period.cfg";
        public static readonly string ENCRYPT_PERIOD_CFG_BCK = CFG_BASEDIR + @"\enc_period.cfg_bck";
        public static readonly string ENCRYPT_PERIOD_CFG = CFG_BASEDIR + @"\enc_period.cfg";
        public static readonly string CFG_ZIP_SAVE = APP_BASEDIR + @"\cfgsave.zip";
        /// <summary>
        /// Nothing is copied when the old base folder is missing or when APP_BASEDIR already
        /// exists, because DirectoryCopy only fills a destination it creates itself.
        /// </summary>
        public static void MigrateForOldVersions()
        {
            string OLD_MANUFACTURER = "Draravo";
            string OLD_PRODUCT_NAME = "Draravo Device Monitor";

            string OLD_APP_BASEDIR = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + OLD_MANUFACTURER + "\\" + OLD_PRODUCT_NAME;

            DirectoryCopy(OLD_APP_BASEDIR, APP_BASEDIR, true);
        }

        /// <summary>
        /// A destination folder that already exists is skipped with all its files and subfolders,
        /// at every level of the recursion. A file that fails to copy, for example because it is
        /// locked, is silently passed over, so the copy is best effort and reports nothing.
        /// </summary>
        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new(sourceDirName);
            if (dir.Exists)
            {
                DirectoryInfo[] dirs = dir.GetDirectories();

                // If the destination directory doesn't exist, create it.
                if (!Directory.Exists(destDirName))
                {
                    Directory.CreateDirectory(destDirName);
                    // Get the files in the directory and copy them to the new location.
                    FileInfo[] files = dir.GetFiles();
                    foreach (FileInfo file in files)
                    {
                        try
                        {
                            string temppath = Path.Combine(destDirName, file.Name);
                            file.CopyTo(temppath, false);
                        }
                        catch (Exception) { }
                    }

                    // If copying subdirectories, copy them and their contents to new location.
                    if (copySubDirs)
                    {
                        foreach (DirectoryInfo subdir in dirs)
                        {
                            string temppath = Path.Combine(destDirName, subdir.Name);
                            DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                        }
                    }
                }
            }
        }
    }

    public static class FileEncrypter
    {
        /// <summary>
        /// Streams the input through an encrypting CryptoStream one byte at a time. Using
        /// declarations dispose in reverse order, so the CryptoStream closes and writes its final
        /// padded block before the output file closes. Any failure is only logged with its stack
        /// trace, which can leave an empty or partial output file.
        /// </summary>
        public static void EncryptFile(string anInputFile, string anOutputFile, string aKey)
        {
            try
            {
                using RijndaelManaged rmCrypt = new();

                byte[]? key = System.Text.Encoding.UTF8.GetBytes(aKey);
                byte[]? IV = System.Text.Encoding.UTF8.GetBytes(aKey);

                using FileStream? output = new(anOutputFile, FileMode.Create);

                using ICryptoTransform encryptor = rmCrypt.CreateEncryptor(key, IV);
                using CryptoStream cryptoStream = new(output, encryptor, CryptoStreamMode.Write);
                using FileStream? input = new(anInputFile, FileMode.Open);
                int data;
                while ((data = input.ReadByte()) != -1)
                {
                    cryptoStream.WriteByte((byte)data);
                }
            }
            catch (Exception ex)
            {
                SDM.SDMLogger.Error("FileEncrypter", ex.StackTrace);
            }
        }

        /// <summary>
        /// Mirror of EncryptFile: the CryptoStream decrypts while reading the input, and the output
        /// receives plain bytes. A wrong key or damaged input raises a CryptographicException,
        /// typically at the padded last block. That exception is logged and swallowed, so the
        /// caller sees only an incomplete output file.
        /// </summary>
        public static void DecryptFile(string anInputFile, string anOutputFile, string aKey)
        {
            try
            {
                using RijndaelManaged rmCrypt = new();

                byte[] key = System.Text.Encoding.UTF8.GetBytes(aKey);
                byte[] IV = System.Text.Encoding.UTF8.GetBytes(aKey);

                using FileStream input = new(anInputFile, FileMode.Open);
                using FileStream output = new(anOutputFile, FileMode.Create);

                using ICryptoTransform encryptor = rmCrypt.CreateDecryptor(key, IV);
                using CryptoStream cryptoStream = new(input, encryptor, CryptoStreamMode.Read);
                int data;
                while ((data = cryptoStream.ReadByte()) != -1)
                {
                    output.WriteByte((byte)data);
                }
            }
            catch (Exception ex)
            {
                SDM.SDMLogger.Error("FileEncrypter", ex.StackTrace);
                SDM.SDMLogger.Error("FileEncrypter", ex.Message);
            }
        }

        /// <summary>
        /// Uses the cipher's default CBC mode and PKCS7 padding, so the output is rounded up to the
        /// next whole 16-byte block: 20 bytes become 32, and 16 bytes also become 32. Exceptions
        /// reach the caller.
        /// </summary>
        public static byte[] Encrypt(byte[] aPlain, string aKey)
        {
            using RijndaelManaged rmCryptEnc = new();

            byte[] key = System.Text.Encoding.UTF8.GetBytes(aKey);
            byte[] IV = System.Text.Encoding.UTF8.GetBytes(aKey);

            using ICryptoTransform encryptor = rmCryptEnc.CreateEncryptor(key, IV);
            using MemoryStream memoryStream = new();
            // The CryptoStream is closed in its own block so its final block is flushed into
            // memoryStream before ToArray; reading earlier would drop the padded tail.
            using (CryptoStream cryptoStream = new(memoryStream, encryptor, CryptoStreamMode.Write))
                cryptoStream.Write(aPlain, 0, aPlain.Length);
            return memoryStream.ToArray();
        }

        /// <summary>
        /// Unlike DecryptFile, this lets a wrong key or damaged data throw;
        /// SecureConfigStore.TryRead relies on that to treat a file as unreadable.
        /// </summary>
        public static byte[] Decrypt(byte[] aCipher, string aKey)
        {
            using RijndaelManaged rmCryptDec = new();

            byte[] key = System.Text.Encoding.UTF8.GetBytes(aKey);
            byte[] IV = System.Text.Encoding.UTF8.GetBytes(aKey);

            using ICryptoTransform encryptor = rmCryptDec.CreateDecryptor(key, IV);
            using CryptoStream cryptoStreamDec = new(new MemoryStream(aCipher), encryptor, CryptoStreamMode.Read);
            using MemoryStream memory = new();
            cryptoStreamDec.CopyTo(memory);
            return memory.ToArray();
        }
    }
}
