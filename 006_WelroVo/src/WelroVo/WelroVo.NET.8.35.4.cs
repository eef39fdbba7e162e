/*
 * Holds process-wide settings and shared services for the library in one static class. The static
 * constructor runs several setup stages, each guarded so that a failure is logged and the next
 * stage still runs: it detects the platform, fills the SOP class group and transfer syntax tables,
 * maps UID values to field names, calls LoadConfigFile and applies the stored settings. It then
 * starts a timer on the .NET platform. Many properties are plain get/set pairs over static fields.
 * Others read and write named integer or string settings held in two in-memory dictionaries, and
 * every write re-runs ApplyRegistrySettings so that subscribers of RegValuesChangedEvent see the
 * change. Further helpers check file headers, build UIDs, classify status codes, hand out a
 * reusable per-thread pixel array, and manage logging and performance counters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Threading;
using WelroVo.Delegates;
using WelroVo.DicomUIDs;
using WelroVo.Enums;
using WelroVo.EventArguments;
using WelroVo.Internal;

namespace WelroVo
{
	public static class DicomGlobal
	{
		#region Variables
		/// <summary>
		/// Backing delegate for RegValuesChangedEvent. It is swapped atomically by the event
		/// accessors and invoked by ApplyRegistrySettings.
		/// </summary>
		static Action regValueChanged;
		/// <summary>
		/// Set if we have to deal with DicomDS and DicomIS as strings
		/// </summary>
		internal static bool DsAndIsAsStrings;
		/// <summary>
		/// Counter shared by NewUID and NextSequenceText, so the two draw from one sequence. For
		/// example, if NewUID takes 5, the next NextSequenceText returns "6".
		/// </summary>
		static int increasingInt;
		/// <summary>
		/// Used by NewUID to build a random root when no UID root has been set.
		/// </summary>
		internal static Random random = new Random();
		/// <summary>
		/// Named string settings, keyed by the form NormalizeRegKey returns (upper-cased, trimmed,
		/// backslashes turned into slashes).
		/// </summary>
		internal static Dictionary<string, string> regStrings = new Dictionary<string,string>();
		/// <summary>
		/// Named integer settings, keyed the same way as regStrings and read through GetRegWord
		/// with a default when a key is absent.
		/// </summary>
		internal static Dictionary<string, int> regWords = new Dictionary<string,int>();
		/// <summary>
		/// Written by the timer callback and read from other threads through ElapsedMillseconds, so
		/// it is volatile and each read sees the latest write.
		/// </summary>
		internal static volatile int millisecondTicks;
		internal static int pendingWork = 0;
		internal static bool isShuttingDown;
		/// <summary>
		/// Set only in the static constructor. If an earlier step in the same try block throws, it
		/// keeps its default value.
		/// </summary>
		internal static readonly CacheMode2 platform;
		/// <summary>
		/// Assigned after platform in the same try block, so it stays false if GetPlatform throws.
		/// </summary>
		internal static readonly bool isAdministrator;
		/// <summary>
		/// Tags built by DicomAttribute.MakeTag. IgnoreAttribute adds each tag at most once, under
		/// a lock on this list.
		/// </summary>
		internal static List<ulong> ignoredAttributes = new List<ulong>();
		internal static ScheduledTimer timer;
		internal static List<WeakReference> weakReferences = new List<WeakReference>();
		/// <summary>
		/// Maps each UID value to the name of the field that declares it, filled by LoadUIDs.
		/// </summary>
		internal static Dictionary<string, string> uidNames = new Dictionary<string, string> ();

		private static LogLevel flushLevel;
		private static ReadBehaviours defaultReadBehaviour;
		private static WriteBehaviours defaultWriteBehaviour;
		/// <summary>
		/// Returned directly by DeidentifyInLog, so callers fill or change this list in place.
		/// </summary>
		private static readonly List<Keyword> deidentifyInLog = new List<Keyword>();
		private static bool showTextBoxForPresentationStates;
		private static int maxNesting;
		internal static string currentLogFileName;
		private static AddressFamily defaultIpAddressFamily = AddressFamily.InterNetwork;
		private static Font presentationStateFont;
		internal static IColourConverter ImplementationConstants = new DefaultColourConverter();
		private static bool renderException = false;
		private static DateTime validDateMin = DateTime.MinValue;
		private static DateTime validDateMax = DateTime.MaxValue;
		private static DateTime minimumDateTime = DateTime.MinValue;
		private static DateTime maximumDateTime = DateTime.MaxValue;
		private static string defaultCharacterSet = "ISO_IR 100";
		private static bool assume2022Escapes = true;
		private static Dictionary<SOPClassGroups, List<string>> sopClassGroups = new Dictionary<SOPClassGroups, List<string>>();
		private static Dictionary<SOPClassGroups, List<string>> offeredTransferSyntaxes = new Dictionary<SOPClassGroups, List<string>>();
		private static Dictionary<SOPClassGroups, List<string>> acceptedTransferSyntaxes = new Dictionary<SOPClassGroups, List<string>>();
		/// <summary>
		/// Exactly six entries are kept; the DirectionStrings setter rejects any other length.
		/// </summary>
		internal static string[] directionStrings = new string[] { "R", "L", "A", "P", "I", "S" };
		/// <summary>
		/// Exactly fourteen entries are kept; the QuadrupedDirectionStrings setter rejects any
		/// other length.
		/// </summary>
		private static string[] quadrupedDirectionStrings = new string[] { "Le", "Rt", "Pr", "Di", "Pa", "Pl", "Cr", "Cd", "D", "V", "R", "Cd", "M", "L" };
		private static int threadCount = 1;
		private static string productName = "WelroVo";
		/// <summary>
		/// An empty string means "not resolved yet". The ImplementationUID getter fills it from
		/// settings on first read.
		/// </summary>
		private static string implementationUid = "";
		/// <summary>
		/// An empty string means "not resolved yet". The ImplementationName getter fills and
		/// truncates it on first read.
		/// </summary>
		private static string implementationName = "";
		private static float minFontSize = 8f;
		private static LogLevel eventLogLevel;
		/// <summary>
		/// Gives each object passed to GetObjectId a stable numeric id; the same object always gets
		/// the same id.
		/// </summary>
		private static readonly ObjectIDGenerator idGenerator = new ObjectIDGenerator();
		internal static PerformanceCounter forcedCacheClears;
		private static bool usePerformanceCounters = false;
		private static bool combinePDVs;
		private static bool lockGdiOperations = false;
		private static float fontScale;
		private static bool indentJson;
		internal static int sequenceCounter;
		private static ViewerMode preferredBitmapMode;
		private static string defaultFFmpegFilter = "yadif=deint=interlaced";
		/// <summary>
		/// Filled at the end of the static constructor and exposed read-only through
		/// DefaultSOPClasses.
		/// </summary>
		internal static List<string> SopClassCache;
		private static bool reuseOnlyExactArraySize = false;
		private static bool reUseArrays = true;

		const string RegkeyUidRoot	= "UIDRoot";
		const string RegkeyTimeout	= "Timeout";
		const string RegkeyMoveTimesOut="MoveTimesOut";
		const string RegkeyMaxPDU	= "MaxPDU";
		const string RegkeyAreDSISAsStrings = "DSandISAsStrings";
		#endregion

		#region Variables, cache
		/// <summary>
		/// ThreadStatic, so each thread keeps its own weakly held cached array. The garbage
		/// collector may clear the target at any time.
		/// </summary>
		[ThreadStatic ()] static private WeakReference usePixelData;	//	Link to pixel cache object
		/// <summary>
		/// ThreadStatic with no initializer, so the cache is off on every thread until that thread
		/// sets UsePixelCache itself.
		/// </summary>
		[ThreadStatic ()] static private bool usePixelCache;	//	Is pixel cache on or off?
		#endregion

		#region events
		/// <summary>
		/// Lock-free subscribe: the loop rebuilds the combined delegate and retries whenever
		/// another thread replaced regValueChanged between the read and the CompareExchange.
		/// </summary>
		internal static event Action RegValuesChangedEvent {
			add
			{
				Action oldEvent;
				Action newEvent;
				do
				{
					oldEvent = regValueChanged;
					newEvent = (Action)Delegate.Combine(oldEvent, value);
				}
				while (Interlocked.CompareExchange(ref regValueChanged, newEvent, oldEvent) != oldEvent);
			}
			// Lock-free unsubscribe, using the same compare-and-retry loop as add. Removing a
			// handler that was never added leaves the delegate unchanged.
			remove
			{
				Action oldEvent;
				Action newEvent;
				do
				{
					oldEvent = regValueChanged;
					newEvent = (Action)Delegate.Remove(oldEvent, value);
				}
				while (Interlocked.CompareExchange(ref regValueChanged, newEvent, oldEvent) != oldEvent);
			}
		}

		/// <summary>
		/// Raised from OnTimerTick with the tick count after it has been incremented.
		/// </summary>
		internal static event MillisecondHandler MilliSecondEvent;

		public static event ChangeUidHandler OnChangeUid;

		public static event Action<ValidateFragmentsArgs> ValidateFragments;

		/// <summary>
		/// Called for logging - see LogEventArgs for arguments
		/// </summary>
		public static event LogHandler LogEvent;

		/// <summary>
		/// Receives the running tick count from OnTimerTick.
		/// </summary>
		internal delegate void MillisecondHandler(int ticks);
		#endregion

		#region Constructors
		/// <summary>
		/// Several stages sit in their own try/catch, so one failing stage is logged and the later
		/// stages still run. ApplyRegistrySettings runs outside any try, so an exception from it,
		/// or from a RegValuesChangedEvent handler, escapes the type initializer.
		/// </summary>
		static DicomGlobal()
		{
			// These defaults are set before any guarded stage, so they hold even if everything
			// after them fails.
			FlushLevel = LogLevel.L_ERROR;
			MaximumNesting = 20;
			PreferredBitmapMode = ViewerMode.DirectX;
			try {
				threadCount = Environment.ProcessorCount;
				PresentationStateFont = ImageUtilities.CreateDefaultFont(8);
				// GetPlatform throws on unsupported platforms. The catch below then leaves
				// platform at its default, and no timer is started later.
				platform = GetPlatform ();
				isAdministrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch (Exception ex) {
				Logger.LogException(null, ex, "DicomGlobal static constructor: general");
			}
			try {
				LoadSOPGroups();
			}
			catch (Exception ex) {
				Logger.LogException(null, ex, "DicomGlobal static constructor: LoadSOPGroups");
			}
			try {
				LoadUIDs();
			}
			catch (Exception ex) {
				Logger.LogException(null, ex, "DicomGlobal static constructor: LoadUIDs");
			}
			try {
				LoadConfigFile();
			}
			catch (Exception ex) {
				Logger.LogException(null, ex, "DicomGlobal static constructor: LoadConfigFile");
			}
			// Runs after LoadConfigFile, so settings stored by that step are applied and
			// DsAndIsAsStrings is computed from them.
			ApplyRegistrySettings();
			try {
				// Only the .NET platform gets a timer here. On Mono this constructor starts none,
				// so ElapsedMillseconds stays 0 unless OnTimerTick is called elsewhere.
				if (platform == CacheMode2.DotNet) {
					timer = new ScheduledTimer(new TimerCallback(OnTimerTick), null, 1, 1);
				}
				// Process exit and domain unload both go to OnShutdown, which stops the timer.
				AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnShutdown);
				AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnShutdown);
				// UsePerformanceCounters is still false at this point, so GetPerformanceCounter
				// returns null and forcedCacheClears stays null.
				InitCacheCounter();
			}
			catch (Exception ex) {
				Logger.LogException(null, ex, "DicomGlobal static constructor : end section");
			}
			// Assigned after all guarded stages, so this list exists even when earlier stages
			// failed.
			SopClassCache = new List<string> {
				"1.2.840.10008.1.1",
				"1.2.840.10008.5.1.4.1.1.1",
				"1.2.840.10008.5.1.4.1.1.1.1",
				"1.2.840.10008.5.1.4.1.1.1.1.1",
				"1.2.840.10008.5.1.4.1.1.1.2",
				"1.2.840.10008.5.1.4.1.1.1.2.1",
				"1.2.840.10008.5.1.4.1.1.1.3",
				"1.2.840.10008.5.1.4.1.1.1.3.1",
				"1.2.840.10008.5.1.4.1.1.104.1",
				"1.2.840.10008.5.1.4.1.1.11.1",
				"1.2.840.10008.5.1.4.1.1.11.2",
				"1.2.840.10008.5.1.4.1.1.11.3",
				"1.2.840.10008.5.1.4.1.1.11.4",
				"1.2.840.10008.5.1.4.1.1.12.1",
				"1.2.840.10008.5.1.4.1.1.12.2",
				"1.2.840.10008.5.1.4.1.1.128",
				"1.2.840.10008.5.1.4.1.1.2",
				"1.2.840.10008.5.1.4.1.1.2.1",
				"1.2.840.10008.5.1.4.1.1.20",
				"1.2.840.10008.5.1.4.1.1.3",
				"1.2.840.10008.5.1.4.1.1.3.1",
				"1.2.840.10008.5.1.4.1.1.4",
				"1.2.840.10008.5.1.4.1.1.4.1",
				"1.2.840.10008.5.1.4.1.1.4.2",
				"1.2.840.10008.5.1.4.1.1.6",
				"1.2.840.10008.5.1.4.1.1.6.1",
				"1.2.840.10008.5.1.4.1.1.7",
				"1.2.840.10008.5.1.4.1.1.7.1",
				"1.2.840.10008.5.1.4.1.1.7.2",
				"1.2.840.10008.5.1.4.1.1.7.3",
				"1.2.840.10008.5.1.4.1.1.77.1.1",
				"1.2.840.10008.5.1.4.1.1.77.1.2",
				"1.2.840.10008.5.1.4.1.1.77.1.3",
				"1.2.840.10008.5.1.4.1.1.77.1.4",
				"1.2.840.10008.5.1.4.1.1.77.1.4.1",
				"1.2.840.10008.5.1.4.1.1.88.11",
				"1.2.840.10008.5.1.4.1.1.88.2",
				"1.2.840.10008.5.1.4.1.1.88.22",
				"1.2.840.10008.5.1.4.1.1.88.3",
				"1.2.840.10008.5.1.4.1.1.88.33",
				"1.2.840.10008.5.1.4.1.1.88.4",
				"1.2.840.10008.5.1.4.1.1.88.40",
				"1.2.840.10008.5.1.4.1.1.88.50",
				"1.2.840.10008.5.1.4.1.1.88.59",
				"1.2.840.10008.5.1.4.1.1.88.65"
			};
		}

		/// <summary>
		/// Group and Element are cast to ushort before the tag is built, so values outside 0..65535
		/// are truncated. For example, a Group of 0x10010 becomes 0x0010.
		/// </summary>
		public static void IgnoreAttribute(int Group, int Element)
		{
			ulong key = (ulong)DicomAttribute.MakeTag ((ushort)Group, (ushort)Element);
			lock (ignoredAttributes) {
				if (!ignoredAttributes.Contains (key)) {
					ignoredAttributes.Add (key);
				}
			}
		}

		/// <summary>
		/// Returns the live list rather than a copy; changes made by callers affect later logging.
		/// </summary>
		public static List<Keyword> DeidentifyInLog {
			get { return deidentifyInLog; }
		}
		#endregion

		#region Functions, Environment
		/// <summary>
		/// Maps the OS platform to a cache mode. Win32NT gives DotNet. Unix, MacOSX and the value
		/// 128 give Mono only when the Mono.Runtime type can be found, and throw otherwise. Every
		/// other platform throws.
		/// </summary>
		private static CacheMode2 GetPlatform ()
		{
			switch (Environment.OSVersion.Platform) {
				case PlatformID.Win32NT:
					return CacheMode2.DotNet;
				case PlatformID.WinCE:
				case PlatformID.Xbox:
					throw new DicomException (701, Environment.OSVersion.Platform.ToString ());
				case PlatformID.Unix:
				case PlatformID.MacOSX:
				case (PlatformID)128:
					if (Type.GetType ("Mono.Runtime") != null) {
						return CacheMode2.Mono;
					}
					else {
						throw new DicomException ((ErrorContext)null, 715);
					}
				default:
					throw new DicomException (701, Environment.OSVersion.Platform.ToString ());
			}
		}

		/// <summary>
		/// Reflects over six types in the DicomUIDs namespace and records each public field's value
		/// against its name. Dictionary.Add throws on a repeated UID value, which stops the loop;
		/// the static constructor logs that failure.
		/// </summary>
		private static void LoadUIDs ()
		{
			string[] typeNames = { "ApplicationContexts", "FramesOfReference", "MetaSOPClasses", "SOPClasses", "TransferSyntaxes", "WellKnownInstances" };
			Assembly assembly = Assembly.GetExecutingAssembly ();
			foreach (string typeName in typeNames) {
				FieldInfo[] fields = assembly.GetType (string.Format ("{0}.DicomUIDs.{1}", typeof(DicomGlobal).Namespace, typeName)).GetFields ();
				foreach (FieldInfo field in fields) {
					uidNames.Add (field.GetValue (null).ToString (), field.Name);
				}
			}
		}

		/// <summary>
		/// Sets isShuttingDown before taking the lock, then disposes the timer once. A second call
		/// finds the timer null and does nothing more.
		/// </summary>
		private static void OnShutdown (object sender, EventArgs e)
		{
			isShuttingDown = true;
			lock (typeof(DicomGlobal)) {
				if (timer != null) {
					timer.Dispose ();
					timer = null;
				}
			}
		}
		#endregion

		#region Functions, event
		/// <summary>
		/// Invokes a snapshot of the subscribers, then recomputes DsAndIsAsStrings. With a default
		/// of 1, the flag is true unless the setting has been set to 0 or below.
		/// </summary>
		static internal void ApplyRegistrySettings ()
		{
			Action handler = regValueChanged;
			if (handler != null) {
				handler ();
			}
			DsAndIsAsStrings = GetRegWord (RegkeyAreDSISAsStrings, 1) > 0;
		}

		/// <summary>
		/// Each call seeds a new Random and returns an opaque colour whose red, green and blue are
		/// each 0..255.
		/// </summary>
		static internal Color RandomColor ()
		{
			var g = new Random();
			return Color.FromArgb (g.Next(256), g.Next(256), g.Next(256));
		}

		/// <summary>
		/// Return a keyword from a group and element
		/// </summary>
		public static Keyword Keyword(ushort Group, ushort Element)
		{
			// Puts the group in the high 16 bits and the element in the low 16 bits. For example,
			// group 0x0010 and element 0x0020 give 0x00100020.
			return (Keyword) ((Group<<16)+Element);
		}

		/// <summary>
		/// Return the group comnonent of a combined keyword
		/// </summary>
		internal static ushort GetGroup(this Keyword This)
		{
			// The cast to uint before the shift keeps high groups from being sign-extended. For
			// example, keyword 0xFFFEE000 gives group 0xFFFE.
			return (ushort)((uint)This >> 16);
		}

		/// <summary>
		/// Return the element comnonent of a combined keyword
		/// </summary>
		internal static ushort GetElement(this Keyword This)
		{
			// Masks off the group, leaving the low 16 bits. For example, 0x00100020 gives 0x0020.
			return (ushort)((int)This & 0xffff);
		}

		/// <summary>
		/// Timer callback: bumps the shared tick count, then raises MilliSecondEvent through a
		/// local copy so an unsubscribe racing with the call cannot null it out.
		/// </summary>
		internal static void OnTimerTick (object state)
		{
			millisecondTicks++;
			MillisecondHandler handler = MilliSecondEvent;
			if (handler != null) {
				handler (millisecondTicks);
			}
		}

		/// <summary>
		/// Calls into the reader only when at least one ValidateFragments subscriber exists.
		/// </summary>
		internal static void RaiseValidateFragments (EncapsulatedPixelReader reader, DicomDataSet dataSet)
		{
			if (ValidateFragments != null) {
				reader.ValidateFragments (ValidateFragments, dataSet);
			}
		}
		#endregion

		#region Properties
		public static LogLevel FlushLevel {
			get { return flushLevel; }
			set { flushLevel = value; }
		}
		public static ReadBehaviours DefaultReadBehaviour {
			get { return defaultReadBehaviour; }
			set { defaultReadBehaviour = value; }
		}
		public static WriteBehaviours DefaultWriteBehaviour {
			get { return defaultWriteBehaviour; }
			set { defaultWriteBehaviour = value; }
		}
		public static bool ShowTextBoxForPresentationStates {
			get { return showTextBoxForPresentationStates; }
			set { showTextBoxForPresentationStates = value; }
		}
		internal static int MaximumNesting {
			get { return maxNesting; }
			set { maxNesting = value; }
		}
		public static string CurrentLogFileName {
			get { return currentLogFileName; }
		}
		public static AddressFamily DefaultIpAddressFamily {
			get { return defaultIpAddressFamily; }
			set { defaultIpAddressFamily = value; }
		}
		public static Font PresentationStateFont {
			get { return presentationStateFont; }
			set { presentationStateFont = value; }
		}
		/// <summary>
		/// Counts timer callbacks rather than measuring wall-clock time.
		/// </summary>
		internal static int ElapsedMillseconds {
			get { return millisecondTicks; }
		}
		/// <summary>
		/// Stored as the integer setting "DisableMemoryMapping". True means any value above 0; the
		/// default is 0.
		/// </summary>
		public static bool CloseFilesAfterReading {
			get { return GetRegWord ("DisableMemoryMapping", 0) > 0; }
			set { SetRegWord ("DisableMemoryMapping", value ? 1 : 0); }
		}
		public static IColourConverter ColourConverter {
			get { return ImplementationConstants; }
			set { ImplementationConstants = value; }
		}
		public static bool RenderException {
			get { return renderException; }
			set { renderException = value; }
		}
		public static DateTime ValidDateMin {
			get { return validDateMin; }
			set { validDateMin = value; }
		}
		public static DateTime ValidDateMax {
			get { return validDateMax; }
			set { validDateMax = value; }
		}
		public static DateTime MinimumDateTime {
			get { return minimumDateTime; }
			set { minimumDateTime = value; }
		}
		public static DateTime MaximumDateTime {
			get { return maximumDateTime; }
			set { maximumDateTime = value; }
		}
		public static string DefaultCharacterSet {
			get { return defaultCharacterSet; }
			set { defaultCharacterSet = value; }
		}
		public static bool Assume2022Escapes {
			get { return assume2022Escapes; }
			set { assume2022Escapes = value; }
		}
		/// <summary>
		/// Stored as an integer setting; 60 is returned while it is unset.
		/// </summary>
		public static int Timeout {
			get { return GetRegWord (RegkeyTimeout, 60); }
			set { SetRegWord (RegkeyTimeout, value); }
		}
		/// <summary>
		/// Stored as an integer setting; it defaults to true (1) while unset.
		/// </summary>
		public static bool MoveTimesOut {
			get { return GetRegWord (RegkeyMoveTimesOut, 1) > 0; }
			set { SetRegWord (RegkeyMoveTimesOut, value ? 1 : 0); }
		}
		public static bool ChangeLossyUIDs {
			get { return GetRegWord ("ChangeLossyUIDs", 1) > 0; }
			set { SetRegWord ("ChangeLossyUIDs", value ? 1 : 0); }
		}
		/// <summary>
		/// Stored as an integer setting; 65536 is returned while it is unset.
		/// </summary>
		public static int MaximumPDUSize {
			get { return GetRegWord (RegkeyMaxPDU, 65536); }
			set { SetRegWord (RegkeyMaxPDU, value); }
		}
		public static int ThreadCount {
			get { return threadCount; }
			set {
				threadCount = value;
				Logger.LogMessage (null, LogLevel.L_PROFILE, "ThreadCount = " + value);
			}
		}
		public static string ProductName {
			get { return productName; }
			set { productName = value; }
		}
		/// <summary>
		/// The getter resolves the value on first read from the "ImplementationUID" setting, or
		/// from ImplementationInfo.ImplementationUid when that setting is absent, normalizes it and
		/// caches it. The setter rejects values that fail the OID pattern or are longer than 64
		/// characters.
		/// </summary>
		public static string ImplementationUID {
			get {
				if (implementationUid == "") {
					implementationUid = ImageUtilities.NormalizeDecimal (GetRegString ("ImplementationUID", ImplementationInfo.ImplementationUid));
				}
				return implementationUid;
			}
			set {
				if (!DicomAttribute.OidPattern.IsMatch (value) || value.Length > 64) {
					throw new DicomException (454, value);
				}
				implementationUid = value;
			}
		}
		/// <summary>
		/// A value read from settings is cut to 16 characters, so a 20-character setting yields its
		/// first 16. A value passed to the setter must already be 16 characters or fewer, or
		/// DicomException is thrown.
		/// </summary>
		public static string ImplementationName {
			get {
				if (implementationName == "") {
					implementationName = GetRegString ("ImplementationName", "WelroVo.NET");
					if (implementationName.Length > 16) {
						implementationName = implementationName.Substring (0, 16);
					}
				}
				return implementationName;
			}
			set {
				if (value.Length <= 16) {
					implementationName = value;
					return;
				}
				throw new DicomException (511);
			}
		}
		/// <summary>
		/// The setter requires exactly six strings, so indexes 0..5 stay valid for code that reads
		/// this array.
		/// </summary>
		public static string[] DirectionStrings {
			get { return directionStrings; }
			set {
				if (value.Length != 6) {
					throw new DicomException (486, "DirectionStrings", 6);
				}
				directionStrings = value;
			}
		}
		/// <summary>
		/// The setter requires exactly fourteen strings, the same length as the default array.
		/// </summary>
		public static string[] QuadrupedDirectionStrings {
			get { return quadrupedDirectionStrings; }
			set {
				if (value.Length != 14) {
					throw new DicomException (486, "QuadrupedDirectionStrings", 14);
				}
				quadrupedDirectionStrings = value;
			}
		}
		public static float MinFontSize {
			get { return minFontSize; }
			set { minFontSize = value; }
		}
		public static LogLevel EventLogLevel {
			get { return eventLogLevel; }
			set { eventLogLevel = value; }
		}
		#endregion

		#region Functions, files
		/// <summary>
		/// Reads the first 13 bytes of the file and compares them byte by byte with a fixed 13-byte
		/// signature. The first mismatch returns false.
		/// </summary>
		public static bool IsEncrypted (string Filename)
		{
			byte[] signature = { 48, 128, 6, 9, 42, 134, 72, 134, 247, 13, 1, 7, 3 };
			byte[] header = ImageUtilities.NewByteArray (signature.Length);
			using (FileStream stream = File.OpenRead (Filename)) {
				stream.Read (header, 0, signature.Length);
			}
			for (int i = 0; i < signature.Length; i++) {
				if (header [i] != signature [i]) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Skips the 128-byte preamble, by seeking when the stream can seek and by reading and
		/// discarding it otherwise. It then compares the next 4 bytes with a fixed prefix and the
		/// following 8 bytes with a fixed pattern. Seekable streams are returned to their starting
		/// position. A non-seekable stream stays advanced past the bytes read. Any exception closes
		/// the stream and gives false.
		/// </summary>
		public static bool IsDICOM (Stream stream)
		{
			bool result;
			try {
				long position = 0;
				if (stream.CanSeek) {
					position = stream.Position;
					stream.Position = 128;
				}
				else {
					byte[] preamble = new byte[128];
					stream.Read (preamble, 0, 128);
				}
				byte[] prefix = new byte[4];
				stream.Read (prefix, 0, 4);
				if (prefix [0] == 68 && prefix [1] == 73 && prefix [2] == 67 && prefix [3] == 77) {
					byte[] groupLength = new byte[8];
					stream.Read (groupLength, 0, 8);
					if (stream.CanSeek) {
						stream.Position = position;
					}
					result = groupLength [0] == 2 && groupLength [1] == 0 && groupLength [2] == 0 && groupLength [3] == 0
						&& groupLength [4] == 85 && groupLength [5] == 76 && groupLength [6] == 4 && groupLength [7] == 0;
				}
				else {
					if (stream.CanSeek) {
						stream.Position = position;
					}
					result = false;
				}
			}
			catch {
				stream.Close ();
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Opens the file read-only and disposes it after the check, whatever the result.
		/// </summary>
		public static bool IsDICOM (string Filename)
		{
			using (FileStream stream = new FileStream (Filename, FileMode.Open, FileAccess.Read)) {
				return IsDICOM (stream);
			}
		}
		#endregion

		#region Functions, SOP class groups
		/// <summary>
		/// Adds an empty list for a group that has none yet, under a lock on the dictionary. The
		/// callers then index the dictionary without a check.
		/// </summary>
		private static void EnsureGroup (Dictionary<SOPClassGroups, List<string>> groups, SOPClassGroups group)
		{
			lock (groups) {
				if (!groups.ContainsKey (group)) {
					groups.Add (group, new List<string> ());
				}
			}
		}

		/// <summary>
		/// Returns the live list, so changes made by the caller alter the shared table.
		/// </summary>
		public static List<string> SOPClassGroup (SOPClassGroups Group)
		{
			EnsureGroup (sopClassGroups, Group);
			return sopClassGroups [Group];
		}

		public static List<string> OfferedTransferSyntaxes (SOPClassGroups Group)
		{
			EnsureGroup (offeredTransferSyntaxes, Group);
			return offeredTransferSyntaxes [Group];
		}

		public static List<string> AcceptedTransferSyntaxes (SOPClassGroups Group)
		{
			EnsureGroup (acceptedTransferSyntaxes, Group);
			return acceptedTransferSyntaxes [Group];
		}

		/// <summary>
		/// Linear search in dictionary order that returns the first group holding the UID. A UID
		/// found in no group is reported as Services.
		/// </summary>
		public static SOPClassGroups FindGroup (string UID)
		{
			foreach (KeyValuePair<SOPClassGroups, List<string>> group in sopClassGroups) {
				if (group.Value.Contains (UID)) {
					return group.Key;
				}
			}
			return SOPClassGroups.Services;
		}

		/// <summary>
		/// Removes the UID from every group before adding it, so a UID belongs to at most one
		/// group. Re-adding it to the same group still leaves a single copy.
		/// </summary>
		public static void AddToSOPClassGroup (SOPClassGroups Group, UID SOPClass)
		{
			foreach (List<string> members in sopClassGroups.Values) {
				members.Remove ((string)SOPClass);
			}
			EnsureGroup (sopClassGroups, Group);
			sopClassGroups [Group].Add ((string)SOPClass);
		}

		/// <summary>
		/// Removing a UID that is not in the group leaves the list unchanged.
		/// </summary>
		public static void RemoveFromSOPClassGroup (SOPClassGroups Group, UID SOPClass)
		{
			EnsureGroup (sopClassGroups, Group);
			sopClassGroups [Group].Remove (SOPClass.Value);
		}

		public static void ClearSOPClassGroup (SOPClassGroups Group)
		{
			EnsureGroup (sopClassGroups, Group);
			sopClassGroups [Group].Clear ();
		}

		/// <summary>
		/// Skips the add when the syntax is already present, so the list holds no duplicates.
		/// </summary>
		public static void AddToAcceptedTransferSyntaxes (SOPClassGroups Group, UID TransferSyntax)
		{
			EnsureGroup (acceptedTransferSyntaxes, Group);
			if (!acceptedTransferSyntaxes [Group].Contains (TransferSyntax.Value)) {
				acceptedTransferSyntaxes [Group].Add (TransferSyntax.Value);
			}
		}

		public static void RemoveFromAcceptedTransferSyntaxes (SOPClassGroups Group, UID TransferSyntax)
		{
			EnsureGroup (acceptedTransferSyntaxes, Group);
			acceptedTransferSyntaxes [Group].Remove (TransferSyntax.Value);
		}

		public static void ClearAcceptedTransferSyntaxes (SOPClassGroups Group)
		{
			EnsureGroup (acceptedTransferSyntaxes, Group);
			acceptedTransferSyntaxes [Group].Clear ();
		}

		/// <summary>
		/// Skips the add when the syntax is already present, so the list holds no duplicates.
		/// </summary>
		public static void AddToOfferedTransferSyntaxes (SOPClassGroups Group, UID TransferSyntax)
		{
			EnsureGroup (offeredTransferSyntaxes, Group);
			if (!offeredTransferSyntaxes [Group].Contains (TransferSyntax.Value)) {
				offeredTransferSyntaxes [Group].Add (TransferSyntax.Value);
			}
		}

		public static void RemoveFromOfferedTransferSyntaxes (SOPClassGroups Group, UID TransferSyntax)
		{
			EnsureGroup (offeredTransferSyntaxes, Group);
			offeredTransferSyntaxes [Group].Remove (TransferSyntax.Value);
		}

		public static void ClearOfferedTransferSyntaxes (SOPClassGroups Group)
		{
			EnsureGroup (offeredTransferSyntaxes, Group);
			offeredTransferSyntaxes [Group].Clear ();
		}

		/// <summary>
		/// Places every public static SOPClasses field in the group given by its UID Type, except
		/// the two listed UIDs, which are forced into ImplicitVrOnly. It then fills the default
		/// transfer syntaxes for each group. For the 8-bit and 16-bit image groups, more syntaxes
		/// are accepted than are offered.
		/// </summary>
		private static void LoadSOPGroups ()
		{
			List<string> implicitVrOnly = new List<string> { "1.2.840.10008.5.1.4.1.1.481.2", "1.2.840.10008.5.1.4.1.1.481.3" };
			FieldInfo[] fields = typeof(SOPClasses).GetFields (BindingFlags.Static | BindingFlags.Public);
			for (int i = 0; i < fields.Length; i++) {
				UID uid = fields [i].GetValue (null) as UID;
				SOPClassGroups group = (SOPClassGroups)uid.Type;
				if (implicitVrOnly.Contains (uid.Value)) {
					group = SOPClassGroups.ImplicitVrOnly;
				}
				AddToSOPClassGroup (group, (UID)uid.Value);
			}

			// Plain Add with no duplicate check; this works here because the lists were only just
			// created by EnsureGroup.
			OfferedTransferSyntaxes (SOPClassGroups.Services).Add ((string)TransferSyntaxes.ExplicitVRLittleEndian);
			OfferedTransferSyntaxes (SOPClassGroups.Services).Add ((string)TransferSyntaxes.ImplicitVRLittleEndian);
			AcceptedTransferSyntaxes (SOPClassGroups.Services).Add ((string)TransferSyntaxes.ExplicitVRLittleEndian);
			AcceptedTransferSyntaxes (SOPClassGroups.Services).Add ((string)TransferSyntaxes.ImplicitVRLittleEndian);

			OfferedTransferSyntaxes (SOPClassGroups.NonImageObjects).Add ((string)TransferSyntaxes.ExplicitVRLittleEndian);
			OfferedTransferSyntaxes (SOPClassGroups.NonImageObjects).Add ((string)TransferSyntaxes.ImplicitVRLittleEndian);
			AcceptedTransferSyntaxes (SOPClassGroups.NonImageObjects).Add ((string)TransferSyntaxes.ExplicitVRLittleEndian);
			AcceptedTransferSyntaxes (SOPClassGroups.NonImageObjects).Add ((string)TransferSyntaxes.ImplicitVRLittleEndian);

			OfferedTransferSyntaxes (SOPClassGroups.Images32Bit).Add ((string)TransferSyntaxes.ExplicitVRLittleEndian);
			OfferedTransferSyntaxes (SOPClassGroups.Images32Bit).Add ((string)TransferSyntaxes.ImplicitVRLittleEndian);
			OfferedTransferSyntaxes (SOPClassGroups.Images32Bit).Add ((string)TransferSyntaxes.RLELossless);
			AcceptedTransferSyntaxes (SOPClassGroups.Images32Bit).Add ((string)TransferSyntaxes.ExplicitVRLittleEndian);
			AcceptedTransferSyntaxes (SOPClassGroups.Images32Bit).Add ((string)TransferSyntaxes.ImplicitVRLittleEndian);
			AcceptedTransferSyntaxes (SOPClassGroups.Images32Bit).Add ((string)TransferSyntaxes.RLELossless);

			OfferedTransferSyntaxes (SOPClassGroups.Images16Bit).Add ((string)TransferSyntaxes.ExplicitVRLittleEndian);
			OfferedTransferSyntaxes (SOPClassGroups.Images16Bit).Add ((string)TransferSyntaxes.ImplicitVRLittleEndian);
			OfferedTransferSyntaxes (SOPClassGroups.Images16Bit).Add ((string)TransferSyntaxes.JPEGLossless);
			OfferedTransferSyntaxes (SOPClassGroups.Images16Bit).Add ((string)TransferSyntaxes.JPEGLosslessFirstOrder);
			OfferedTransferSyntaxes (SOPClassGroups.Images16Bit).Add ((string)TransferSyntaxes.RLELossless);
			AcceptedTransferSyntaxes (SOPClassGroups.Images16Bit).Add ((string)TransferSyntaxes.ExplicitVRLittleEndian);
			AcceptedTransferSyntaxes (SOPClassGroups.Images16Bit).Add ((string)TransferSyntaxes.ImplicitVRLittleEndian);
			AcceptedTransferSyntaxes (SOPClassGroups.Images16Bit).Add ((string)TransferSyntaxes.JPEGLossless);
			AcceptedTransferSyntaxes (SOPClassGroups.Images16Bit).Add ((string)TransferSyntaxes.JPEGLosslessFirstOrder);
			AcceptedTransferSyntaxes (SOPClassGroups.Images16Bit).Add ((string)TransferSyntaxes.RLELossless);
			AcceptedTransferSyntaxes (SOPClassGroups.Images16Bit).Add ((string)TransferSyntaxes.JPEGExtended);
			AcceptedTransferSyntaxes (SOPClassGroups.Images16Bit).Add ((string)TransferSyntaxes.JPEG2000Lossless);
			AcceptedTransferSyntaxes (SOPClassGroups.Images16Bit).Add ((string)TransferSyntaxes.JPEG2000Lossy);

			OfferedTransferSyntaxes (SOPClassGroups.Images8Bit).Add ((string)TransferSyntaxes.ExplicitVRLittleEndian);
			OfferedTransferSyntaxes (SOPClassGroups.Images8Bit).Add ((string)TransferSyntaxes.ImplicitVRLittleEndian);
			OfferedTransferSyntaxes (SOPClassGroups.Images8Bit).Add ((string)TransferSyntaxes.JPEGLossless);
			OfferedTransferSyntaxes (SOPClassGroups.Images8Bit).Add ((string)TransferSyntaxes.JPEGLosslessFirstOrder);
			OfferedTransferSyntaxes (SOPClassGroups.Images8Bit).Add ((string)TransferSyntaxes.RLELossless);
			AcceptedTransferSyntaxes (SOPClassGroups.Images8Bit).Add ((string)TransferSyntaxes.ExplicitVRLittleEndian);
			AcceptedTransferSyntaxes (SOPClassGroups.Images8Bit).Add ((string)TransferSyntaxes.ImplicitVRLittleEndian);
			AcceptedTransferSyntaxes (SOPClassGroups.Images8Bit).Add ((string)TransferSyntaxes.JPEGLossless);
			AcceptedTransferSyntaxes (SOPClassGroups.Images8Bit).Add ((string)TransferSyntaxes.JPEGLosslessFirstOrder);
			AcceptedTransferSyntaxes (SOPClassGroups.Images8Bit).Add ((string)TransferSyntaxes.RLELossless);
			AcceptedTransferSyntaxes (SOPClassGroups.Images8Bit).Add ((string)TransferSyntaxes.JPEGExtended);
			// JPEGBaseline is accepted only for the 8-bit group, not for the 16-bit group above.
			AcceptedTransferSyntaxes (SOPClassGroups.Images8Bit).Add ((string)TransferSyntaxes.JPEGBaseline);
			AcceptedTransferSyntaxes (SOPClassGroups.Images8Bit).Add ((string)TransferSyntaxes.JPEG2000Lossless);
			AcceptedTransferSyntaxes (SOPClassGroups.Images8Bit).Add ((string)TransferSyntaxes.JPEG2000Lossy);

			OfferedTransferSyntaxes (SOPClassGroups.Images1Bit).Add ((string)TransferSyntaxes.ExplicitVRLittleEndian);
			OfferedTransferSyntaxes (SOPClassGroups.Images1Bit).Add ((string)TransferSyntaxes.ImplicitVRLittleEndian);
			AcceptedTransferSyntaxes (SOPClassGroups.Images1Bit).Add ((string)TransferSyntaxes.ExplicitVRLittleEndian);
			AcceptedTransferSyntaxes (SOPClassGroups.Images1Bit).Add ((string)TransferSyntaxes.ImplicitVRLittleEndian);

			// ImplicitVrOnly offers and accepts only implicit VR little endian, matching the two
			// UIDs forced into this group above.
			OfferedTransferSyntaxes (SOPClassGroups.ImplicitVrOnly).Add ((string)TransferSyntaxes.ImplicitVRLittleEndian);
			AcceptedTransferSyntaxes (SOPClassGroups.ImplicitVrOnly).Add ((string)TransferSyntaxes.ImplicitVRLittleEndian);
		}
		#endregion

		#region Functions, logging
		/// <summary>
		/// True only when the level's flag is set in EventLogLevel and at least one LogEvent
		/// subscriber exists.
		/// </summary>
		internal static bool ShouldLog(LogLevel logLevel) {
			return EnumHelper.HasFlag (EventLogLevel, logLevel) && LogEvent != null;
		}

		/// <summary>
		/// Builds the argument object only when someone is subscribed.
		/// </summary>
		internal static void RaiseLogEvent(int logCode, string p1, string p2)
		{
			if (LogEvent != null) {
				LogEventArgs lea = new LogEventArgs(logCode, p1, p2);
				LogEvent(lea);		
			}
		}
		#endregion

		#region Functions, attributes and pixel data
		/// <summary>
		/// Specifies whether pixel caching is on or off.
		/// </summary>
		public static bool UsePixelCache {
			// Reads and writes the calling thread's flag only.
			get { return usePixelCache; }
			set { usePixelCache = value; }
		}

		/// <summary>
		/// Release the cached pixel array
		/// </summary>
		/// <remarks>
		/// If this is called, then the cache is marked as unused, so that it can
		/// be grabbed by the garbage collector during the next pass.
		/// </remarks>
		public static void ResetPixelCache()
		{
			// Clears only the calling thread's reference.
			usePixelData = null;
		}

		/// <summary>
		/// Get or create a pixel cache array
		/// </summary>
		/// <param name="length">The required length</param>
		/// <returns>The array</returns>
		internal static T[] GetPixelArray<T> (long length)
		{
			// With caching on for this thread, a weakly held array is reused when it has the same
			// element type and is long enough; otherwise a new one is allocated and cached. For
			// example, with 1000 cached ints, a request for 800 returns that 1000-length array,
			// while a request for 1200 allocates and caches a new one. A request for a different T
			// fails the "as" cast and replaces the cache.
			if (UsePixelCache) {
				T[] result = null;
				if (usePixelData != null) {
					result = usePixelData.Target as T[];
				}
				if ((result == null) || (result.Length < length)) {
					result = ImageUtilities.NewArray<T>(length);
					usePixelData = new WeakReference (result);
				}
				return result;
			}
			return ImageUtilities.NewArray<T> (length);
		}
		#endregion

		#region Functions, generic static

		/// <summary>
		/// Transforms unit sizes along x and y through the matrix and returns the smaller of their
		/// Diagonal values.
		/// </summary>
		public static float Zoom (Matrix m)
		{
			var v1 = MatrixExtensions.TransformSizeAbs (m, new SizeF (1, 0));
			var v2	= MatrixExtensions.TransformSizeAbs (m, new SizeF (0, 1));
			return Math.Min (ImageUtilities.Diagonal(v1), ImageUtilities.Diagonal(v2));
		}

		public static string AssemblyDirectory
		{
			get 
			{
				return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			}
		}

		/// <summary>
		/// Returns an empty string when there is no executing assembly.
		/// </summary>
		internal static string ExeDirectory
		{
			get 
			{	var asm = Assembly.GetExecutingAssembly ();
				if (asm == null) return "";
				return Path.GetDirectoryName(asm.Location);
			}
		}

		public static string AssemblyVersion
		{
			get 
			{
				return Assembly.GetExecutingAssembly().GetName().Version.ToString ();
			}
		}

		/// <summary>
		/// GetCustomAttribute returns null when the assembly has no file version attribute. Reading
		/// Version then throws, and the catch turns that into "Unknown".
		/// </summary>
		public static string FileVersion
		{
			get 
			{
				string fileVersion;

				try
				{

				fileVersion = ((System.Reflection.AssemblyFileVersionAttribute)
					Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(),
					typeof(AssemblyFileVersionAttribute), false)).Version;
				}
				catch
				{
					fileVersion = "Unknown";
				}
				return fileVersion;

			}
		}


		/// <summary>
		/// Create a log file with the specified level of logging
		/// </summary>
		/// <param name="Path">The file to create</param>
		/// <param name="LogLevel">The level of logging</param>
		public static void LogToFile (string Path, int LogLevel)
		{
			// The integer level is cast straight to the LogLevel enum. A restart interval of 0 is
			// passed.
			Logger.Start (Path, null, (WelroVo.Enums.LogLevel)LogLevel, 0, false );
		}

		public static void LogToStream(System.IO.Stream Stream, int LogLevel)
		{
			Logger.Start(null,Stream,(WelroVo.Enums.LogLevel)LogLevel,0,false);
		}

		public static void LogToFile (string Path, int LogLevel, int RestartMinutes)
		{
			// Same as the two-argument overload, but passes RestartMinutes to the logger.
			Logger.Start (Path, null, (WelroVo.Enums.LogLevel)LogLevel, RestartMinutes, false );
		}

		public static void LogToFileStop()
		{
			Logger.Stop(false);
		}

		/// <summary>
		/// Log a comment
		/// </summary>
		/// <param name="Text">The text to log</param>
		public static void Log (string Text)
		{
			Logger.LogMessage (null,LogLevel.L_LOG,Text);
		}

		#endregion

		#region functions
		/// <summary>
		/// For odd groups with element 0x00FF or below (for example 0x0009,0x0010), only VR "LO"
		/// with VM "1" is allowed. Any existing entry for the tag is removed first, so a second
		/// call replaces the first.
		/// </summary>
		public static void AddDictionaryElement(int Group, int Element, string VR, string VM, string Description)
		{
			if ((Group % 2) != 0 && Element <= 0x00FF) {
				if (VR != "LO") {
					throw new DicomException (505);
				}
				if (VM != "1") {
					throw new DicomException (506);
				}
			}
			CDataDict.RemoveElement((ushort)Group, (ushort)Element);
			CDataDict.AddElement((ushort)Group, (ushort)Element, VR, VM, Description);
		}

		public static DicomDataSet MakeDictionary()
		{
			return CDataDict.MakeDictionary();
		}

		/// <summary>
		/// Makes lookups case-, padding- and slash-insensitive. For example, " Timeout " becomes
		/// "TIMEOUT" and "a\b" becomes "A/B".
		/// </summary>
		static internal string NormalizeRegKey(string name)
		{
			name=name.ToUpper().Trim ();
			name = name.Replace ('\\', '/');
			return name;
		}

		/// <summary>
		/// Returns Default when the normalized key has never been set.
		/// </summary>
		public static int GetRegWord(string Name, int Default)
		{
			string key = NormalizeRegKey(Name);		
			if (regWords.ContainsKey(key))
			{
				return regWords[key];
			}
			else
			{
				return Default;
			}
		}

		public static int GetRegWord(string Name)
		{
			return GetRegWord( Name, 0);
		}

		/// <summary>
		/// Every write is logged and re-runs ApplyRegistrySettings, so RegValuesChangedEvent
		/// subscribers run on each set, even when the value is unchanged.
		/// </summary>
		public static void SetRegWord(string Name, int Value)
		{
			string key = NormalizeRegKey(Name);		
			regWords[key] = Value;
			Logger.LogMessage(null,LogLevel.L_LOG, "RegWord: " + key + " = " + Value);
			ApplyRegistrySettings();
		}

		/// <summary>
		/// Returns Default when the normalized key has never been set.
		/// </summary>
		public static string GetRegString(string Name, string Default)
		{
			string key = NormalizeRegKey(Name);		
			if (regStrings.ContainsKey(key))
			{
				return regStrings[key];
			}
			else
			{
				return Default;
			}
		}

		public static string GetRegString(string Name)
		{
			return GetRegString( Name, "");
		}

		/// <summary>
		/// Like SetRegWord, each write logs and re-runs ApplyRegistrySettings.
		/// </summary>
		public static void SetRegString(string Name, string Value)
		{
			string key = NormalizeRegKey(Name);		
			regStrings[key] = Value;
			Logger.LogMessage(null,LogLevel.L_LOG, "RegString: " + key + " = '" + Value + "'");
			ApplyRegistrySettings();
		}

		public static void LoadConfigFile()
		{
			new LicenseConfigLoader();
		}

		/// <summary>
		/// Builds root + date/time digits + "." + process id + "." + (thread hash AND 1023) + "." +
		/// (counter mod 1000000). The root is the "X" default when UIDRoot is unset, and it is then
		/// replaced by a random root. For example, a counter of 1234567 contributes 234567. While
		/// the result is longer than 64 characters, two characters are dropped from the end of the
		/// root and the UID is rebuilt with a new counter value. For example, "1.2.3" becomes
		/// "1.2.3." and then "1.2." on the retry.
		/// </summary>
		public static string NewUID()
		{
			int myProcID;
			using (Process p = Process.GetCurrentProcess()) {
				myProcID = p.Id;
			}
			string root = UIDRoot;
			if (root == "X") {
				root = "1.2.826.0.1.3680043.6." + random.Next(99999) + "." + random.Next(99999);
			}
			string digits;
			do {
				long increment = Interlocked.Increment (ref increasingInt);
				if (!root.EndsWith (".")) {
					root += ".";
				}
				DateTime now = DateTime.Now;
				digits = string.Format ("{0:G}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6:D2}.{7:D}.{8:D}.{9:D}", root, now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, myProcID, System.Threading.Thread.CurrentThread.GetHashCode() & 1023, increment%1000000);
				root = root.Substring (0, root.Length - 2);
			} while (digits.Length > 64);
			return digits;
		}

		/// <summary>
		/// Shares increasingInt with NewUID, so the returned numbers have gaps wherever UIDs were
		/// made in between.
		/// </summary>
		internal static string NextSequenceText()
		{
			int it = Interlocked.Increment(ref increasingInt);
			return it.ToString ();
		}

		/// <summary>
		/// The firstTime flag is discarded; only the id is returned.
		/// </summary>
		internal static long GetObjectId(object o)
		{
			bool firstTime;
			return DicomGlobal.idGenerator.GetId (o, out firstTime);
		}

		/// <summary>
		/// Stored as the string setting "UIDRoot". The default "X" makes NewUID build a random
		/// root, and setting a value triggers ApplyRegistrySettings.
		/// </summary>
		public static string UIDRoot
		{
			get
			{
				return GetRegString (RegkeyUidRoot, "X");
			}
			set
			{
				SetRegString (RegkeyUidRoot, value);
			}
		}

		static internal string ProcessName
		{
			get
			{
				return Process.GetCurrentProcess().ProcessName;
			}
		}

		/// <summary>
		/// If the category exists and reregister is false, the call returns without changes; with
		/// reregister it is deleted first. Only when register is true is it recreated as a
		/// multi-instance category with six 64-bit counters. Passing register false and reregister
		/// true just deletes it.
		/// </summary>
		public static void RegisterPerformanceCounters (bool register, bool reregister)
		{
			if (PerformanceCounterCategory.Exists ("WelroVo.NET")) {
				if (!reregister) {
					return;
				}
				PerformanceCounterCategory.Delete ("WelroVo.NET");
			}
			if (register) {
				var counterDataCollection = new CounterCreationDataCollection ();
				var ffc = new CounterCreationData ();
				ffc.CounterType = PerformanceCounterType.NumberOfItems64;
				ffc.CounterName = "ForcedCacheClears";
				counterDataCollection.Add (ffc);

				var fps = new CounterCreationData ();
				fps.CounterType = PerformanceCounterType.NumberOfItems64;
				fps.CounterName = "FramesPerSecond";
				counterDataCollection.Add (fps);
				
				string[] countNames = {
					"CDisplayCacheObject",
					"PixelContent",
					"HuffmanTable",
					"CLookup"
				};

				for (int i = 0; i < countNames.Length; i++) {
					var newCounter = new CounterCreationData ();
					newCounter.CounterType = PerformanceCounterType.NumberOfItems64;
					newCounter.CounterName = countNames [i];
					counterDataCollection.Add (newCounter);
				}
				
				PerformanceCounterCategory.Create 
					("WelroVo.NET", 
					 "WelroVo.NET counters",
					 PerformanceCounterCategoryType.MultiInstance,
					 counterDataCollection);
			}
		}

		/// <summary>
		/// Zeroes the counter when one is available; otherwise forcedCacheClears is left null.
		/// </summary>
		static internal void InitCacheCounter ()
		{
			forcedCacheClears = GetPerformanceCounter ("ForcedCacheClears");
			if (forcedCacheClears != null) {
				forcedCacheClears.RawValue = 0;
			}
		}

		/// <summary>
		/// Gets / sets whether to register with the Windows
		/// performance counters. This is off by default.
		/// </summary>
		public static bool UsePerformanceCounters
		{
			get { return usePerformanceCounters; }
			set { usePerformanceCounters = value; }
		}

		/// <summary>
		/// Returns a writable counter for this process's instance only when UsePerformanceCounters
		/// is on and the category exists; in every other case it returns null.
		/// </summary>
		static internal PerformanceCounter GetPerformanceCounter (string s)
		{
			if (UsePerformanceCounters) {
				if (PerformanceCounterCategory.Exists ("WelroVo.NET")) {
					return new PerformanceCounter("WelroVo.NET", s, ProcessName, false);
				}
			}
			return null;
		}

		public static int Echo (string Node, int Port, string CallingAET, string CalledAET)
		{
			return EchoNode (Node, Port, CallingAET, CalledAET);
		}
		
		/// <summary>
		/// Requests only the verification context, opens the association, sends an echo and returns
		/// the last status. The using block disposes the association on return or on an exception.
		/// </summary>
		static internal int EchoNode (string Node, int Port, string CallingAET, string CalledAET)
		{
			using (DicomAssociation assoc = new DicomAssociation()) {
				assoc.RequestedContexts.Add((string)SOPClasses.Verification);
				assoc.Open (Node, Port, CallingAET, CalledAET);
				assoc.Echo ();
				int result = assoc.LastStatus;
			    return result;
			}
		}

		public static bool CombinePDVs
		{
			get
			{
				return combinePDVs;
			}
			set
			{
				combinePDVs = value;
			}
		}

		public static bool LockGdiOperations {
			get { return lockGdiOperations; }
			set { lockGdiOperations = value; }
		}

		/// <summary>
		/// The order of checks matters. Success and Warning are checked first. Then codes whose top
		/// four bits are 11 (0xBxxx) are warnings. Then the listed enum cases are checked. Then
		/// 0xAxxx and 0xCxxx are failures. For example, 0xB000 gives Warning and 0xA700 gives
		/// Failure. Any other value not defined in StatusCode gives Unknown, and any remaining
		/// defined value gives Failure.
		/// </summary>
		public static StatusType GetStatusCodeType(StatusCode statusCode)
		{
			int code = (int) statusCode;
			if (statusCode == StatusCode.Success)
			{
				return StatusType.Success;
			}
			if (statusCode == StatusCode.Warning || (code >> 12) == 11)
			{
				return StatusType.Warning;
			}
			switch (statusCode)
			{
				case StatusCode.AttributeListError:
					return StatusType.Warning;

				case StatusCode.AttributeValueOutOfRange:
					return StatusType.Warning;

				case StatusCode.Pending:
					return StatusType.Pending;

				case StatusCode.Pending2:
					return StatusType.Pending;

				case StatusCode.Cancel:
					return StatusType.Cancel;
			}
			if ((code >> 12) == 10)
			{
				return StatusType.Failure;
			}
			if ((code >> 12) == 12)
			{
				return StatusType.Failure;
			}
			if (!Enum.IsDefined(typeof(StatusCode), statusCode))
			{
				return StatusType.Unknown;
			}
			return StatusType.Failure;
		}

		public static float FontScaling {
			get { return fontScale; }
			set { fontScale = value; }
		}

		public static bool IndentJson { get { return indentJson; } set { indentJson = value; } }

		/// <summary>
		/// A counter separate from increasingInt, so it gives an unbroken 1, 2, 3 sequence across
		/// threads.
		/// </summary>
		internal static int NextSequenceNumber()
		{
			return Interlocked.Increment(ref sequenceCounter);
		}

		internal static bool ValidateFragmentsSet {
			get { return ValidateFragments != null; }
		}

		public static ViewerMode PreferredBitmapMode {
			get { return preferredBitmapMode; }
			set { preferredBitmapMode = value; }
		}

		/// <summary>
		/// Returns the preferred mode only when it is not Gdi and DirectX is initialized; otherwise
		/// it falls back to Gdi.
		/// </summary>
		static internal ViewerMode usedBitmapMode {
			get {
				if ((PreferredBitmapMode != ViewerMode.Gdi) && DirectXContext.IsInitialized()) {
					return PreferredBitmapMode;
				}
				return ViewerMode.Gdi;
			}
		}

		/// <summary>
		/// Subscribers may set AllowChange and NewUID on the shared argument object. The new UID is
		/// returned only if AllowChange is true after they run; otherwise the result is null.
		/// </summary>
		static internal string RaiseChangeUid (DicomDataSet instance, ChangeUidReason reason, string oldUid, object userState)
		{
			var eventArgs = new ChangeUidArgs (instance,reason,oldUid,userState);
			ChangeUidHandler changeUidHander;
			changeUidHander = OnChangeUid;
			if (changeUidHander != null) {
				changeUidHander(eventArgs);
			}
			if (eventArgs.AllowChange) {
				return eventArgs.NewUID;
			}
			return null;
		}

		/// <summary>
		/// Disposes the instance returned by DirectXContext.GetInstance.
		/// </summary>
		internal static void ReleasePixelLease ()
		{
			DirectXContext.GetInstance ().Dispose ();
		}

		public static string DefaultFFmpegFilter {
			get { return defaultFFmpegFilter; }
			set {
				if (defaultFFmpegFilter != value) {
					defaultFFmpegFilter = value;
				}
			}
		}

		/// <summary>
		/// Wraps the live SopClassCache list, so later internal changes to that list are visible
		/// through the returned view.
		/// </summary>
		public static ReadOnlyCollection<string> DefaultSOPClasses {
			get { return SopClassCache.AsReadOnly (); }
		}

		public static bool ReuseOnlyExactArraySize {
			get { return reuseOnlyExactArraySize; }
			set { reuseOnlyExactArraySize = value; }
		}

		public static bool ReUseArrays {
			get { return reUseArrays; }
			set { reUseArrays = value; }
		}
		#endregion
	}
}
