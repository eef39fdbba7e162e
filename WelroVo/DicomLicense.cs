using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Services.Protocols;
using WelroVo.Enums;
using WelroVo.Internal;
using Microsoft.Win32;
using License = StandardLicense;
using EphermeralLicense = LicenseToken;
using SigningLicense = SignedLicense;

namespace WelroVo
{
    /// <summary>
    /// Provides methods for accessing licensing functions. Only required for production systems which must be licensed before use.
    /// </summary>
    public class DicomLicense
    {
        /// <summary>
        /// Raised to retrieve license data from an application supplied store
        /// </summary>
        public static event Delegates.RetrieveLicenseHandler RetrieveLicense
        {
            add
            {
                Delegates.RetrieveLicenseHandler current = retrieveLicenseHandler;
                Delegates.RetrieveLicenseHandler previous;
                do
                {
                    previous = current;
                    // Lock-free add: the combined delegate is published only if the field still
                    // holds the value it was built from. If another thread changed it in between,
                    // the loop retries with the newer value, so concurrent subscriptions are never
                    // lost.
                    current = Interlocked.CompareExchange(ref retrieveLicenseHandler, (Delegates.RetrieveLicenseHandler)Delegate.Combine(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
            remove
            {
                Delegates.RetrieveLicenseHandler current = retrieveLicenseHandler;
                Delegates.RetrieveLicenseHandler previous;
                do
                {
                    previous = current;
                    // Same compare-and-swap retry as in add, so a concurrent add or remove is not
                    // overwritten.
                    current = Interlocked.CompareExchange(ref retrieveLicenseHandler, (Delegates.RetrieveLicenseHandler)Delegate.Remove(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
        }

        /// <summary>
        /// Raised to store license data in an application supplied store
        /// </summary>
        public static event Delegates.StoreLicenseHandler StoreLicense
        {
            add
            {
                Delegates.StoreLicenseHandler current = storeLicenseHandler;
                Delegates.StoreLicenseHandler previous;
                do
                {
                    previous = current;
                    // Same lock-free retry pattern as RetrieveLicense, applied to the store
                    // handler.
                    current = Interlocked.CompareExchange(ref storeLicenseHandler, (Delegates.StoreLicenseHandler)Delegate.Combine(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
            remove
            {
                Delegates.StoreLicenseHandler current = storeLicenseHandler;
                Delegates.StoreLicenseHandler previous;
                do
                {
                    previous = current;
                    // Retries until the removal is applied to the latest handler list.
                    current = Interlocked.CompareExchange(ref storeLicenseHandler, (Delegates.StoreLicenseHandler)Delegate.Remove(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
        }

        /// <summary>
        /// The two parts are joined with no separator, so RetrieveLicenseData can split them again
        /// only by fixed position. Returns false when no handler is attached.
        /// </summary>
        internal static bool StoreLicenseData(string first, string second)
        {
            if (storeLicenseHandler != null)
                return storeLicenseHandler(first + second);
            else
                return false;
        }

        /// <summary>
        /// No handler, or a null or empty token, returns false with both outputs null. Any other
        /// length than 64 throws.
        /// </summary>
        internal static bool RetrieveLicenseData(out string first, out string second)
        {
            // Get the token
            var licenseToken = null as string;
            if (retrieveLicenseHandler != null) licenseToken = retrieveLicenseHandler();

            // Do check
            if (string.IsNullOrEmpty(licenseToken))
            {
                first = null;
                second = null;
                return false;
            }
            if (licenseToken.Length != 64)
                throw new DicomException(599, "Length of token must be exactly 64 characters");

            // The token splits at a fixed offset: the first 24 characters, then the remaining 40.
            first = licenseToken.Substring(0, 24);
            second = licenseToken.Substring(24);
            return true;
        }

        private DicomLicense(LicenseManager store, string source)
        {
            store.ReadLicense(out licenseKey, out authorisationId, out licenseId, out licenseToken, out allowedFunctions, out licenseType, out reportSettings, out expiry, out start, out kind, out ramToken);
            licenseSource = source;
        }

        /// <summary>
        /// Gets a string describing this license
        /// </summary>
        public override string ToString()
        {
            var text = "Type = " + LicenseType + ", ";
            text += "Functions = " + AllowedFunctions + ", ";
            text += "ID = " + AuthorisationID + "," + LicenseID + ", ";
            text += "Expiry = " + Expiry.ToShortDateString() + " " + Expiry.ToShortTimeString() + ", ";
            text += "Source = " + licenseSource;
            return text;
        }

        /// <summary>
        /// The stored kind decides which store rebuilds the fields. A kind outside a, b and c
        /// leaves store null, and the first call on it throws.
        /// </summary>
        internal void ReadLicenseFields(out LicenseTypes type, out LicensedFunctions functions, out DateTime startDate, out DateTime expiryDate, out LicenseDetails source)
        {
            LicenseManager store = null;
            switch (kind)
            {
                case LicenseDetails.Standard:
                    store = License.CreateLicense(LicenseToken, "", true);
                    break;
                case LicenseDetails.Signing:
                    store = new SigningLicense();
                    break;
                case LicenseDetails.Ram:
                    store = new EphermeralLicense(ramToken);
                    break;
            }
            type = store.LicenseType();
            functions = store.Functions();
            expiryDate = store.LastUpdated;
            startDate = store.CreatedAt;
            source = kind;
        }

        #region License

        private static DicomLicense currentLicense;
        private static int licenseServerCount = 3;
        private static string licenseServer = "http://LicenseServer.licensing.example/LicenseService.asmx";
        private static int expiryWarningDays = 14;
        private static TimeSpan expiryWarningPeriod = new TimeSpan(0, 1, 0);
        private static readonly Timer expiryTimer = new Timer(OnExpiryTimer);
        private static LicenseDialog dialog;

        /// <summary>
        /// Gets and sets the license dialog box to use when license problems are encountered
        /// </summary>
        public static LicenseDialog Dialog
        {
            get
            {
                // The dialog is created lazily, and the lock ensures only one instance is made
                // when several threads ask at once.
                lock (typeof(DicomLicense))
                {
                    if (dialog == null) dialog = new LicenseDialog();
                    return dialog;
                }
            }
            set { dialog = value; }
        }

        /// <summary>
        /// The number of sercers to search for.
        /// </summary>
        public static int LicenseServerCount { get { return licenseServerCount; } set { licenseServerCount = value; } }

        /// <summary>
        /// URL to the LicenseServer to use (multiple Licenceservers can be configured, see LicenseServerCount)
        /// </summary>
        public static string LicenseServer { get { return licenseServer; } set { licenseServer = value; } }

        internal static string GetLicenseServerAt(int index)
        {
            if (LicenseServerCount == 0) return LicenseServer;
            // Increment suffix
            var dot = LicenseServer.IndexOf('.');
            return LicenseServer.Substring(0, dot) + (index + 1) + LicenseServer.Substring(dot);
        }

        /// <summary>
        /// Gets or sets the number of days before expiry should the license warning dialog box be displayed.
        /// Default is 14 days.
        /// </summary>
        public static int ExpiryWarningDays { get { return expiryWarningDays; } set { expiryWarningDays = value; } }

        /// <summary>
        /// Get the currently active <see cref="DicomLicense"/> Setting this value is strongly discouraged.
        /// </summary>
        public static DicomLicense CurrentLicense
        {
            get
            {
                lock (typeof(DicomLicense))
                {
                    // The license is loaded lazily on first access. If none is valid it stays
                    // null, so every later access searches again.
                    if (currentLicense == null) SetCurrentLicense(GetLicense());
                    return currentLicense;
                }
            }
            set
            {
                // Goes through the same lock as the getter, so readers never see a half-applied
                // change, such as a license set but its timer not yet armed.
                lock (typeof(DicomLicense)) SetCurrentLicense(value);
            }
        }

        /// <summary>
        /// Time before expiry to prompt the user for new license. Default is 1 minute.
        /// </summary>
        public static TimeSpan ExpiryWarningPeriod { get { return expiryWarningPeriod; } set { expiryWarningPeriod = value; } }

        /// <summary>
        /// Callers hold the type lock, or run where no concurrent change is expected. Setting null
        /// clears the current license without touching the expiry timer.
        /// </summary>
        private static void SetCurrentLicense(DicomLicense license)
        {
            // Set the single current license
            currentLicense = license;

            if (license != null)
            {
                Logger.LogMessage(null, LogLevel.L_LOG, "Current License: " + license);

                if (license.reportSettings && Logger.LoggedSettings.Count > 0)
                {
                    string settings;
                    // The snapshot and the clear happen under one lock, so each recorded setting
                    // is sent exactly once. Settings recorded after the snapshot stay for the next
                    // report.
                    lock (Logger.LoggedSettings)
                    {
                        settings = string.Join(string.Empty, Logger.LoggedSettings.ToArray());
                        Logger.LoggedSettings.Clear();
                    }
                    // The report runs on its own thread, so network delays never block the caller
                    // that is changing the license.
                    var thread = new Thread(ReportSettings);
                    thread.Start(settings);
                }

                // Warning time = expiry minus now minus the warning period. With expiry in 10
                // minutes and the default 1 minute period, the timer fires in 9 minutes.
                var remaining = license.Expiry - DateTime.Now - ExpiryWarningPeriod;

                // If the warning point has already passed, the warning fires after half the period
                // instead, for example 30 seconds with the default 1 minute.
                if (remaining.Ticks < 0) remaining = new TimeSpan(ExpiryWarningPeriod.Ticks / 2);

                // The timer is armed only when the warning is under 48 days away. This stays
                // within the roughly 49.7-day maximum due time of System.Threading.Timer. A period
                // of 0 makes it fire once.
                if (remaining.Days < 48) expiryTimer.Change((long)remaining.TotalMilliseconds, 0);
            }

            if (license == null || license.kind != LicenseDetails.Ram) EphermeralLicense.GetMachineId();
        }

        /// <summary>
        /// Tries servers in order. It stops on Success, after LicenseServerCount servers, or at
        /// once on Warning. The first server is always tried, even when the count is zero.
        /// </summary>
        private static void ReportSettings(object settings)
        {
            var server = 0;
            var text = Convert.ToString(settings);
            while (true)
            {
                var status = License.SendMachineInfo(text, ProxyUsername, ProxyPassword, ProxyDomain, GetLicenseServerAt(server));
                if (status == License.ActivationStatus.Success) return;
                server++;
                if (server >= LicenseServerCount || status == License.ActivationStatus.Warning) break;
            }
        }

        /// <summary>
        /// Reads CurrentLicense again, so the warning reflects whatever license is current when the
        /// timer fires.
        /// </summary>
        private static void OnExpiryTimer(object state)
        {
            RaiseLicenseExpiration(CurrentLicense.Expiry - DateTime.Now);
        }

        /// <summary>
        /// Revoke the currently loaded license.
        /// </summary>
        public byte[] Revoke()
        {
            if (kind != LicenseDetails.Ram)
                throw new DicomException(599, "Only RAM license may be revoked");
            // The signature is computed before the license is cleared, and it is the only proof of
            // revocation returned to the caller.
            var signature = LicenseManager.SignAndWriteLicense(ramToken);
            SetCurrentLicense(null);
            return signature;
        }

        /// <summary>
        /// Gets a list of installed licences
        /// </summary>
        public static DicomLicense[] InstalledLicenses
        {
            get
            {
                var licenses = new List<DicomLicense>();

                // Signing licenses take precedence. When any exist, standard and ephemeral
                // licenses are not listed at all.
                licenses.AddRange(CreateLicenses(SigningLicense.GetPrimaryMachineId(), "Signing"));

                if (licenses.Count == 0)
                {
                    licenses.AddRange(CreateLicenses(License.GetMachineId(), "Standard"));
                    licenses.AddRange(CreateLicenses(EphermeralLicense.GetLicenseFilePaths(), "Ephermeral"));
                }

                return licenses.ToArray();
            }
        }

        /// <summary>
        /// Builds the whole list eagerly, so every store is read once and at once.
        /// </summary>
        private static IEnumerable<DicomLicense> CreateLicenses(IEnumerable<LicenseManager> stores, string source)
        {
            var licenses = new List<DicomLicense>();
            foreach (var store in stores)
            {
                var license = new DicomLicense(store, source);
                licenses.Add(license);
            }
            return licenses;
        }

        private static IEnumerable<DicomLicense> ValidLicences
        {
            get
            {
                // Find valid licenses
                var valid = InstalledLicenses.Where(license => license.Expiry >= DateTime.Now);

                foreach (var license in valid)
                {
                    Logger.LogConfigValue("* Valid licence", string.Format("{0}, {1}, {2} {3} {4}", license.AllowedFunctions, license.Expiry, license.AuthorisationID, license.LicenseType, !String.IsNullOrEmpty(license.LicenseToken) ? " [" + license.LicenseToken + "]" : String.Empty));
                }

                return valid;
            }
        }

        /// <summary>
        /// Gets the valid license with the latest expiry
        /// </summary>
        public static DicomLicense GetLicense()
        {
            // Picks the license with the latest expiry. Returns null when none is valid.
            return ValidLicences.OrderByDescending(license => license.Expiry).FirstOrDefault();
        }

        /// <summary>
        /// Gets a license with the specified function enabled
        /// </summary>
        /// <returns>null if no license found with the required functions</returns>
        public static DicomLicense GetLicense(LicensedFunctions Functions)
        {
            // Returns the first license that has every requested flag, in installed order rather
            // than by expiry. An empty flag set matches any valid license.
            return ValidLicences.Where(license => (license.AllowedFunctions & Functions) == Functions).FirstOrDefault();
        }

        /// <summary>
        /// Gets additional temporary license available to be added as an option to the currently issue licence
        /// </summary>
        public static DicomLicense GetRamLicense(string AuthorisationString, string CustomerInfo, out string Result)
        {
            // Result keeps the success text only until the first request overwrites it through its
            // out parameter.
            byte[] token;
            Result = "RAM License successfully obtained";
            var server = 0;
            while (true)
            {
                var url = GetLicenseServerAt(server);
                var status = License.RequestRamLicense(AuthorisationString, CustomerInfo, MachineID, ProxyUsername, ProxyPassword, ProxyDomain, url, out token, out Result);
                // On success the token is installed through AddRamLicense, which also makes it the
                // current license.
                if (status == License.ActivationStatus.Success) return AddRamLicense(token);
                server++;
                if (server >= LicenseServerCount || status == License.ActivationStatus.Warning) break;
            }
            return null;
        }

        /// <summary>
        /// Removes current RAM licence
        /// </summary>
        public static void RemoveRamLicense(out string result)
        {
            // Same server retry rule as ReportSettings. On failure, result holds the last server's
            // message.
            result = "";
            var server = 0;
            while (true)
            {
                var url = GetLicenseServerAt(server);
                var status = License.GetRamLicense(ProxyUsername, ProxyPassword, ProxyDomain, url, MachineID, out result);
                if (status == License.ActivationStatus.Success) return;
                server++;
                if (server >= LicenseServerCount || status == License.ActivationStatus.Warning) break;
            }
        }

        /// <summary>
        /// The web service to be used during online operations
        /// </summary>
        public static SoapHttpClientProtocol WebService { get { return License.GetLicenseService(); } }

        /// <summary>
        /// Activates the current license with the specified Authorization String
        /// </summary>
        public static DicomLicense ActivateOnLine(string AuthorisationString, string CustomerInfo1, string CustomerInfo2, out string Result)
        {
            return ActivateWithServer(AuthorisationString, "", CustomerInfo1, CustomerInfo2, out Result, WelroVo.ZenmeRen.LicenseActivationMethod.Online_SourceCode);
        }

        /// <summary>
        /// Upgrades the current license with the specified Authorization String on-line
        /// </summary>
        public static DicomLicense ReactivateOnLine(string AuthorisationString, string OriginalLicense, string CustomerInfo1, string CustomerInfo2, out string Result)
        {
            // A reactivation needs the license being upgraded, so an empty one is rejected before
            // any server is contacted.
            if (string.IsNullOrEmpty(OriginalLicense))
                throw new DicomException(599, "OriginalLicense cannot be null");

            return ActivateWithServer(AuthorisationString, OriginalLicense, CustomerInfo1, CustomerInfo2, out Result, WelroVo.ZenmeRen.LicenseActivationMethod.ReActivateOnline_SourceCode);
        }

        /// <summary>
        /// Deactivates online all installed licences
        /// </summary>
        public static string DeactivateOnline(string CustomerInfo1, string CustomerInfo2)
        {
            var server = 0;
            License.ActivationStatus status;
            var tokens = new List<string>();
            // Each access to InstalledLicenses scans the stores again. Here it is read once for
            // the empty check and once more for the loop.
            if (InstalledLicenses.Count() == 0) return "No License Found";
            foreach (var license in InstalledLicenses)
            {
                var token = license.LicenseToken;
                // Local copies are deleted before any server is contacted. They stay deleted even
                // when every server fails.
                license.Delete();
                tokens.Add(token);
            }

            // The collected tokens are sent together in a single request to each server tried.
            while (true)
            {
                var url = GetLicenseServerAt(server);
                status = License.DeactivateLicense(tokens, CustomerInfo1, CustomerInfo2, ProxyUsername, ProxyPassword, ProxyDomain, url);
                if (status == License.ActivationStatus.Success) return "All licenses have been successfully deactivated";
                server++;
                if (server >= LicenseServerCount || status == License.ActivationStatus.Warning) break;
            }
            return "Error de-activating liceanses - Status: " + status;
        }

        internal static DicomLicense ActivateWithServer(string authorisation, string originalLicense, string customerInfo1, string customerInfo2, out string result, WelroVo.ZenmeRen.LicenseActivationMethod mode)
        {
            DicomLicense license = null;
            // authorisation must not be null, because Trim is called on it directly.
            authorisation = authorisation.Trim();
            var licenseText = "";
            // A string that already matches an installed license is reused without contacting any
            // server.
            var manager = License.LogMessage(authorisation);

            if (manager != null)
            {
                result = "Already activated using this Authorization String";
                license = new DicomLicense(manager, "Standard");
            }
            else
            {
                var server = 0;
                while (true)
                {
                    var url = GetLicenseServerAt(server);
                    License.ActivationStatus status;
                    manager = License.ActivateLicense(authorisation, originalLicense, customerInfo1, customerInfo2, url, out result, out licenseText, ProxyUsername, ProxyPassword, ProxyDomain, out status, mode);
                    // Each attempt overwrites result, so the caller sees the message from the last
                    // server tried.
                    if (manager != null) license = new DicomLicense(manager, "Standard");
                    server++;
                    // Stops on the first server that returns a license, when a server answers with
                    // Warning, or when no servers are left.
                    if (server >= LicenseServerCount || manager != null || status == License.ActivationStatus.Warning) break;
                }
            }

            if (license != null)
            {
                // Assigning through the property takes the type lock and arms the expiry timer for
                // the new license.
                CurrentLicense = license;
            }
            return license;
        }

        /// <summary>
        /// Gets/Sets the ProxyDomain to use for OnLine activation
        /// </summary>
        public static string ProxyDomain { get { return proxyDomain; } set { proxyDomain = value; } }

        /// <summary>
        /// Gets/Sets the ProxyPassword to use for OnLine activation
        /// </summary>
        public static string ProxyPassword { private get { return proxyPassword; } set { proxyPassword = value; } }

        /// <summary>
        /// Gets/Sets the ProxyUsername to use for OnLine activation
        /// </summary>
        public static string ProxyUsername { get { return proxyUsername; } set { proxyUsername = value; } }

        /// <summary>
        /// Activates the current license with the specified Authorization String
        /// </summary>
        public static DicomLicense ActivateOffLine(string AuthorisationString, string LicenseToken, out string Result)
        {
            DicomLicense license = null;

            AuthorisationString = AuthorisationString.Trim();

            // An empty authorisation string falls back to the token itself as the key to check and
            // obtain.
            if (string.IsNullOrEmpty(AuthorisationString))
                AuthorisationString = LicenseToken;

            var manager = License.LogMessage(AuthorisationString);
            if (manager != null)
            {
                Result = "Already activated using this Authorization String";
                license = new DicomLicense(manager, "Standard");
            }
            else
            {
                // No server is contacted. The license is obtained from the supplied token alone.
                manager = License.ObtainLicense(AuthorisationString, LicenseToken, out Result);
                if (manager != null) license = new DicomLicense(manager, "Standard");
            }

            if (license != null)
            {
                CurrentLicense = license;
            }

            return license;
        }

        /// <summary>
        /// Delete all licenses from this machine
        /// </summary>
        public static void DeleteAllLicenses()
        {
            // Clears the license keys in both the machine and the user registry hives.
            License.CreateLicensesKey(Registry.LocalMachine);
            License.CreateLicensesKey(Registry.CurrentUser);

            var files = LicenseManager.GetLicenseFilePaths().ToList();

            // Also remove license files under the all users profile if present
            files.AddRange(new[] { Path.Combine(Environment.ExpandEnvironmentVariables(@"%ALLUSERSPROFILE%\WelroVo"), "License.txt"),
                                 Path.Combine(Environment.ExpandEnvironmentVariables(@"%ALLUSERSPROFILE%\Application Data\WelroVo"), "License.txt")          });

            // License files are truncated, including the two all-users locations.
            License.TruncateFiles(files);

            // The stored machine ID files are truncated too.
            License.TruncateFiles(License.GetMachineIds());

            // The current license is cleared, so the next CurrentLicense read searches again.
            SetCurrentLicense(null);
        }

        /// <summary>
        /// Returns true if this ia a RAM license
        /// </summary>
        public bool IsRamLicense { get { return kind == LicenseDetails.Ram; } }

        /// <summary>
        /// Event generated when the license expiration warning needs to be displayed
        /// </summary>
        public static event Delegates.LicenseExpirationHandler LicenseExpirationEvent
        {
            add
            {
                Delegates.LicenseExpirationHandler current;
                Delegates.LicenseExpirationHandler previous;
                // Same compare-and-swap subscription loop as the other events.
                current = licenseExpirationHandler;
                do
                {
                    previous = current;
                    current = Interlocked.CompareExchange(ref licenseExpirationHandler, (Delegates.LicenseExpirationHandler)Delegate.Combine(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
            remove
            {
                Delegates.LicenseExpirationHandler current;
                Delegates.LicenseExpirationHandler previous;
                current = licenseExpirationHandler;
                do
                {
                    previous = current;
                    current = Interlocked.CompareExchange(ref licenseExpirationHandler, (Delegates.LicenseExpirationHandler)Delegate.Remove(previous, value), previous);
                } while (!ReferenceEquals(current, previous));
            }
        }

        private static Delegates.LicenseExpirationHandler licenseExpirationHandler;

        internal static void RaiseLicenseExpiration(TimeSpan timeLeft)
        {
            // The handler is invoked on the caller's thread. For timer expiry, that is a
            // thread-pool thread.
            if (licenseExpirationHandler != null) licenseExpirationHandler(timeLeft);
        }

        /// <summary>
        /// Returns false at once for non-RAM licenses. Otherwise it reports whether the expiry
        /// handlers replaced the current license.
        /// </summary>
        internal static bool RefreshCurrentLicense()
        {
            // Only applies to RAM licences
            if (CurrentLicense.kind != LicenseDetails.Ram) return false;

            lock (typeof(DicomLicense))
            {
                // Prevent timer from realling going off during this check
                var previous = CurrentLicense;
                // A zero time left asks the handlers to act immediately. They may set a new
                // CurrentLicense within this call.
                RaiseLicenseExpiration(new TimeSpan(0));
                // This is a reference comparison, so even an equal but newly created license
                // counts as a change.
                return previous != CurrentLicense;
            }
        }

        #endregion

        // Methods for AddRamLicense

        #region AddRamLicense()

        /// <summary>
        /// Adds the token provided in code as a RAM license and makes it the current license
        /// </summary>
        public static DicomLicense AddRamLicense(byte[] token)
        {
            DicomLicense license = null;
            var store = EphermeralLicense.CreateFromToken(token);
            // An unreadable token returns null and leaves the current license unchanged.
            if (store == null)
                license = null;
            else
            {
                license = new DicomLicense(store, "RAM");
                // A successful RAM license always becomes the current one, replacing any installed
                // license.
                CurrentLicense = license;
            }
            return license;
        }

        #endregion

        // Methods for Delete()

        #region Delete()

        /// <summary>
        /// Deletes this license from the registry and the license files
        /// </summary>
        public void Delete()
        {
            // Only this license's key is removed from both hives. Other licenses stay installed.
            License.ClearRegistryValues(Registry.LocalMachine, licenseKey);
            License.ClearRegistryValues(Registry.CurrentUser, licenseKey);
            var files = LicenseManager.GetLicenseFilePaths().ToList();

            // Also remove license files under the all users profile if present
            files.AddRange(new[] { Path.Combine(Environment.ExpandEnvironmentVariables(@"%ALLUSERSPROFILE%\WelroVo"), "License.txt"),
                                 Path.Combine(Environment.ExpandEnvironmentVariables(@"%ALLUSERSPROFILE%\Application Data\WelroVo"), "License.txt")          });

            // Each file is rewritten without this license's key, rather than being truncated.
            foreach (var file in files) License.RewriteLicenseFile(file, licenseKey);
        }

        #endregion

        // Methods for LicenseToken

        #region LicenseToken

        /// <summary>
        /// Gets the 'raw' token as a string.
        /// </summary>
        public string LicenseToken { get { return licenseToken; } }

        #endregion

        // Methods for AuthorisationID

        #region AuthorisationID

        /// <summary>
        /// Gets the unique ID of this License
        /// </summary>
        public int AuthorisationID { get { return authorisationId; } }

        #endregion

        // Methods for LicenseID

        #region LicenseID

        /// <summary>
        /// Gets a uniqueID of this copy of the license. This id is for information only and is not used by the library
        /// </summary>
        public int LicenseID { get { return licenseId; } }

        #endregion

        // Methods for MachineID

        #region MachineID

        /// <summary>
        /// Gets the unique ID of the current machine
        /// </summary>
        public static string MachineID { get { return LicenseManager.GetPrimaryMachineId(); } }

        #endregion

        // Methods for AllowedFunctions

        #region AllowedFunctions

        /// <summary>
        /// Gets the functions this licnse allows
        /// </summary>
        public LicensedFunctions AllowedFunctions { get { return allowedFunctions; } }

        #endregion

        // Methods for LicenseType

        #region LicenseType

        /// <summary>
        /// Gets the license type
        /// </summary>
        public LicenseTypes LicenseType { get { return licenseType; } }

        #endregion

        // Methods for Expiry

        #region Expiry

        /// <summary>
        /// Gets the expiry date/time of this license
        /// </summary>
        public DateTime Expiry { get { return expiry; } }

        #endregion

        // Methods for Start

        #region Start

        /// <summary>
        /// Gets the starting date/time of this license
        /// </summary>
        public DateTime Start { get { return start; } }

        #endregion

        private static string proxyDomain;
        private static string proxyPassword;
        private static string proxyUsername;
        private readonly string licenseToken;
        private readonly string licenseKey;
        private readonly ushort authorisationId;
        private readonly ushort licenseId;
        private readonly bool reportSettings;
        private readonly LicensedFunctions allowedFunctions;
        private readonly LicenseTypes licenseType;
        internal DateTime expiry;
        internal DateTime start;
        private readonly LicenseDetails kind;
        private readonly byte[] ramToken;
        internal static ushort defaultTimeout = 127;
        internal string licenseSource;
        private static Delegates.RetrieveLicenseHandler retrieveLicenseHandler;
        private static Delegates.StoreLicenseHandler storeLicenseHandler;
    }
}
