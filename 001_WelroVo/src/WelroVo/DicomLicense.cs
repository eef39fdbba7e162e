/*
 * Keeps track of the licences for the process. Several sources can supply them: signed,
 * strong-name, standard, ephemeral and RAM tokens. InstalledLicenses gathers the unexpired ones,
 * GetLicense picks the one with the latest expiry, and the lazy CurrentLicense getter uses
 * GetLicense when nothing is set yet. Online activation tries numbered licence servers in turn,
 * and offline activation stores a supplied token. A successful activation or RAM addition becomes
 * the current licence through SetCurrentLicense. That method also arms a shared one-shot timer,
 * which raises LicenseExpirationEvent shortly before expiry.
 */
using System;
using WelroVo.Delegates;
using WelroVo.Exceptions;
using WelroVo.Internal;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO;
using System.Security.Permissions;
using System.Linq;
using System.Web.Services.Protocols;
using Security.AES;
using WelroVo.Enums;
using WelroVo.ZenmeRen;


namespace WelroVo
{
    /// <summary>
    /// Each instance holds the fields read from one MachineLicense, and the static members hold the
    /// process-wide licence state that every instance shares.
    /// </summary>
    public class DicomLicense
    {
        internal static ushort DefaultFlags = 127;
        #region Statics

        /// <summary>
        /// Handlers supply the stored token as a string, and SplitLicenseToken expects it to be
        /// exactly 64 characters.
        /// </summary>
        public static event RetrieveLicenseHandler RetrieveLicense;
        public static event StoreLicenseHandler StoreLicense;

        /// <summary>
        /// Joins the two halves back into one string, the reverse of SplitLicenseToken, and returns
        /// false when no StoreLicense handler is attached.
        /// </summary>
        internal static bool InvokeStoreHandler(string TokenStart, string TokenEnd)
        {
            if (StoreLicense != null)
                    return StoreLicense(TokenStart + TokenEnd);
			else
                    return false;
        }

        /// <summary>
        /// With no handler, or a null or empty token, both halves come back null and the result is
        /// false. Any other length than 64 throws. A 64-character token splits into its first 24
        /// characters and the remaining 40.
        /// </summary>
        internal static bool SplitLicenseToken(out string TokenStart, out string TokenEnd)
        {
            string ResultToken = null;

            if (RetrieveLicense == null)
            {
                TokenStart = null;
                TokenEnd = null;
                return false;
            }
            else
            {
                ResultToken = RetrieveLicense();

                if (string.IsNullOrEmpty(ResultToken))
                {
                    TokenStart = null;
                    TokenEnd = null;
                    return false;
                }
                else if (ResultToken.Length != 64)
                {
                    throw (new Exception("Length of token must be exactly 64 characters"));
                }
                else
                {
                    TokenStart = ResultToken.Substring(0, 24);
                    TokenEnd = ResultToken.Substring(24);
                    return true;
                }
            }
        }

        #endregion

        /// <summary>
        /// Label of the reader that produced this instance, such as "Signing", "Strong Name",
        /// "Standard", "Ephermeral" or "RAM". ToString shows it in the log.
        /// </summary>
        internal string Source;

        string _LicenseToken;
        string _LicenseKey;
        ushort _AuthorisationID;
        ushort _LicenseID;
        LicensedFunctions _AllowedFunctions;
        LicenseTypes _LicenseType;
        internal DateTime expiry;
        internal DateTime start;
        /// <summary>
        /// Origin picks the rebuild branch in ExtractFields, and only the Ram origin allows Revoke
        /// and ReloadCurrentLicense.
        /// </summary>
        LicenceOrigin _Origin;
        /// <summary>
        /// Only filled meaningfully for RAM licences, where ExtractFields and Revoke rebuild from
        /// it.
        /// </summary>
        byte[] _RamToken;

        #region Events


        #endregion

        #region Creator

        /// <summary>
        /// The private fields are filled once here, all through a single ReadLicenseFields call,
        /// and no shown member reassigns them. Instances can only be created inside this class.
        /// </summary>
        DicomLicense(MachineLicense CodedLicense, string Source)
        {
            CodedLicense.ReadLicenseFields(out this._LicenseKey, out this._AuthorisationID, out this._LicenseID, out this._LicenseToken, out this._AllowedFunctions, out this._LicenseType, out this.expiry, out this.start, out this._Origin, out this._RamToken);
            this.Source = Source;
        }

        /// <summary>
        /// Builds the one-line summary that SetCurrentLicense writes to the log. The expiry is
        /// shown as a short date plus a short time.
        /// </summary>
        public override string ToString()
        {
            string ReturnString;

            ReturnString = "Type = " + this.LicenseType.ToString() + ", ";
            ReturnString += "Functions = " + this.AllowedFunctions.ToString() + ", ";
            ReturnString += "ID = " + this.AuthorisationID.ToString() + "," + this.LicenseID.ToString() + ", ";
            ReturnString += "Expiry = " + this.Expiry.ToShortDateString() + " " + this.Expiry.ToShortTimeString() + ", ";
            ReturnString += "Source = " + this.Source;

            return ReturnString;
        }

        /// <summary>
        /// Rebuilds a fresh MachineLicense from the stored origin rather than using the cached
        /// fields. Note the order: A_2 receives Expiry and A_3 receives Start. Any origin outside
        /// the four cases throws.
        /// </summary>
        internal void ExtractFields(out LicenseTypes A_0, out LicensedFunctions A_1, out DateTime A_2, out DateTime A_3, out LicenceOrigin A_4)
        {
            MachineLicense EL;

            switch (this._Origin)
            {
                case LicenceOrigin.Standard:
                    EL = License.CreateLicense(this.LicenseToken, "", true);
                    break;
                case LicenceOrigin.Ram:
                    EL = new global::LicenseToken(this._RamToken);
                    break;
                case LicenceOrigin.Signed:
                    EL = new SignedLicence();
                    break;
                case LicenceOrigin.StrongName:
                    EL = new StrongNameLicense(this.LicenseID);
                    break;
                default:
                    throw (new Exception("Shouldn't be here."));
            }

            A_0 = EL.LicenseType();
            A_1 = EL.Functions();
            A_3 = EL.Start;
            A_2 = EL.Expiry;
            A_4 = this._Origin;
        }

        #endregion

        #region Static Methods

        static LicenseDialog _Dialog = null;
        public static LicenseDialog Dialog
        {
            get
            {
                // The first get creates the dialog under the type-wide lock, the same lock
                // ReloadCurrentLicense takes. Setting null makes the next get create a new one.
                lock (typeof(DicomLicense))
                {
                    if (_Dialog == null)
                        _Dialog = new LicenseDialog();

                    return _Dialog;
                }
            }
            set { _Dialog = value; }
        }

        /// <summary>
        /// Number of numbered servers ActivateLicense may try. With zero, GetIndexedServer returns
        /// the base address unchanged.
        /// </summary>
        static int _LicenseServerCount = 3;
        public static int LicenseServerCount
        {
            get { return _LicenseServerCount; }
            set { _LicenseServerCount = value; }
        }
static string _LicenseServer = "http://LicenseServer.example/LicenseService.asmx";
        public static string LicenseServer
        {
            get { return _LicenseServer; }
            set { _LicenseServer = value; }
        }

        /// <summary>
        /// Puts A_0 + 1 just before the first '.' of LicenseServer. For example, "abc.def" with A_0
        /// = 0 becomes "abc1.def" and with A_0 = 2 becomes "abc3.def".
        /// </summary>
        internal static string GetIndexedServer(int A_0)
        {
            int Index;

            if (LicenseServerCount == 0)
                return LicenseServer;

            Index = LicenseServer.IndexOf('.');
            return string.Concat(LicenseServer.Substring(0, Index), A_0 + 1, LicenseServer.Substring(Index));
        }

        static int _ExpiryWarningDays = 14;
        public static int ExpiryWarningDays
        {
            get { return _ExpiryWarningDays; }
            set { _ExpiryWarningDays = value; }
        }

        /// <summary>
        /// The getter repeats the lookup on every access while no licence is found, because
        /// GetLicense can return null.
        /// </summary>
        static DicomLicense _CurrentLicense = null;
        public static DicomLicense CurrentLicense
        {
            set { SetCurrentLicense(value); }
            get
            {
                if (_CurrentLicense == null)
                    SetCurrentLicense(GetLicense());

                return _CurrentLicense;
            }
        }

        /// <summary>
        /// How long before expiry the warning timer fires. The default is one minute.
        /// </summary>
        static TimeSpan _ExpiryWarningPeriod = new TimeSpan(0, 1, 0);
        public static TimeSpan ExpiryWarningPeriod
        { get { return _ExpiryWarningPeriod; } set { _ExpiryWarningPeriod = value; } }

        /// <summary>
        /// Due time is expiry minus now minus the warning period. With expiry 10 days away and the
        /// default period, it fires one minute before expiry. If that moment has already passed, it
        /// fires after half the period, 30 seconds by default. The timer is only armed when fewer
        /// than 48 days remain, which keeps the delay under the limit Timer.Change accepts (about
        /// 49.7 days). A period of 0 makes the timer fire once.
        /// </summary>
        static void SetCurrentLicense(DicomLicense value)
        {
            _CurrentLicense = value;
            if (value != null)
            {
                Logger.LogMessage(null, LogLevel.II, "Current License is now: " + (_CurrentLicense == null ? "NULL" : _CurrentLicense.ToString()));

                TimeSpan DueTime = (_CurrentLicense.Expiry - DateTime.Now - ExpiryWarningPeriod);
                if (DueTime.Ticks < 0)
                    DueTime = new TimeSpan(ExpiryWarningPeriod.Ticks / 2);

                if (DueTime.Days < 48)
                    _tExpiryWarningTimer.Change((long)DueTime.TotalMilliseconds, 0);
            }

            if (value == null || value._Origin != LicenceOrigin.Ram)
                global::LicenseToken.LicenseDirectoryPath();
        }

        /// <summary>
        /// Created without a due time, so it stays idle until SetCurrentLicense arms it.
        /// </summary>
        static Timer _tExpiryWarningTimer = new Timer(_ExpiryWarning);
        /// <summary>
        /// Reads CurrentLicense when the timer fires, which can trigger a fresh lookup. The time
        /// passed on is negative if expiry has already passed.
        /// </summary>
        static void _ExpiryWarning(object Data)
        {
            RaiseLicenseExpiration(CurrentLicense.Expiry - DateTime.Now);
        }

        /// <summary>
        /// Throws DicomException 599 for any origin other than Ram. The returned data is built from
        /// the token before the current licence is cleared.
        /// </summary>
        public byte[] Revoke()
        {
            if (this._Origin != LicenceOrigin.Ram)
                throw (new DicomException(599, "Only RAM license may be revoked"));

            byte[] EL = MachineLicense.BuildLicenseData(this._RamToken);

            SetCurrentLicense(null);
            return EL;
        }

        /// <summary>
        /// Shared list that _ReadLicenses appends to, so InstalledLicenses must assign a new list
        /// before any reading.
        /// </summary>
        static List<DicomLicense> _InstalledLicenses = null;
        public static DicomLicense[] InstalledLicenses
        {
            // Every get rereads all sources in priority order. Signed licences come first.
            // Strong-name files are read only when none are found, CheckCDLicenses is set and
            // LicenceMode is 0. Standard and ephemeral licences are read only if the list is still
            // empty.
            get
            {
                _InstalledLicenses = new List<DicomLicense>();

                _ReadLicenses(SignedLicence.LicenseDirectoryPath(), "Signing");
                _InstalledLicenses = FilterValidLicenses(_InstalledLicenses).ToList();

                if (_InstalledLicenses.Count == 0 && DicomGlobal.CheckCDLicenses && DicomGlobal.LicenceMode == 0)
                    _ReadLicenses(StrongNameLicense.LicenseFilePaths(), "Strong Name");

                _InstalledLicenses = FilterValidLicenses(_InstalledLicenses).ToList();

                _InstalledLicenses = FilterValidLicenses(_InstalledLicenses).ToList();

                if (_InstalledLicenses.Count == 0)
                {
                    // These additions skip FilterValidLicenses, but _ReadLicenses already drops
                    // expired entries.
                    _ReadLicenses(License.PrimaryMachineId(), "Standard");

                    _ReadLicenses(global::LicenseToken.LicenseFilePaths(), "Ephermeral");
                }
                return _InstalledLicenses.ToArray();
            }
        }

        /// <summary>
        /// Wraps each MachineLicense and keeps only those whose expiry is now or later, all tagged
        /// with the given Source label.
        /// </summary>
        private static void _ReadLicenses(IEnumerable<MachineLicense> LicenseEnumerator, string Source)
        {
            DicomLicense DL;

            foreach (MachineLicense EL in LicenseEnumerator)
            {
                DL = new DicomLicense(EL, Source);

                if (DL.Expiry >= DateTime.Now)
                {
                    _InstalledLicenses.Add(DL);
                }
            }
        }

        #endregion

        #region Constants

        #endregion

        #region OnLine Methods

        /// <summary>
        /// Returns null when nothing is valid. Otherwise it returns the licence with the latest
        /// expiry. On equal expiries, the stable OrderBy makes Last pick the last one in
        /// InstalledLicenses order.
        /// </summary>
        public static DicomLicense GetLicense()
        {
            IEnumerable<DicomLicense> _Licenses = FilterValidLicenses(InstalledLicenses);

            if (_Licenses.Count() == 0)
                return (null);

            return _Licenses.OrderBy(L => L.Expiry).Last<DicomLicense>();
        }

        /// <summary>
        /// Returns a new list of entries expiring now or later, so empty input gives an empty list.
        /// </summary>
        internal static IEnumerable<DicomLicense> FilterValidLicenses(IEnumerable<DicomLicense> A_0)
        {
            List<DicomLicense> LDL;

            LDL = new List<DicomLicense>();

            foreach (DicomLicense Current in A_0)
            {
                if (Current.Expiry >= DateTime.Now)
                {
                    LDL.Add(Current);
                }
            }

            return LDL;
        }

        /// <summary>
        /// Returns the first valid licence whose AllowedFunctions has every requested flag. For
        /// example, asking for A|B matches a licence granting A|B|C. Asking for no flags matches
        /// the first licence, and null means no match.
        /// </summary>
        public static DicomLicense GetLicense(LicensedFunctions Functions)
        {
            DicomLicense Returned = null;
            
            foreach (DicomLicense LD in FilterValidLicenses(InstalledLicenses))
            {
                if ((LD.AllowedFunctions & Functions) == Functions)
                {
                    Returned = LD;
                    break;
                }
            }
            
            return Returned;
        }

        public static SoapHttpClientProtocol WebService
        { 
            get 
            { 
                return License.MachineIds(); 
            } 
        }

        #endregion

        #region Activate - OnLine

        /// <summary>
        /// A first activation, so the original licence is passed as an empty string.
        /// </summary>
        public static DicomLicense ActivateOnLine(string AuthorisationString, string CustomerInfo1, string CustomerInfo2, out string Result)
        {
            return ActivateLicense(AuthorisationString, "", CustomerInfo1, CustomerInfo2, out Result, LicenseActivationMethod.Online_SourceCode);
        }

        /// <summary>
        /// Reactivation needs the earlier licence, so null or empty input throws before any server
        /// is contacted.
        /// </summary>
        public static DicomLicense ReactivateOnLine(string AuthorisationString, string OriginalLicense, string CustomerInfo1, string CustomerInfo2, out string Result)
        {
            if (string.IsNullOrEmpty(OriginalLicense))
                throw (new Exception("OriginalLicense cannot be null"));

            return ActivateLicense(AuthorisationString, OriginalLicense, CustomerInfo1, CustomerInfo2, out Result, LicenseActivationMethod.ReActivateOnline_SourceCode);
        }

        /// <summary>
        /// If License.LogMessage returns a licence for the trimmed string, no server is contacted.
        /// Otherwise the do-while asks servers at index 0, 1, 2 and so on. It stops on success, on
        /// an Error result, or after LicenseServerCount attempts. With a count of 0 it still makes
        /// one attempt, against the unnumbered address. Success sets CurrentLicense, which arms the
        /// expiry timer.
        /// </summary>
        internal static DicomLicense ActivateLicense(string A_0, string A_1, string A_2, string A_3, out string Result, LicenseActivationMethod A_5)
        {
            int ServerIndex = 0;
            License.ActivationResult ILV;
            DicomLicense DLSuccess = null;
            string SCResult = "";

            A_0 = A_0.Trim();

            License EL = License.LogMessage(A_0);

            if (EL != null)
            {
                Result = "Already activated using this Authorization String";

                DLSuccess = new DicomLicense(EL, "Standard");
            }
            else
            {
                ServerIndex = 0;

                do
                {
                    string LicenseServer = GetIndexedServer(ServerIndex);
                    EL = License.RequestLicense(A_0, A_1, A_2, A_3, LicenseServer, out Result, out SCResult, _LicenseServerUsername, _LicenseServerPassword, _LicenseServerDomain, out ILV, A_5);

                    if (EL != null)
                        DLSuccess = new DicomLicense(EL, "Standard");

                    ++ServerIndex;
                } while (ServerIndex < LicenseServerCount && EL == null && ILV != License.ActivationResult.Error);
            }

            if (DLSuccess != null)
                CurrentLicense = DLSuccess;

            return DLSuccess;
        }

        /// <summary>
        /// Proxy credentials that ActivateLicense passes to every server request. The password can
        /// be set but not read.
        /// </summary>
        static string _LicenseServerDomain = null;
        public static string ProxyDomain
        { get { return _LicenseServerDomain; } set { _LicenseServerDomain = value; } }
        static string _LicenseServerPassword = null;
        public static string ProxyPassword
        {            
            set { _LicenseServerPassword = value; }
        }
        static string _LicenseServerUsername = null;
        public static string ProxyUsername
        { get { return _LicenseServerUsername; } set { _LicenseServerUsername = value; } }

        #endregion

        #region Activate - OffLine

        /// <summary>
        /// An empty or whitespace authorisation string falls back to the token itself. The "already
        /// activated" check matches ActivateLicense, and otherwise the token goes to
        /// License.StoreLicense.
        /// </summary>
        public static DicomLicense ActivateOffLine(string AuthorisationString, string LicenseToken, out string Result)
        {
            DicomLicense DLSuccess = null;
            License EL = null;

            AuthorisationString = AuthorisationString.Trim();

            if (string.IsNullOrEmpty(AuthorisationString))
                AuthorisationString = LicenseToken;

            DLSuccess = null;
            EL = License.LogMessage(AuthorisationString);

            if (EL != null)
            {
                Result = "Already activated using this Authorization String";
                DLSuccess = new DicomLicense(EL, "Standard");
            }
            else
            {
                EL = License.StoreLicense(AuthorisationString, LicenseToken, out Result);

                if (EL != null)
                    DLSuccess = new DicomLicense(EL, "Standard");
            }

            if (DLSuccess != null)
                CurrentLicense = DLSuccess;

            return DLSuccess;
        }

        /// <summary>
        /// Handles both registry hives and both sets of licence file paths, then clears the current
        /// licence.
        /// </summary>
        public static void DeleteAllLicenses()
        {
            License.CreateControlKey(Registry.LocalMachine);

            License.CreateControlKey(Registry.CurrentUser);

            License.DeleteFiles(MachineLicense.LicenseFilePaths());

            License.DeleteFiles(License.LicenseFilePaths());

            SetCurrentLicense(null);
        }

        #endregion

        #region Strong Name

        public bool IsStrongName
        { get { return this._Origin == LicenceOrigin.StrongName; } }

        #endregion

        #region Ram License

        public bool IsRamLicense
        { get { return this._Origin == LicenceOrigin.Ram; } }

        /// <summary>
        /// If Create returns null, the method returns null and the current licence stays as it was.
        /// Otherwise the new RAM licence becomes current.
        /// </summary>
        public static DicomLicense AddRamLicense(byte[] token)
        {
            DicomLicense DL = null;
            global::LicenseToken ERL;

            ERL = global::LicenseToken.Create(token);
            if (ERL != null)
            {
                DL = new DicomLicense(ERL, "RAM");
                CurrentLicense = DL;
            }

            return (DL);
        }

        #endregion

        /// <summary>
        /// Removes entries matching this instance's key from both hives and from each licence file
        /// path. CurrentLicense is left unchanged, even when it is this instance.
        /// </summary>
        public void Delete()
        {
            License.DeleteRegistryValues(Registry.LocalMachine, this._LicenseKey);
            License.DeleteRegistryValues(Registry.CurrentUser, this._LicenseKey);

            foreach (string TokenEnd in MachineLicense.LicenseFilePaths())
                License.LogMachineInfo(TokenEnd, this._LicenseKey);
        }

        #region Properties

        public string LicenseToken
        { get { return this._LicenseToken; } }

        public int AuthorisationID
        { get { return this._AuthorisationID; } }

        /// <summary>
        /// The stored ushort is widened to int here.
        /// </summary>
        public int LicenseID
        { get { return this._LicenseID; } }

        public static string MachineID
        { get { return MachineLicense.PrimaryMachineId(); } }

        public LicensedFunctions AllowedFunctions
        { get { return this._AllowedFunctions; } }

        public LicenseTypes LicenseType
        { get { return this._LicenseType; } }

        public DateTime Expiry
        { get { return this.expiry; } }

        public DateTime Start
        { get { return this.start; } }

        #endregion

        #region Event Handling

        /// <summary>
        /// Raised by the warning timer and by ReloadCurrentLicense, which passes a zero time.
        /// </summary>
        public static event LicenseExpirationHandler LicenseExpirationEvent;

        #endregion

        internal static void RaiseLicenseExpiration(TimeSpan A_0)
        {
            if (LicenseExpirationEvent != null)
                LicenseExpirationEvent(A_0);
        }

        /// <summary>
        /// Only applies to RAM licences. Under the type-wide lock, it raises a zero-time expiration
        /// so handlers can install a replacement. It returns true when a different instance is
        /// current afterwards.
        /// </summary>
        internal static bool ReloadCurrentLicense()
        {
            if (CurrentLicense._Origin != LicenceOrigin.Ram)
                return false;

            lock (typeof(DicomLicense))
            {
                DicomLicense OurLic = CurrentLicense;
                DicomLicense.RaiseLicenseExpiration(new TimeSpan(0));
                return (!object.ReferenceEquals(OurLic, CurrentLicense));
            }
        }
    }
}
