using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using Microsoft.Win32;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    /// <summary>
    /// Class for holding and verifying license information
    /// </summary>
    public class DicomLicense
    {
        #region Public Static Events

        /// <summary>
        /// Event for reporting license expiration
        /// </summary>
        /// <example>
        /// <code lang="C#">
        /// using WelroVo;
        /// 
        /// public class example
        /// {
        ///   public static void Main()
        ///   {
        ///     DicomLicense.LicenseExpirationEvent += new LicenseExpirationHandler(OnLicenseExpiration);
        ///     DicomLicense.ExpiryWarningDays = 90;
        ///     DicomLicense.ExpiryWarningPeriod = new TimeSpan(0,60,0);
        ///   }
        ///   
        ///   private void OnLicenseExpiration(TimeSpan TimeToExpiration)
        ///   {
        ///     DicomLicense license;
        ///     System.DateTime dt;
        ///     TimeSpan ts;
        ///     if (TimeToExpiration.TotalDays == 0)
        ///     {  
        ///       System.Windows.Forms.MessageBox.Show("License has expired");
        ///     }
        ///     else
        ///     {
        ///       license = DicomLicense.CurrentLicense;
        ///       dt = license.Expiry;
        ///       ts = (license.Expiry - System.DateTime.Now);
        ///     }
        ///   }
        /// }
        /// </code>
        /// </example>
        public static event LicenseExpirationHandler LicenseExpirationEvent;

        /// <exclude/>
        public static event RetrieveLicenseHandler RetrieveLicense
        {
            // Lock-free subscribe. The new delegate is built from a snapshot, and the swap only
            // succeeds if s_rlic still holds that snapshot. If another thread changed it in
            // between, the loop retries with the fresh value so neither handler is lost.
            add
            {
                RetrieveLicenseHandler prev;
                RetrieveLicenseHandler current;
                do
                {
                    prev = DicomLicense.s_rlic;
                    current = (RetrieveLicenseHandler)System.Delegate.Combine(prev, value);
                } while (System.Threading.Interlocked.CompareExchange(ref DicomLicense.s_rlic, current, prev) != prev);
            }
            // Unsubscribe uses the same compare-and-swap retry as add. Removing a handler that was
            // never added leaves the list unchanged.
            remove
            {
                RetrieveLicenseHandler prev;
                RetrieveLicenseHandler current;
                do
                {
                    prev = DicomLicense.s_rlic;
                    current = (RetrieveLicenseHandler)System.Delegate.Remove(prev, value);
                } while (System.Threading.Interlocked.CompareExchange(ref DicomLicense.s_rlic, current, prev) != prev);
            }
        }

        /// <exclude/>
        public static event StoreLicenseHandler StoreLicense
        {
            // Same lock-free compare-and-swap pattern as RetrieveLicense, applied to m_slic.
            add
            {
                StoreLicenseHandler prev;
                StoreLicenseHandler current;
                do
                {
                    prev = DicomLicense.m_slic;
                    current = (StoreLicenseHandler)System.Delegate.Combine(prev, value);
                } while (System.Threading.Interlocked.CompareExchange(ref DicomLicense.m_slic, current, prev) != prev);
            }
            remove
            {
                StoreLicenseHandler prev;
                StoreLicenseHandler current;
                do
                {
                    prev = DicomLicense.m_slic;
                    current = (StoreLicenseHandler)System.Delegate.Remove(prev, value);
                } while (System.Threading.Interlocked.CompareExchange(ref DicomLicense.m_slic, current, prev) != prev);
            }
        }

        /// <summary>
        /// Joins the two halves back into one string for the store handler. Returns false when no
        /// handler is registered.
        /// </summary>
        internal static bool StoreLicenseEntry(string key1,string key2)
        {
            if (DicomLicense.m_slic != null)
            {
                return DicomLicense.m_slic(key1 + key2);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Splits a 64-character token from the retrieve handler into a 24-character key1 and a
        /// 40-character key2. A null or empty token, or no handler, counts as "none" and returns
        /// false. Any other length throws instead of returning false.
        /// </summary>
        internal static bool TryReadToken(out string key1, out string key2)
        {        
            if (DicomLicense.s_rlic != null)
            {
                string key = DicomLicense.s_rlic();
                if (!string.IsNullOrEmpty(key))
                {
                    if (key.Length != 64)
                    {
                        throw new DicomException(ErrorCodes.LicenseInvalid, "Length of token must be exactly 64 characters");
                    }
                    // Example: a 64-char token gives key1 = chars 0..23 and key2 = chars 24..63.
                    key1 = key.Substring(0, 24);
                    key2 = key.Substring(24);
                    return true;
                }
            }
            key1 = null;
            key2 = null;
            return false;
        }
    
        #endregion

        #region Private Fields

        /// <summary>
        /// License ID
        /// </summary>
        internal readonly string m_id;

        /// <summary>
        /// Key entry token
        /// </summary>
        private readonly string m_token;

        /// <summary>
        /// Auth ID
        /// </summary>
        private readonly ushort m_authID;

        /// <summary>
        /// Policy ID
        /// </summary>
        private readonly ushort m_policyID;

        /// <summary>
        /// Is this a machine-bound license or not?
        /// </summary>
        private readonly bool m_machineBound;

        /// <summary>
        /// Features enabled
        /// </summary>
        private readonly LicensedFunctions m_allowedFunctions;

        /// <summary>
        /// License type
        /// </summary>
        private readonly LicenseTypes m_type;

        /// <summary>
        /// Expiry
        /// </summary>
        internal DateTime ExpiryDate;

        /// <summary>
        /// Start
        /// </summary>
        internal DateTime StartDate;

        /// <summary>
        /// License origin
        /// </summary>
        private readonly LicenseDetails m_origin;

        /// <summary>
        /// Description of where the license was found
        /// </summary>
        internal string Source;

        /// <summary>
        /// Decoded token (if ram-stored license)
        /// </summary>
        private readonly byte[] token;

        #endregion

        #region Public Static Fields

        internal static ushort ProtocolVersion = 127;

        #endregion

        #region Private Static Fields

        /// <summary>
        /// Number of license servers to pick from
        /// </summary>
        private static int s_serverCount = 3;

        /// <summary>
        /// The license server address
        /// </summary>
        private static string s_server = "http://LicenseServer.vendor.example/LicenseService.asmx";

        /// <summary>
        /// The expiry warning in days
        /// </summary>
        private static int s_expiryWarningDays = 14;

        /// <summary>
        /// The expiry wanring time
        /// </summary>
        private static TimeSpan s_expiryWarningPeriod = new TimeSpan(0, 1, 0);

        /// <summary>
        /// Timer for triggering callback
        /// </summary>
        private static readonly System.Threading.Timer s_timer = new System.Threading.Timer(CheckLicenseCallback);

        /// <summary>
        /// Dialog for specifying license from user interface
        /// </summary>
        private static LicenseDialog s_dialog;
 
        /// <summary>
        /// Handler for specifying license programatically
        /// </summary>
        private static RetrieveLicenseHandler s_rlic;

        /// <summary>
        /// Handler for storing license programatically
        /// </summary>
        private static StoreLicenseHandler m_slic;

               
        /// <summary>
        /// Currently active license
        /// </summary>
        private static DicomLicense s_cur;

        /// <summary>
        /// Proxy domain
        /// </summary>
        private static string proxyDomain;

        static string proxyPassword;

        static string proxyUsername;

        #endregion

        #region Private Ctor

        /// <summary>
        /// All fields come from the LicenseManager; origin only labels where the license was found.
        /// </summary>
        private DicomLicense(LicenseManager license, string origin)
        {
            license.ReadLicense(out m_id, out m_authID, out m_policyID,
                out m_token, out m_allowedFunctions, out m_type, out m_machineBound, out ExpiryDate, out StartDate, out m_origin, out token);
            Source = origin;
        }
        #endregion

        #region Public Functions

        /// <summary>
        /// Returns a summary of the license
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string str = "Type = " + LicenseType.ToString() + ", ";
            str += "Functions = " + AllowedFunctions.ToString() + ", ";
            str += "ID = " + AuthorisationID.ToString() + "," + LicenseID.ToString() + ", ";
            str += "Expiry = " + Expiry.ToShortDateString() + " " + Expiry.ToShortTimeString() + ", ";
            str += "Source = " + Source;
            return str;
        }

        #endregion

        #region Internal Functions

        /// <summary>
        /// Reads type, functions and dates again from the license source chosen by m_origin.
        /// m_origin must be Standard, Signing or Ram; any other value leaves reader null and the
        /// first reader call throws.
        /// </summary>
        internal void ReadDetails(out LicenseTypes type, out LicensedFunctions functions, out DateTime expiry, out DateTime start, out LicenseDetails origin)
        {
            LicenseManager reader = null;
            
            switch (m_origin)
            {
                case LicenseDetails.Standard:
                    reader = StandardLicense.Create(LicenseToken, string.Empty, true);
                    break;
                case LicenseDetails.Signing:
                    reader = new SignedLicense();
                    break;
                case LicenseDetails.Ram:
                    reader = new LicenseChecker(token);
                    break;
            }
            type = reader.LicenseType();
            functions = reader.Functions();
            start = reader.StartDate;
            expiry = reader.ExpiryDate;
            origin = m_origin;
        }

        #endregion

        #region Static Public Properties

        /// <summary>
        /// Delegate for the dialog
        /// </summary>
        public static LicenseDialog Dialog
        {
            // Creates the default dialog lazily under the type lock, so concurrent first reads
            // share one instance. The setter does not take the lock.
            get
            {
                lock (typeof(DicomLicense))
                {
                    if (s_dialog == null) { s_dialog = new LicenseDialog(); }
                    return s_dialog;
                }
            }
            set
            {
                s_dialog = value;
            }
        }

        /// <summary>
        /// Returns the number of license servers to consider
        /// </summary>
        public static int LicenseServerCount
        {
            get
            {
                return s_serverCount;
            }
            set
            {
                s_serverCount = value;
            }
        }

        /// <summary>
        /// The license server URL 
        /// </summary>
        public static string LicenseServer
        {
            get { return s_server; }
            set { s_server = value; }
        }

        /// <summary>
        /// Derives the n-th server name by inserting n+1 before the first '.' of LicenseServer. For
        /// example, "host.domain/x" with n = 0 becomes "host1.domain/x". When the count is not
        /// zero, LicenseServer must contain a '.', otherwise Substring throws.
        /// </summary>
        internal static string BuildServerName(int n)
        {
            if (LicenseServerCount == 0)
            {
                return LicenseServer;
            }
            else
            {
                int log = LicenseServer.IndexOf('.');
                return LicenseServer.Substring(0, log) + (n + 1).ToString() + LicenseServer.Substring(log);
            }
        }

        /// <summary>
        /// Specify the number of days before a license expiry warning is issued
        /// </summary>
        public static int ExpiryWarningDays
        {
            get { return s_expiryWarningDays; }
            set { s_expiryWarningDays = value; }
        }

        /// <summary>
        /// Returns a reference to the currently activate license
        /// </summary>
        /// <example>
        /// <code lang="C#">
        /// using WelroVo;
        /// 
        /// public class example
        /// {
        ///   public static void Main()
        ///   {
        ///     DicomLicense license = DicomLicense.CurrentLicense;
        /// 
        ///     if (!license.IsRamLicense)
        ///     {
        ///       Console.WriteLine("This license is not stored on RAM");
        ///       Console.WriteLine("Licensed functions are {0}",license.AllowedFunctions);
        ///       Console.WriteLine("Licensed to {0}",license.Expiry.ToLongDateString());
        ///     }
        ///   }
        /// }
        /// </code>
        /// </example>
        public static DicomLicense CurrentLicense
        {
            // Lazily picks the best valid license. If none is valid, s_cur stays null and every
            // read searches again.
            get
            {
                lock (typeof(DicomLicense))
                {
                    if (s_cur == null) { UpdateLicense(GetLicense()); }
                    return s_cur;
                }
            }
            // Setting runs UpdateLicense under the type lock, which also re-arms the expiry timer.
            set
            {
                lock (typeof(DicomLicense))
                {
                    UpdateLicense(value);
                }
            }
        }

        /// <summary>
        /// The time period before the expiry date that the warning callback will occur.
        /// </summary>
        public static TimeSpan ExpiryWarningPeriod
        {
            // Only read when a license becomes current. A change takes effect at the next
            // UpdateLicense, not for an already armed timer.
            get { return s_expiryWarningPeriod; }
            set { s_expiryWarningPeriod = value; }
        }

        /// <summary>
        /// Makes oLicense current and arms the expiry timer. s_cur is assigned first, so
        /// CheckLicenseCallback and CurrentLicense see the new license even if a later step throws.
        /// A null argument clears the current license.
        /// </summary>
        private static void UpdateLicense(DicomLicense oLicense)
        {
            TimeSpan expiry = new TimeSpan(0);

            string msg;

            DicomLicense newLicense = oLicense;

            s_cur = newLicense;

            if (newLicense != null)
            {
                Logger.Log(null, LogLevel.Debug, "Current License: " + ((newLicense != null) ? newLicense.ToString() : null));

                // Only machine-bound licenses report machine info. The lines are drained under the
                // list's lock, so each batch is sent once. Sending happens on a separate thread,
                // so the caller is not held up by network calls.
                if (newLicense.m_machineBound && Logger.machineInfoLines.Count > 0)
                {
                    lock (Logger.machineInfoLines)
                    {
                        msg = string.Join(string.Empty, Logger.machineInfoLines.ToArray());
                        Logger.machineInfoLines.Clear();
                    }
                    Thread thr = new Thread(new ParameterizedThreadStart(NotifyEvent));
                    thr.Start(msg);
                }

                // Timer delay = time to expiry minus the warning period. Example: expiry in 10
                // minutes with a 1-minute period gives 9 minutes.
                expiry = newLicense.Expiry - DateTime.Now - ExpiryWarningPeriod;
                // Already inside the warning window or past expiry: fire after half the warning
                // period instead. With the 1-minute default, that is 30 seconds.
                if (expiry.Ticks < 0)
                {
                    expiry = new System.TimeSpan(ExpiryWarningPeriod.Ticks / 2);
                }

                // System.Threading.Timer rejects due times above about 49.7 days (uint.MaxValue -
                // 1 ms). Delays of 48 days or more are not scheduled at all. A period of 0 makes
                // the timer fire once.
                if (expiry.Days < 48)
                {
                    s_timer.Change((long)expiry.TotalMilliseconds, 0);
                }
            }

            // LicenseChecker state is reset whenever the new license is not a RAM license,
            // including when it is cleared.
            if (newLicense == null || newLicense.m_origin != LicenseDetails.Ram)
            {
                LicenseChecker.Reset();
            }
        }
        #endregion

        #region Static Private Functions

        /// <summary>
        /// Sends machine info to each server in turn. It stops on success, on Refused, or after
        /// LicenseServerCount servers. At least one attempt is always made, even when the count is
        /// 0.
        /// </summary>
        private static void NotifyEvent(object state)
        {
            int srv = 0;
            StandardLicense.ActivationStatus stat = StandardLicense.ActivationStatus.Refused;
            string machineInfo = Convert.ToString(state);

            do
            {
                string URL = BuildServerName(srv);
                stat = StandardLicense.SendMachineInfo(machineInfo, ProxyUsername, ProxyPassword, ProxyDomain, URL);
                if (stat == StandardLicense.ActivationStatus.Success)
                {
                    return;
                }
                srv = srv + 1;
            } while (srv < LicenseServerCount && stat != StandardLicense.ActivationStatus.Refused);
        }

        /// <summary>
        /// Runs on a thread-pool thread when the timer fires. The span passed to handlers is
        /// negative once the expiry has passed.
        /// </summary>
        private static void CheckLicenseCallback(object state)
        {
            RaiseLicenseExpiration(CurrentLicense.Expiry - DateTime.Now);
        }

        /// <summary>
        /// Revokes an active license, returning any unused license time to the available pool.
        /// </summary>
        /// <returns>Returns the data describing the revoked license</returns>
        public byte[] Revoke()
        {
            // Only RAM licenses can be revoked; other origins throw before anything is changed.
            if (m_origin != LicenseDetails.Ram)
            {
                throw new DicomException(ErrorCodes.LicenseInvalid,"Only RAM license may be revoked");
            }

            // The token is signed and written before the current license is cleared, so the
            // returned bytes describe the revoked license.
            byte[] tkn = LicenseManager.SignAndWriteLicense(token);

            // Clears the active license. The next CurrentLicense read searches the installed
            // licenses again.
            UpdateLicense(null);

            return tkn;
        }
        
        /// <summary>
        /// Get a list of installed licences from the known locations.
        /// </summary>
        public static DicomLicense[] InstalledLicenses
        {
            get
            {
                List<DicomLicense> lics = new List<DicomLicense>();
                // Signing licenses take precedence. Standard and RAM licenses are only collected
                // when no signing license is found. Every read searches the sources again.
                lics.AddRange(GetInstalledLicenses(SignedLicense.GetPrimaryMachineId(), "Signing"));

                if (lics.Count == 0 )
                {
                    lics.AddRange(GetInstalledLicenses(StandardLicense.GetPrimaryMachineId(),  "Standard"));
                    lics.AddRange(GetInstalledLicenses(LicenseChecker.GetRamLicenses(), "Ephermeral"));
                }

                return lics.ToArray();
            }
        }

        /// <summary>
        /// Wraps each LicenseManager in a DicomLicense labelled with path; an empty source gives an
        /// empty list.
        /// </summary>
        private static IEnumerable<DicomLicense> GetInstalledLicenses(IEnumerable<LicenseManager> licenses,string path)
        {
            DicomLicense temp = null;
            List<DicomLicense> lics = new List<DicomLicense>();
            foreach (LicenseManager license in licenses)
            {
                temp = new DicomLicense(license, path);
                lics.Add(temp);
            }
            return lics;
        }

        /// <summary>
        /// The LINQ query is deferred, so the Expiry &gt;= Now filter is evaluated again, against
        /// the current time, each time the result is enumerated. That includes the logging loop
        /// here and the caller's enumeration. The installed array itself is read once per property
        /// access.
        /// </summary>
        private static IEnumerable<DicomLicense> ValidLicences
        {
            get
            {
                IEnumerable<DicomLicense> all;

                DicomLicense[] lics = InstalledLicenses;

                all = from dl in lics
                      where (dl.Expiry >= DateTime.Now)
                      select dl;

                foreach (DicomLicense dll in all)
                {
                    Logger.LogInfoLine("* Valid licence", string.Format("{0}, {1}, {2} {3} {4}", dll.AllowedFunctions, dll.Expiry, dll.AuthorisationID, dll.LicenseType,
                        (!string.IsNullOrEmpty(dll.LicenseToken) ? (" [" + dll.LicenseToken + "]") : string.Empty)));
                }

                return all;
            }
        }

        /// <summary>
        /// Returns a valid license, preferring newest licenses.
        /// </summary>
        public static DicomLicense GetLicense()
        {
            // Picks the latest expiry among licenses not yet expired; null when none is valid.
            return ValidLicences.OrderByDescending(dl => dl.Expiry).FirstOrDefault();
        }

        /// <summary>
        /// Returns a valid license with given functions
        /// </summary>
        /// <param name="Functions">Required functions</param>
        /// <returns></returns>
        public static DicomLicense GetLicense(LicensedFunctions Functions)
        {
            // Returns the first match in installed order, not the latest expiry. A license matches
            // only if it has every requested flag, so an empty Functions value matches any valid
            // license. Returns null when nothing matches.
            return (from dl in ValidLicences
                    where (dl.AllowedFunctions & Functions) == Functions
                    select dl).FirstOrDefault();
            
        }

        /// <summary>
        /// Gets a RAM license from the license server
        /// </summary>
        /// <param name="AuthorisationString">Id of the license to activate</param>
        /// <param name="CustomerInfo">Some other info you want recorded with the license</param>
        /// <param name="Result">Message indicating a successful key request</param>
        public static DicomLicense GetRamLicense(string AuthorisationString, string CustomerInfo, out string Result)
        {
            // Tries each server until one grants the license, one refuses, or the server count is
            // used up. Result is overwritten by each request's message. Returns null when no
            // server succeeded.
            StandardLicense.ActivationStatus status;
            byte[] rlic;
            int srv = 0;

            Result = "RAM License successfully obtained";

            do
            {
                status = StandardLicense.RequestRamLicense(AuthorisationString, CustomerInfo, MachineID, ProxyUsername, ProxyPassword, ProxyDomain, BuildServerName(srv), out rlic, out Result);
                if (status == StandardLicense.ActivationStatus.Success)
                {
                    // A granted RAM license also becomes the current license.
                    return AddRamLicense(rlic);
                }
                srv = srv + 1;
            } while (srv < LicenseServerCount && status != StandardLicense.ActivationStatus.Refused);

            return null;
        }

        /// <summary>
        /// Gets information about currently active licences
        /// </summary>
        /// <param name="LicenseKey">The license key.</param>
        /// <returns>
        /// A (possibly empty) list of active licenses
        /// or null if information not available (For example server is offline)
        /// </returns>
        public static List<RamLicenseInfo> GetActiveLicenses(string LicenseKey)
        {
            StandardLicense.ActivationStatus status;
            byte[] rai;
            int srv = 0;

            // Unlike the other server loops, Refused does not stop this one; every server is tried
            // until one succeeds.
            do
            {
                string URL = BuildServerName(srv);
                status = StandardLicense.RequestActiveLicenses(LicenseKey, ProxyUsername, ProxyPassword, ProxyDomain, URL, out rai);
                if (status == StandardLicense.ActivationStatus.Success)
                {
                    // A successful reply without data gives null, not an empty list.
                    if (rai == null)
                    {
                        return null;
                    }
                    // The reply bytes are read as ASCII XML holding a serialized
                    // List<RamLicenseInfo>.
                    return ((List<RamLicenseInfo>)(new XmlSerializer(typeof(List<RamLicenseInfo>)).Deserialize(new StringReader(Encoding.ASCII.GetString(rai))) as List<RamLicenseInfo>));
                }
                srv = srv + 1;
            } while (srv < LicenseServerCount);

            return null;
        }
        
        /// <summary>
        /// Finds and removes the only RAM license.
        /// </summary>
        /// <param name="result">Message indicating success/failure</param>
        public static void RemoveRamLicense(out string result)
        {
            StandardLicense.ActivationStatus status;
            int srv = 0;

            result = "";

            // Removal is requested for this machine's ID. The loop stops on success, on Refused,
            // or after LicenseServerCount servers.
            do
            {
                string machineId = MachineID;
                status = StandardLicense.RequestRamLicenseRemoval(ProxyUsername, ProxyPassword, ProxyDomain, BuildServerName(srv), machineId, out result);
                if (status == StandardLicense.ActivationStatus.Success)
                {
                    return;
                }
                srv = srv + 1;
            } while (srv < LicenseServerCount && status != StandardLicense.ActivationStatus.Refused);
        }

        /// <summary>
        /// Gets a reference to the web service 
        /// </summary>
        public static SoapHttpClientProtocol WebService
        {
            get{ return StandardLicense.GetService();}
        }
        
        /// <summary>
        /// Gets a license from the activation server.
        /// Using this method requires that you have access to the internet.
        /// </summary>
        /// <param name="AuthorisationString">Id of the license to activate</param>
        ///<param name="CustomerInfo1">Some other info you want recorded with the license</param>
        ///<param name="CustomerInfo2">Some other info you want recorded with the license</param>
        /// <param name="Result">Message indicating a successful activation</param>
        /// <example>
        /// <code lang="C#">
        /// using System;
        /// using WelroVo;
        /// 
        /// public class example
        /// {
        ///   public static void Main(string[] args)
        ///   {
        ///     if (!CheckAuthorisation())
        ///     {
        ///       string result;
        ///       try
        ///       {
        ///         DicomLicense.ActivateOnLine("A-SAMPLE-KEY","company","site",out result);
        ///       }
        ///       catch (DicomException e)
        ///       {
        ///         File.AppendAllText("ErrorFile.txt", "Failed to activate");
        ///       }
        ///     }
        ///   }
        /// }
        /// </code>
        /// </example>
        public static DicomLicense ActivateOnLine(string AuthorisationString, string CustomerInfo1, string CustomerInfo2, out string Result)
        {
            return ActivateLicense(AuthorisationString, string.Empty, CustomerInfo1, CustomerInfo2, out Result, ActivationMethod.Activate);
        }

        /// <summary>
        /// Reactivate a floating license on a different machine for which you have previously activated
        /// Using this method requires that you have access to the internet.
        /// </summary>
        /// <param name="AuthorisationString">AuthorisationString provided with your original license</param>
        /// <param name="OriginalLicense">License Token you were provided with above</param>
        /// <param name="CustomerInfo1">Some other info you want recorded with the license</param>
        /// <param name="CustomerInfo2">Some other info you want recorded with the license</param>
        /// <param name="Result">Message indicating a successful activation</param>
        public static DicomLicense ReactivateOnLine(string AuthorisationString, string OriginalLicense, string CustomerInfo1, string CustomerInfo2, out string Result)
        {
            // An empty or null original token is rejected before any server is contacted.
            if (string.IsNullOrEmpty(OriginalLicense))
            {
                throw new DicomException(ErrorCodes.LicenseInvalid, "OriginalLicense cannot be null");
            }
            
            return ActivateLicense(AuthorisationString, OriginalLicense, CustomerInfo1, CustomerInfo2, out Result, ActivationMethod.Reactivate);
        }

        /// <summary>
        /// Deactivates ALL  licenses which can be located.
        /// Using this method requires that you have access to the internet to inform the license server of the operation.
        /// </summary>
        /// <param name="CustomerInfo1">Some other info you want recorded with the license</param>
        /// <param name="CustomerInfo2">Some other info you want recorded with the license</param>
        public static string DeactivateOnline(string CustomerInfo1, string CustomerInfo2)
        {
            // With no installed licenses, returns at once and contacts no server.
            if (Enumerable.Count<DicomLicense>(InstalledLicenses) == 0)
            {
                return "No License Found";
            }

            int srv = 0;
            StandardLicense.ActivationStatus status = StandardLicense.ActivationStatus.Refused;
            List<string> old = new List<string>();
            DicomLicense[] lics = InstalledLicenses;

            // Local licenses are deleted before the server is told. They stay deleted even if
            // every server fails. Tokens are collected as they are, so RAM licenses add their
            // token value as returned by LicenseToken.
            for (int x = 0; x < lics.Length; x++)
            {
                DicomLicense tok = lics[x];
                string token = tok.LicenseToken;
                tok.Delete();
                old.Add(token);
            }

            // Stops on success, on Refused, or after LicenseServerCount servers. The message on
            // failure carries the last status.
            do
            {
                string URL = BuildServerName(srv);
                status = StandardLicense.RequestDeactivation(old, CustomerInfo1, CustomerInfo2, ProxyUsername, ProxyPassword, ProxyDomain, URL);
                if (status == StandardLicense.ActivationStatus.Success)
                {
                    return "All licenses have been successfully deactivated";
                }
                srv = srv + 1;
            } while (srv < LicenseServerCount && status != StandardLicense.ActivationStatus.Refused);

            return "Error de-activating liceanses - Status: " + status.ToString();
        }

        /// <summary>
        /// Shared by online activation and reactivation. AuthorisationString must not be null,
        /// because Trim is called on it.
        /// </summary>
        internal static DicomLicense ActivateLicense(string AuthorisationString, string LicenseToken, string CustomerInfo1, string CustomerInfo2, out string Result, ActivationMethod Flag)
        {
            int srv = 0;
            StandardLicense.ActivationStatus status;
            DicomLicense newLic = null;
            string originalLicenseToken = string.Empty;

            AuthorisationString = AuthorisationString.Trim();
            StandardLicense xx = StandardLicense.LogMessage(AuthorisationString);

            // When LogMessage returns a license for this string, that license is reused and no
            // server is contacted.
            if (xx != null)
            {
                Result = "Already activated using this Authorization String";
                newLic = new DicomLicense(xx, "Standard");
            }
            else
            {
                // Stops at the first server that returns a license, on Refused, or after
                // LicenseServerCount servers. A returned license counts as success whatever the
                // status.
                do
                {
                    string URL = BuildServerName(srv);
                    xx = StandardLicense.RequestActivation(AuthorisationString, LicenseToken, CustomerInfo1, CustomerInfo2, URL,
                        out Result, out originalLicenseToken, ProxyUsername, ProxyPassword, ProxyDomain, out status, Flag);
                    if (xx != null)
                    {
                        newLic = new DicomLicense(xx, "Standard");
                        break;
                    }
                    srv = srv + 1;
                } while (srv < LicenseServerCount && status != StandardLicense.ActivationStatus.Refused);
            }

            // Only a successful activation replaces the current license; on failure the current
            // one is kept.
            if (newLic != null)
            {
                CurrentLicense = newLic;
            }
            return newLic;
        }

        /// <exclude />
        public static string ProxyDomain
        {
            get
            {
                return proxyDomain;
            }
            set
            {
                proxyDomain = value;
            }
        }
        /// <exclude />
        public static string ProxyPassword
        {
            // Write-only from outside: callers can set the password but not read it back.
            private get
            {
                return proxyPassword;
            }
            set
            {
                proxyPassword = value;
            }
        }

        /// <exclude>
        /// </exclude>
        public static string ProxyUsername
        {
            get
            {
                return proxyUsername;
            }
            set
            {
                proxyUsername = value;
            }
        }
        /// <summary>
        /// Gets a license using an authorization string and token you have received in another way
        /// </summary>
        /// <param name="AuthorisationString">Id of the license to activate</param>
        /// <param name="LicenseToken">LicenseToken obtained by a call a web service on another machine</param>
        /// <param name="Result">Result string for recording diagnostics</param>
        public static DicomLicense ActivateOffLine(string AuthorisationString, string LicenseToken, out string Result)
        {
            DicomLicense newLic = null;
            StandardLicense license = null;

            // A null AuthorisationString throws here. A blank or whitespace-only string falls back
            // to the token itself as the lookup key.
            AuthorisationString = AuthorisationString.Trim();
            if (string.IsNullOrEmpty(AuthorisationString))
            {
                AuthorisationString = LicenseToken;
            }

            // An already-activated string reuses the stored license instead of activating the
            // token again.
            license = StandardLicense.LogMessage(AuthorisationString);
            if (license != null)
            {
                Result = "Already activated using this Authorization String";
                newLic = new DicomLicense(license, "Standard");
            }
            else
            {
                license = StandardLicense.ActivateWithToken(AuthorisationString, LicenseToken, out Result);
                if (license != null)
                {
                    newLic = new DicomLicense(license, "Standard");
                }
            }

            // The current license changes only when a license was obtained.
            if (newLic != null)
            {
                CurrentLicense = newLic;
            }
            return newLic;
        }

        /// <summary>
        /// Delete ALL installed licences.
        /// </summary>
        public static void DeleteAllLicenses()
        {
            // Works on both registry hives, the license file paths from LicenseManager, two fixed
            // locations under %ALLUSERSPROFILE%, and the machine ID list. It ends by clearing the
            // current license.
            StandardLicense.CreateLicenseKey(Registry.LocalMachine);
            StandardLicense.CreateLicenseKey(Registry.CurrentUser);
            List<string> paths = LicenseManager.GetLicenseFilePaths().ToList<string>();
            paths.AddRange(new string[]{ System.IO.Path.Combine(Environment.ExpandEnvironmentVariables("%ALLUSERSPROFILE%\\WelroVo"), "License.txt"),
                                         System.IO.Path.Combine(Environment.ExpandEnvironmentVariables("%ALLUSERSPROFILE%\\Application Data\\WelroVo"), "License.txt")
            });
            StandardLicense.TouchFiles(paths);
            StandardLicense.TouchFiles(StandardLicense.GetMachineIdList());
            UpdateLicense(null);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Determines if the license is a RAM license
        /// </summary>
        public bool IsRamLicense
        {
            get
            {
                return m_origin == LicenseDetails.Ram;
            }
        }

        #endregion

        #region Static Internal Functions

        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the null check and the
        /// call cannot leave it null.
        /// </summary>
        internal static void RaiseLicenseExpiration(TimeSpan t)
        {
            LicenseExpirationHandler handler = LicenseExpirationEvent;
            if (handler != null)
            {
                handler(t);
            }
        }

        /// <summary>
        /// Only RAM licenses can be refreshed. Returns true when an expiration handler replaced the
        /// current license while the zero span was being raised.
        /// </summary>
        internal static bool RefreshCurrentLicense()
        {
            if (CurrentLicense.m_origin != LicenseDetails.Ram)
            {
                return false;
            }

            // The lock is held while handlers run. Handlers on the same thread can still set
            // CurrentLicense because the lock is re-entrant, while other threads wait.
            lock (typeof(DicomLicense))
            {
                DicomLicense dlo = CurrentLicense;
                RaiseLicenseExpiration(new TimeSpan(0));
                return dlo != CurrentLicense;
            }
        }

        /// <summary>
        /// Gets a RAM key from the provied token, which can be adddded to the license manager 
        /// </summary>
        /// <param name="token">Token which has been created offline</param>
        /// <example>
        /// <code lang="C#">
        /// using System.IO;
        /// using WelroVo;
        /// 
        /// public class example
        /// {
        ///   public static void Main()
        ///   {
        ///     string tokenString="&lt;token&gt;";
        ///     byte[] bytes = System.Convert.FromBase64String(tokenString);
        ///     DicomLicense key = DicomLicense.AddRamLicense(bytes);
        ///     Console.WriteLine("RAM license added successfully");
        ///   }
        /// }
        /// </code>
        /// </example>
        public static DicomLicense AddRamLicense(byte[] token)
        {
            // When the token cannot be read, null is returned and the current license is left
            // unchanged.
            DicomLicense lic = null;
            LicenseChecker t = LicenseChecker.FromToken(token);

            if (t != null)
            {
                lic = new DicomLicense(t, "RAM");
                CurrentLicense = lic;
            }
            return lic;
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Deletes this license from the registry and the license files
        /// </summary>
        public void Delete()
        {
            // Removes this license's m_id values from both registry hives and rewrites every
            // license file. The current license is not cleared.
            StandardLicense.DeleteRegistryValues(Registry.LocalMachine, m_id);
            StandardLicense.DeleteRegistryValues(Registry.CurrentUser, m_id);
            List<string> paths = LicenseManager.GetLicenseFilePaths().ToList<string>();
            paths.AddRange(new string[]{ System.IO.Path.Combine(Environment.ExpandEnvironmentVariables("%ALLUSERSPROFILE%\\WelroVo"), "License.txt"),
                                         System.IO.Path.Combine(Environment.ExpandEnvironmentVariables("%ALLUSERSPROFILE%\\Application Data\\WelroVo"), "License.txt")
            });
            // Each file is rewritten by m_id, including the two fixed %ALLUSERSPROFILE% locations.
            foreach (string path in paths)
            {
                StandardLicense.RewriteLicenseFile(path, m_id);
            }
        }

        #endregion

        #region Public Output Properties

        /// <summary>
        /// Returns the token which refers to this license (or null if this license is RAM resident)
        /// </summary>
        public string LicenseToken
        {
            get
            {
                return this.m_token;
            }
        }

        /// <summary>
        /// The authorisation identifier for this license.
        /// </summary>
        public int AuthorisationID
        {
            // Widened from a ushort, so the value is always 0 to 65535.
            get
            {
                return this.m_authID;
            }
        }

        /// <summary>
        /// Returns the license ID
        /// </summary>
        public int LicenseID
        {
            // Backed by the policy ID read from the license, not by m_id.
            get
            {
                return this.m_policyID;
            }
        }

        /// <summary>
        /// The identifier for this machine. Send this string 
        /// with a request to activate your license.
        /// </summary>
        /// <example>
        /// <code lang="C#">
        /// using System;
        /// using WelroVo;
        /// 
        /// public class example
        /// {
        ///   public static void Main()
        ///   {
        ///      // Send DicomLicense.MachineID to receive an auth code.
        ///      string mid = DicomLicense.MachineID;
        ///   }
        /// }
        /// </code>
        /// </example>
        public static string MachineID
        {
            get
            {
                return LicenseManager.GetPrimaryMachineId();
            }
        }

        /// <summary>
        /// Get the functions allowed by this license
        /// </summary>
        public LicensedFunctions AllowedFunctions
        {
            get { return m_allowedFunctions; }
        }

        /// <summary>
        /// Get the type of license
        /// </summary>
        public LicenseTypes LicenseType
        {
            get { return m_type; }
        }

        /// <summary>
        /// Returns the expiry of this license
        /// </summary>
        public System.DateTime Expiry
        {
            get { return ExpiryDate; }
        }

        /// <summary>
        /// Returns the earlist validity of this license
        /// </summary>
        public System.DateTime Start
        {
            get { return StartDate; }
        }

        #endregion Public Output Properties

        /// <summary>
        /// exclude @hidden
        /// </summary>
        public class RamLicenseInfo
        {
            /// <summary>
            /// XmlSerializer needs the public settable properties and the implicit parameterless
            /// constructor to read GetActiveLicenses replies.
            /// </summary>
            private string _MachId;

            private DateTime _Start;

            private DateTime _End;

             public string MachineID
            {
                get
                {
                    return _MachId;
                }
                set
                {
                    _MachId = value;    
                }
            }

            public DateTime StartTime
            {
                get
                {
                    return _Start;
                }
                set
                {
                    _Start = value;
                }
            }

            public DateTime EndTime
            {
                get
                {
                    return _End;
                }
                set
                {
                    _End = value;
                }
            }
        }
    }
}
