/*
 * Stand-in for the maker's S3 logger module, whose cloud bucket cannot be reached here. Only the
 * members the program calls exist. Instead of uploading, SendLogToS3 copies every file of the
 * folder given to InitializeS3Logger into a local bucket folder, under the application's name
 * (S3_STUB_BUCKET, or S3Bucket in the user's local application data).
 */
using System;
using System.IO;
using Link.S3LoggerModule.Model.Configuration;
using Link.S3LoggerModule.Model.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace Link.S3LoggerModule
{
    public interface IS3Logger
    {
        void InitializeS3Logger(string aLogFolder);
        void SendLogToS3();
    }

    public class S3Logger : IS3Logger
    {
        private readonly S3LoggerOptions theOptions;
        private string theLogFolder;

        public S3Logger(S3LoggerOptions anOptions)
        {
            theOptions = anOptions;
        }

        public static string BucketFolder => Environment.GetEnvironmentVariable("S3_STUB_BUCKET")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "S3Bucket");

        public void InitializeS3Logger(string aLogFolder)
        {
            theLogFolder = aLogFolder;
            Directory.CreateDirectory(aLogFolder);
        }

        public void SendLogToS3()
        {
            if (theLogFolder == null)
                throw new InvalidOperationException("InitializeS3Logger was not called");
            string aTarget = Path.Combine(BucketFolder, theOptions.App.GetString());
            Directory.CreateDirectory(aTarget);
            foreach (string aFile in Directory.GetFiles(theLogFolder))
                File.Copy(aFile, Path.Combine(aTarget, Path.GetFileName(aFile)), true);
        }
    }
}

namespace Link.S3LoggerModule.Extensions
{
    public static class S3LoggerServiceCollectionExtensions
    {
        public static IServiceCollection AddS3Logger(this IServiceCollection aServices, Action<S3LoggerOptions> aConfigure)
        {
            S3LoggerOptions anOptions = new S3LoggerOptions();
            aConfigure?.Invoke(anOptions);
            return aServices.AddSingleton<IS3Logger>(new S3Logger(anOptions));
        }
    }
}
