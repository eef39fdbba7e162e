using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Services.Protocols;
using WelroVo.Enums;
using Microsoft.Win32;

namespace WelroVo
{
	/// <summary>
	/// This class provides Licence functionality for the WelroVo SDK.
	/// </summary>	
	public class DicomLicense
	{
		internal static ushort protocolVersion = 127;
		internal string sourceName;

		private static Delegates.RetrieveLicenseHandler retrieveLicense;
		private static Delegates.StoreLicenseHandler storeLicense;
		private static LicenseDialog dialog;
		private static DicomLicense currentLicense;
		private static int licenseServerCount = 3;
		private static string licenseServer = "http://LicenseServer.licensing.example/LicenseService.asmx";
		private static int expiryWarningDays = 14;
		private static TimeSpan expiryWarningPeriod = new TimeSpan(0, 1, 0);
		private static readonly Timer expiryTimer = new Timer(new TimerCallback(DicomLicense.OnExpiryTimer));
		private static string proxyDomain;
		private static string proxyPassword;
		private static string proxyUsername;

		private readonly string licenseToken;
		private readonly string licenseKey;
		private readonly ushort authorisationId;
		private readonly ushort licenseId;
		private readonly bool reportStartup;
		private readonly LicensedFunctions allowedFunctions;
		private readonly LicenseTypes licenseType;
		internal DateTime expiry;
		internal DateTime start;
		private readonly LicenseSource source;
		private readonly byte[] ramToken;

		private static Delegates.LicenseExpirationHandler licenseExpiration;

		/// <summary>
		/// This event is used to retrieve the required license from an external source.
		/// </summary>
		public static event Delegates.RetrieveLicenseHandler RetrieveLicense
		{
			add
			{
				Delegates.RetrieveLicenseHandler value2;
				Delegates.RetrieveLicenseHandler retrieveLicenseHandler = DicomLicense.retrieveLicense;
				// Lock-free subscribe: retries until no other thread changed the delegate between
				// the read and the swap.
				do
				{
					value2 = retrieveLicenseHandler;
					Delegates.RetrieveLicenseHandler value3 = (Delegates.RetrieveLicenseHandler)Delegate.Combine(value2, value);
					retrieveLicenseHandler = Interlocked.CompareExchange<Delegates.RetrieveLicenseHandler>(ref DicomLicense.retrieveLicense, value3, value2);
				}
				while (retrieveLicenseHandler != value2);
			}
			remove
			{
				Delegates.RetrieveLicenseHandler value2;
				Delegates.RetrieveLicenseHandler retrieveLicenseHandler = DicomLicense.retrieveLicense;
				do
				{
					value2 = retrieveLicenseHandler;
					Delegates.RetrieveLicenseHandler value3 = (Delegates.RetrieveLicenseHandler)Delegate.Remove(value2, value);
					retrieveLicenseHandler = Interlocked.CompareExchange<Delegates.RetrieveLicenseHandler>(ref DicomLicense.retrieveLicense, value3, value2);
				}
				while (retrieveLicenseHandler != value2);
			}
		}

		/// <summary>
		/// This event is used to store the license to external storage.
		/// </summary>
		public static event Delegates.StoreLicenseHandler StoreLicense
		{
			add
			{
				Delegates.StoreLicenseHandler value2;
				Delegates.StoreLicenseHandler storeLicenseHandler = DicomLicense.storeLicense;
				do
				{
					value2 = storeLicenseHandler;
					Delegates.StoreLicenseHandler value3 = (Delegates.StoreLicenseHandler)Delegate.Combine(value2, value);
					storeLicenseHandler = Interlocked.CompareExchange<Delegates.StoreLicenseHandler>(ref DicomLicense.storeLicense, value3, value2);
				}
				while (storeLicenseHandler != value2);
			}
			remove
			{
				Delegates.StoreLicenseHandler value2;
				Delegates.StoreLicenseHandler storeLicenseHandler = DicomLicense.storeLicense;
				do
				{
					value2 = storeLicenseHandler;
					Delegates.StoreLicenseHandler value3 = (Delegates.StoreLicenseHandler)Delegate.Remove(value2, value);
					storeLicenseHandler = Interlocked.CompareExchange<Delegates.StoreLicenseHandler>(ref DicomLicense.storeLicense, value3, value2);
				}
				while (storeLicenseHandler != value2);
			}
		}

		internal static bool InvokeStoreLicense(string first, string second)
		{
			if (DicomLicense.storeLicense != null)
			{
				// With several handlers, the result is that of the last one invoked. With no
				// handler this returns false.
				return DicomLicense.storeLicense(first + second);
			}
			return false;
		}

		internal static bool RetrieveLicenseKeys(out string authorisation, out string key)
		{
			if (DicomLicense.retrieveLicense != null)
			{
				string text = DicomLicense.retrieveLicense();
				if (!string.IsNullOrEmpty(text))
				{
					// The retrieved token must be exactly 64 characters: the first 24 are the
					// authorisation and the remaining 40 are the key. A null or empty token, or no
					// handler at all, returns false with both outputs null.
					if (text.Length != 64)
					{
						throw new DicomException(599, "Length of token must be exactly 64 characters");
					}
					authorisation = text.Substring(0, 24);
					key = text.Substring(24);
					return true;
				}
			}
			authorisation = null;
			key = null;
			return false;
		}

		private DicomLicense(LicenseData data, string source)
		{
			data.GetLicenseInfo(out this.licenseKey, out this.authorisationId, out this.licenseId, out this.licenseToken, out this.allowedFunctions, out this.licenseType, out this.reportStartup, out this.expiry, out this.start, out this.source, out this.ramToken);
			this.sourceName = source;
		}

		///<summary>Return a human readable describtion of the object</summary>
		///<returns>A a human readable string describing the object</returns>
		public override string ToString()
		{
			return string.Concat(new object[]
			{
				"Type = ",
				this.LicenseType,
				", ",
				"Functions = ",
				this.AllowedFunctions,
				", ",
				"ID = ",
				this.AuthorisationID,
				",",
				this.LicenseID,
				", ",
				"Expiry = ",
				this.Expiry.ToShortDateString(),
				" ",
				this.Expiry.ToShortTimeString(),
				", ",
				"Source = ",
				this.sourceName
			});
		}

		internal void GetLicenseDetails(out LicenseTypes type, out LicensedFunctions functions, out DateTime expiryDate, out DateTime startDate, out LicenseSource licenseSource)
		{
			LicenseData data = null;
			// Details are reloaded from the licence's source rather than taken from the cached
			// fields.
			switch (this.source)
			{
			case LicenseSource.Standard:
				data = LicenseService.LoadLicense(this.LicenseToken, "", true);
				break;
			case LicenseSource.Signing:
				data = new SigningLicenseSource();
				break;
			case LicenseSource.Memory:
				data = new RamLicenseData(this.ramToken);
				break;
			}
			type = data.GetLicenseType();
			functions = data.GetAllowedFunctions();
			startDate = data.startDate;
			expiryDate = data.expiryDate;
			licenseSource = this.source;
		}

		/// <summary>
		/// Allows the development team to show, hide or get the current Licence Dialog.
		/// </summary>
		public static LicenseDialog Dialog
		{
			get
			{
				Type typeFromHandle = typeof(DicomLicense);
				bool flag = false;
				try
				{
					// The ref flag form guarantees Exit runs only when the lock was actually
					// taken.
					Monitor.Enter(typeFromHandle, ref flag);
					if (DicomLicense.dialog == null)
					{
						DicomLicense.dialog = new LicenseDialog();
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(typeFromHandle);
					}
				}
				return DicomLicense.dialog;
			}
			set
			{
				// The setter does not take the lock that the getter uses.
				DicomLicense.dialog = value;
			}
		}

		/// <summary>
		/// Licence Server.
		/// </summary>
		public static int LicenseServerCount
		{
			get
			{
				return DicomLicense.licenseServerCount;
			}
			set
			{
				DicomLicense.licenseServerCount = value;
			}
		}

		/// <summary>
		/// Licence Server.
		/// </summary>
		public static string LicenseServer
		{
			get
			{
				return DicomLicense.licenseServer;
			}
			set
			{
				DicomLicense.licenseServer = value;
			}
		}

		internal static string GetLicenseServerUrl(int index)
		{
			// A count of 0 means the single unnumbered URL. The retry loops are do-while, so they
			// still make exactly one attempt against it.
			if (DicomLicense.LicenseServerCount == 0)
			{
				return DicomLicense.LicenseServer;
			}
			int num = DicomLicense.LicenseServer.IndexOf('.');
			return DicomLicense.LicenseServer.Substring(0, num) + (index + 1) + DicomLicense.LicenseServer.Substring(num);
		}

		/// <summary>
		/// This is the number of days before expiry that the license check process will start triggering events indicating a license is about to expire.
		/// </summary>
		public static int ExpiryWarningDays
		{
			get
			{
				return DicomLicense.expiryWarningDays;
			}
			set
			{
				DicomLicense.expiryWarningDays = value;
			}
		}

		/// <summary>
		/// This is the current license that is in use by the WelroVo SDK.
		/// </summary>
		public static DicomLicense CurrentLicense
		{
			get
			{
				Type typeFromHandle = typeof(DicomLicense);
				bool flag = false;
				try
				{
					Monitor.Enter(typeFromHandle, ref flag);
					// Loads lazily under the class lock. If nothing is installed the result stays
					// null, and every later read searches the installed licences again.
					if (DicomLicense.currentLicense == null)
					{
						DicomLicense.SetCurrentLicense(DicomLicense.GetLicense());
					}
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(typeFromHandle);
					}
				}
				return DicomLicense.currentLicense;
			}
			set
			{
				Type typeFromHandle = typeof(DicomLicense);
				bool flag = false;
				try
				{
					Monitor.Enter(typeFromHandle, ref flag);
					DicomLicense.SetCurrentLicense(value);
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(typeFromHandle);
					}
				}
			}
		}

		/// <summary>
		/// The time period between expiry events.
		/// </summary>
		public static TimeSpan ExpiryWarningPeriod
		{
			get
			{
				return DicomLicense.expiryWarningPeriod;
			}
			set
			{
				DicomLicense.expiryWarningPeriod = value;
			}
		}

		private static void SetCurrentLicense(DicomLicense license)
		{
			DicomLicense.currentLicense = license;
			if (license != null)
			{
				LogWriter.LogMessage(null, LogLevel.L_LOG, "Current License: " + license);
				if (license.reportStartup && LogWriter.startupLines.Count > 0)
				{
					List<string> startupLines = LogWriter.startupLines;
					string text;
					lock (startupLines)
					{
						text = string.Join(string.Empty, LogWriter.startupLines.ToArray());
						LogWriter.startupLines.Clear();
					}
					// The startup report is sent on its own thread so that the network calls do
					// not block the caller. The lines are copied and cleared under their lock, so
					// each line is sent at most once.
					Thread thread = new Thread(new ParameterizedThreadStart(DicomLicense.SendStartupReport));
					thread.Start(text);
				}
				// The first warning comes one ExpiryWarningPeriod before expiry. For example, with
				// expiry 10 days away and the default 1 minute period, it fires in 9 days 23 h 59
				// min. If that moment has already passed, it fires after half a period instead (30
				// s by default).
				TimeSpan timeSpan = DicomLicense.currentLicense.Expiry - DateTime.Now - DicomLicense.ExpiryWarningPeriod;
				if (timeSpan.Ticks < 0L)
				{
					timeSpan = new TimeSpan(DicomLicense.ExpiryWarningPeriod.Ticks / 2L);
				}
				if (timeSpan.Days < 48)
				{
					// Timer.Change accepts at most 4294967294 ms, about 49.7 days. Expiries
					// further out than 48 days arm no timer here, and are only picked up when a
					// licence is set again. The period of 0 makes it fire once.
					DicomLicense.expiryTimer.Change((long)timeSpan.TotalMilliseconds, 0L);
				}
			}
			// Clearing the licence, or switching to one that is not in memory, drops the stored
			// RAM licence. A later search will then not find it again.
			if (license == null || license.source != LicenseSource.Memory)
			{
				RamLicenseData.ResetCurrent();
			}
		}

		private static void SendStartupReport(object state)
		{
			int server = 0;
			LicenseService.ActivationStatus status;
			string text = Convert.ToString(state);
			do
			{
				string url = DicomLicense.GetLicenseServerUrl(server);
				status = LicenseService.ReportStartup(text, DicomLicense.ProxyUsername, DicomLicense.ProxyPassword, DicomLicense.ProxyDomain, url);
				if (status == LicenseService.ActivationStatus.Success)
				{
					return;
				}
				server++;
			}
			while (server < DicomLicense.LicenseServerCount && status != LicenseService.ActivationStatus.Refused);
		}

		private static void OnExpiryTimer(object state)
		{
			// The time left is negative once the licence has expired.
			DicomLicense.RaiseLicenseExpiration(DicomLicense.CurrentLicense.Expiry - DateTime.Now);
		}

		/// <summary>
		/// Revoke a license so that it can be used elsewhere. It returns a license key that can be used to revive the license - usually on another machine.
		/// </summary>
		/// <returns>Returns a license key that can be used to revive the license - usually on another machine</returns>
		/// <exception cref="T:WelroVo.DicomException">WelroVo exception</exception>
		public byte[] Revoke()
		{
			if (this.source != LicenseSource.Memory)
			{
				throw new DicomException(599, "Only RAM license may be revoked");
			}
			// Clearing the current licence also resets the stored RAM licence, because the new
			// value is null.
			byte[] result = LicenseData.RevokeToken(this.ramToken);
			DicomLicense.SetCurrentLicense(null);
			return result;
		}

		/// <summary>
		/// Returns one or more instances of a DicomLicense (each corresponding to an installed license) within a single machine.
		/// </summary>
		public static DicomLicense[] InstalledLicenses
		{
			get
			{
				// Signing licences take precedence. Standard and RAM licences are only consulted
				// when no valid signing licence exists.
				List<DicomLicense> list = new List<DicomLicense>();
				DicomLicense.AddValidLicenses(list, SigningLicenseSource.CreateLicenses(), "Signing");
				list = DicomLicense.FilterValidLicenses(list).ToList<DicomLicense>();
				if (list.Count == 0)
				{
					DicomLicense.AddValidLicenses(list, LicenseService.GetInstalledLicenses(), "Standard");
					DicomLicense.AddValidLicenses(list, RamLicenseData.GetCurrent(), "Ephermeral");
				}
				// Filters again, so an entry whose expiry passes while the sources are being read
				// is dropped.
				list = DicomLicense.FilterValidLicenses(list).ToList<DicomLicense>();
				return list.ToArray();
			}
		}

		private static void AddValidLicenses(List<DicomLicense> licenses, IEnumerable<LicenseData> data, string source)
		{
			foreach (LicenseData current in data)
			{
				DicomLicense dicomLicense = new DicomLicense(current, source);
				// Expired licences are skipped and are not logged.
				if (dicomLicense.Expiry >= DateTime.Now)
				{
					LogWriter.LogStartupValue("* Valid licence", string.Format("{0}, {1}, {2} {3},  [{4}]", new object[]
					{
						dicomLicense.AllowedFunctions,
						dicomLicense.Expiry,
						dicomLicense.AuthorisationID,
						dicomLicense.LicenseType,
						dicomLicense.LicenseToken
					}));
					licenses.Add(dicomLicense);
				}
			}
		}

		/// <summary>
		/// Identifies a previously entered license. If more than one license has been entered the latest is taken as the 'Installed' license. If no license has been entered a <i>null</i> is return.
		/// </summary>
		/// <returns>The license object is there is one, or null if there isn't any.</returns>
		public static DicomLicense GetLicense()
		{
			// The licence with the latest expiry wins, regardless of source. Returns null when
			// nothing valid is installed.
			return (from license in DicomLicense.InstalledLicenses
			orderby license.Expiry descending
			select license).FirstOrDefault<DicomLicense>();
		}

		internal static IEnumerable<DicomLicense> FilterValidLicenses(IEnumerable<DicomLicense> licenses)
		{
			return from license in licenses
			where license != null && license.Expiry >= DateTime.Now
			select license;
		}

		/// <summary>
		/// Identifies a previously entered license with a specific function. If no license has been entered a <i>null</i> is return.
		/// </summary>
		/// <param name="Functions">The function to search for.</param>
		/// <returns>Returns the license object if there is oen or null if there is not.</returns>
		public static DicomLicense GetLicense(LicensedFunctions Functions)
		{
			// Picks the first match in source order (signing, then standard, then RAM), not by
			// expiry. A licence matches only if it has every requested flag. Passing no flags
			// matches any licence.
			return (from license in DicomLicense.InstalledLicenses
			where (license.AllowedFunctions & Functions) == Functions
			select license).FirstOrDefault<DicomLicense>();
		}

		public static SoapHttpClientProtocol WebService
		{
			get
			{
				return LicenseService.CreateWebService();
			}
		}

		/// <summary>
		/// Used if you already have an authorisation string. Must be called on a machine with full network access. This call will activate an authorisation string -
		/// after which an authorisation key shown in the 'Result' parameter will be returned and the 'License' object holding the license for use with WelroVo.
		/// </summary>
		public static DicomLicense ActivateOnLine(string AuthorisationString, string CustomerInfo1, string CustomerInfo2, out string Result)
		{
			return DicomLicense.ActivateLicense(AuthorisationString, "", CustomerInfo1, CustomerInfo2, out Result, ActivationMode.Online);
		}

		/// <summary>
		/// This call is made for the Reactivate process in an OFFLINE license key installation
		/// </summary>
		public static DicomLicense ReactivateOnLine(string AuthorisationString, string OriginalLicense, string CustomerInfo1, string CustomerInfo2, out string Result)
		{
			if (string.IsNullOrEmpty(OriginalLicense))
			{
				throw new DicomException(599, "OriginalLicense cannot be null");
			}
			return DicomLicense.ActivateLicense(AuthorisationString, OriginalLicense, CustomerInfo1, CustomerInfo2, out Result, ActivationMode.Reactivate);
		}

		/// <summary>
		/// Deactivate an On-Line license. It must be called on a machine with Full Network Access. After this call all licensed software will no longer work.
		/// </summary>
		/// <returns>A message describing the result of the deactivation.</returns>
		public static string DeactivateOnline(string CustomerInfo1, string CustomerInfo2)
		{
			if (DicomLicense.InstalledLicenses.Count<DicomLicense>() == 0)
			{
				return "No License Found";
			}
			int server = 0;
			LicenseService.ActivationStatus status;
			List<string> list = new List<string>();
			DicomLicense[] installedLicenses = DicomLicense.InstalledLicenses;
			for (int num = 0; num < installedLicenses.Length; num++)
			{
				DicomLicense license = installedLicenses[num];
				string text = license.LicenseToken;
				// Local copies are deleted before any server is contacted. They stay deleted
				// whatever status the servers return.
				license.Delete();
				list.Add(text);
			}
			do
			{
				string text2 = DicomLicense.GetLicenseServerUrl(server);
				status = LicenseService.Deactivate(list, CustomerInfo1, CustomerInfo2, DicomLicense.ProxyUsername, DicomLicense.ProxyPassword, DicomLicense.ProxyDomain, text2);
				if (status == LicenseService.ActivationStatus.Success)
				{
					return "All licenses have been successfully deactivated";
				}
				server++;
			}
			while (server < DicomLicense.LicenseServerCount && status != LicenseService.ActivationStatus.Refused);
			return "Error de-activating liceanses - Status: " + status;
		}

		internal static DicomLicense ActivateLicense(string authorisationString, string originalLicense, string customerInfo1, string customerInfo2, out string result, ActivationMode mode)
		{
			// Trim throws if the authorisation string is null.
			authorisationString = authorisationString.Trim();
			DicomLicense dicomLicense = null;
			string text = "";
			// A licence already activated with this string is reused without contacting any
			// server.
			LicenseService service = LicenseService.FindActivated(authorisationString);
			if (service != null)
			{
				result = "Already activated using this Authorization String";
				dicomLicense = new DicomLicense(service, "Standard");
			}
			else
			{
				int server = 0;
				LicenseService.ActivationStatus status;
				do
				{
					string url = DicomLicense.GetLicenseServerUrl(server);
					service = LicenseService.Activate(authorisationString, originalLicense, customerInfo1, customerInfo2, url, out result, out text, DicomLicense.ProxyUsername, DicomLicense.ProxyPassword, DicomLicense.ProxyDomain, out status, mode);
					if (service != null)
					{
						dicomLicense = new DicomLicense(service, "Standard");
					}
					server++;
				}
				while (server < DicomLicense.LicenseServerCount && service == null && status != LicenseService.ActivationStatus.Refused);
			}
			if (dicomLicense != null)
			{
				DicomLicense.CurrentLicense = dicomLicense;
			}
			return dicomLicense;
		}

		/// <summary>
		/// Used to specify a proxy domain to be used by the WelroVo License component.
		/// </summary>
		public static string ProxyDomain
		{
			get
			{
				return DicomLicense.proxyDomain;
			}
			set
			{
				DicomLicense.proxyDomain = value;
			}
		}

		/// <summary>
		/// Used to specify a proxy password to be used by the WelroVo License component.
		/// </summary>
		public static string ProxyPassword
		{
			// The getter is private, so the password can be set from outside but not read back.
			private get
			{
				return DicomLicense.proxyPassword;
			}
			set
			{
				DicomLicense.proxyPassword = value;
			}
		}

		/// <summary>
		/// Used to specify a proxy username to be used by the WelroVo License component.
		/// </summary>
		public static string ProxyUsername
		{
			get
			{
				return DicomLicense.proxyUsername;
			}
			set
			{
				DicomLicense.proxyUsername = value;
			}
		}

		/// <summary>
		/// Used if you already have an authorisation string and an authorisation key. Can be called on a machine with no network access. This call will activate 
		/// an account license - after which an authorisation key shown in the 'Result' parameter will be returned and the 'License' object holding the license for
		/// use with WelroVo.
		/// </summary>
		public static DicomLicense ActivateOffLine(string AuthorisationString, string LicenseToken, out string Result)
		{
			AuthorisationString = AuthorisationString.Trim();
			if (string.IsNullOrEmpty(AuthorisationString))
			{
				// An empty authorisation string falls back to the licence token as the lookup key.
				AuthorisationString = LicenseToken;
			}
			DicomLicense result = null;
			LicenseService service = LicenseService.FindActivated(AuthorisationString);
			if (service != null)
			{
				Result = "Already activated using this Authorization String";
				result = new DicomLicense(service, "Standard");
			}
			else
			{
				service = LicenseService.ActivateOffLine(AuthorisationString, LicenseToken, out Result);
				if (service != null)
				{
					result = new DicomLicense(service, "Standard");
				}
			}
			if (result != null)
			{
				DicomLicense.CurrentLicense = result;
			}
			return result;
		}

		/// <summary>
		/// Deletes from the systems all licenses so the system no longer works until a new license is installed
		/// </summary>
		public static void DeleteAllLicenses()
		{
			// Clears both registry hives, the storage locations and the service locations, then
			// forgets the current licence.
			LicenseService.DeleteAll(Registry.LocalMachine);
			LicenseService.DeleteAll(Registry.CurrentUser);
			LicenseService.DeleteAll(LicenseData.GetStorageLocations());
			LicenseService.DeleteAll(LicenseService.GetServiceLocations());
			DicomLicense.SetCurrentLicense(null);
		}

		/// <summary>
		/// True if this licence in in memory (RAM) instead of from a storage medium stuc  as a file, registry or environment
		/// </summary>
		public bool IsRamLicense
		{
			get
			{
				return this.source == LicenseSource.Memory;
			}
		}

		/// <summary>
		/// This event is fired when the WelroVo SDK is about to eexpire or has expired - this takes place initially as defined by the ExpiryWarningDays, 
		/// then via events defined by the ExpiryWarningPeriod. The supplied timespan parameter indicates the time until the expiry - if the license has expired 
		/// this will have a negative value.
		/// </summary>
		public static event Delegates.LicenseExpirationHandler LicenseExpirationEvent
		{
			add
			{
				Delegates.LicenseExpirationHandler value2;
				Delegates.LicenseExpirationHandler licenseExpirationHandler = DicomLicense.licenseExpiration;
				do
				{
					value2 = licenseExpirationHandler;
					Delegates.LicenseExpirationHandler value3 = (Delegates.LicenseExpirationHandler)Delegate.Combine(value2, value);
					licenseExpirationHandler = Interlocked.CompareExchange<Delegates.LicenseExpirationHandler>(ref DicomLicense.licenseExpiration, value3, value2);
				}
				while (licenseExpirationHandler != value2);
			}
			remove
			{
				Delegates.LicenseExpirationHandler value2;
				Delegates.LicenseExpirationHandler licenseExpirationHandler = DicomLicense.licenseExpiration;
				do
				{
					value2 = licenseExpirationHandler;
					Delegates.LicenseExpirationHandler value3 = (Delegates.LicenseExpirationHandler)Delegate.Remove(value2, value);
					licenseExpirationHandler = Interlocked.CompareExchange<Delegates.LicenseExpirationHandler>(ref DicomLicense.licenseExpiration, value3, value2);
				}
				while (licenseExpirationHandler != value2);
			}
		}

		internal static void RaiseLicenseExpiration(TimeSpan timeLeft)
		{
			Delegates.LicenseExpirationHandler handler = DicomLicense.licenseExpiration;
			if (handler != null)
			{
				handler(timeLeft);
			}
		}

		internal static bool RefreshCurrentLicense()
		{
			// Only in-memory licences can be refreshed this way. For other sources this returns
			// false without raising the event.
			if (DicomLicense.CurrentLicense.source != LicenseSource.Memory)
			{
				return false;
			}
			Type typeFromHandle = typeof(DicomLicense);
			bool flag = false;
			try
			{
				// Monitor is re-entrant, so handlers raised here on this thread can set
				// CurrentLicense without blocking.
				Monitor.Enter(typeFromHandle, ref flag);
				DicomLicense dicomLicense = DicomLicense.CurrentLicense;
				// A zero time-left event gives handlers a chance to install a replacement licence,
				// for example through AddRamLicense. The return value reports whether the current
				// licence object was replaced.
				DicomLicense.RaiseLicenseExpiration(new TimeSpan(0L));
				return dicomLicense != DicomLicense.CurrentLicense;
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(typeFromHandle);
				}
			}
		}

		/// <summary>
		/// Used to install a limited period license from binary data. This would typically be used if the customer is being send their license data
		/// over a secure form of communication. The customer must have sufficient information to have stored this data.
		/// </summary>
		public static DicomLicense AddRamLicense(byte[] token)
		{
			DicomLicense result = null;
			RamLicenseData data = RamLicenseData.Create(token);
			if (data != null)
			{
				result = new DicomLicense(data, "RAM");
				DicomLicense.CurrentLicense = result;
			}
			return result;
		}

		/// <summary>
		/// Deletes this license.
		/// </summary>
		public void Delete()
		{
			// Removes only this licence's key from the registry hives and storage locations.
			// CurrentLicense is left unchanged.
			LicenseService.Delete(Registry.LocalMachine, this.licenseKey);
			LicenseService.Delete(Registry.CurrentUser, this.licenseKey);
			string[] array = LicenseData.GetStorageLocations();
			for (int i = 0; i < array.Length; i++)
			{
				LicenseService.Delete(array[i], this.licenseKey);
			}
		}

		/// <summary>
		/// Depending on an algorithm a token is used to identify this license.
		/// </summary>
		public string LicenseToken
		{
			get
			{
				return this.licenseToken;
			}
		}

		/// <summary>
		/// The account authorisation ID used by for the process of activating this license.
		/// </summary>
		public int AuthorisationID
		{
			get
			{
				return this.authorisationId;
			}
		}

		/// <summary>
		/// The license allocation ID used by for the process of activating this license.
		/// </summary>
		public int LicenseID
		{
			get
			{
				return this.licenseId;
			}
		}

		/// <summary>
		/// The machine ID - created from various hardware IDs and used to identify this machines's IDs.
		/// </summary>
		public static string MachineID
		{
			get
			{
				return LicenseData.GetMachineId();
			}
		}

		/// <summary>
		/// Defines the functionality for which the current license grants permission.
		/// </summary>
		public LicensedFunctions AllowedFunctions
		{
			get
			{
				return this.allowedFunctions;
			}
		}

		/// <summary>
		/// The license type for the current license.
		/// </summary>
		public LicenseTypes LicenseType
		{
			get
			{
				return this.licenseType;
			}
		}

		/// <summary>
		/// The date and time when the current license expires.
		/// </summary>
		public DateTime Expiry
		{
			get
			{
				return this.expiry;
			}
		}

		/// <summary>
		/// The date and time this license was initially generated.
		/// </summary>
		public DateTime Start
		{
			get
			{
				return this.start;
			}
		}
	}
}
