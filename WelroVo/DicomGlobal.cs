/*
 * Holds process-wide DICOM settings as static fields, mostly exposed through plain get/set
 * properties, and converts between 32-bit tag keywords and their 16-bit group and element halves.
 * The static constructor runs once before the class is first used. It starts two lifecycle tasks
 * and detects the environment and platform. It then loads SOP groups, the UID dictionary and the
 * config file in separate try blocks, so one failure is logged without stopping the rest. Finally
 * it reads registry values, creates a timer on one platform and hooks process exit. Shared fields
 * such as RandomSource, Timer and SopClassUids get their values only in that constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.EventArguments;

namespace WelroVo;

public static partial class DicomGlobal
{
    /// <summary>
    /// Raised at the start of RefreshRegistryValues, before DsAndIsAsStrings is reread, so a
    /// handler that reads that field still sees the previous value.
    /// </summary>
    internal static event Action RegValuesChangedEvent;

    private static bool useCharLSCodec;
    /// <summary>
    /// Set from the DSandISAsStrings registry word each time RefreshRegistryValues runs; any value
    /// above zero makes it true.
    /// </summary>
    internal static bool DsAndIsAsStrings;
    private static int uidCounter;
    internal static Random RandomSource;
    internal static Dictionary<string, string> StringCache = new Dictionary<string, string>();
    internal static Dictionary<string, int> NameIndex = new Dictionary<string, int>();
    /// <summary>
    /// volatile makes each read see the latest write across threads, but an increment or decrement
    /// is still a separate read and write.
    /// </summary>
    internal static volatile int ActiveOperations;
    internal static bool Initialised;
    /// <summary>
    /// Set once in the static constructor from DetectPlatform; only Corner.North leads to the
    /// ScheduledTimer being created.
    /// </summary>
    internal static readonly Corner MultimediaTimer;
    /// <summary>
    /// Assigned last in the constructor's first try block; if this lookup or any earlier step there
    /// throws, it keeps its default of false.
    /// </summary>
    internal static readonly bool IsRunningAsAdministrator;
    internal static List<ulong> IgnoredAttributes = new List<ulong>();
    internal static List<ushort> IgnoredAttributeGroups = new List<ushort>();
    private static bool IsCacheDirty = false;
    /// <summary>
    /// Stays null unless MultimediaTimer is Corner.North when the static constructor runs.
    /// </summary>
    internal static CineTimers.ScheduledTimer Timer;
    internal static List<WeakReference> WeakInstances = new List<WeakReference>();
    internal static Dictionary<string, string> LookupTable = new Dictionary<string, string>();

    /// <summary>
    /// Gets or sets whether the CharLS codec is used
    /// </summary>
    public static bool UseCharLSCodec
    {
        get
        {
            return useCharLSCodec;
        }
        set
        {
            useCharLSCodec = value;
        }
    }

    /// <summary>
    /// Invokes subscribers before rereading the flag, so if a subscriber throws, DsAndIsAsStrings
    /// is not updated. The static constructor calls this outside any try block, so an exception
    /// here escapes as a TypeInitializationException.
    /// </summary>
    internal static void RefreshRegistryValues()
    {
        RegValuesChangedEvent?.Invoke();
        bool regWord = GetRegWord("DSandISAsStrings", 1) > 0;
        DsAndIsAsStrings = regWord;
    }

    internal static Color RandomColour()
    {
        // Next(256) yields 0 to 255 for each of red, green and blue, and this FromArgb overload
        // sets alpha to 255, so the colour is always opaque; RandomSource is assigned in the
        // static constructor.
        return Color.FromArgb(RandomSource.Next(256), RandomSource.Next(256), RandomSource.Next(256));
    }

    /// <summary>
    /// This method gets the tag Keyword from string representation with hexidecimal values
    /// </summary>
    /// <param name="group">The group for the tag</param>
    /// <param name="element">The element for the tag</param>
    /// <returns>The keyword representation of the tag</returns>
    public static Keyword Keyword(string group, string element)
    {
        // Strips an optional case-insensitive 0x prefix and parses each part as hexadecimal, e.g.
        // ("0x0010", "0020") gives group 0x0010 and element 0x0020. A null argument throws at
        // StartsWith, and text that is not hex or is above FFFF makes Convert.ToUInt16 throw.
        return Keyword(Convert.ToUInt16((group.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? group.Substring(2) : group), 16), Convert.ToUInt16((element.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? element.Substring(2) : element), 16));
    }

    /// <summary>
    /// Public method that returns a keyword for a tag based on the unsigned short group and element 
    /// </summary>
    /// <param name="Group">The group for the tag</param>
    /// <param name="Element">The element for the tag</param>
    /// <returns>The keyword representation of the tag</returns>
    public static Keyword Keyword(ushort Group, ushort Element)
    {
        // Packs the group into the high 16 bits and the element into the low 16, so group 0x0010
        // and element 0x0010 give 0x00100010; KeywordGroup and KeywordElement reverse this.
        return (Keyword)((Group << 16) + Element);
    }

    /// <summary>
    /// Returns the group value from the keyword supplied
    /// </summary>
    /// <param name="keyword">the keyword (DICOM tag) you wish the group value for</param>
    /// <returns>the group value for the keyword</returns>
    public static ushort KeywordGroup(Keyword keyword)
    {
        // The unsigned shift drops the element bits, e.g. 0x00280010 gives 0x0028.
        return (ushort)(((uint)keyword) >> 16);
    }

    /// <summary>
    /// Returns the element value from the keyword supplied
    /// </summary>
    /// <param name="keyword">the keyword (DICOM tag) you wish the element value for</param>
    /// <returns>the element value for the keyword</returns>
    public static ushort KeywordElement(Keyword keyword)
    {
        // Keeps the low 16 bits (the same value as ElementMask), e.g. 0x00280010 gives 0x0010.
        return (ushort)(((uint)keyword) & 0xFFFF);
    }

    /// <summary>
    /// Returns the tag as a string
    /// </summary>
    /// <param name="keyword">The keyword to convert to a string </param>
    /// <param name="separator">The separator (Defaults to comma) between the group and element</param>
    /// <returns>The keyword DICOM tag as a string representation with hexadecimal values</returns>
    public static string KeywordTag(Keyword keyword, string separator = ",")
    {
        // Each half is formatted as four uppercase hex digits with zero padding, so keyword
        // 0x00100020 with the default separator gives "0010,0020".
        return $"{KeywordGroup(keyword):X4}{separator}{KeywordElement(keyword):X4}";
    }

    private static LogLevel flushLevel;
    /// <summary>
    /// The level of the log entries to be flushed
    /// </summary>
    public static LogLevel FlushLevel
    {
        get
        {
            return flushLevel;
        }
        set
        {
            flushLevel = value;
        }
    }

    /// <summary>
    /// This instance is the default until the static constructor replaces it with a new one after
    /// LoadConfigFile returns.
    /// </summary>
    private static ReadBehaviours defaultReadBehaviour = new ReadBehaviours();
    /// <summary>
    /// Sets the default ReadBehaviours to use when loading data
    /// </summary>
    public static ReadBehaviours DefaultReadBehaviour
    {
        get
        {
            return defaultReadBehaviour;
        }
        set
        {
            defaultReadBehaviour = value;
        }
    }

    /// <summary>
    /// Four cache flags are on by default; callers can clear individual flags with bitwise
    /// operations on the value read from the property.
    /// </summary>
    private static CacheTypes defaultCacheMode = CacheTypes.Display | CacheTypes.PixelData | CacheTypes.LookupTables | CacheTypes.Texture;
    /// <summary>
    /// Sets the default cache mode for data held in memory
    /// </summary>
    public static CacheTypes DefaultCacheMode
    {
        get
        {
            return defaultCacheMode;
        }
        set
        {
            defaultCacheMode = value;
        }
    }

    private static WriteBehaviours defaultWriteBehaviour = new WriteBehaviours();
    /// <summary>
    /// Sets the default WriteBehaviours to use when writing data
    /// </summary>
    public static WriteBehaviours DefaultWriteBehaviour
    {
        get
        {
            return defaultWriteBehaviour;
        }
        set
        {
            defaultWriteBehaviour = value;
        }
    }

    /// <summary>
    /// Although readonly, it may still be assigned in the static constructor, which replaces it
    /// with a new empty list.
    /// </summary>
    private static readonly List<Keyword> DeidentifyKeywords = new List<Keyword>();

    private static ChangeUidState milliSecondHandler;
    private static ChangeUidHandler changeUidHandler;
    private static bool enableLogging;
    private static bool showShadow;
    private static int shadowWidth = 1;
    private static bool drawArrow;
    private static int maxRetries = 20;
    internal static string ProductName2;
    private static AddressFamily addressFamily = AddressFamily.InterNetwork;
    private static Font defaultFont;
    /// <summary>
    /// 25 seconds by default.
    /// </summary>
    private static TimeSpan connectionTimeout = new TimeSpan(0, 0, 25);
    private static IColourConverter colourConverter = new ColourConverter2();
    private static bool legacyMode = false;
    /// <summary>
    /// These four bounds default to the full DateTime range.
    /// </summary>
    private static DateTime earliestDate = DateTime.MinValue;
    private static DateTime latestDate = DateTime.MaxValue;
    private static DateTime earliestTimestamp = DateTime.MinValue;
    private static DateTime latestTimestamp = DateTime.MaxValue;
    /// <summary>
    /// ISO_IR 100 is the DICOM defined term for the Latin alphabet No. 1 character set.
    /// </summary>
    private static string defaultCharacterSet = "ISO_IR 100";
    private static bool assume2022Escapes = true;
    private static Dictionary<SOPClassGroups, List<string>> sopClassGroups = new Dictionary<SOPClassGroups, List<string>>();
    private static Dictionary<SOPClassGroups, List<string>> offeredSyntaxGroups = new Dictionary<SOPClassGroups, List<string>>();
    private static Dictionary<SOPClassGroups, List<string>> acceptedSyntaxGroups = new Dictionary<SOPClassGroups, List<string>>();
    private static Action<ValidateFragmentsArgs> fragmentValidator;
    /// <summary>
    /// Patient orientation letters in opposite pairs: right/left, anterior/posterior,
    /// inferior/superior.
    /// </summary>
    internal static string[] OrientationCodes = new string[] { "R", "L", "A", "P", "I", "S" };
    private static string[] ShortCodes = new string[] { "Le", "Rt", "Pr", "Di", "Pa", "Pl", "Cr", "Cd", "D", "V", "R", "Cd", "M", "L" };
    /// <summary>
    /// Starts at 1 and is replaced with Environment.ProcessorCount in the static constructor.
    /// </summary>
    private static int GeometryHelper = 1;
    private static string applicationName = "WelroVo";
    private static string implementationUid = "";
    private static string implementationName = "";
    /// <summary>
    /// Same value as 0xFFFF, the low-16-bit mask that KeywordElement applies.
    /// </summary>
    internal const int ElementMask = 65535;
    internal const int MaxTagValue = 268435455;
    private static float fontSizeValue = 8f;
    private static LogHandler logHandler;
    private static LogLevel logLevel;
    /// <summary>
    /// ThreadStatic gives each thread its own copy, starting at null here and at false for
    /// isThreadProcessing on every thread, so a value set on one thread is not seen on another.
    /// </summary>
    [ThreadStatic]
    private static WeakReference pixelCacheReference;
    [ThreadStatic]
    private static bool isThreadProcessing;
    private static readonly ObjectIDGenerator objectIdGenerator = new ObjectIDGenerator();
    internal static PerformanceCounter forcedCacheClearsCounter;
    private static string categoryName;
    private static bool disableCompression = false;

    private static bool combinePdvs;
    private static bool isDebugMode = false;
    private static float defaultScale;
    private static bool indentJson;
    internal static int ProcessingDepth;

    private static ViewerMode defaultViewerMode;
    internal static List<string> SopClassUids;

    private static string defaultFfmpegFilter = "yadif=deint=interlaced";

    private static bool isStrictParsing = false;

    private static bool isLazyLoading = true;

    private static bool failOnSuspiciousPreamble = false;
    private static List<FileSignature> fileSignatures = new List<FileSignature>
        {
            FileSignature.MZ,
            FileSignature.ZM,
            FileSignature.ELF,
            FileSignature.PE,
            FileSignature.Hunk,
            FileSignature.Zip,
            FileSignature.Rar,
            FileSignature.Bz2,
            FileSignature.JavaClass,
            FileSignature.MachO_32,
            FileSignature.MachO_64,
            FileSignature.MachOReverse_32,
            FileSignature.MachOReverse_64,
            FileSignature.Tar,
            FileSignature.Zip_7z,
            FileSignature.Xar,
            FileSignature.Xz,
            FileSignature.MSCabinet,
            FileSignature.Deb,
            FileSignature.Lua,
            FileSignature.Zst
        };

    private static bool isAnonymised = false;
    private static List<Keyword> doublePrecisionDSAttributes = new List<Keyword>();
    private static bool enable10BitDisplay = false;
    private static int bufferSize = 1024;

    private static bool descriptionAsSerializationTag = false;
    private static bool ignoreShortPixelData;
    private static bool isValidationEnabled;
    private static List<ushort> GroupElementCodes = new List<ushort> { 4112, 4113 };
    private static long bufferSize2 = 65535L;

    private static List<FunctionalGroupTemplates.SharedEntry> customEnhancedMultiFramesMacros;

    private const ushort GroupMaxExclusive = 0xFFFE;
    private const ushort GroupMinPrivate = 0xE000;
    private const ushort ElementMaxExclusive = 0xFFFE;
    private const ushort ElementMinPrivate = 0xE000;
    private const ushort GroupMaxExclusiveAlt = 0xFFFE;
    private const ushort CodeOffset = 0xE0DD;

    /// <summary>
    /// Runs once, before the first access to any static member; each loading step sits in its own
    /// try block, so a failure is logged under its own label and the following steps still run.
    /// </summary>
    static DicomGlobal()
    {
        // Both lifecycle tasks are started without being awaited, so they run concurrently with
        // each other and with the rest of this constructor, in no fixed order.
        new Task(new Action(LifecycleHooks.Instance.Initialize)).Start();
        new Task(new Action(LifecycleHooks.Instance.Shutdown)).Start();

        try
        {
            // Read first, so a step below that fails on this platform does not skip it.
            string runningInContainer = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER");
            // Equals here is ordinal and case-sensitive, so only the exact text "true" sets
            // RunningInDocker; a missing variable gives null and therefore false.
            RunningInDocker = runningInContainer != null && runningInContainer.Equals("true");
            // If this throws, the rest of this block, including the RandomSource and
            // MultimediaTimer assignments, is skipped.
            CDataDict.InitializeDictionary();
            FlushLevel = LogLevel.L_ERROR;
            RandomSource = new Random();
            PreferredBitmapMode = ViewerMode.DirectX;
            DeidentifyKeywords = new List<Keyword>();
            GeometryHelper = Environment.ProcessorCount;
            PresentationStateFont = DicomHelpers.GetCachedFont(8);
            MultimediaTimer = DetectPlatform();
            IsRunningAsAdministrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex)
        {
            global::Logger.LogException(null, ex, "DicomGlobal static constructor: general");
        }

        try
        {
            LoadSopGroups();
        }
        catch (Exception ex)
        {
            global::Logger.LogException(null, ex, "DicomGlobal static constructor: LoadSOPGroups");
        }

        try
        {
            LoadUidDictionary();
        }
        catch (Exception ex)
        {
            global::Logger.LogException(null, ex, "DicomGlobal static constructor: LoadUIDs");
        }

        try
        {
            LoadConfigFile();
            // A fresh ReadBehaviours replaces the default after the config file loads; if
            // LoadConfigFile throws, this replacement is skipped and the instance from the field
            // initializer stays.
            DefaultReadBehaviour = new ReadBehaviours();
        }
        catch (Exception ex)
        {
            global::Logger.LogException(null, ex, "DicomGlobal static constructor: LoadConfigFile");
        }

        // This call is outside any try block: an exception here ends the constructor, so the
        // timer, the exit hooks and SopClassUids below are not set up.
        RefreshRegistryValues();

        try
        {
            // Only Corner.North gets the ScheduledTimer, which calls RaiseMillisecondTick; any
            // other platform value logs a warning and leaves Timer null.
            if (MultimediaTimer == Corner.North)
            {
                Timer = new CineTimers.ScheduledTimer(new TimerCallback(RaiseMillisecondTick), null, 1, 1);
            }
            else
            {
                global::Logger.LogMessage(null, LogLevel.L_WARN, "MultimediaTimer can only be initialised on Windows Operating System");
            }
            // Both events route to OnProcessExit, so the handler can run on domain unload as well
            // as on process exit.
            AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnProcessExit);
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);
            InitializeForcedCacheCounter();
        }
        catch (Exception ex)
        {
            global::Logger.LogException(null, ex, "DicomGlobal static constructor : end section");
        }

        // Assigned after every try block, so it is set even when a loading step failed. The list
        // holds 45 UIDs: the Verification SOP Class, then Storage SOP Classes under
        // 1.2.840.10008.5.1.4.1.1.
        SopClassUids = new List<string>
        {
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
}
