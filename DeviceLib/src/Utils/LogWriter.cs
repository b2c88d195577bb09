/*
 * Names the per-day log file of a device; the file sits in the working folder.
 */
namespace DeviceLib.Utils
{
    public class LogWriter
    {
        public LogWriter(string aFileName)
        {
            FileName = aFileName;
        }

        public string FileName { get; private set; }
    }
}
