/*
 * Holds the licence state for binding and drives its checks. ValidateLicense asks the injected
 * validator about the stored licence key file, copies the key, app credentials, technology and
 * expiry from the result, and maps any validation exception to a ValidationExceptionResponse value
 * returned as an int. CreateLicense first writes a key file through the generator and then
 * validates it. The first validation subscribes once to the validator's expiry, revalidation and
 * deadline events, whose handlers revalidate or clear the licence and toggle RestartApplication.
 * When an expiry is known, a daily timer warns the user during the final week.
 */
using Link.Licensing;
using Link.Licensing.Model.Exceptions;
using Link.Licensing.Model.Models;
using TorraTra.Properties;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace TorraTra.ViewModel
{
    /// <summary>
    /// The view-model to handle licensing
    /// </summary>
    public class LicensingViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed on another thread
        /// between the check and the call cannot leave a null delegate.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Validation-Exceptions response enumeration
        /// </summary>
        public enum ValidationExceptionResponse
        {
            /// <summary>
            /// The methods below return these values as ints, so callers compare against
            /// (int)VALID, and reordering the members changes those numbers.
            /// </summary>
            VALID, DISABLED_LICENSE, EXPIRED_LICENSE, MISSING_LICENSE_KEY, TAMPERED_LICENSE, INVALID_LICENSE_NUMBER, LICENSE_ACTIVATIONS_LIMIT_REACHED, VALIDATION_SERVER_EXCEPTION, GENERATION_KEY_LICENSE_ERROR, VALIDATION_ERROR, DATE_TAMPERED, ONLINE_VALIDATION_DEADLINE_REACHED
        };

        /// <summary>
        /// The license key file location.
        /// </summary>
        public static readonly string LICENSE_FILE = "license.key";

        /// <summary>
        /// The license information file location.
        /// </summary>
        public static readonly string LICENSE_INFO = "license.info";

        /// <summary>
        /// the application id for fendator monitoring
        /// </summary>
        public static readonly string ID_APP = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// Dummy appKey for generate the license key
        /// </summary>
        public static readonly string FAKE_APPKEY = String.Empty;

        /// <summary>
        /// Dummy secretKey for generate the license key
        /// </summary>
        public static readonly string FAKE_SECRETKEY = String.Empty;

        private ILicenseKeyGenerator theLicenseKeyGenerator;
        private ILicenseValidator theLicenseValidator;

        /// <summary>
        /// Guards the one-time event subscription in EnsureLicenseEventsSubscribed, because
        /// validation runs from the validator's event handlers as well as from direct calls.
        /// </summary>
        private readonly object licenseEventsLock = new object();
        private bool licenseEventsSubscribed = false;

        /// <summary>
        /// This field is static, so there is one expiry timer for the whole process, and a
        /// LicenseChecker call on any instance disposes the previous timer.
        /// </summary>
        private static Timer theExpirationTimer;

        public LicensingViewModel(ILicenseKeyGenerator theLicenseKeyGenerator, ILicenseValidator theLicenseValidator)
        {
            this.theLicenseKeyGenerator = theLicenseKeyGenerator;
            this.theLicenseValidator = theLicenseValidator;
        }

        /// <summary>
        /// Starts as true, so the licence reads as valid before any validation has run.
        /// </summary>
        private bool theLicenseIsValid = true;
        /// <summary>
        /// Property that specifies if the license is valid or not.
        /// </summary>
        public bool LicenseIsValid
        {
            get
            {
                return this.theLicenseIsValid;
            }
            set
            {
                this.theLicenseIsValid = value;
                this.OnPropertyChanged("LicenseIsValid");
            }
        }

        /// <summary>
        /// Handlers toggle this value instead of setting it, so every request produces a change and
        /// a PropertyChanged notification, even when requests repeat.
        /// </summary>
        private bool theRestartApplication = true;
        /// <summary>
        /// Property for restart/reload application after to validate the license.
        /// </summary>
        public bool RestartApplication
        {
            get
            {
                return this.theRestartApplication;
            }
            set
            {
                this.theRestartApplication = value;
                this.OnPropertyChanged("RestartApplication");
            }
        }

        private string theLicenseKey;
        /// <summary>
        /// Property for obtain a license key.
        /// </summary>
        public string LicenseKey
        {
            get
            {
                return this.theLicenseKey;
            }
            set
            {
                // Notifies only on an actual change, unlike LicenseIsValid and RestartApplication,
                // which notify on every set.
                if (this.theLicenseKey != value)
                {
                    this.theLicenseKey = value;
                    this.OnPropertyChanged("LicenseKey");
                }
            }
        }

        private string theAppkey;
        /// <summary>
        /// Property for obtain a appkey.
        /// </summary>
        public string AppKey
        {
            get
            {
                return this.theAppkey;
            }
            set
            {
                if (this.theAppkey != value)
                {
                    this.theAppkey = value;
                    this.OnPropertyChanged("AppKey");
                }
            }
        }

        private string theSecretKey;
        /// <summary>
        /// Property for obtain a secretKey.
        /// </summary>
        public string SecretKey
        {
            get
            {
                return this.theSecretKey;
            }
            set
            {
                if (this.theSecretKey != value)
                {
                    this.theSecretKey = value;
                    this.OnPropertyChanged("SecretKey");
                }
            }
        }

        /// <summary>
        /// Set from the licence's technology quota during validation, with a fixed fallback value
        /// when the quota text does not parse.
        /// </summary>
        public ServerType CRATech { get; set; }
        
        private DateTime theExpirationTimestamp;
        /// <summary>
        /// Property for obtain a expirationTimestamp.
        /// </summary>
        public DateTime ExpirationTimestamp
        {
            get
            {
                return this.theExpirationTimestamp;
            }
            set
            {
                if (this.theExpirationTimestamp != value)
                {
                    this.theExpirationTimestamp = value;
                    this.OnPropertyChanged("ExpirationTimestamp");
                }
            }
        }

        private DateTime theExpirationDate;
        /// <summary>
        /// Property for obtain a ExpirationDate.
        /// </summary>
        public DateTime ExpirationDate
        {
            get
            {
                return this.theExpirationDate;
            }
            set
            {
                if (this.theExpirationDate != value)
                {
                    this.theExpirationDate = value;
                    this.OnPropertyChanged("ExpirationDate");
                }
            }
        }
        
        /// <summary>
        /// Method for get enum valid response of exception.
        /// </summary>
        public int GetEnumResponse(ValidationException ex)
        {
            // The checks run in order, so an exception type that derives from more than one of
            // these types maps to the first match. Any other ValidationException gives
            // VALIDATION_ERROR.
            if (ex is DisabledLicenseException)
            {
                return (int)LicensingViewModel.ValidationExceptionResponse.DISABLED_LICENSE;
            }
            else if (ex is ExpiredLicenseException)
            {
                return (int)LicensingViewModel.ValidationExceptionResponse.EXPIRED_LICENSE;
            }
            else if (ex is MissingLicenseKeyException)
            {
                return (int)LicensingViewModel.ValidationExceptionResponse.MISSING_LICENSE_KEY;
            }
            else if (ex is TamperedLicenseException)
            {
                return (int)LicensingViewModel.ValidationExceptionResponse.TAMPERED_LICENSE;
            }
            else if (ex is InvalidLicenseNumberException)
            {
                return (int)LicensingViewModel.ValidationExceptionResponse.INVALID_LICENSE_NUMBER;
            }
            else if (ex is LicenseActivationsLimitReachedException)
            {
                return (int)LicensingViewModel.ValidationExceptionResponse.LICENSE_ACTIVATIONS_LIMIT_REACHED;
            }
            else if (ex is ValidationServerException)
            {
                return (int)LicensingViewModel.ValidationExceptionResponse.VALIDATION_SERVER_EXCEPTION;
            }
            else if (ex is DateTamperedWithException)
            {
                return (int)LicensingViewModel.ValidationExceptionResponse.DATE_TAMPERED;
            }
            else if (ex is OnlineValidationDeadlineReachedException)
            {
                return (int)LicensingViewModel.ValidationExceptionResponse.ONLINE_VALIDATION_DEADLINE_REACHED;
            }

            return (int)LicensingViewModel.ValidationExceptionResponse.VALIDATION_ERROR;
        }

        /// <summary>
        /// Method to obtain and save a license.
        /// </summary>
        public int CreateLicense()
        {
            // A failed key-file write returns GENERATION_KEY_LICENSE_ERROR without deleting files
            // or changing LicenseIsValid. Otherwise the result is that of a full validation, which
            // clears the files if it fails.
            if (!theLicenseKeyGenerator.GenerateLicenseKeyFile(LicenseKey).IsSuccess)
            {
                return (int)LicensingViewModel.ValidationExceptionResponse.GENERATION_KEY_LICENSE_ERROR;
            }

            return ValidateLicense(false);
        }

        /// <summary>
        /// Method for validate license key
        /// </summary>
        public int ValidateLicense(bool callbackActivated = false)
        {
            // Stays MISSING_LICENSE_KEY when no key file exists. In that case, unless the call
            // comes from an event handler, the files are deleted and LicenseIsValid is set to
            // false.
            int result = (int)LicensingViewModel.ValidationExceptionResponse.MISSING_LICENSE_KEY;

            // The key file name is relative, so it is looked up in the process's current working
            // directory.
            if (File.Exists(LICENSE_FILE))
            {
                try
                {
                    Guid appId = Guid.Parse(ID_APP);

                    // Subscribing here, before Validate, attaches the handlers from the first
                    // validation onward.
                    EnsureLicenseEventsSubscribed();

                    Version thisVersion = Assembly.GetExecutingAssembly().GetName().Version;

                    string appVersion = string.Format("{0}.{1}.{2}", thisVersion.Major, thisVersion.Minor, thisVersion.Build);
                    // When the configuration value is blank or missing, the built-in validation
                    // address is used instead.
                    string url = SDM.Global.GetGlobalConfig("License_Validation_Url");
                    LicenseInfo licenseInfo = string.IsNullOrWhiteSpace(url) ? 
                        this.theLicenseValidator.Validate(appId, appVersion, "https://licensing.example/api/licenses/validate") : 
                        this.theLicenseValidator.Validate(appId, appVersion, url);

                    // When neither the appKey nor the secretKey quota is present, the fallback
                    // constants are stored; otherwise both are read from the quotas. These values
                    // are written to the backing fields directly, so AppKey and SecretKey raise no
                    // PropertyChanged.
                    if (licenseInfo.Quotas.FirstOrDefault(q => q.Key == "appKey") == null && 
                        licenseInfo.Quotas.FirstOrDefault(q => q.Key == "secretKey") == null)
                    {
                        this.theAppkey = FAKE_APPKEY;
                        this.theSecretKey = FAKE_SECRETKEY;
                    }
                    else
                    {
                        this.theAppkey = licenseInfo.Quotas.FirstOrDefault(q => q.Key == "appKey").Value.ToString();
                        this.theSecretKey = licenseInfo.Quotas.FirstOrDefault(q => q.Key == "secretKey").Value.ToString();
                    }
                    this.LicenseKey = licenseInfo.LicenseNumber;

                    try
                    {
                        // Maps the technology quota text to a ServerType by enum name, matched
                        // case-sensitively. An ArgumentException from an unknown name selects the
                        // fallback type.
                        this.CRATech = (ServerType)Enum.Parse(typeof(ServerType), licenseInfo.Quotas.FirstOrDefault(q => q.Key == "technology").Value.ToString());
                    }
                    catch (ArgumentException)
                    {
                        this.CRATech = ServerType.Manitou;
                    }

                    // Without an expiry timestamp no new timer is started, and any timer from an
                    // earlier validation keeps running.
                    if (licenseInfo.ExpirationTimestamp.HasValue)
                    {
                        this.ExpirationDate = (DateTime)licenseInfo.ExpirationTimestamp;
                        this.LicenseChecker();
                    }

                    // Reached only when every step above has succeeded.
                    this.LicenseIsValid = true;
                    result = (int)LicensingViewModel.ValidationExceptionResponse.VALID;
                    return result;
                }
                catch (ValidationException ex)
                {
                    // Exception types from the licence library map to specific codes through
                    // GetEnumResponse.
                    result = this.GetEnumResponse(ex);
                }
                catch (Exception)
                {
                    // Any other exception, including one raised while reading the quotas, is
                    // reported as a general validation error.
                    result = (int)LicensingViewModel.ValidationExceptionResponse.VALIDATION_ERROR;
                }
            }

            // Revalidation started by an event keeps the files and the valid flag on failure, and
            // leaves the reaction to the handler. A direct call removes the key and info files and
            // marks the licence invalid.
            if (!callbackActivated)
            {
                this.DeleteLicenseFiles();
                this.LicenseIsValid = false;
            }

            return result;
        }

        /// <summary>
        /// Ensure that all events to be suscribed once
        /// </summary>
        private void EnsureLicenseEventsSubscribed()
        {
            // Double-checked. The unlocked test skips the lock once handlers are subscribed, and
            // the second test inside the lock stops two callers from both attaching handlers,
            // which would run each handler twice per event.
            if (licenseEventsSubscribed) return;
            lock(licenseEventsLock)
            {
                if (licenseEventsSubscribed) return;

                this.theLicenseValidator.Events.LicenseExpiredEvent += LicenseExpiredEventHandler;
                this.theLicenseValidator.Events.LicenseNeedsValidationEvent += LicenseNeedsValidationEventHandler;
                this.theLicenseValidator.Events.LicenseValidationDeadlineEvent += LicenseValidationDeadlineEventHandler;

                licenseEventsSubscribed = true;
            }
        }

        /// <summary>
        /// Event of expiration of the license.
        /// </summary>
        private void LicenseExpiredEventHandler(object sender, EventArgs args)
        {
            // Deletes the stored files, marks the licence invalid, and then toggles
            // RestartApplication to signal listeners.
            this.DeleteLicenseFiles();
            this.LicenseIsValid = false;
            this.RestartApplication = !this.RestartApplication;
        }

        /// <summary>
        /// Event to check if the license needs to be validated online.
        /// </summary>
        private void LicenseNeedsValidationEventHandler(object sender, EventArgs args)
        {
            // Passing true means a failed revalidation leaves the files and LicenseIsValid as they
            // are.
            this.ValidateLicense(true);
        }

        /// <summary>
        /// Event if mandatory for a server validation before the deadline is reached.
        /// </summary>
        private void LicenseValidationDeadlineEventHandler(object sender, EventArgs args)
        {
            try
            {
                // The info file is removed before revalidating. A result other than VALID toggles
                // RestartApplication, and any exception is swallowed so it does not leave the
                // event handler.
                if (File.Exists(LicensingViewModel.LICENSE_INFO))
                {
                    File.Delete(LicensingViewModel.LICENSE_INFO);
                }

                if (this.ValidateLicense(true) != (int)LicensingViewModel.ValidationExceptionResponse.VALID)
                {
                    this.RestartApplication = !this.RestartApplication;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Exceptions are swallowed, so a file that cannot be deleted stays in place without any
        /// report.
        /// </summary>
        private void DeleteLicenseFiles()
        {
            try
            {
                if (File.Exists(LicensingViewModel.LICENSE_FILE))
                {
                    File.Delete(LicensingViewModel.LICENSE_FILE);
                }

                if (File.Exists(LicensingViewModel.LICENSE_INFO))
                {
                    File.Delete(LicensingViewModel.LICENSE_INFO);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Method to check the license used for notify days before license expiration.
        /// </summary>
        private void LicenseChecker()
        {
            this.DisposeLicenseTimer();

            // A due time of 0 runs the first check at once, and then every 24 hours. The callback
            // runs on a thread-pool thread and receives this instance as state, but it reads
            // ExpirationDate from this.
            theExpirationTimer = new Timer(new TimerCallback(ExpirationCallback), this, 0, 86400000); //86400000ms = al día entero
        }

        /// <summary>
        /// Callback executed once a day.
        /// </summary>
        private void ExpirationCallback(object state)
        {
            // ExpirationDate is read at each tick, so the warning uses the latest stored expiry.
            DateTime expirationDateOnDeath = this.ExpirationDate;

            //Obtenemos los días restantes para el vencimiento de las licencias
            this.CheckLicenseExpiration(expirationDateOnDeath);
        }

        private void CheckLicenseExpiration(DateTime expirationDate)
        {
            DateTime dateNow = DateTime.Now;
            TimeSpan timespan = expirationDate - dateNow;

            // TimeSpan.Days truncates toward zero. So 7 days 23 hours left gives 7 and warns, 8
            // days gives no warning, and up to just under a day past expiry still gives 0 and
            // warns.
            int days = timespan.Days;

            if (days >= 0 && days <= 7)
            {
                // The message box is shown from the timer thread, with the days count passed as
                // the format argument of the resource text.
                MessageBox.Show(string.Format(Resources.LicensingValidationTime, days),
                            "TorraTra",
                            MessageBoxButton.OK,
                            MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Dispose the timer used for notify expiration
        /// </summary>
        public void DisposeLicenseTimer()
        {
            // Does nothing when no timer exists. Clearing the field lets LicenseChecker and later
            // calls see that no timer is running.
            if (theExpirationTimer != null)
            {
                theExpirationTimer.Dispose();
                theExpirationTimer = null;
            }
        }
    }


}
