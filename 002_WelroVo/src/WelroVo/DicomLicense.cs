/*
 * Manages the process-wide DICOM licence: it finds installed licences, picks the current one,
 * activates and deactivates licences against a numbered set of licence servers, and warns
 * subscribers as the current licence nears expiry. InstalledLicenses builds a cached list of
 * DicomLicense wrappers from three kinds of LicenseBase record, and ValidLicences and GetLicense
 * filter that list. Setting CurrentLicense arms a shared one-shot timer whose callback raises
 * LicenseExpirationEvent. Every call that adds or removes licences must set CachedLicences to null
 * so the next read rebuilds the list. Static state is shared by all threads, and the dialog and
 * current-licence accessors lock on typeof(DicomLicense).
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Web.Services.Protocols;
using WelroVo.Internal;
using WelroVo.Enums;
using System.Collections.Generic;
using System.Linq;
using WelroVo.ZenmeRen;

namespace WelroVo
{
    /// <summary>
    /// Each instance is an immutable snapshot of one licence record, tagged with the store it came
    /// from. Static members hold the licence selection and server settings for the whole process.
    /// </summary>
    public class DicomLicense
    {
        private static LicenseDialog licenseDialog;
        private static DicomLicense licence;
        /// <summary>
        /// Number of servers tried in turn by every activation loop. At zero, the unnumbered base
        /// address is used once.
        /// </summary>
        private static int licenseServerCount = 3;
        private static string licenseServer = "https://LicenseServer.example/LicenseService.asmx";
        private static int expiryWarningDays = 14;
        /// <summary>
        /// Lead time before expiry at which the timer fires. Its default is one minute.
        /// </summary>
        private static TimeSpan expiryWarningPeriod = new TimeSpan(0, 1, 0);
        /// <summary>
        /// The single-argument Timer constructor leaves the timer disabled until SetLicense calls
        /// Change.
        /// </summary>
        private static readonly Timer licenseTimer = new Timer(OnTimer);
        /// <summary>
        /// Cached result of InstalledLicenses. Null forces a rebuild on the next read.
        /// </summary>
        private static DicomLicense[] sencachedLicences;
        private static DateTime senCacheTimeStamp;
        private static string proxyDomain;
        private static string proxyPassword;
        private static string proxyUsername;

        private readonly byte[] encryptedToken;
        private readonly string licenseToken;
        private readonly string licenseKey;
        internal string sourceLabel;
        private readonly ushort authorisationId;
        private readonly ushort licenseId;
        private readonly bool reporting;
        private readonly LicensedFunctions functions;
        private readonly LicenseTypes type;
        internal DateTime expiryDate;
        internal DateTime startDate;
        private readonly ScrollMode licenceVersion;

        /// <summary>
        /// Passes the two token halves to the StoreLicense handler as one string, mirroring the
        /// split in RetrieveLicenseToken. It returns false when no handler is attached.
        /// </summary>
        internal static bool InvokeStoreLicense(string first, string second)
        {
            if (StoreLicense == null) return false;
            return StoreLicense(first + second);
        }

        /// <summary>
        /// Reads a 64-character token from the RetrieveLicense handler and splits it into a
        /// 24-character first part and a 40-character second part. A missing handler, null or empty
        /// yields false with both outputs null, and any other length throws.
        /// </summary>
        internal static bool RetrieveLicenseToken(out string first, out string second)
        {
            string retrieve = null;

            if (RetrieveLicense != null)
                retrieve = RetrieveLicense();

            if (string.IsNullOrEmpty(retrieve))
            {
                first = null;
                second = null;
                return false;
            }

            if (retrieve.Length != 64)
                throw new DicomException(599, "Length of token must be exactly 64 characters");

            first = retrieve.Substring(0, 24);
            second = retrieve.Substring(24);
            return true;
        }

        public static event Delegates.RetrieveLicenseHandler RetrieveLicense;

        public static event Delegates.StoreLicenseHandler StoreLicense;

        /// <summary>
        /// Copies every field out of the record through ExportDetails, so the instance keeps no
        /// reference to the record.
        /// </summary>
        private DicomLicense(LicenseBase record, string source)
        {
            record.ExportDetails(out this.licenseKey, out this.authorisationId, out this.licenseId, out this.licenseToken,
                    out this.functions, out this.type, out this.reporting, out this.expiryDate, out this.startDate,
                    out this.licenceVersion, out this.encryptedToken);
            this.sourceLabel = source;
        }

        /// <summary>
        /// Multi-line text written to the log by SetLicense.
        /// </summary>
        public override string ToString()
        {
            return
                string.Format("Type: {0}{1}", this.LicenseType, Environment.NewLine) +
                string.Format("Functions: {0}{1}", this.AllowedFunctions, Environment.NewLine) +
                string.Format("ID: {0}{1}", this.AuthorisationID, Environment.NewLine) +
                string.Format("Expiry: {0:yyyy-MM-dd HH:mm:ss}{1}", this.Expiry, Environment.NewLine) +
                "Source: " + sourceLabel + Environment.NewLine;
        }

        /// <summary>
        /// Rebuilds a LicenseBase of the kind recorded in licenceVersion and reads the type,
        /// functions and dates from it. The values come from the rebuilt record, not from the
        /// fields copied at construction. Off loads the record from the token, On creates a
        /// LicenseChecker, and Auto decodes the encrypted token held in memory.
        /// </summary>
        internal void GetLicenseDetails(out LicenseTypes licenseType, out LicensedFunctions licensedFunctions, out DateTime expiry, out DateTime start, out ScrollMode version)
        {
            LicenseBase details = null;
            switch (licenceVersion)
            {
                case ScrollMode.Off:
                    details = LicenseRecord.LoadLicense(this.LicenseToken, "", true);
                    break;
                case ScrollMode.On:
                    details = new LicenseChecker();
                    break;
                case ScrollMode.Auto:
                    details = new RamLicenseStore(this.encryptedToken);
                    break;
            }

            licenseType = details.GetLicenseType();
            licensedFunctions = details.GetFunctions();
            start = details.Start;
            expiry = details.Expiry;
            version = this.licenceVersion;
        }

        /// <summary>
        /// Created lazily under the class lock so that concurrent first reads share one dialog. The
        /// setter replaces it without locking.
        /// </summary>
        public static LicenseDialog Dialog
        {
            get
            {
                lock (typeof(DicomLicense))
                {
                    if (DicomLicense.licenseDialog == null) DicomLicense.licenseDialog = new LicenseDialog();
                    return DicomLicense.licenseDialog;
                }
            }
            set => DicomLicense.licenseDialog = value;
        }

        public static int LicenseServerCount
        {
            get => DicomLicense.licenseServerCount;
            set => DicomLicense.licenseServerCount = value;
        }

        public static string LicenseServer
        {
            get => DicomLicense.licenseServer;
            set => DicomLicense.licenseServer = value;
        }

        /// <summary>
        /// Inserts number+1 before the first dot of LicenseServer. For example, a base of "a.b/c"
        /// with number 1 gives "a2.b/c". LicenseServer must contain a dot whenever
        /// LicenseServerCount is non-zero.
        /// </summary>
        internal static string GetLicenseServerAddress(int number)
        {
            if (LicenseServerCount == 0) return LicenseServer;
            int x = LicenseServer.IndexOf('.');
            return LicenseServer.Substring(0, x) + (number+1).ToString() + LicenseServer.Substring(x);
        }

        public static int ExpiryWarningDays
        {
            get => DicomLicense.expiryWarningDays;
            set => DicomLicense.expiryWarningDays = value;
        }

        /// <summary>
        /// The first read picks the valid licence with the latest expiry through GetLicense and
        /// installs it with SetLicense. Reads and writes share the class lock.
        /// </summary>
        public static DicomLicense CurrentLicense
        {
            get
            {
                lock (typeof(DicomLicense))
                {
                    if (licence == null) SetLicense(GetLicense());
                    return DicomLicense.licence;
                }
            }
            set
            {
                lock (typeof(DicomLicense))
                    SetLicense(value);
            }
        }

        public static TimeSpan ExpiryWarningPeriod
        {
            get => DicomLicense.expiryWarningPeriod;
            set => DicomLicense.expiryWarningPeriod = value;
        }
        
        /// <summary>
        /// Stores the licence, logs it and schedules the expiry warning. If the licence expires in
        /// 10 minutes and the period is 1 minute, the timer fires in 9 minutes. If expiry is
        /// already inside the period, or past, the timer fires after half the period instead (30
        /// seconds by default). A null or non-RAM licence also clears the RAM store, while a RAM
        /// licence returns early and keeps it.
        /// </summary>
        private static void SetLicense(DicomLicense license)
        {
            TimeSpan span;

            DicomLicense.licence = license;

            if (license != null)
            {
                Logger.LogMessage(null, LogLevel.L_LOG, "MachineID: " + string.Join(" , ", LicenseBase.GetAllMachineIds()));
                Logger.LogMessage(null, LogLevel.L_LOG, string.Format("Current License: {0}", (object) license));

                // A non-site licence that expires more than two years ahead is logged at error
                // level with both dates.
                if (license.LicenseType != LicenseTypes.Site && DateTime.Now.AddYears(2) < licence.Expiry)
                    Logger.LogMessage(null, LogLevel.L_ERROR, string.Format("== {0} - {1} ==", DateTime.Now, licence.Expiry));

                span = licence.Expiry - DateTime.Now - ExpiryWarningPeriod;
                if (span.Ticks < 0L)
                {
                    TimeSpan t = ExpiryWarningPeriod;
                    span = new TimeSpan(t.Ticks / 2L);
                }

                // The timer is armed only when fewer than 48 days remain. That keeps dueTime under
                // the limit Timer.Change accepts (4294967294 ms, about 49.7 days), since 48 days
                // is 4,147,200,000 ms. A period of 0 makes the timer fire once.
                if (span.Days < 48)
                    DicomLicense.licenseTimer.Change((long)span.TotalMilliseconds, 0L);

                if (license.licenceVersion == ScrollMode.Auto) return;
            }

            RamLicenseStore.Clear();
        }

        /// <summary>
        /// Timer callback. Reading CurrentLicense may load a licence when none is set, and handlers
        /// receive the time left until expiry.
        /// </summary>
        private static void OnTimer(object state)
        {
            if (CurrentLicense == null) return;
            RaiseLicenseExpiration(CurrentLicense.Expiry - DateTime.Now);
        }

        /// <summary>
        /// Only RAM licences can be revoked. The revocation token is returned to the caller, and
        /// the current licence is cleared, which also empties the RAM store.
        /// </summary>
        public byte[] Revoke()
        {
            if (this.licenceVersion != ScrollMode.Auto) throw new DicomException(599, "Only RAM license may be revoked");

            byte[] token = LicenseBase.RevokeToken(this.encryptedToken);
            SetLicense(null);
            return token;
        }

        /// <summary>
        /// Rebuilds the cache when it is over an hour old, when it is null, or on a random
        /// one-in-a-hundred draw. Signing providers are read first. Standard and in-memory records
        /// are read only when no signing record is found, so the two groups are never mixed.
        /// </summary>
        public static DicomLicense[] InstalledLicenses
        {
            get
            {
                if (CacheTimeStamp.AddHours(1.0) < DateTime.Now || CachedLicences == null || DicomGlobal.RandomSource.Next(100) == 37)
                {
                    List<DicomLicense> list = new List<DicomLicense>();

                    list.AddRange(ReadLicences(LicenseChecker.CreateProviders(), "Signing"));
                    if (list.Count == 0)
                    {
                        list.AddRange(ReadLicences(LicenseRecord.LoadAllLicenses(), "Standard"));
                        list.AddRange(ReadLicences(RamLicenseStore.GetLicenses(), "Ephemeral"));
                    }
                    CachedLicences = list.ToArray();
                    CacheTimeStamp = DateTime.Now;
                }
                return CachedLicences;
            }
        }

        private static DicomLicense[] CachedLicences
        {
            get => DicomLicense.sencachedLicences;
            set => DicomLicense.sencachedLicences = value;
        }

        private static DateTime CacheTimeStamp
        {
            get => DicomLicense.senCacheTimeStamp;
            set => DicomLicense.senCacheTimeStamp = value;
        }

        /// <summary>
        /// Wraps each record in a DicomLicense labelled with the given source. The list is built
        /// eagerly, so the enumerator is fully consumed here.
        /// </summary>
        private static IEnumerable<DicomLicense> ReadLicences(IEnumerable<LicenseBase> records, string source)
        {
            DicomLicense dicomLicense = null;
            List<DicomLicense> list = new List<DicomLicense>();
            using (IEnumerator<LicenseBase> enumerator = records.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    dicomLicense = new DicomLicense(enumerator.Current, source);
                    if (dicomLicense != null)
                        list.Add(dicomLicense);
                }
            }
            return list;
        }
        
        /// <summary>
        /// Keeps licences that have not yet expired and logs each one with only the last four
        /// characters of its token. The returned query is deferred, so callers evaluate it again
        /// against InstalledLicenses and the clock at that moment.
        /// </summary>
        private static IEnumerable<DicomLicense> ValidLicences
        {
            get
            {
                IEnumerable<DicomLicense> valid = from x in InstalledLicenses where x.Expiry >= DateTime.Now select x;
                foreach (DicomLicense lic in valid)
                {
                    string token = lic.LicenseToken;
                    string tokenText = string.IsNullOrEmpty(token)
                        ? string.Empty
                        : " [..." + (token.Length > 4 ? token.Substring(token.Length - 4) : token) + "]";
                    Logger.LogConfigValue("* Valid licence", string.Format("{0}, {1}, {2} {3} {4}",
                        lic.AllowedFunctions, lic.Expiry, lic.AuthorisationID, lic.LicenseType, tokenText));
                }
                return valid;
            }
        }

        /// <summary>
        /// Returns the valid licence with the latest expiry, or null when there is none.
        /// </summary>
        public static DicomLicense GetLicense()
        {
            return (from x in ValidLicences
                orderby x.Expiry descending
                select x).FirstOrDefault();
        }

        /// <summary>
        /// Returns the first valid licence, in installed order, whose flags contain every requested
        /// flag. For example, requesting A|B matches a licence with A|B|C but not one with only A.
        /// Requesting no flags matches any valid licence.
        /// </summary>
        public static DicomLicense GetLicense(LicensedFunctions Functions)
        {
            return (from x in ValidLicences
                    where (x.AllowedFunctions & Functions) == Functions
                    select x).FirstOrDefault();
        }

        /// <summary>
        /// Tries servers 0, 1, 2 and so on until one accepts, one refuses, or LicenseServerCount is
        /// reached. The loop runs at least once. On acceptance, the returned token is installed as
        /// the current licence through AddRamLicense. Result holds the last server message.
        /// </summary>
        public static DicomLicense GetRamLicense(string AuthorisationString, string CustomerInfo, out string Result)
        {
            LicenseRecord.ActivationStatus activationStatus;
            byte[] encryptedToken = null;
            int n = 0;
            DicomHelpers.ValidateLicenceKey(AuthorisationString, true);
            do
            {
                string licenseServer = DicomLicense.GetLicenseServerAddress(n);
                activationStatus = LicenseRecord.ActivateRamLicense(
                    AuthorisationString, CustomerInfo, MachineID, ProxyUsername, ProxyPassword, ProxyDomain,
                    licenseServer, out encryptedToken, out Result);
                if (activationStatus == LicenseRecord.ActivationStatus.Accepted)
                    return AddRamLicense(encryptedToken);
                n += 1;
            } while (LicenseServerCount > n && activationStatus != LicenseRecord.ActivationStatus.Refused);

            return null;
        }

        /// <summary>
        /// Queries the servers for RAM licences active under the key. Unlike the other loops, it
        /// continues past a Refused status and stops only on acceptance or after the last server.
        /// </summary>
        public static List<RamLicenseInfo> GetActiveLicenses(string LicenseKey)
        {
            LicenseRecord.ActivationStatus activationStatus;
            byte[] encryptedToken = null;

            int n = 0;
            do
            {
                string licenseServer = DicomLicense.GetLicenseServerAddress(n);
                activationStatus = LicenseRecord.GetActiveRamLicenses(LicenseKey, ProxyUsername, ProxyPassword, ProxyDomain, licenseServer, out encryptedToken);
                if (activationStatus == LicenseRecord.ActivationStatus.Accepted)
                {
                    // An accepted reply with no payload yields null rather than an empty list.
                    if (encryptedToken == null) return null;

                    List<RamLicenseInfo> result = new List<RamLicenseInfo>();

                    XmlSerializer ser = new XmlSerializer(result.GetType());
                    // The payload is ASCII XML for a List<RamLicenseInfo>.
                    var rdr = new StringReader(Encoding.ASCII.GetString(encryptedToken));
                    return (ser.Deserialize(rdr) as List<RamLicenseInfo>);
                }
                n += 1;
            } while (LicenseServerCount > n);
            return null;
        }

        /// <summary>
        /// Deletes every local licence before contacting any server. Local licences are therefore
        /// gone even if no server accepts. Result holds the last server's message.
        /// </summary>
        public static void RemoveRamLicense(out string result)
        {
            LicenseRecord.ActivationStatus activationStatus;
            int n = 0;
            DeleteAllLicenses();
            do
            {
                string licenseServer = DicomLicense.GetLicenseServerAddress(n);
                activationStatus = LicenseRecord.GetRamLicense(ProxyUsername, ProxyPassword, ProxyDomain, licenseServer, MachineID, out result);
                if (activationStatus == LicenseRecord.ActivationStatus.Accepted)
                    return;
                n += 1;
            } while (LicenseServerCount > n && activationStatus != LicenseRecord.ActivationStatus.Refused);
        }

        public static SoapHttpClientProtocol WebService
        {
            get
            {
                return LicenseRecord.GetService();
            }
        }

        public static DicomLicense ActivateOnLine(string AuthorisationString, string CustomerInfo1, string CustomerInfo2, out string Result)
        {
            return DicomLicense.ActivateLicense(AuthorisationString, "", CustomerInfo1, CustomerInfo2, out Result, WelroVo.ZenmeRen.LicenseActivationMethod.Online_SourceCode);
        }

        /// <summary>
        /// Same path as ActivateOnLine, but the previous licence is sent along and must be
        /// non-empty.
        /// </summary>
        public static DicomLicense ReactivateOnLine(string AuthorisationString, string OriginalLicense, string CustomerInfo1, string CustomerInfo2, out string Result)
        {
            if (string.IsNullOrEmpty(OriginalLicense)) throw new DicomException(599, "OriginalLicense cannot be null");
            return DicomLicense.ActivateLicense(AuthorisationString, OriginalLicense, CustomerInfo1, CustomerInfo2, out Result, WelroVo.ZenmeRen.LicenseActivationMethod.ReActivateOnline_SourceCode);
        }

        /// <summary>
        /// Collects the tokens of all installed licences, deletes them locally, then reports them
        /// to each server in turn until one accepts or refuses. The local deletion is not undone
        /// when every server fails.
        /// </summary>
        public static string DeactivateOnline(string CustomerInfo1, string CustomerInfo2)
        {
            if (InstalledLicenses.Count() == 0) return "No License Found";

            int n = 0;
            LicenseRecord.ActivationStatus activationStatus;
            List<string> licenseKeys = new List<string>();
            foreach (DicomLicense lic in InstalledLicenses)
                licenseKeys.Add(lic.LicenseToken);

            DeleteAllLicenses();

            do
            {
                string licenseServer = DicomLicense.GetLicenseServerAddress(n);
                activationStatus = LicenseRecord.ActivateLicense(licenseKeys, CustomerInfo1, CustomerInfo2, ProxyUsername, ProxyPassword, ProxyDomain, licenseServer);
                if (activationStatus == LicenseRecord.ActivationStatus.Accepted) return "All licenses have been successfully deactivated";
                n += 1;
            } while (LicenseServerCount > n && activationStatus != LicenseRecord.ActivationStatus.Refused);
            return "Error de-activating licenses - Status: " + activationStatus.ToString();
        }

        /// <summary>
        /// Deactivates only this licence. It removes the licence locally first, then reports its
        /// token to the servers. The initial Refused value is always overwritten, because the
        /// do-loop body runs at least once.
        /// </summary>
        public string Deactivate(string deactivationInfo1, string deactivationInfo2)
        {
            int n = 0;
            LicenseRecord.ActivationStatus activationStatus = LicenseRecord.ActivationStatus.Refused;
            List<string> licenseKeys = new List<string>();
            licenseKeys.Add(this.LicenseToken);
            this.Delete();

            do
            {
                string licenseServer = DicomLicense.GetLicenseServerAddress(n);
                activationStatus = LicenseRecord.ActivateLicense(licenseKeys, deactivationInfo1, deactivationInfo2, ProxyUsername, ProxyPassword, ProxyDomain, licenseServer);
                if (activationStatus == LicenseRecord.ActivationStatus.Accepted) return "The specific license has been successfully deactivated";
                n += 1;
            } while (LicenseServerCount > n && activationStatus != LicenseRecord.ActivationStatus.Refused);
            return "Error de-activating liceanses - Status: " + activationStatus.ToString();
        }

        /// <summary>
        /// Shared by online activation and reactivation. A key already stored locally is returned
        /// without contacting a server. Otherwise each server is tried until one returns a record,
        /// a server refuses, or the count runs out. A successful licence becomes current, and the
        /// cache is invalidated either way.
        /// </summary>
        internal static DicomLicense ActivateLicense(string authorisationString, string originalLicense, string customerInfo1, string customerInfo2, out string result, LicenseActivationMethod method)
        {
            LicenseRecord.ActivationStatus activationStatus;
            DicomLicense License = null;
            LicenseRecord record = null;

            authorisationString = authorisationString.Trim();
            DicomHelpers.ValidateLicenceKey(authorisationString, true);
            record = LicenseRecord.FindLicense(authorisationString);
            if (record != null)
            {
                result = "Already activated using this Authorization String";
                License = new DicomLicense(record, "Standard");
            }
            else
            {
                int n = 0;
                do
                {
                    string licenseServer = DicomLicense.GetLicenseServerAddress(n);
                    record = LicenseRecord.ActivateLicenseOnline(
                        authorisationString, originalLicense, customerInfo1, customerInfo2, licenseServer,
                        out result, out string result2, ProxyUsername, ProxyPassword, ProxyDomain, out activationStatus, method);
                    if (record != null)
                        License = new DicomLicense(record, "Standard");
                    n += 1;
                } while (n < LicenseServerCount && record == null && activationStatus != LicenseRecord.ActivationStatus.Refused);
            }

            if (License != null)
                CurrentLicense = License;

            CachedLicences = null;
            return License;
        }

        public static string ProxyDomain
        {
            get => DicomLicense.proxyDomain;
            set => DicomLicense.proxyDomain = value;
        }

        public static string ProxyPassword
        {
            // Can be set from outside but read only inside this class, where it is passed to each
            // server call.
            private get => DicomLicense.proxyPassword;
            set => DicomLicense.proxyPassword = value;
        }

        public static string ProxyUsername
        {
            get => DicomLicense.proxyUsername;
            set => DicomLicense.proxyUsername = value;
        }

        /// <summary>
        /// An empty or blank authorisation string falls back to the licence token as the key. A new
        /// key is stored locally with no server contact. The licence becomes current on success,
        /// and the cache is invalidated either way.
        /// </summary>
        public static DicomLicense ActivateOffLine(string AuthorisationString, string LicenseToken, out string Result)
        {
            DicomLicense License = null;
            LicenseRecord licenceToken = null;
            AuthorisationString = AuthorisationString.Trim();

            if (string.IsNullOrEmpty(AuthorisationString))
                AuthorisationString = LicenseToken;

            DicomHelpers.ValidateLicenceKey(AuthorisationString, false);

            licenceToken = LicenseRecord.FindLicense(AuthorisationString);

            if (licenceToken != null)
            {
                Result = "Already activated using this Authorization String";
                License = new DicomLicense(licenceToken, "Standard");
            }
            else
            {
                licenceToken = LicenseRecord.StoreLicense(AuthorisationString, LicenseToken, out Result);
                if (licenceToken != null)
                    License = new DicomLicense(licenceToken, "Standard");
            }

            if (License != null)
                CurrentLicense = License;

            CachedLicences = null;
            return License;
        }

        /// <summary>
        /// Clears both registry hives, the machine ID files, and both candidate License.txt
        /// locations. It then resets the current licence (which also clears the RAM store) and
        /// invalidates the cache.
        /// </summary>
        public static void DeleteAllLicenses()
        {
            LicenseRecord.ClearRegistry(Registry.LocalMachine);
            LicenseRecord.ClearRegistry(Registry.CurrentUser);
            var list = LicenseBase.ExistingMachineIDFiles().ToList();
            list.AddRange(new string[]
            {
                Path.Combine(
                Environment.ExpandEnvironmentVariables("%ALLUSERSPROFILE%\\WelroVo"),
                "License.txt"),
                Path.Combine(
                Environment.ExpandEnvironmentVariables("%ALLUSERSPROFILE%\\Application Data\\WelroVo"),
                "License.txt")
            });
            LicenseRecord.DeleteFiles(list);
            LicenseRecord.DeleteFiles(LicenseRecord.GetMachineIds());
            SetLicense(null);
            CachedLicences = null;
        }

        public bool IsRamLicense => this.licenceVersion == ScrollMode.Auto;

        public static event Delegates.LicenseExpirationHandler LicenseExpirationEvent;

        internal static void RaiseLicenseExpiration(TimeSpan remaining)
        {
            DicomLicense.LicenseExpirationEvent?.Invoke(remaining);
        }

        /// <summary>
        /// For RAM licences only, raises the expiry event with zero time left so handlers can
        /// replace CurrentLicense. It returns true when the instance afterwards differs by
        /// reference. The nested lock inside CurrentLicense is allowed because Monitor locks are
        /// re-entrant.
        /// </summary>
        internal static bool HasLicenseChanged()
        {
            if (CurrentLicense.licenceVersion != ScrollMode.Auto) return false;

            lock (typeof(DicomLicense))
            {
                TimeSpan ts = new TimeSpan(0);
                DicomLicense l1 = CurrentLicense;
                RaiseLicenseExpiration(ts);
                return l1 != CurrentLicense;
            }
        }

        /// <summary>
        /// A token that RamLicenseStore cannot decode yields null and leaves the current licence
        /// unchanged. A decoded token becomes the current licence.
        /// </summary>
        public static DicomLicense AddRamLicense(byte[] token)
        {
            DicomLicense license = null;

            RamLicenseStore ek = RamLicenseStore.FromToken(token);
            if(ek != null)
            {
                license = new DicomLicense(ek, "RAM");
                CurrentLicense = license;
            }

            return license;
        }

        /// <summary>
        /// Removes this licence's registry values from both hives and passes each existing licence
        /// file, with this licence's key, to UpdateLicenseFile. CurrentLicense is not reset here,
        /// only the cache.
        /// </summary>
        public void Delete()
        {
            LicenseRecord.DeleteRegistryValues(Registry.LocalMachine, this.licenseKey);
            LicenseRecord.DeleteRegistryValues(Registry.CurrentUser, this.licenseKey);
            var list = LicenseBase.ExistingMachineIDFiles().ToList();
            list.AddRange(new string[] {Path.Combine(
                Environment.ExpandEnvironmentVariables("%ALLUSERSPROFILE%\\WelroVo"),
                    "License.txt"),
                Path.Combine(
                Environment.ExpandEnvironmentVariables("%ALLUSERSPROFILE%\\Application Data\\WelroVo"),
                "License.txt")
            });
            foreach (var x in list)
            {
                if (File.Exists(x))
                    LicenseRecord.UpdateLicenseFile(x, this.licenseKey);
            }
            CachedLicences = null;
        }

        public string LicenseToken => this.licenseToken;

        public int AuthorisationID => this.authorisationId;

        public int LicenseID => this.licenseId;

        public static string MachineID => LicenseBase.GetMachineId();

        public LicensedFunctions AllowedFunctions => this.functions;

        public LicenseTypes LicenseType => this.type;

        public DateTime Expiry => this.expiryDate;

        public DateTime Start => this.startDate;

        /// <summary>
        /// Row returned by GetActiveLicenses. XmlSerializer fills it through the public setters and
        /// the implicit parameterless constructor.
        /// </summary>
        public class RamLicenseInfo
        {
            private string machineID;
            private DateTime startTime;
            private DateTime endTime;

            public string MachineID
            {
                get => this.machineID;
                set => this.machineID = value;
            }

            public DateTime StartTime
            {
                get => this.startTime;
                set => this.startTime = value;
            }

            public DateTime EndTime
            {
                get => this.endTime;
                set => this.endTime = value;
            }
        }
    }
}
