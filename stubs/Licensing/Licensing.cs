/*
 * Stand-in for the maker's licensing library and its licence service, which cannot be had here.
 * Only the members the program calls exist. It always refuses: the key generator writes the key
 * file it is given (an empty key fails), and the validator rejects every key, so no licence is
 * ever valid and the program's own licence check stays in force.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Link.Licensing.Model;
using Link.Licensing.Model.Exceptions;
using Link.Licensing.Model.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Link.Licensing
{
    public interface ILicenseValidator
    {
        LicenseEvents Events { get; }
        LicenseInfo Validate(Guid anAppId, string anAppVersion, string aValidationUrl);
    }

    public interface ILicenseKeyGenerator
    {
        GenerationResult GenerateLicenseKeyFile(string aLicenseKey);
    }

    public class LicenseValidator : ILicenseValidator
    {
        public LicenseEvents Events { get; } = new LicenseEvents();

        /// <summary>
        /// No key file gives MissingLicenseKeyException; any key in it is refused.
        /// </summary>
        public LicenseInfo Validate(Guid anAppId, string anAppVersion, string aValidationUrl)
        {
            if (!File.Exists(LicenseKeyGenerator.KEY_FILE) || File.ReadAllText(LicenseKeyGenerator.KEY_FILE).Trim().Length == 0)
                throw new MissingLicenseKeyException();
            throw new InvalidLicenseNumberException();
        }
    }

    public class LicenseKeyGenerator : ILicenseKeyGenerator
    {
        public const string KEY_FILE = "license.key";

        public GenerationResult GenerateLicenseKeyFile(string aLicenseKey)
        {
            if (string.IsNullOrWhiteSpace(aLicenseKey))
                return new GenerationResult(false);
            File.WriteAllText(KEY_FILE, aLicenseKey.Trim());
            return new GenerationResult(true);
        }
    }
}

namespace Link.Licensing.Extensions
{
    public static class LicensingServiceCollectionExtensions
    {
        public static IServiceCollection AddLicensing(this IServiceCollection aServices)
        {
            aServices.AddSingleton<ILicenseValidator, LicenseValidator>();
            aServices.AddSingleton<ILicenseKeyGenerator, LicenseKeyGenerator>();
            return aServices;
        }
    }
}

namespace Link.Licensing.Model
{
    public class LicenseEvents
    {
        public event EventHandler LicenseExpiredEvent;
        public event EventHandler LicenseNeedsValidationEvent;
        public event EventHandler LicenseValidationDeadlineEvent;
    }

    public class GenerationResult
    {
        public GenerationResult(bool anIsSuccess) { IsSuccess = anIsSuccess; }
        public bool IsSuccess { get; }
    }
}

namespace Link.Licensing.Model.Models
{
    public class Quota
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }

    public class LicenseInfo
    {
        public string LicenseNumber { get; set; }
        public DateTime? ExpirationTimestamp { get; set; }
        public List<Quota> Quotas { get; set; } = new List<Quota>();
    }
}

namespace Link.Licensing.Model.Exceptions
{
    public class ValidationException : Exception { }
    public class DisabledLicenseException : ValidationException { }
    public class ExpiredLicenseException : ValidationException { }
    public class MissingLicenseKeyException : ValidationException { }
    public class TamperedLicenseException : ValidationException { }
    public class InvalidLicenseNumberException : ValidationException { }
    public class LicenseActivationsLimitReachedException : ValidationException { }
    public class ValidationServerException : ValidationException { }
    public class DateTamperedWithException : ValidationException { }
    public class OnlineValidationDeadlineReachedException : ValidationException { }
}
