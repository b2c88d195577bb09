/*
 * Process-wide logger; the licence key, environment, application and version given to Init are
 * not used here. Until Init names a folder, entries go to the trace listeners only; after
 * it, each entry is also appended to <folder>/<file>_<yyyyMMdd>.txt as one line holding the time,
 * the level, the source and the message.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SDM
{
    public enum AppEnvironment
    {

        Prod
    }

    /// <summary>
    /// Process-wide settings that a run gives through environment variables of the same name;
    /// an unset one is null.
    /// </summary>
    public static class Global
    {
        public static string GetGlobalConfig(string aKey)
        {
            return Environment.GetEnvironmentVariable(aKey);
        }
    }

    public static class SDMLogger
    {
        private static readonly object theLock = new object();
        private static string theFolder;
        private static string theFileName;

        public static void Init(string aLicenseKey, string aFolder, string aFileName, AppEnvironment anEnvironment, string anApplication, string aVersion)
        {
            lock (theLock)
            {
                Directory.CreateDirectory(aFolder);
                theFolder = aFolder;
                theFileName = aFileName;
            }
        }

        public static void Info(string aSource, string aMessage) { Write("INFO", aSource, aMessage); }
        public static void InfoStatus(string aSource, string aMessage) { Write("STATUS", aSource, aMessage); }
        public static void Warning(string aSource, string aMessage) { Write("WARNING", aSource, aMessage); }
        public static void Error(string aSource, string aMessage) { Write("ERROR", aSource, aMessage); }
        public static void Error(string aSource, string aMessage, Exception anException) { Write("ERROR", aSource, aMessage + ": " + anException); }

        private static void Write(string aLevel, string aSource, string aMessage)
        {
            string aLine = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, aLevel, aSource, aMessage);
            Trace.WriteLine(aLine);
            lock (theLock)
            {
                if (theFolder == null) return;
                try
                {
                    File.AppendAllText(Path.Combine(theFolder, string.Format("{0}_{1:yyyyMMdd}.txt", theFileName, DateTime.Now)), aLine + System.Environment.NewLine);
                }
                catch (IOException) { }
            }
        }
    }
}
