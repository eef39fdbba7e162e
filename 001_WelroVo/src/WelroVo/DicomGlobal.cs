/*
 * Holds the library's process-wide settings and services in one static class. These cover default
 * read and write behaviours, rendering options, the DICOM implementation identity, SOP class
 * groups with their offered and accepted transfer syntaxes, a name-keyed configuration store, UID
 * generation, logging hooks and performance counters. The static constructor sets defaults,
 * detects the platform, builds the SOP class groups and the UID-name map, and loads configuration
 * before any member can be used. Many public properties are thin wrappers, some over private
 * fields and others over the RegWords and RegStrings dictionaries, so a property and the matching
 * GetRegWord or GetRegString key read the same entry. On Windows NT a GcTimer drives
 * OnMillisecondTick, which advances MillisecondTicks and raises MilliSecondEvent until the domain
 * unloads or the process exits.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading;
using WelroVo;
using WelroVo.DicomUIDs;
using System.Drawing;
using System.IO;
using System.Reflection;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.Delegates;
using System.Diagnostics;
using WelroVo.EventArguments;
using ValreTix.Security;


namespace WelroVo
{
	public static class DicomGlobal
	{
		/// <summary>
		/// Shared sequence for NewUID. It is advanced only through Interlocked.Increment, so
		/// concurrent callers each get a distinct value, and NewUID uses it modulo 1,000,000.
		/// </summary>
		private static int uidCounter;

		/// <summary>
		/// Created in the static constructor and used by NewUID to build a random root when no
		/// UIDRoot is configured.
		/// </summary>
		internal static Random random;

		/// <summary>
		/// Configuration store for string values keyed by NormalizeRegKey output; GetRegString
		/// reads it and SetRegString writes it.
		/// </summary>
		internal static Dictionary<string, string> RegStrings;

		/// <summary>
		/// Integer counterpart of RegStrings. Properties such as Timeout, MaximumPDUSize and
		/// CloseFilesAfterReading read and write it through GetRegWord and SetRegWord.
		/// </summary>
		internal static Dictionary<string, int> RegWords;

		/// <summary>
		/// Advanced by OnMillisecondTick on the timer callback and read through ElapsedMillseconds;
		/// volatile so reads on other threads see the latest value.
		/// </summary>
		internal static volatile int MillisecondTicks;

		internal static int spareCounter;

		/// <summary>
		/// Set to true by OnDomainUnload before the timer is disposed.
		/// </summary>
		internal static bool IsUnloading;

		/// <summary>
		/// Assigned once in the static constructor. If DetectPlatform throws, the exception is
		/// swallowed and the field keeps the enum's default value.
		/// </summary>
		internal static readonly LicenseMode DetectedPlatform;

		/// <summary>
		/// Stays false when the Windows identity lookup throws, or when an earlier step in the same
		/// try block fails and this step is never reached.
		/// </summary>
		internal static readonly bool IsAdministrator;

		/// <summary>
		/// Tags are stored as the uint from DicomAttribute.CombineTag, widened to ulong;
		/// IgnoreAttribute locks the list while adding.
		/// </summary>
		internal static List<ulong> IgnoredAttributeTags;

		internal static GcTimer CleanupTimer;

		internal static List<WeakReference> WeakReferences;

		internal static Dictionary<string, string> UidNames;

		private static bool checkCDLicenses;

		private static ReadBehaviours defaultReadBehaviour;

		private static WriteBehaviours defaultWriteBehaviour;

		private static bool showTextBoxForPresentationStates;

		private static int maximumNesting;

		private static AddressFamily defaultIpAddressFamily;

		internal static string LogFileName;

		private static Font presentationStateFont;

		internal static IColourConverter ActiveColourConverter;

		private static bool renderException;

		private static DateTime minimumDateTime;

		private static DateTime maximumDateTime;

		private static string defaultCharacterSet;

		private static bool assume2022Escapes;

		/// <summary>
		/// Size of the three parallel arrays below; each is indexed by the integer value of a
		/// SOPClassGroups member.
		/// </summary>
		private const int GroupCount = 9;

		/// <summary>
		/// For each group, the SOP class UID strings filed under it; FindGroup scans these in index
		/// order.
		/// </summary>
		private static List<string>[] sopClassGroups;

		private static List<string>[] offeredTransferSyntaxes;

		private static List<string>[] acceptedTransferSyntaxes;

		/// <summary>
		/// Six orientation labels; the DirectionStrings setter enforces the count.
		/// </summary>
		internal static string[] DirectionStrings2;

		/// <summary>
		/// Fourteen labels; the QuadrupedDirectionStrings setter enforces the count.
		/// </summary>
		private static string[] quadrupedDirectionStrings;

		private static float minFontSize;

		private static int threadCount;

		private static string productName;

		private static string implementationUid;

		private static string implementationName;

		private static LogLevel eventLogLevel;

		/// <summary>
		/// ThreadStatic, so each thread keeps its own weakly held scratch array and GetPixelArray
		/// never hands one thread's buffer to another.
		/// </summary>
		[ThreadStatic]
		private static WeakReference pixelCache;

		/// <summary>
		/// ThreadStatic, so enabling the cache affects only the calling thread; every other thread
		/// starts at the default of false.
		/// </summary>
		[ThreadStatic]
		private static bool usePixelCache;

		/// <summary>
		/// Holds the ForcedCacheClears performance counter from InitializeCacheCounter, or null
		/// when counters are off or the category is not registered.
		/// </summary>
		internal static PerformanceCounter DefaultColourConverter;

		private static bool usePerformanceCounters;

		private static bool combinePDVs;

		private static bool lockGdiOperations;

		public static bool CheckCDLicenses
		{
			get
			{
				return DicomGlobal.checkCDLicenses;
			}
			set
			{
				DicomGlobal.checkCDLicenses = value;
			}
		}

		public static ReadBehaviours DefaultReadBehaviour
		{
			get
			{
				return DicomGlobal.defaultReadBehaviour;
			}
			set
			{
				DicomGlobal.defaultReadBehaviour = value;
			}
		}

		public static WriteBehaviours DefaultWriteBehaviour
		{
			get
			{
				return DicomGlobal.defaultWriteBehaviour;
			}
			set
			{
				DicomGlobal.defaultWriteBehaviour = value;
			}
		}

		/// <summary>
		/// Runs once, before the class is first used, and the order of steps matters. The group
		/// arrays are allocated before InitializeSopClassGroups fills them. RegStrings and RegWords
		/// exist before LoadConfigFile runs, so any configuration code called from there finds them
		/// ready.
		/// </summary>
		static DicomGlobal()
		{
			DicomGlobal.MillisecondTicks = 0;
			DicomGlobal.spareCounter = 0;
			DicomGlobal.IsUnloading = false;
			DicomGlobal.IgnoredAttributeTags = new List<ulong>();
			DicomGlobal.WeakReferences = new List<WeakReference>();
			DicomGlobal.defaultIpAddressFamily = AddressFamily.InterNetwork;
			DicomGlobal.ActiveColourConverter = new ColourConverter2();
			DicomGlobal.renderException = false;
			DicomGlobal.minimumDateTime = DateTime.MinValue;
			DicomGlobal.maximumDateTime = DateTime.MaxValue;
			DicomGlobal.defaultCharacterSet = "ISO_IR 100";
			DicomGlobal.assume2022Escapes = true;
			DicomGlobal.sopClassGroups = new List<string>[GroupCount];
			DicomGlobal.offeredTransferSyntaxes = new List<string>[GroupCount];
			DicomGlobal.acceptedTransferSyntaxes = new List<string>[GroupCount];
			DicomGlobal.DirectionStrings2 = new string[] {
                "R",
                "L",
                "A",
                "P",
                "I",
                "S"
            };
			DicomGlobal.quadrupedDirectionStrings = new string[] {
                "Le",
                "Rt",
                "Pr",
                "Di",
                "Pa",
                "Pl",
                "Cr",
                "Cd",
                "D",
                "V",
                "R",
                "Cd",
                "M",
                "L"
            };
			DicomGlobal.minFontSize = 8f;
			DicomGlobal.threadCount = 1;
			DicomGlobal.productName = "WelroVo";
			DicomGlobal.implementationUid = "";
			DicomGlobal.implementationName = "";
			DicomGlobal.usePerformanceCounters = false;
			DicomGlobal.lockGdiOperations = true;
			// A failing step silently aborts the rest of this block. For example, if the font
			// lookup throws, DetectedPlatform and IsAdministrator keep their defaults while
			// threadCount already holds the processor count.
			try
			{
				// Replaces the default of 1 set above; the 1 remains only if this call throws.
				DicomGlobal.threadCount = Environment.ProcessorCount;
				DicomGlobal.PresentationStateFont = DicomUtilities.GetCachedFont(8);
				DicomGlobal.DetectedPlatform = DicomGlobal.DetectPlatform();
				DicomGlobal.IsAdministrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch
			{
			}
			DicomGlobal.random = new Random();
			DicomGlobal.RegStrings = new Dictionary<string, string>();
			DicomGlobal.RegWords = new Dictionary<string, int>();
			DicomGlobal.InitializeSopClassGroups();
			DicomGlobal.LoadUidNames();
			// Runs before MaximumNesting and CheckCDLicenses are assigned, so those two end at 20
			// and true whatever happened during configuration loading.
			DicomGlobal.LoadConfigFile();
			DicomGlobal.MaximumNesting = 20;
			DicomGlobal.CheckCDLicenses = true;
			try
			{
				// The tick timer exists only on Windows NT. On the Mono path MillisecondTicks
				// stays at 0 and nothing here raises MilliSecondEvent.
				if (DicomGlobal.DetectedPlatform == LicenseMode.a)
				{
					DicomGlobal.CleanupTimer = new GcTimer(new TimerCallback(DicomGlobal.OnMillisecondTick), null, 1, 1);
				}
				// Both events go to the same handler. OnDomainUnload nulls the timer under a lock,
				// so the second notification finds nothing left to dispose.
				AppDomain.CurrentDomain.DomainUnload += new EventHandler(DicomGlobal.OnDomainUnload);
				AppDomain.CurrentDomain.ProcessExit += new EventHandler(DicomGlobal.OnDomainUnload);
				// usePerformanceCounters was set false above, so unless it was turned on during
				// LoadConfigFile this call leaves DefaultColourConverter null.
				DicomGlobal.InitializeCacheCounter();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Group and Element are cast to ushort, so values outside 0 to 65535 wrap. Adding a tag
		/// that is already listed does nothing.
		/// </summary>
		public static void IgnoreAttribute(int Group, int Element)
		{
			uint tag = DicomAttribute.CombineTag((ushort)Group, (ushort)Element);
			lock (DicomGlobal.IgnoredAttributeTags)
			{
				if (!DicomGlobal.IgnoredAttributeTags.Contains(tag))
				{
					DicomGlobal.IgnoredAttributeTags.Add(tag);
				}
			}
		}

		/// <summary>
		/// Returns LicenseMode.a only for Win32NT. Unix, MacOSX and the raw platform value 128 take
		/// the Mono path, which throws error 702 unless the Mono.Runtime type can be found. Every
		/// other platform throws error 701 with the platform name.
		/// </summary>
		private static LicenseMode DetectPlatform()
		{
			PlatformID platform = Environment.OSVersion.Platform;
			switch (platform)
			{
			case PlatformID.Win32NT:
				return LicenseMode.a;
			case PlatformID.Unix:
			case PlatformID.MacOSX:
				break;
			case PlatformID.WinCE:
			case PlatformID.Xbox:
				throw new DicomException(701, platform.ToString());
			default:
				if ((int)platform != 128)
				{
					throw new DicomException(701, platform.ToString());
				}
				break;
			}
			if (Type.GetType("Mono.Runtime") == null)
			{
				throw new DicomException(702, "Mono Framework not found");
			}
			return LicenseMode.b;
		}

		/// <summary>
		/// Maps each UID value to its field name for every type in WelroVo.DicomUIDs except
		/// UID itself. Fields are read with GetValue(null), so these types must expose only static
		/// fields. Each value must be unique, because a repeat makes Add throw. This runs in the
		/// static constructor outside any try, so that throw fails type initialization.
		/// </summary>
		private static void LoadUidNames()
		{
			DicomGlobal.UidNames = new Dictionary<string, string>();
			Type[] types = Assembly.GetExecutingAssembly().GetTypes();
			foreach (Type type in types)
			{
				if (type.Namespace != "WelroVo.DicomUIDs" || type.Name == "UID")
				{
					continue;
				}
				FieldInfo[] fieldInfos = type.GetFields();
				foreach (FieldInfo fieldInfo in fieldInfos)
				{
					DicomGlobal.UidNames.Add(fieldInfo.GetValue(null).ToString(), fieldInfo.Name);
				}
			}
		}

		private static void OnDomainUnload(object sender, EventArgs e)
		{
			DicomGlobal.IsUnloading = true;
			// Locking on the type object stops two unload notifications from disposing the timer
			// twice.
			lock (typeof(DicomGlobal))
			{
				if (DicomGlobal.CleanupTimer != null)
				{
					DicomGlobal.CleanupTimer.e();
					DicomGlobal.CleanupTimer = null;
				}
			}
		}

		internal static event MilliSecondHandler MilliSecondEvent;

		public static bool ShowTextBoxForPresentationStates
		{
			get
			{
				return DicomGlobal.showTextBoxForPresentationStates;
			}
			set
			{
				DicomGlobal.showTextBoxForPresentationStates = value;
			}
		}

		internal static int MaximumNesting
		{
			get
			{
				return DicomGlobal.maximumNesting;
			}
			set
			{
				DicomGlobal.maximumNesting = value;
			}
		}

		public static string CurrentLogFileName
		{
			get
			{
				return DicomGlobal.LogFileName;
			}
		}

		public static AddressFamily DefaultIpAddressFamily
		{
			get
			{
				return DicomGlobal.defaultIpAddressFamily;
			}
			set
			{
				DicomGlobal.defaultIpAddressFamily = value;
			}
		}

		public static Font PresentationStateFont
		{
			get
			{
				return DicomGlobal.presentationStateFont;
			}
			set
			{
				DicomGlobal.presentationStateFont = value;
			}
		}

		/// <summary>
		/// Timer callback. The handler is copied to a local before the null check, so an
		/// unsubscribe between the check and the call cannot cause a null invocation.
		/// </summary>
		internal static void OnMillisecondTick(object state)
		{
			DicomGlobal.MillisecondTicks++;
			MilliSecondHandler handler = DicomGlobal.MilliSecondEvent;
			if (handler != null)
			{
				handler(DicomGlobal.MillisecondTicks);
			}
		}

		/// <summary>
		/// Counts timer callbacks since startup rather than measuring wall-clock time; it stays at
		/// 0 when no timer was created.
		/// </summary>
		internal static int ElapsedMillseconds
		{
			get
			{
				return DicomGlobal.MillisecondTicks;
			}
		}

		/// <summary>
		/// Forwards to the shared lifetime of CacheBase&lt;PixelBuffer&gt;, so a change here
		/// affects every such cache.
		/// </summary>
		public static TimeSpan DisplayCacheTime
		{
			get
			{
				return CacheBase<PixelBuffer>.Lifetime;
			}
			set
			{
				CacheBase<PixelBuffer>.Lifetime = value;
			}
		}

		/// <summary>
		/// Returns true only when the first 13 bytes of the file equal the fixed signature below.
		/// The file is opened and closed within the call, and exceptions from File.OpenRead, such
		/// as for a missing file, reach the caller.
		/// </summary>
		public static bool IsEncrypted(string Filename)
		{
			byte[] array = new byte[]
			{
				48,
				128,
				6,
				9,
				42,
				134,
				72,
				134,
				247,
				13,
				1,
				7,
				3
			};
			byte[] array2 = DicomUtilities.AllocateBytes((long)array.Length);
			using (Stream stream = File.OpenRead(Filename))
			{
				stream.Read(array2, 0, array.Length);
			}
			for (int i = 0; i < array.Length; i++)
			{
				if (array2[i] != array[i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Looks for a fixed four-byte prefix at offset 128 and then for eight specific bytes
		/// straight after it. Any exception closes the stream and returns false.
		/// </summary>
		public static bool IsDICOM(Stream stream)
		{
			bool result;
			try
			{
				long position = 0L;
				// A seekable stream jumps to absolute offset 128, not 128 bytes past its current
				// position, and is later put back where it was. A non-seekable stream is read
				// forward instead, and the bytes it consumes are not given back.
				if (stream.CanSeek)
				{
					position = stream.Position;
					stream.Position = 128L;
				}
				else
				{
					byte[] preamble = new byte[128];
					stream.Read(preamble, 0, 128);
				}
				byte[] prefix = new byte[4];
				stream.Read(prefix, 0, 4);
				if (prefix[0] != 68 || prefix[1] != 73 || prefix[2] != 67 || prefix[3] != 77)
				{
					if (stream.CanSeek)
					{
						stream.Position = position;
					}
					result = false;
				}
				else
				{
					// Reached only when the prefix matched; the next eight bytes must also match
					// exactly for the result to be true.
					byte[] element = new byte[8];
					stream.Read(element, 0, 8);
					if (stream.CanSeek)
					{
						stream.Position = position;
					}
					result = element[0] == 2 && element[1] == 0 && element[2] == 0 && element[3] == 0
						&& element[4] == 85 && element[5] == 76 && element[6] == 4 && element[7] == 0;
				}
			}
			catch
			{
				stream.Close();
				result = false;
			}
			return result;
		}

		/// <summary>
		/// FileMode.Open throws if the file does not exist; the stream is disposed once the check
		/// finishes.
		/// </summary>
		public static bool IsDICOM(string Filename)
		{
			using (FileStream fileStream = new FileStream(Filename, FileMode.Open, FileAccess.Read))
			{
				return DicomGlobal.IsDICOM(fileStream);
			}
		}

		/// <summary>
		/// Backed by the DisableMemoryMapping word. Any positive value reads as true, and the
		/// setter writes 1 or 0.
		/// </summary>
		public static bool CloseFilesAfterReading
		{
			get
			{
				return DicomGlobal.GetRegWord("DisableMemoryMapping", 0) > 0;
			}
			set
			{
				DicomGlobal.SetRegWord("DisableMemoryMapping", value ? 1 : 0);
			}
		}

		public static IColourConverter ColourConverter
		{
			get
			{
				return DicomGlobal.ActiveColourConverter;
			}
			set
			{
				DicomGlobal.ActiveColourConverter = value;
			}
		}

		public static bool RenderException
		{
			get
			{
				return DicomGlobal.renderException;
			}
			set
			{
				DicomGlobal.renderException = value;
			}
		}

		public static DateTime MinimumDateTime
		{
			get
			{
				return DicomGlobal.minimumDateTime;
			}
			set
			{
				DicomGlobal.minimumDateTime = value;
			}
		}

		public static DateTime MaximumDateTime
		{
			get
			{
				return DicomGlobal.maximumDateTime;
			}
			set
			{
				DicomGlobal.maximumDateTime = value;
			}
		}

		public static string DefaultCharacterSet
		{
			get
			{
				return DicomGlobal.defaultCharacterSet;
			}
			set
			{
				DicomGlobal.defaultCharacterSet = value;
			}
		}

		public static bool Assume2022Escapes
		{
			get
			{
				return DicomGlobal.assume2022Escapes;
			}
			set
			{
				DicomGlobal.assume2022Escapes = value;
			}
		}

		/// <summary>
		/// Stored under the Timeout word and read as 60 when unset.
		/// </summary>
		public static int Timeout
		{
			get
			{
				return DicomGlobal.GetRegWord("Timeout", 60);
			}
			set
			{
				DicomGlobal.SetRegWord("Timeout", value);
			}
		}

		/// <summary>
		/// Defaults to 1, so it reads true until a value of 0 or less is stored.
		/// </summary>
		public static bool MoveTimesOut
		{
			get
			{
				return DicomGlobal.GetRegWord("MoveTimesOut", 1) > 0;
			}
			set
			{
				DicomGlobal.SetRegWord("MoveTimesOut", value ? 1 : 0);
			}
		}

		/// <summary>
		/// Defaults to 1 like MoveTimesOut, so lossy UID changes are on unless turned off.
		/// </summary>
		public static bool ChangeLossyUIDs
		{
			get
			{
				return DicomGlobal.GetRegWord("ChangeLossyUIDs", 1) > 0;
			}
			set
			{
				DicomGlobal.SetRegWord("ChangeLossyUIDs", value ? 1 : 0);
			}
		}

		/// <summary>
		/// Stored under MaxPDU and read as 65536 when not configured.
		/// </summary>
		public static int MaximumPDUSize
		{
			get
			{
				return DicomGlobal.GetRegWord("MaxPDU", 65536);
			}
			set
			{
				DicomGlobal.SetRegWord("MaxPDU", value);
			}
		}

		public static event Action<ValidateFragmentsArgs> ValidateFragments;

		/// <summary>
		/// Does nothing without subscribers; otherwise it passes the event's delegate to the frames
		/// object together with the data set.
		/// </summary>
		internal static void ValidateDataSetFragments(EncapsulatedFrames2 frames, DicomDataSet dataSet)
		{
			if (DicomGlobal.ValidateFragments != null)
			{
				frames.ValidateFragments(DicomGlobal.ValidateFragments, dataSet);
			}
		}

		/// <summary>
		/// Returns the stored list itself, so caller edits change the shared group; the two methods
		/// below behave the same way.
		/// </summary>
		public static List<string> SOPClassGroup(SOPClassGroups Group)
		{
			return DicomGlobal.sopClassGroups[(int)Group];
		}

		public static List<string> OfferedTransferSyntaxes(SOPClassGroups Group)
		{
			return DicomGlobal.offeredTransferSyntaxes[(int)Group];
		}

		public static List<string> AcceptedTransferSyntaxes(SOPClassGroups Group)
		{
			return DicomGlobal.acceptedTransferSyntaxes[(int)Group];
		}

		/// <summary>
		/// Returns the first group, in index order, whose list contains the UID; a UID found in no
		/// group is reported as Services.
		/// </summary>
		public static SOPClassGroups FindGroup(string UID)
		{
			for (int i = 0; i < DicomGlobal.sopClassGroups.Length; i++)
			{
				if (DicomGlobal.sopClassGroups[i].Contains(UID))
				{
					return (SOPClassGroups)i;
				}
			}
			return SOPClassGroups.Services;
		}

		/// <summary>
		/// Calls Remove, which drops one occurrence, on every other group, then appends the UID to
		/// the chosen group, so a UID filed elsewhere is refiled under Group.
		/// </summary>
		public static void AddToSOPClassGroup(SOPClassGroups Group, UID SOPClass)
		{
			for (int i = 0; i < DicomGlobal.sopClassGroups.Length; i++)
			{
				if (i != (int)Group)
				{
					DicomGlobal.sopClassGroups[i].Remove(SOPClass.Value);
				}
				else
				{
					DicomGlobal.sopClassGroups[i].Add(SOPClass.Value);
				}
			}
		}

		public static void RemoveFromSOPClassGroup(SOPClassGroups Group, UID SOPClass)
		{
			DicomGlobal.sopClassGroups[(int)Group].Remove(SOPClass.Value);
		}

		public static void ClearSOPClassGroup(SOPClassGroups Group)
		{
			DicomGlobal.sopClassGroups[(int)Group].Clear();
		}

		/// <summary>
		/// Skips syntaxes already listed, so the existing order is kept; the offered-list method
		/// below does the same.
		/// </summary>
		public static void AddToAcceptedTransferSyntaxes(SOPClassGroups Group, UID TransferSyntax)
		{
			if (!DicomGlobal.acceptedTransferSyntaxes[(int)Group].Contains(TransferSyntax.Value))
			{
				DicomGlobal.acceptedTransferSyntaxes[(int)Group].Add(TransferSyntax.Value);
			}
		}

		public static void RemoveFromAcceptedTransferSyntaxes(SOPClassGroups Group, UID TransferSyntax)
		{
			DicomGlobal.acceptedTransferSyntaxes[(int)Group].Remove(TransferSyntax.Value);
		}

		public static void ClearAcceptedTransferSyntaxes(SOPClassGroups Group)
		{
			DicomGlobal.acceptedTransferSyntaxes[(int)Group].Clear();
		}

		public static void AddToOfferedTransferSyntaxes(SOPClassGroups Group, UID TransferSyntax)
		{
			if (!DicomGlobal.offeredTransferSyntaxes[(int)Group].Contains(TransferSyntax.Value))
			{
				DicomGlobal.offeredTransferSyntaxes[(int)Group].Add(TransferSyntax.Value);
			}
		}

		public static void RemoveFromOfferedTransferSyntaxes(SOPClassGroups Group, UID TransferSyntax)
		{
			DicomGlobal.offeredTransferSyntaxes[(int)Group].Remove(TransferSyntax.Value);
		}

		public static void ClearOfferedTransferSyntaxes(SOPClassGroups Group)
		{
			DicomGlobal.offeredTransferSyntaxes[(int)Group].Clear();
		}

		/// <summary>
		/// Fills the group and transfer syntax tables used by the methods above. Every public
		/// static field of SOPClasses is read as a UID and filed under the group given by its Type.
		/// A Type at or beyond GroupCount is skipped.
		/// </summary>
		private static void InitializeSopClassGroups()
		{
			List<string> implicitVrOnly = new List<string>
			{
				"1.2.840.10008.5.1.4.1.1.481.2",
				"1.2.840.10008.5.1.4.1.1.481.3"
			};
			for (int i = 0; i < DicomGlobal.sopClassGroups.Length; i++)
			{
				DicomGlobal.sopClassGroups[i] = new List<string>();
				DicomGlobal.offeredTransferSyntaxes[i] = new List<string>();
				DicomGlobal.acceptedTransferSyntaxes[i] = new List<string>();
			}
			FieldInfo[] fields = typeof(SOPClasses).GetFields(BindingFlags.Static | BindingFlags.Public);
			foreach (FieldInfo field in fields)
			{
				UID uid = field.GetValue(null) as UID;
				SOPClassGroups group = (SOPClassGroups)uid.Type;
				if ((int)group >= DicomGlobal.sopClassGroups.Length)
				{
					continue;
				}
				// These two SOP class UIDs go under ImplicitVrOnly whatever their Type says.
				if (implicitVrOnly.Contains(uid.Value))
				{
					group = SOPClassGroups.ImplicitVrOnly;
				}
				DicomGlobal.SOPClassGroup(group).Add(uid.Value);
			}

			string explicitLittle = (string)TransferSyntaxes.ExplicitVRLittleEndian;
			string implicitLittle = (string)TransferSyntaxes.ImplicitVRLittleEndian;
			string rle = (string)TransferSyntaxes.RLELossless;
			string jpegLossless = (string)TransferSyntaxes.JPEGLossless;
			string jpegLosslessFirstOrder = (string)TransferSyntaxes.JPEGLosslessFirstOrder;
			string jpegExtended = (string)TransferSyntaxes.JPEGExtended;
			string jpegBaseline = (string)TransferSyntaxes.JPEGBaseline;
			string jpeg2000Lossless = (string)TransferSyntaxes.JPEG2000Lossless;
			string jpeg2000Lossy = (string)TransferSyntaxes.JPEG2000Lossy;

			// Offered lists hold only uncompressed, RLE and lossless JPEG syntaxes, in the order
			// given. Lossy and JPEG 2000 syntaxes are only ever accepted, never offered.
			string[] uncompressed = new string[] { explicitLittle, implicitLittle };
			DicomGlobal.OfferedTransferSyntaxes(SOPClassGroups.Services).AddRange(uncompressed);
			DicomGlobal.AcceptedTransferSyntaxes(SOPClassGroups.Services).AddRange(uncompressed);
			DicomGlobal.OfferedTransferSyntaxes(SOPClassGroups.NonImageObjects).AddRange(uncompressed);
			DicomGlobal.AcceptedTransferSyntaxes(SOPClassGroups.NonImageObjects).AddRange(uncompressed);

			string[] images32Bit = new string[] { explicitLittle, implicitLittle, rle };
			DicomGlobal.OfferedTransferSyntaxes(SOPClassGroups.Images32Bit).AddRange(images32Bit);
			DicomGlobal.AcceptedTransferSyntaxes(SOPClassGroups.Images32Bit).AddRange(images32Bit);

			string[] losslessImages = new string[] { explicitLittle, implicitLittle, jpegLossless, jpegLosslessFirstOrder, rle };
			DicomGlobal.OfferedTransferSyntaxes(SOPClassGroups.Images16Bit).AddRange(losslessImages);
			DicomGlobal.AcceptedTransferSyntaxes(SOPClassGroups.Images16Bit).AddRange(losslessImages);
			// Beyond the lossless set, 16-bit images also accept JPEG extended and both JPEG 2000
			// syntaxes, but not JPEG baseline.
			DicomGlobal.AcceptedTransferSyntaxes(SOPClassGroups.Images16Bit).AddRange(new string[] { jpegExtended, jpeg2000Lossless, jpeg2000Lossy });

			DicomGlobal.OfferedTransferSyntaxes(SOPClassGroups.Images8Bit).AddRange(losslessImages);
			DicomGlobal.AcceptedTransferSyntaxes(SOPClassGroups.Images8Bit).AddRange(losslessImages);
			// 8-bit images accept the same extras as 16-bit images, plus JPEG baseline.
			DicomGlobal.AcceptedTransferSyntaxes(SOPClassGroups.Images8Bit).AddRange(new string[] { jpegExtended, jpegBaseline, jpeg2000Lossless, jpeg2000Lossy });

			DicomGlobal.OfferedTransferSyntaxes(SOPClassGroups.Images1Bit).AddRange(uncompressed);
			DicomGlobal.AcceptedTransferSyntaxes(SOPClassGroups.Images1Bit).AddRange(uncompressed);

			// ImplicitVrOnly is limited to implicit VR little endian both ways.
			DicomGlobal.OfferedTransferSyntaxes(SOPClassGroups.ImplicitVrOnly).Add(implicitLittle);
			DicomGlobal.AcceptedTransferSyntaxes(SOPClassGroups.ImplicitVrOnly).Add(implicitLittle);
		}

		public static int ThreadCount
		{
			get
			{
				return DicomGlobal.threadCount;
			}
			// No range check is made, so zero or negative values are stored as given; each change
			// is logged at L_PROFILE.
			set
			{
				DicomGlobal.threadCount = value;
				Logger.LogMessage((Loggable)null, LogLevel.L_PROFILE, "ThreadCount = " + value.ToString());
			}
		}

		public static string ProductName
		{
			get
			{
				return DicomGlobal.productName;
			}
			set
			{
				DicomGlobal.productName = value;
			}
		}

		/// <summary>
		/// Resolved lazily, with an empty field meaning not yet read. The first get loads the
		/// ImplementationUID string, falling back to ProductInfo.ImplementationUid, and sanitizes
		/// it.
		/// </summary>
		public static string ImplementationUID
		{
			get
			{
				if (DicomGlobal.implementationUid == "")
				{
					DicomGlobal.implementationUid = DicomUtilities.SanitizeNumericString(DicomGlobal.GetRegString("ImplementationUID", ProductInfo.ImplementationUid));
				}
				return DicomGlobal.implementationUid;
			}
			set
			{
				// The value must match uidPattern and be at most 64 characters, or error 454 is
				// thrown.
				if (!DicomAttribute.uidPattern.IsMatch(value) || value.Length > 64)
				{
					throw new DicomException(454, value);
				}
				DicomGlobal.implementationUid = value;
			}
		}

		/// <summary>
		/// Resolved lazily like ImplementationUID; a configured name longer than 16 characters
		/// keeps only its first 16. Because an empty string marks the value as unresolved, setting
		/// "" makes the next get reload it from configuration.
		/// </summary>
		public static string ImplementationName
		{
			get
			{
				if (DicomGlobal.implementationName == "")
				{
					DicomGlobal.implementationName = DicomGlobal.GetRegString("ImplementationName", "WelroVo.NET");
					if (DicomGlobal.implementationName.Length > 16)
					{
						DicomGlobal.implementationName = DicomGlobal.implementationName.Substring(0, 16);
					}
				}
				return DicomGlobal.implementationName;
			}
			set
			{
				// Longer values throw error 511 instead of being cut short the way configured
				// values are.
				if (value.Length > 16)
				{
					throw new DicomException(511);
				}
				DicomGlobal.implementationName = value;
			}
		}

		/// <summary>
		/// The array is stored and returned by reference, so callers who edit its elements change
		/// the shared labels; the setter checks only the length.
		/// </summary>
		public static string[] DirectionStrings
		{
			get
			{
				return DicomGlobal.DirectionStrings2;
			}
			set
			{
				if (value.Length != 6)
				{
					throw new DicomException(486, "DirectionStrings", 6);
				}
				DicomGlobal.DirectionStrings2 = value;
			}
		}

		public static string[] QuadrupedDirectionStrings
		{
			get
			{
				return DicomGlobal.quadrupedDirectionStrings;
			}
			set
			{
				if (value.Length != 14)
				{
					throw new DicomException(486, "QuadrupedDirectionStrings", 14);
				}
				DicomGlobal.quadrupedDirectionStrings = value;
			}
		}

		public static float MinFontSize
		{
			get
			{
				return DicomGlobal.minFontSize;
			}
			set
			{
				DicomGlobal.minFontSize = value;
			}
		}

		public static event LogHandler LogEvent;

		public static LogLevel EventLogLevel
		{
			get
			{
				return DicomGlobal.eventLogLevel;
			}
			set
			{
				DicomGlobal.eventLogLevel = value;
			}
		}

		/// <summary>
		/// True only when every bit of level is set in EventLogLevel and LogEvent has at least one
		/// subscriber.
		/// </summary>
		internal static bool ShouldLog(LogLevel level)
		{
			if (!DicomGlobal.EventLogLevel.HasFlag(level))
			{
				return false;
			}
			return DicomGlobal.LogEvent != null;
		}

		/// <summary>
		/// Does not check EventLogLevel; with no subscribers it does nothing.
		/// </summary>
		internal static void RaiseLog(int level, string source, string text)
		{
			LogHandler handler = DicomGlobal.LogEvent;
			if (handler != null)
			{
				LogEventArgs logEventArgs = new LogEventArgs(level, source, text);
				handler(logEventArgs);
			}
		}

		public static bool UsePixelCache
		{
			get
			{
				return DicomGlobal.usePixelCache;
			}
			set
			{
				DicomGlobal.usePixelCache = value;
			}
		}

		/// <summary>
		/// Clears only the calling thread's reference, because pixelCache is thread-static.
		/// </summary>
		public static void ResetPixelCache()
		{
			DicomGlobal.pixelCache = null;
		}

		/// <summary>
		/// With the cache off it always allocates. With it on, it reuses the thread's cached array
		/// when that array is still alive, has the same element type and holds at least length
		/// elements, so the result can be longer than asked and keep old contents. For example,
		/// asking for 1000 and then 500 returns the same 1000-element array, while a later request
		/// for 2000 allocates and caches a new one. A caller must finish with one result before the
		/// same thread asks again.
		/// </summary>
		internal static T[] GetPixelArray<T>(long length)
		{
			if (!DicomGlobal.UsePixelCache)
			{
				return DicomUtilities.AllocateArray<T>(length);
			}
			T[] array = (DicomGlobal.pixelCache == null) ? null : (DicomGlobal.pixelCache.Target as T[]);
			if (array == null || array.Length < length)
			{
				array = DicomUtilities.AllocateArray<T>(length);
				DicomGlobal.pixelCache = new WeakReference(array);
			}
			return array;
		}

		/// <summary>
		/// Maps a 1×1 size through the matrix and returns the smaller of the resulting width and
		/// height, giving one scale factor even for non-uniform transforms.
		/// </summary>
		public static float Zoom(Matrix m)
		{
			SizeF sizeF = MatrixExtensions.TransformAbsoluteSize(m, new SizeF(1f, 1f));
			return Math.Min(sizeF.Height, sizeF.Width);
		}

		public static string AssemblyDirectory
		{
			get
			{
				return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			}
		}

		/// <summary>
		/// Same directory as AssemblyDirectory, but returns an empty string when no executing
		/// assembly is found.
		/// </summary>
		internal static string ExeDirectory
		{
			get
			{
				Assembly executingAssembly = Assembly.GetExecutingAssembly();
				if (executingAssembly != null)
				{
					return Path.GetDirectoryName(executingAssembly.Location);
				}
				return "";
			}
		}

		public static string AssemblyVersion
		{
			get
			{
				return Assembly.GetExecutingAssembly().GetName().Version.ToString();
			}
		}

		public static string FileVersion
		{
			get
			{
				string result;
				try
				{
					// When the attribute is missing, the cast yields null and the Version access
					// throws; the catch turns that into "Unknown".
					result = (Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyFileVersionAttribute), false) as AssemblyFileVersionAttribute).Version;
				}
				catch
				{
					result = "Unknown";
				}
				return result;
			}
		}

		public static void LogToFile(string Path, int LogLevel)
		{
			// The int is cast straight to the LogLevel enum without a range check, and the restart
			// interval is 0 in this overload.
			Logger.StartLogging(Path, (WelroVo.Enums.LogLevel)LogLevel, 0, false);
		}

		public static void LogToFile(string Path, int LogLevel, int RestartMinutes)
		{
			Logger.StartLogging(Path, (WelroVo.Enums.LogLevel)LogLevel, RestartMinutes, false);
		}

		public static void LogToFileStop()
		{
			Logger.StopLogging(false);
		}

		/// <summary>
		/// Logs at L_LOG with no source object.
		/// </summary>
		public static void Log(string Text)
		{
			Logger.LogMessage((Loggable)null, LogLevel.L_LOG, Text);
		}

		/// <summary>
		/// For an odd group with an element of 255 or less, the VR must be "LO" (else error 505)
		/// and the VM must be "1" (else error 506). Any existing entry for the tag is removed
		/// first, so a second call replaces the definition.
		/// </summary>
		public static void AddDictionaryElement(int Group, int Element, string VR, string VM, string Description)
		{
			if (Group % 2 != 0 && Element <= 255)
			{
				if (VR != "LO")
				{
					throw new DicomException(505);
				}
				if (VM != "1")
				{
					throw new DicomException(506);
				}
			}
			TagDictionary.RemoveEntry((ushort)Group, (ushort)Element);
			TagDictionary.AddEntry((ushort)Group, (ushort)Element, VR, VM, Description);
		}

		public static void AddPrivateDictionaryElement(int Group, int Element, string PrivateCreator, string VR, string VM, string Description)
		{
			// Elements above 255 throw error 999. The entry is also keyed by PrivateCreator, and
			// unlike AddDictionaryElement no existing entry is removed first.
			if (Element > 255)
			{
				throw new DicomException(999, "Private attributes must have a specified Element number less than 256");
			}
			TagDictionary.AddExtendedEntry((ushort)Group, (ushort)Element, VR, VM, Description, PrivateCreator);
		}

		public static DicomDataSet MakeDictionary()
		{
			return TagDictionary.CreateDataSet();
		}

		/// <summary>
		/// Upper-cases, trims and turns backslashes into forward slashes, so " Dicom\Timeout " and
		/// "DICOM/TIMEOUT" name the same entry.
		/// </summary>
		internal static string NormalizeRegKey(string name)
		{
			name = name.ToUpper().Trim();
			return name.Replace('\\', '/');
		}

		public static int GetRegWord(string Name, int Default)
		{
			string key = DicomGlobal.NormalizeRegKey(Name);
			if (DicomGlobal.RegWords.ContainsKey(key))
			{
				return DicomGlobal.RegWords[key];
			}
			return Default;
		}

		/// <summary>
		/// Same lookup as the two-argument overload, with a default of 0.
		/// </summary>
		public static int GetRegWord(string Name)
		{
			string key = DicomGlobal.NormalizeRegKey(Name);
			if (DicomGlobal.RegWords.ContainsKey(key))
			{
				return DicomGlobal.RegWords[key];
			}
			return 0;
		}

		/// <summary>
		/// Overwrites any existing value and logs the normalized key and the new value at L_LOG.
		/// </summary>
		public static void SetRegWord(string Name, int Value)
		{
			string key = DicomGlobal.NormalizeRegKey(Name);
			DicomGlobal.RegWords[key] = Value;
			Logger.LogMessage((Loggable)null, LogLevel.L_LOG, "RegWord: " + key + " = " + Value.ToString());
		}

		public static string GetRegString(string Name, string Default)
		{
			string key = DicomGlobal.NormalizeRegKey(Name);
			if (DicomGlobal.RegStrings.ContainsKey(key))
			{
				return DicomGlobal.RegStrings[key];
			}
			return Default;
		}

		public static string GetRegString(string Name)
		{
			return DicomGlobal.GetRegString(Name, "");
		}

		public static void SetRegString(string Name, string Value)
		{
			string key = DicomGlobal.NormalizeRegKey(Name);
			DicomGlobal.RegStrings[key] = Value;
			Logger.LogMessage((Loggable)null, LogLevel.L_LOG, "RegString: " + key + " = '" + Value + "'");
		}

		/// <summary>
		/// Only constructs a StartupActivator; the static constructor calls this during
		/// initialization.
		/// </summary>
		public static void LoadConfigFile()
		{
			new StartupActivator();
		}

		/// <summary>
		/// Builds, joined by dots: the root, a 14-digit local timestamp (year, month, day, hour,
		/// minute, second), the process id, the thread hash masked to 0 to 1023, and the shared
		/// counter modulo 1,000,000. For example, root "1.2.3" gives "1.2.3.&lt;14
		/// digits&gt;.&lt;pid&gt;.&lt;0-1023&gt;.&lt;0-999999&gt;". Only a result of at most 64
		/// characters is returned.
		/// </summary>
		public static string NewUID()
		{
			int processId;
			using (Process process = Process.GetCurrentProcess())
			{
				processId = process.Id;
			}
			string text = DicomGlobal.UIDRoot;
			// "X" is the UIDRoot default and means no root is configured. In that case a root
			// ending in two random numbers below 99999 is used, drawn fresh on each call.
			if (text == "X")
			{
				text = "1.2.826.0.1.3680043.6." + DicomGlobal.random.Next(99999).ToString() + "." + DicomGlobal.random.Next(99999).ToString();
			}
			while (true)
			{
				// Interlocked gives concurrent calls distinct counter values, so calls in the same
				// second on the same thread still differ until the counter's 1,000,000 range
				// wraps.
				long counter = Interlocked.Increment(ref DicomGlobal.uidCounter);
				if (!text.EndsWith("."))
				{
					text += ".";
				}
				DateTime now = DateTime.Now;
				string result = string.Format("{0:G}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6:D2}.{7:D}.{8:D}.{9:D}", text, now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, processId, Thread.CurrentThread.GetHashCode() & 0x3FF, counter % 1000000L);
				text = text.Substring(0, text.Length - 2);
				if (result.Length <= 64)
				{
					return result;
				}
			}
		}

		/// <summary>
		/// Stored as the UIDRoot string; reads "X" when unset, which NewUID treats as having no
		/// root.
		/// </summary>
		public static string UIDRoot
		{
			get
			{
				return DicomGlobal.GetRegString("UIDRoot", "X");
			}
			set
			{
				DicomGlobal.SetRegString("UIDRoot", value);
			}
		}

		public static event CreateNewLossyUIDHandler CreateNewLossyUID;

		/// <summary>
		/// Without a subscriber it returns a fresh NewUID. Otherwise it uses the handler's UID and
		/// also passes it to DicomAttribute.AddToNewDataSet under SOPInstanceUID.
		/// </summary>
		internal static object CreateLossyUid(string oldUid, string transferSyntax, object context)
		{
			CreateNewLossyUIDHandler handler = DicomGlobal.CreateNewLossyUID;
			if (handler == null)
			{
				return DicomGlobal.NewUID();
			}
			string uid = handler(oldUid, transferSyntax, context);
			DicomAttribute.AddToNewDataSet((object)uid, Keyword.SOPInstanceUID);
			return uid;
		}

		/// <summary>
		/// Used as the instance name when performance counters are created.
		/// </summary>
		internal static string ProcessName
		{
			get
			{
				return Process.GetCurrentProcess().ProcessName;
			}
		}

		/// <summary>
		/// If the category exists, the method returns at once unless reregister is true, in which
		/// case the category is deleted first. It then returns unless register is true. So (false,
		/// true) only deletes, (true, false) creates only when the category is missing, and (true,
		/// true) recreates it.
		/// </summary>
		public static void RegisterPerformanceCounters(bool register, bool reregister)
		{
			if (PerformanceCounterCategory.Exists("WelroVo.NET"))
			{
				if (!reregister)
				{
					return;
				}
				PerformanceCounterCategory.Delete("WelroVo.NET");
			}
			if (!register)
			{
				return;
			}
			// Six 64-bit item counters: ForcedCacheClears, FramesPerSecond and one for each of the
			// four cache names.
			CounterCreationDataCollection counters = new CounterCreationDataCollection();
			CounterCreationData forcedClears = new CounterCreationData();
			forcedClears.CounterType = PerformanceCounterType.NumberOfItems64;
			forcedClears.CounterName = "ForcedCacheClears";
			counters.Add(forcedClears);
			CounterCreationData framesPerSecond = new CounterCreationData();
			framesPerSecond.CounterType = PerformanceCounterType.NumberOfItems64;
			framesPerSecond.CounterName = "FramesPerSecond";
			counters.Add(framesPerSecond);
			string[] cacheNames = new string[] { "CDisplayCacheObject", "PixelContent", "HuffmanTable", "CLookup" };
			foreach (string cacheName in cacheNames)
			{
				CounterCreationData counter = new CounterCreationData();
				counter.CounterType = PerformanceCounterType.NumberOfItems64;
				counter.CounterName = cacheName;
				counters.Add(counter);
			}
			PerformanceCounterCategory.Create("WelroVo.NET", "WelroVo.NET counters", PerformanceCounterCategoryType.MultiInstance, counters);
		}

		/// <summary>
		/// Resets the counter to 0, so forced clears are counted from this process's start.
		/// </summary>
		internal static void InitializeCacheCounter()
		{
			DicomGlobal.DefaultColourConverter = DicomGlobal.CreateCounter("ForcedCacheClears");
			if (DicomGlobal.DefaultColourConverter != null)
			{
				DicomGlobal.DefaultColourConverter.RawValue = 0L;
			}
		}

		public static bool UsePerformanceCounters
		{
			get
			{
				return DicomGlobal.usePerformanceCounters;
			}
			set
			{
				DicomGlobal.usePerformanceCounters = value;
			}
		}

		/// <summary>
		/// Returns null when counters are disabled or the category is not registered; otherwise
		/// returns a writable counter whose instance name is the process name.
		/// </summary>
		internal static PerformanceCounter CreateCounter(string counterName)
		{
			if (!DicomGlobal.UsePerformanceCounters)
			{
				return null;
			}
			if (!PerformanceCounterCategory.Exists("WelroVo.NET"))
			{
				return null;
			}
			return new PerformanceCounter("WelroVo.NET", counterName, DicomGlobal.ProcessName, false);
		}

		public static int Echo(string Node, int Port, string CallingAET, string CalledAET)
		{
			return DicomGlobal.RunEcho(Node, Port, CallingAET, CalledAET, (ITlsClientSecurity)null);
		}

		public static int Echo(string Node, int Port, string CallingAE, string CalledAE, ITlsClientSecurity Security)
		{
			return DicomGlobal.RunEcho(Node, Port, CallingAE, CalledAE, Security);
		}

		/// <summary>
		/// Requests only the Verification context, then opens, echoes and closes, and returns the
		/// association's last status. Failures from Open or Echo propagate, and the using block
		/// still disposes the association.
		/// </summary>
		internal static int RunEcho(string node, int port, string callingAE, string calledAE, ITlsClientSecurity security)
		{
			using (DicomAssociation association = new DicomAssociation())
			{
				association.RequestedContexts.Add((string)SOPClasses.Verification);
				association.Open(node, port, callingAE, calledAE, security);
				association.Echo();
				association.Close();
				return association.LastStatus;
			}
		}

		public static bool CombinePDVs
		{
			get
			{
				return DicomGlobal.combinePDVs;
			}
			set
			{
				DicomGlobal.combinePDVs = value;
			}
		}

		public static bool LockGdiOperations
		{
			get
			{
				return DicomGlobal.lockGdiOperations;
			}
			set
			{
				DicomGlobal.lockGdiOperations = value;
			}
		}

		/// <summary>
		/// Exact codes are checked first and the top four bits decide the rest. 0 is Success. 1,
		/// any 0xBxxx code, AttributeListError and AttributeValueOutOfRange are Warning. 0xFF00 and
		/// 0xFF01 are Pending, Cancel is Cancel, and 0xAxxx and 0xCxxx are Failure; for example,
		/// 0xA700 &gt;&gt; 12 is 10, so it is Failure. Any other code is Unknown when StatusCode
		/// does not define it and Failure when it does.
		/// </summary>
		public static StatusType GetStatusCodeType(StatusCode statusCode)
		{
			int code = (int)statusCode;
			if (code == 0)
			{
				return StatusType.Success;
			}
			if (code == 1 || code >> 12 == 11 || statusCode == StatusCode.AttributeListError || statusCode == StatusCode.AttributeValueOutOfRange)
			{
				return StatusType.Warning;
			}
			if (code == 0xFF00 || code == 0xFF01)
			{
				return StatusType.Pending;
			}
			if (statusCode == StatusCode.Cancel)
			{
				return StatusType.Cancel;
			}
			if (code >> 12 == 10 || code >> 12 == 12)
			{
				return StatusType.Failure;
			}
			if (!Enum.IsDefined(typeof(StatusCode), statusCode))
			{
				return StatusType.Unknown;
			}
			return StatusType.Failure;
		}

		/// <summary>
		/// Signature of MilliSecondEvent; the handler receives the updated MillisecondTicks value.
		/// </summary>
		internal delegate void MilliSecondHandler(int ticks);
	}
}
