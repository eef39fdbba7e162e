/*
 * Holds process-wide settings and shared services for the rest of the library as static state.
 * Many settings live in two dictionaries of named integers and strings, the "reg" words and
 * strings. Every write to them is logged, then the RegValuesChangedEvent subscribers run and the
 * cached DsAndIsAsStrings flag is recomputed. The static constructor sets defaults and fills the
 * SOP class groups and their offered and accepted transfer syntax lists by reflection. It then
 * loads the configuration and, on Windows, starts a periodic timer that drives MilliSecondEvent.
 * Other members generate UIDs, sniff files, map status codes, forward log events and hand out
 * per-thread reusable pixel buffers.
 */
using WelroVo.DicomUIDs;
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Delegates;
using WelroVo.EventArguments;
using System.Collections.ObjectModel;
using System.ComponentModel;
using static WelroVo.DicomUIDs.TransferSyntaxes;

namespace WelroVo {

    public static class DicomGlobal {

        /// <summary>
        /// Backing delegate for RegValuesChangedEvent. It is changed only through the
        /// compare-and-swap loops in the event accessors and read once into a local before being
        /// invoked.
        /// </summary>
        private static Action regValuesChanged;
        /// <summary>
        /// Cached copy of the "DSandISAsStrings" reg word, true when that word is greater than
        /// zero. RefreshRegistryFlags recomputes it after every reg write, so it stays in step with
        /// the dictionary.
        /// </summary>
        internal static bool DsAndIsAsStrings;
        /// <summary>
        /// Shared counter for NewUID and NextIdString. Both advance it with Interlocked.Increment,
        /// so their values interleave and neither sees consecutive numbers on its own.
        /// </summary>
        private static int uidCounter;
        internal static Random RandomSource = new Random();
        /// <summary>
        /// Keys are always passed through NormalizeKey first, so lookups ignore case, surrounding
        /// spaces and the choice of slash or backslash.
        /// </summary>
        internal static Dictionary<string, string> RegStrings = new Dictionary<string, string>();
        internal static Dictionary<string, int> RegWords = new Dictionary<string, int>();
        /// <summary>
        /// Incremented once per CleanupTimer tick by OnTimerTick and passed to the MilliSecondEvent
        /// handlers. It is volatile so readers on other threads see the latest value.
        /// </summary>
        internal static volatile int MillisecondCounter;
        internal static int ActiveCount = 0;
        internal static bool ShuttingDown;
        internal static readonly ColourSpace RunningPlatform;
        internal static readonly bool RunningAsAdministrator;
        /// <summary>
        /// Combined group/element tags added by IgnoreAttribute. The list is locked during the
        /// duplicate check and the add.
        /// </summary>
        internal static List<ulong> IgnoredAttributes = new List<ulong>();
        internal static bs.PeriodicTimer CleanupTimer;
        internal static List<WeakReference> WeakObjects = new List<WeakReference>();
        internal static Dictionary<string, string> UidNames = new Dictionary<string, string>();
        private static LogLevel flushLevel;
        private static ReadBehaviours defaultReadBehaviour;
        private static WriteBehaviours defaultWriteBehaviour;
        private static readonly List<Keyword> deidentifyInLog = new List<Keyword>();
        private static MilliSecondHandler millisecondHandlers;
        private static ChangeUidHandler changeUidHandlers;
        private static bool showTextBoxForPresentationStates;
        private static int maximumNesting;
        internal static string CurrentLogFile;
        private static AddressFamily defaultIpAddressFamily = AddressFamily.InterNetwork;
        private static Font presentationStateFont;
        private static TimeSpan displayCacheTime = new TimeSpan(0, 0, 25);
        internal static IColourConverter ColourConverterInstance = new DefaultColourConverter();
        private static bool renderException = false;
        private static DateTime validDateMin = DateTime.MinValue;
        private static DateTime validDateMax = DateTime.MaxValue;
        private static DateTime minimumDateTime = DateTime.MinValue;
        private static DateTime maximumDateTime = DateTime.MaxValue;
        private static string defaultCharacterSet = "ISO_IR 100";
        private static bool assume2022Escapes = true;
        /// <summary>
        /// Maps each SOP class group to the SOP class UID strings in it. AddToSOPClassGroup keeps
        /// each UID in at most one group, which is what FindGroup relies on.
        /// </summary>
        private static Dictionary<SOPClassGroups, List<string>> sopClassGroups = new Dictionary<SOPClassGroups, List<string>>();
        /// <summary>
        /// Per-group lists of transfer syntax UID strings. EnsureGroup creates an empty list for a
        /// group the first time that group is asked for.
        /// </summary>
        private static Dictionary<SOPClassGroups, List<string>> offeredSyntaxes = new Dictionary<SOPClassGroups, List<string>>();
        private static Dictionary<SOPClassGroups, List<string>> acceptedSyntaxes = new Dictionary<SOPClassGroups, List<string>>();
        private static Action<ValidateFragmentsArgs> validateFragmentsHandlers;
        /// <summary>
        /// Six direction labels. The DirectionStrings setter only accepts arrays of exactly this
        /// length.
        /// </summary>
        internal static string[] DirectionNames = new string[] { "R", "L", "A", "P", "I", "S" };
        /// <summary>
        /// Fourteen direction labels. QuadrupedDirectionStrings only accepts arrays of exactly this
        /// length.
        /// </summary>
        private static string[] quadrupedDirectionNames = new string[] { "Le", "Rt", "Pr", "Di", "Pa", "Pl", "Cr", "Cd", "D", "V", "R", "Cd", "M", "L" };
        private static int threadCount = 1;
        private static string productName = "WelroVo";
        private static string implementationUid = "";
        private static string implementationName = "";
        private static float minFontSize = 8f;
        private static LogHandler logHandlers;
        private static LogLevel eventLogLevel;
        /// <summary>
        /// Marked ThreadStatic, so each thread has its own cached buffer. A thread that never calls
        /// GetPixelBuffer with caching on keeps null here.
        /// </summary>
        [ThreadStatic]
        private static WeakReference pixelCache;
        /// <summary>
        /// Marked ThreadStatic, so UsePixelCache is false on every thread until that same thread
        /// sets it.
        /// </summary>
        [ThreadStatic]
        private static bool usePixelCache;
        private static readonly ObjectIDGenerator objectIds = new ObjectIDGenerator();
        internal static PerformanceCounter ForcedCacheClearCounter;
        private static string signingLicensePrefix;
        private static bool usePerformanceCounters = false;
        private static bool combinePdvs;
        private static bool lockGdiOperations = false;
        private static float fontScaling;
        private static bool indentJson;
        internal static int SequenceCounter;
        private static ViewerMode preferredBitmapMode;
        private static string ffmpegFilter = "yadif=deint=interlaced";
        /// <summary>
        /// Filled at the end of the static constructor. It is exposed only through the read-only
        /// DefaultSOPClasses wrapper.
        /// </summary>
        internal static List<string> defaultSopClassList;
        private static bool reuseOnlyExactArraySize = false;
        private static bool reUseArrays = true;
        private static bool failOnSuspiciousPreamble = false;
        /// <summary>
        /// Default list of file signatures, replaceable as a whole through PreambleFileSignatures.
        /// </summary>
        private static List<FileSignature> preambleFileSignatures = new List<FileSignature> {
            FileSignature.MZ, FileSignature.ZM, FileSignature.ELF, FileSignature.PE, FileSignature.Hunk,
            FileSignature.Zip, FileSignature.Rar, FileSignature.Bz2, FileSignature.JavaClass,
            FileSignature.MachO_32, FileSignature.MachO_64, FileSignature.MachOReverse_32, FileSignature.MachOReverse_64,
            FileSignature.Tar, FileSignature.Zip_7z, FileSignature.Xar, FileSignature.Xz, FileSignature.MSCabinet,
            FileSignature.Deb, FileSignature.Lua, FileSignature.Zst
        };
        private static bool preserveDoublePrecision = false;
        private static bool enable10BitDisplay = false;

        /// <summary>
        /// Lock-free subscription. If another thread swaps the delegate between the read and
        /// CompareExchange, the exchange fails and the combine is retried on the new value, so no
        /// concurrent subscription is lost.
        /// </summary>
        internal static event Action RegValuesChangedEvent {

            add {
                Action a, x;
                do {
                    a = regValuesChanged;
                    x = (Action)Delegate.Combine(a, value);
                } while (Interlocked.CompareExchange(ref regValuesChanged, x, a) != a);
            }

            remove {
                Action a, x;
                do {
                    a = regValuesChanged;
                    x = (Action)Delegate.Remove(a, value);
                } while (Interlocked.CompareExchange(ref regValuesChanged, x, a) != a);
            }
        }

        /// <summary>
        /// Runs after every SetRegWord and SetRegString and once from the static constructor.
        /// Subscribers are notified first, then DsAndIsAsStrings is re-read with a default of 1, so
        /// it is true unless the word is set to zero or below.
        /// </summary>
        internal static void RefreshRegistryFlags() {
            // Copies the delegate to a local so a concurrent unsubscribe between the null check
            // and the call cannot make it null.
            var x = regValuesChanged;
            if (x != null) {
                x();
            }
            DsAndIsAsStrings = GetRegWord("DSandISAsStrings", 1) > 0;
        }

        /// <summary>
        /// Each call builds a new Random and draws red, green and blue values of 0 to 255 each.
        /// Alpha is not passed, so FromArgb uses full opacity.
        /// </summary>
        internal static Color RandomColour() {
            var rnd = new Random();
            return Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256));
        }

        /// <summary>
        /// Packs the group into the upper 16 bits and the element into the lower 16. For example,
        /// group 0x0010 and element 0x0020 give 0x00100020. The int shift can go negative for
        /// groups of 0x8000 and above, but the uint cast keeps the same bit pattern.
        /// </summary>
        public static Keyword Keyword(ushort Group, ushort Element) {
            return (Keyword)(uint)((Group << 16) + Element);
        }

        /// <summary>
        /// Inverse of Keyword for the group half: shifts the upper 16 bits down, so 0x00100020
        /// gives 0x0010.
        /// </summary>
        internal static ushort GetGroup(this Keyword keyword) {
            return (ushort)((uint)keyword >> 16);
        }

        /// <summary>
        /// Masks to the lower 16 bits, so 0x00100020 gives 0x0020.
        /// </summary>
        internal static ushort GetElement(this Keyword keyword) {
            return (ushort)((uint)keyword & 65535);
        }

        public static LogLevel FlushLevel {
            get => flushLevel;
            set => flushLevel = value;
        }

        public static ReadBehaviours DefaultReadBehaviour {
            get => defaultReadBehaviour;
            set => defaultReadBehaviour = value;
        }

        public static WriteBehaviours DefaultWriteBehaviour {
            get => defaultWriteBehaviour;
            set => defaultWriteBehaviour = value;
        }

        /// <summary>
        /// Runs once, before first use of any member. Field initializers have already run. Each
        /// stage has its own try/catch, so a failure is logged and later stages still run. A throw
        /// inside a stage skips the rest of that stage only, leaving those fields at their
        /// defaults.
        /// </summary>
        static DicomGlobal() {
            FlushLevel = LogLevel.L_ERROR;
            MaximumNesting = 20;
            PreferredBitmapMode = ViewerMode.DirectX;

            try {
                // Worker count for CreateScheduler defaults to the processor count. If this stage
                // fails early, the initializer value of 1 stays.
                threadCount = Environment.ProcessorCount;
                PresentationStateFont = DicomUtilities.GetCachedFont(8);
                // RunningPlatform is readonly and can only be assigned here. If DetectPlatform
                // throws, it stays at the enum's default value and RunningAsAdministrator stays
                // false.
                RunningPlatform = DetectPlatform();
                RunningAsAdministrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception ex) {
                Logger.LogException(null, ex, "DicomGlobal static constructor: general");
            }

            try {
                // Must run before any caller reads the group or syntax tables, since it fills them
                // all.
                LoadSopGroups();
            }
            catch (Exception ex) {
                Logger.LogException(null, ex, "DicomGlobal static constructor: LoadSOPGroups");
            }

            try {
                LoadUidNames();
            }
            catch (Exception ex) {
                Logger.LogException(null, ex, "DicomGlobal static constructor: LoadUIDs");
            }

            try {
                // The reg dictionaries may be filled by this load, so RefreshRegistryFlags is
                // called afterwards to pick up the result.
                LoadConfigFile();
            }
            catch (Exception ex) {
                Logger.LogException(null, ex, "DicomGlobal static constructor: LoadConfigFile");
            }

            RefreshRegistryFlags();

            try {
                // The periodic timer, and so MilliSecondEvent, only runs when the platform was
                // detected as Windows.
                if (RunningPlatform == ColourSpace.Windows) {
                    CleanupTimer = new bs.PeriodicTimer(OnTimerTick, null, 1);
                }
                // Subscribed to both unload and process exit, so OnDomainUnload may run twice. Its
                // null check makes the second run do nothing.
                AppDomain.CurrentDomain.DomainUnload += OnDomainUnload;
                AppDomain.CurrentDomain.ProcessExit += OnDomainUnload;
                // CreateCounter only returns a counter when UsePerformanceCounters is already true
                // at this point. Otherwise ForcedCacheClearCounter stays null until
                // InitCacheCounter is called again.
                InitCacheCounter();
            }
            catch (Exception e) {
                Logger.LogException(null, e, "DicomGlobal static constructor : end section");
            }

            defaultSopClassList = new List<string> {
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
        /// The int arguments are cast to ushort, so only their low 16 bits count; 0x10010 becomes
        /// 0x0010. The lock makes the contains check and the add atomic, so a tag is stored at most
        /// once.
        /// </summary>
        public static void IgnoreAttribute(int Group, int Element) {
            uint x = DicomAttribute.CombineTag((ushort)Group, (ushort)Element);
            lock (IgnoredAttributes) {
                if (!IgnoredAttributes.Contains(x)) {
                    IgnoredAttributes.Add(x);
                }
            }
        }

        /// <summary>
        /// Passing 0 means use ThreadCount. A count of exactly 1 gets the inline scheduler, which
        /// runs each task on the thread that queues it. Any other value, negative ones included,
        /// returns the current scheduler unchanged.
        /// </summary>
        internal static TaskScheduler CreateScheduler(int threads = 0) {
            if (threads == 0) {
                threads = ThreadCount;
            }

            if (threads == 1) {
                return new InlineTaskScheduler();
            }

            return TaskScheduler.Current;
        }

        /// <summary>
        /// Returns the live list, not a copy, so callers add to and remove from it directly.
        /// </summary>
        public static List<Keyword> DeidentifyInLog {
            get { return deidentifyInLog; }
        }

        /// <summary>
        /// Win32NT maps to Windows. The Unix-like platform IDs fall through to a Mono check and
        /// return Mono only when the Mono runtime type can be loaded. Every other platform ID, and
        /// a Unix-like one without Mono, throws.
        /// </summary>
        private static ColourSpace DetectPlatform() {
            PlatformID pid = Environment.OSVersion.Platform;

            switch (pid) {
                case PlatformID.Win32NT:
                    return ColourSpace.Windows;

                case PlatformID.MacOSX:
                case PlatformID.Unix:
                case (PlatformID)128:
                    break;

                default:
                    throw new DicomException(701, Environment.OSVersion.Platform.ToString());
            }

            if (Type.GetType("Mono.Runtime") != null) {
                return ColourSpace.Mono;
            }

            throw new DicomException((DicomDataCodec)null, 715);
        }

        /// <summary>
        /// Reflects over the public fields of six types in the DicomUIDs namespace and maps each
        /// field's string value to the field's name. Dictionary.Add throws on a repeated value; the
        /// constructor catches it, and loading stops at that field.
        /// </summary>
        private static void LoadUidNames() {
            string[] classNames = {
                "ApplicationContexts",
                "FramesOfReference",
                "MetaSOPClasses",
                "SOPClasses",
                "TransferSyntaxes",
                "WellKnownInstances"
            };
            Assembly assembly = Assembly.GetExecutingAssembly();

            for (int i = 0; i < classNames.Length; ++i) {
                string x = classNames[i];
                // GetType returns null if a listed type is missing. The following GetFields call
                // then throws, and that is also caught by the constructor.
                var y = assembly.GetType(typeof(DicomGlobal).Namespace + ".DicomUIDs." + x).GetFields();
                for (var j = 0; j < y.Length; ++j) {
                    var info = y[j];
                    UidNames.Add(info.GetValue(null).ToString(), info.Name);
                }
            }
        }

        /// <summary>
        /// ShuttingDown is raised before the lock so other code can see it at once. Locking on the
        /// type object serialises the two possible calls, so Stop and the null assignment happen
        /// only once.
        /// </summary>
        private static void OnDomainUnload(object sender, EventArgs e) {
            ShuttingDown = true;
            lock (typeof(DicomGlobal)) {
                if (CleanupTimer != null) {
                    CleanupTimer.Stop();
                    CleanupTimer = null;
                }
            }
        }

        /// <summary>
        /// Same compare-and-swap subscription pattern as RegValuesChangedEvent, applied to the
        /// timer-tick handlers.
        /// </summary>
        internal static event MilliSecondHandler MilliSecondEvent {
            add {
                MilliSecondHandler a, x;
                do {
                    a = millisecondHandlers;
                    x = (MilliSecondHandler)Delegate.Combine(a, value);
                } while (Interlocked.CompareExchange(ref millisecondHandlers, x, a) != a);
            }

            remove {
                MilliSecondHandler a, x;
                do {
                    a = millisecondHandlers;
                    x = (MilliSecondHandler)Delegate.Remove(a, value);
                } while (Interlocked.CompareExchange(ref millisecondHandlers, x, a) != a);
            }
        }

        /// <summary>
        /// Handlers added here run from RaiseChangeUid and can veto or replace a UID change through
        /// the arguments object.
        /// </summary>
        public static event ChangeUidHandler OnChangeUid {
            add {
                ChangeUidHandler a, x;
                do {
                    a = changeUidHandlers;
                    x = (ChangeUidHandler)Delegate.Combine(a, value);
                } while (Interlocked.CompareExchange(ref changeUidHandlers, x, a) != a);
            }

            remove {
                ChangeUidHandler a, x;

                do {
                    a = changeUidHandlers;
                    x = (ChangeUidHandler)Delegate.Remove(a, value);
                } while (Interlocked.CompareExchange(ref changeUidHandlers, x, a) != a);
            }
        }

        public static bool ShowTextBoxForPresentationStates {
            get => showTextBoxForPresentationStates;
            set => showTextBoxForPresentationStates = value;
        }

        internal static int MaximumNesting {
            get => maximumNesting;
            set => maximumNesting = value;
        }

        public static string CurrentLogFileName {
            get { return CurrentLogFile; }
        }

        public static AddressFamily DefaultIpAddressFamily {
            get => defaultIpAddressFamily;
            set => defaultIpAddressFamily = value;
        }

        /// <summary>
        /// Set in the static constructor to a cached font of size 8.
        /// </summary>
        public static Font PresentationStateFont {
            get => presentationStateFont;
            set => presentationStateFont = value;
        }

        /// <summary>
        /// Timer callback. The increment is not interlocked, so it relies on ticks not overlapping.
        /// Handlers get the new count, and the null-conditional call skips the invoke when there
        /// are no subscribers.
        /// </summary>
        internal static void OnTimerTick(object state) {
            MillisecondCounter++;
            millisecondHandlers?.Invoke(MillisecondCounter);
        }

        internal static int ElapsedMillseconds {
            get => MillisecondCounter;
        }

        public static TimeSpan DisplayCacheTime {
            get => displayCacheTime;
            set => displayCacheTime = value;
        }

        /// <summary>
        /// Reads as many leading bytes as the fixed table holds and returns false at the first
        /// mismatch. The file is opened for reading and closed before the comparison. A missing
        /// file makes File.OpenRead throw to the caller.
        /// </summary>
        public static bool IsEncrypted(string Filename) {
            byte[] signature = {
                        0x30,
                        0x80,
                        0x06,
                        0x09,
                        0x2a,
                        0x86,
                        0x48,
                        0x86,
                        0xf7,
                        0x0d,
                        0x01,
                        0x07,
                        0x03
                    };
            byte[] data =
                DicomUtilities.CreateByteArray(signature.Length);

            using (FileStream fs = File.OpenRead(Filename)) {
                fs.Read(data, 0, signature.Length);
            }

            for (int i = 0; i < signature.Length; i++) {
                if (data[i] != signature[i]) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks the four bytes after a 128-byte preamble against fixed values, then the next
        /// eight bytes. On a seekable stream the position is restored to where it was on entry, but
        /// the jump goes to absolute offset 128, not 128 past that start. A non-seekable stream is
        /// left advanced.
        /// </summary>
        public static bool IsDICOM(Stream stream) {
            byte[] header, buffer;
            bool ret;
            long start = 0;

            try {
                if (stream.CanSeek) {
                    start = stream.Position;
                    stream.Position = 128;
                }
                else {
                    // A non-seekable stream cannot jump, so the 128-byte preamble is read and
                    // thrown away instead.
                    byte[] preamble = new byte[128];
                    stream.Read(preamble, 0, 128);
                }

                header = new byte[4];
                stream.Read(header, 0, 4);

                // On a mismatch the stream is rewound and the longer check is skipped, so only 132
                // bytes are consumed.
                if (header[0] != 68 || header[1] != 73 || header[2] != 67 || header[3] != 77) {
                    if (stream.CanSeek) {
                        stream.Position = start;
                    }
                    ret = false;
                }
                else {
                    buffer = new byte[8];
                    stream.Read(buffer, 0, 8);

                    if (stream.CanSeek) {
                        stream.Position = start;
                    }

                    // True only if all eight following bytes match. The position was already
                    // restored above, so the result does not depend on further reads.
                    ret = buffer[0] == 2
                          && buffer[1] == 0
                          && buffer[2] == 0
                          && buffer[3] == 0
                          && buffer[4] == 85
                          && buffer[5] == 76
                          && buffer[6] == 4
                          && buffer[7] == 0;
                }
            }
            catch {
                // Any exception, for example a read on a closed stream, closes the stream and
                // reports false rather than propagating.
                stream.Close();
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// The stream is disposed on return. It may already be closed by the catch in the stream
        /// overload, and a second close of a FileStream is harmless.
        /// </summary>
        public static bool IsDICOM(string Filename) {
            bool ret;
            using (FileStream fileStream = new FileStream(Filename, FileMode.Open, FileAccess.Read)) {
                ret = IsDICOM(fileStream);
            }
            return ret;
        }

        /// <summary>
        /// Stored as the "DisableMemoryMapping" reg word, with 1 for true and 0 for false. Reading
        /// treats any value above zero as true.
        /// </summary>
        public static bool CloseFilesAfterReading {
            get => GetRegWord("DisableMemoryMapping", 0) > 0;
            set => SetRegWord("DisableMemoryMapping", value ? 1 : 0);
        }

        public static IColourConverter ColourConverter {
            get => ColourConverterInstance;
            set => ColourConverterInstance = value;
        }

        public static bool RenderException {
            get => renderException;
            set => renderException = value;
        }

        public static DateTime ValidDateMin {
            get => validDateMin;
            set => validDateMin = value;
        }

        public static DateTime ValidDateMax {
            get => validDateMax;
            set => validDateMax = value;
        }

        public static DateTime MinimumDateTime {
            get => minimumDateTime;
            set => minimumDateTime = value;
        }

        public static DateTime MaximumDateTime {
            get => maximumDateTime;
            set => maximumDateTime = value;
        }

        public static string DefaultCharacterSet {
            get => defaultCharacterSet;
            set => defaultCharacterSet = value;
        }

        public static bool Assume2022Escapes {
            get => assume2022Escapes;
            set => assume2022Escapes = value;
        }

        /// <summary>
        /// Backed by the "Timeout" reg word and defaults to 60 when unset. The setter goes through
        /// SetRegWord, so it logs and notifies subscribers.
        /// </summary>
        public static int Timeout {
            get => GetRegWord("Timeout", 60);
            set => SetRegWord("Timeout", value);
        }

        /// <summary>
        /// Backed by the "MoveTimesOut" reg word. It defaults to true because an unset word reads
        /// as 1.
        /// </summary>
        public static bool MoveTimesOut {
            get => GetRegWord("MoveTimesOut", 1) > 0;
            set => SetRegWord("MoveTimesOut", value ? 1 : 0);
        }

        /// <summary>
        /// Backed by the "ChangeLossyUIDs" reg word. It defaults to true when the word is unset.
        /// </summary>
        public static bool ChangeLossyUIDs {
            get => GetRegWord("ChangeLossyUIDs", 1) > 0;
            set => SetRegWord("ChangeLossyUIDs", value ? 1 : 0);
        }

        /// <summary>
        /// Backed by the "MaxPDU" reg word, defaulting to 65536 when unset. No range check is made
        /// on set.
        /// </summary>
        public static int MaximumPDUSize {
            get => GetRegWord("MaxPDU", 65536);
            set => SetRegWord("MaxPDU", value);
        }

        public static event Action<ValidateFragmentsArgs> ValidateFragments {
            add {
                Action<ValidateFragmentsArgs> a, x;
                do {
                    a = validateFragmentsHandlers;
                    x = (Action<ValidateFragmentsArgs>)Delegate.Combine(a, value);
                } while (Interlocked.CompareExchange(ref validateFragmentsHandlers, x, a) != a);
            }
            remove {
                Action<ValidateFragmentsArgs> a, x;
                do {
                    a = validateFragmentsHandlers;
                    x = (Action<ValidateFragmentsArgs>)Delegate.Remove(a, value);
                } while (Interlocked.CompareExchange(ref validateFragmentsHandlers, x, a) != a);
            }
        }

        /// <summary>
        /// Skips the work entirely when nobody has subscribed to ValidateFragments. Otherwise it
        /// hands the whole handler chain to the pixel data together with the data set.
        /// </summary>
        internal static void RaiseValidateFragments(FragmentedPixelData pixelData, DicomDataSet dataSet) {
            if (validateFragmentsHandlers != null) {
                pixelData.ValidateFragments(validateFragmentsHandlers, dataSet);
            }
        }

        /// <summary>
        /// Locks the dictionary so two threads cannot both add the same key. The callers index the
        /// dictionary after this returns, so the entry is guaranteed to exist.
        /// </summary>
        private static void EnsureGroup(Dictionary<SOPClassGroups, List<string>> groups,
                                        SOPClassGroups group) {
            lock (groups) {
                if (!groups.ContainsKey(group)) {
                    groups.Add(group,
                               new List<string>());
                }
            }
        }

        /// <summary>
        /// Returns the live list for the group, creating it empty if needed. Changes made by the
        /// caller therefore bypass the single-group rule kept by AddToSOPClassGroup.
        /// </summary>
        public static List<string> SOPClassGroup(SOPClassGroups Group) {
            EnsureGroup(sopClassGroups, Group);
            return sopClassGroups[Group];
        }

        /// <summary>
        /// Only "ActualFrameCount" is accepted, with exactly one argument. That argument must be a
        /// DicomDataSet or a DicomImage, whose data set is used. Anything else throws.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static object DebugMethod(string MethodName, params object[] Args) {
            if (MethodName != "ActualFrameCount") {
                throw new DicomException(739, MethodName);
            }

            if (Args.Length != 1) {
                throw new DicomException(738);
            }

            DicomDataSet dataSet = Args[0] as DicomDataSet;
            if (dataSet == null) {
                DicomImage image = Args[0] as DicomImage;
                if (image != null) {
                    dataSet = image.DataSet;
                }
            }

            if (dataSet == null) {
                throw new DicomException(738);
            }
            return dataSet.ActualFrameCount;
        }

        public static List<string> OfferedTransferSyntaxes(SOPClassGroups Group) {
            EnsureGroup(offeredSyntaxes, Group);
            return offeredSyntaxes[Group];
        }

        public static List<string> AcceptedTransferSyntaxes(SOPClassGroups Group) {
            EnsureGroup(acceptedSyntaxes, Group);
            return acceptedSyntaxes[Group];
        }

        /// <summary>
        /// Returns the first group whose list contains the UID. Unknown UIDs fall back to Services.
        /// Because AddToSOPClassGroup removes a UID from every group before adding it, there is
        /// normally at most one match.
        /// </summary>
        public static SOPClassGroups FindGroup(string UID) {
            foreach (KeyValuePair<SOPClassGroups, List<string>> g in sopClassGroups) {
                if (g.Value.Contains(UID)) {
                    return g.Key;
                }
            }
            return SOPClassGroups.Services;
        }

        /// <summary>
        /// Removes the class from every group first, then adds it to the target, so moving a class
        /// never leaves a copy in its old group. Adding it again to the same group still leaves one
        /// entry.
        /// </summary>
        public static void AddToSOPClassGroup(SOPClassGroups Group,
                                              UID SOPClass) {
            foreach (List<string> list in sopClassGroups.Values) {
                list.Remove((string)SOPClass);
            }

            EnsureGroup(sopClassGroups, Group);
            sopClassGroups[Group].Add((string)SOPClass);
        }

        /// <summary>
        /// Removes only from the named group. A class that is absent is ignored by List.Remove.
        /// </summary>
        public static void RemoveFromSOPClassGroup(SOPClassGroups Group,
                                                   UID SOPClass) {
            EnsureGroup(sopClassGroups, Group);
            sopClassGroups[Group].Remove(SOPClass.Value);
        }

        public static void ClearSOPClassGroup(SOPClassGroups Group) {
            EnsureGroup(sopClassGroups, Group);
            sopClassGroups[Group].Clear();
        }

        /// <summary>
        /// Adds the syntax only if not already present, so a list never holds duplicates from this
        /// path.
        /// </summary>
        public static void AddToAcceptedTransferSyntaxes(
            SOPClassGroups Group, UID TransferSyntax) {
            EnsureGroup(acceptedSyntaxes, Group);

            if (!acceptedSyntaxes[Group].Contains(TransferSyntax.Value)) {
                acceptedSyntaxes[Group].Add(TransferSyntax.Value);
            }
        }

        public static void RemoveFromAcceptedTransferSyntaxes(
            SOPClassGroups Group, UID TransferSyntax) {
            EnsureGroup(acceptedSyntaxes, Group);
            acceptedSyntaxes[Group].Remove(TransferSyntax.Value);
        }

        public static void ClearAcceptedTransferSyntaxes(SOPClassGroups Group) {
            EnsureGroup(acceptedSyntaxes, Group);
            acceptedSyntaxes[Group].Clear();
        }

        public static void AddToOfferedTransferSyntaxes(
            SOPClassGroups Group,
            UID TransferSyntax) {
            EnsureGroup(offeredSyntaxes, Group);

            if (!offeredSyntaxes[Group].Contains(TransferSyntax.Value)) {
                offeredSyntaxes[Group].Add(TransferSyntax.Value);
            }
        }

        public static void RemoveFromOfferedTransferSyntaxes(
            SOPClassGroups Group, UID TransferSyntax) {
            EnsureGroup(offeredSyntaxes, Group);
            offeredSyntaxes[Group].Remove(TransferSyntax.Value);
        }

        public static void ClearOfferedTransferSyntaxes(SOPClassGroups Group) {
            EnsureGroup(offeredSyntaxes, Group);
            offeredSyntaxes[Group].Clear();
        }

        /// <summary>
        /// Every public static field of SOPClasses is read as a UID. Its group comes from casting
        /// the UID's Type to SOPClassGroups, except that the two listed UIDs are forced into
        /// ImplicitVrOnly. Each class is then placed through AddToSOPClassGroup, and fixed transfer
        /// syntax lists are added per group.
        /// </summary>
        private static void LoadSopGroups() {

            var implicitOnly =
               new List<string> {
                        "1.2.840.10008.5.1.4.1.1.481.2",
                        "1.2.840.10008.5.1.4.1.1.481.3"
                    };

            var fields = typeof(SOPClasses).GetFields(
                BindingFlags.Public | BindingFlags.Static);

            for (int i = 0;
                 i < fields.Length;
                 ++i) {
                // A field that is not a UID gives null here, and the next line then throws. The
                // constructor catches that and stops loading the remaining groups.
                var uid = fields[i].GetValue(null) as UID;
                var g = (SOPClassGroups)uid.Type;
                if (implicitOnly.Contains(uid.Value)) {
                    g = SOPClassGroups.ImplicitVrOnly;
                }
                AddToSOPClassGroup(g, (UID)uid.Value);
            }

            // The lists are appended with Add directly, with no duplicate check. That is fine only
            // because this runs once on empty lists from the static constructor.
            SOPClassGroups g2 = SOPClassGroups.Services;
            OfferedTransferSyntaxes(g2).Add(
                ExplicitVRLittleEndian.Value);
            OfferedTransferSyntaxes(g2).Add(
                ImplicitVRLittleEndian.Value);
            AcceptedTransferSyntaxes(g2).Add(
                ExplicitVRLittleEndian.Value);
            AcceptedTransferSyntaxes(g2).Add(
                ImplicitVRLittleEndian.Value);

            g2 = SOPClassGroups.NonImageObjects;
            OfferedTransferSyntaxes(g2).Add(
                ExplicitVRLittleEndian.Value);
            OfferedTransferSyntaxes(g2).Add(
                ImplicitVRLittleEndian.Value);
            AcceptedTransferSyntaxes(g2).Add(
                ExplicitVRLittleEndian.Value);
            AcceptedTransferSyntaxes(g2).Add(
                ImplicitVRLittleEndian.Value);

            g2 = SOPClassGroups.Images32Bit;
            OfferedTransferSyntaxes(g2).Add(
                ExplicitVRLittleEndian.Value);
            OfferedTransferSyntaxes(g2).Add(
                ImplicitVRLittleEndian.Value);
            OfferedTransferSyntaxes(g2).Add(
                RLELossless.Value);
            AcceptedTransferSyntaxes(g2).Add(
                ExplicitVRLittleEndian.Value);
            AcceptedTransferSyntaxes(g2).Add(
                ImplicitVRLittleEndian.Value);
            AcceptedTransferSyntaxes(g2).Add(
                RLELossless.Value);

            // For 16-bit images, the accepted list also includes the JPEGExtended and both
            // JPEG2000 syntaxes, which are not in the offered list.
            g2 = SOPClassGroups.Images16Bit;
            OfferedTransferSyntaxes(g2).Add(
                ExplicitVRLittleEndian.Value);
            OfferedTransferSyntaxes(g2).Add(
                ImplicitVRLittleEndian.Value);
            OfferedTransferSyntaxes(g2).Add(
                JPEGLossless.Value);
            OfferedTransferSyntaxes(g2).Add(
                JPEGLosslessFirstOrder.Value);
            OfferedTransferSyntaxes(g2).Add(
                RLELossless.Value);
            AcceptedTransferSyntaxes(g2).Add(
                ExplicitVRLittleEndian.Value);
            AcceptedTransferSyntaxes(g2).Add(
                ImplicitVRLittleEndian.Value);
            AcceptedTransferSyntaxes(g2).Add(
                JPEGLossless.Value);
            AcceptedTransferSyntaxes(g2).Add(
                JPEGLosslessFirstOrder.Value);
            AcceptedTransferSyntaxes(g2).Add(
                RLELossless.Value);
            AcceptedTransferSyntaxes(g2).Add(
                JPEGExtended.Value);
            AcceptedTransferSyntaxes(g2).Add(
                JPEG2000Lossless.Value);
            AcceptedTransferSyntaxes(g2).Add(
                JPEG2000Lossy.Value);

            // The 8-bit group accepts everything the 16-bit group accepts plus JPEGBaseline, and
            // offers the same five syntaxes.
            g2 = SOPClassGroups.Images8Bit;
            OfferedTransferSyntaxes(g2).Add(
                ExplicitVRLittleEndian.Value);
            OfferedTransferSyntaxes(g2).Add(
                ImplicitVRLittleEndian.Value);
            OfferedTransferSyntaxes(g2).Add(
                JPEGLossless.Value);
            OfferedTransferSyntaxes(g2).Add(
                JPEGLosslessFirstOrder.Value);
            OfferedTransferSyntaxes(g2).Add(
                RLELossless.Value);
            AcceptedTransferSyntaxes(g2).Add(
                ExplicitVRLittleEndian.Value);
            AcceptedTransferSyntaxes(g2).Add(
                ImplicitVRLittleEndian.Value);
            AcceptedTransferSyntaxes(g2).Add(
                JPEGLossless.Value);
            AcceptedTransferSyntaxes(g2).Add(
                JPEGLosslessFirstOrder.Value);
            AcceptedTransferSyntaxes(g2).Add(
                RLELossless.Value);
            AcceptedTransferSyntaxes(g2).Add(
                JPEGExtended.Value);
            AcceptedTransferSyntaxes(g2).Add(
                JPEGBaseline.Value);
            AcceptedTransferSyntaxes(g2).Add(
                JPEG2000Lossless.Value);
            AcceptedTransferSyntaxes(g2).Add(
                JPEG2000Lossy.Value);

            g2 = SOPClassGroups.Images1Bit;
            OfferedTransferSyntaxes(g2).Add(
                ExplicitVRLittleEndian.Value);
            OfferedTransferSyntaxes(g2).Add(
                ImplicitVRLittleEndian.Value);
            AcceptedTransferSyntaxes(g2).Add(
                ExplicitVRLittleEndian.Value);
            AcceptedTransferSyntaxes(g2).Add(
                ImplicitVRLittleEndian.Value);

            // The UIDs forced into this group above get only the implicit little endian syntax,
            // both offered and accepted.
            g2 = SOPClassGroups.ImplicitVrOnly;
            OfferedTransferSyntaxes(g2).Add(
                ImplicitVRLittleEndian.Value);
            AcceptedTransferSyntaxes(g2).Add(
                ImplicitVRLittleEndian.Value);
        }

        /// <summary>
        /// Set from the processor count at startup and read by CreateScheduler when it is passed 0.
        /// Each change is logged at profile level.
        /// </summary>
        public static int ThreadCount {
            get { return threadCount; }
            set {
                threadCount = value;
                Logger.Log(null,
                      LogLevel.L_PROFILE,
                      "ThreadCount = " + value.ToString());
            }
        }

        public static string ProductName {
            get => productName;
            set => productName = value;
        }

        /// <summary>
        /// Lazily taken from the "ImplementationUID" reg string, falling back to
        /// ImplementationInfo.DefaultUid, and normalised, then cached. If that yields an empty
        /// string it is looked up again on the next read. The setter rejects values that fail
        /// UidPattern or are longer than 64 characters.
        /// </summary>
        public static string ImplementationUID {
            get {
                if (implementationUid == "") {
                    implementationUid = DicomUtilities.NormalizeNumericString(GetRegString("ImplementationUID", ImplementationInfo.DefaultUid));
                }

                return implementationUid;
            }
            set {
                if (!DicomAttribute.UidPattern.IsMatch(value) || value.Length > 64) {
                    throw new DicomException(454, value);
                }
                implementationUid = value;
            }
        }

        /// <summary>
        /// Lazily taken from the "ImplementationName" reg string, defaulting to "WelroVo.NET". A
        /// configured value longer than 16 characters is silently cut to its first 16, while the
        /// setter throws for such values instead.
        /// </summary>
        public static string ImplementationName {
            get {
                if (implementationName == "") {
                    implementationName = GetRegString("ImplementationName", "WelroVo.NET");
                    if (implementationName.Length > 16) {
                        implementationName = implementationName.Substring(0, 16);
                    }
                }

                return implementationName;
            }
            set {
                if (value.Length > 16) {
                    throw new DicomException(511);
                }

                implementationName = value;
            }
        }

        /// <summary>
        /// The setter keeps the given array reference, not a copy, so later edits to that array
        /// show through. Any length other than 6 throws.
        /// </summary>
        public static string[] DirectionStrings {
            get => DirectionNames;
            set {
                if (value.Length != 6) {
                    throw new DicomException(486,
                                             "DirectionStrings",
                                             6);
                }

                DirectionNames = value;
            }
        }

        /// <summary>
        /// Same rule as DirectionStrings, but the array must hold exactly 14 entries.
        /// </summary>
        public static string[] QuadrupedDirectionStrings {
            get => quadrupedDirectionNames;
            set {
                if (value.Length != 14) {
                    throw new DicomException(486,
                                             "QuadrupedDirectionStrings",
                                             14);
                }

                quadrupedDirectionNames = value;
            }
        }

        public static float MinFontSize {
            get => minFontSize;
            set => minFontSize = value;
        }

        /// <summary>
        /// Lock-free subscription, the same as the other events. IsLogEnabled and RaiseLogEvent
        /// only test this chain for null.
        /// </summary>
        public static event LogHandler LogEvent {
            add {
                LogHandler a, x;
                do {
                    a = logHandlers;
                    x = (LogHandler)Delegate.Combine(a, value);
                } while (Interlocked.CompareExchange(ref logHandlers, x, a) != a);
            }

            remove {
                LogHandler a, x;
                do {
                    a = logHandlers;
                    x = (LogHandler)Delegate.Remove(a, value);
                } while (Interlocked.CompareExchange(ref logHandlers, x, a) != a);
            }
        }

        public static LogLevel EventLogLevel {
            get => eventLogLevel;
            set => eventLogLevel = value;
        }

        /// <summary>
        /// True only when EventLogLevel includes every flag of the given level and at least one
        /// handler is subscribed. For example, a level missing from EventLogLevel is never reported
        /// as enabled, even with handlers.
        /// </summary>
        internal static bool IsLogEnabled(LogLevel level) {
            if (EventLogLevel.HasFlag(level)) {
                return logHandlers != null;
            }

            return false;
        }

        /// <summary>
        /// Does not consult EventLogLevel. Callers are expected to check IsLogEnabled first if
        /// filtering matters.
        /// </summary>
        internal static void RaiseLogEvent(int level, string source, string text) {
            if (logHandlers != null) {
                LogEventArgs arg = new LogEventArgs(level, source, text);
                logHandlers(arg);
            }
        }

        /// <summary>
        /// Backed by a ThreadStatic field, so turning caching on affects only the calling thread.
        /// </summary>
        public static bool UsePixelCache {
            get { return usePixelCache; }
            set { usePixelCache = value; }
        }

        /// <summary>
        /// Drops only the calling thread's cached buffer, because pixelCache is per thread.
        /// </summary>
        public static void ResetPixelCache() {
            pixelCache = null;
        }

        /// <summary>
        /// Without caching, it returns a new array of exactly the requested size. With caching, it
        /// reuses the thread's array when it is still alive and at least size long. The array may
        /// therefore be longer than asked and hold earlier data. Otherwise a new array is made and
        /// remembered through a weak reference, so it can still be collected.
        /// </summary>
        internal static T[] GetPixelBuffer<T>(long size) {
            if (!UsePixelCache) {
                return DicomUtilities.CreateArray<T>(size);
            }

            T[] r = pixelCache == null ? null : pixelCache.Target as T[];

            if (r == null || r.Length < size) {
                r = DicomUtilities.CreateArray<T>(size);
                pixelCache = new WeakReference(r);
            }

            return r;
        }

        /// <summary>
        /// Transforms the unit x and unit y sizes through the matrix. It returns the smaller of the
        /// two values DicomUtilities.GetDiagonal gives for them.
        /// </summary>
        public static float Zoom(Matrix m) {
            SizeF size = MatrixExtensions.TransformAbsoluteSize(m,
                             new SizeF(1, 0));
            SizeF size2 = MatrixExtensions.TransformAbsoluteSize(m,
                              new SizeF(0, 1));
            return Math.Min(DicomUtilities.GetDiagonal(size),
                            DicomUtilities.GetDiagonal(size2));
        }

        public static string AssemblyDirectory {
            get => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Returns an empty string when no executing assembly is found; otherwise the directory of
        /// its location.
        /// </summary>
        internal static string ExeDirectory {
            get {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();

                if (executingAssembly == null)
                    return "";

                return Path.GetDirectoryName(executingAssembly.Location);
            }
        }

        public static string AssemblyVersion {
            get => Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// If the assembly has no file version attribute, the as cast yields null and reading
        /// Version throws. The catch turns that into "Unknown".
        /// </summary>
        public static string FileVersion {
            get {
                try {
                    return (Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyFileVersionAttribute), false) as AssemblyFileVersionAttribute).Version;
                }
                catch {
                    return "Unknown";
                }
            }
        }

        /// <summary>
        /// The int level is cast straight to LogLevel with no validation. This overload passes 0
        /// restart minutes.
        /// </summary>
        public static void LogToFile(string Path, int LogLevel) {
            Logger.StartLogging(Path, null, (LogLevel)LogLevel, 0, false);
        }

        public static void LogToStream(Stream Stream, int LogLevel) {
            Logger.StartLogging(null, Stream, (LogLevel)LogLevel, 0, false);
        }

        /// <summary>
        /// Same as the two-argument overload, but passes RestartMinutes through to
        /// Logger.StartLogging.
        /// </summary>
        public static void LogToFile(string Path, int LogLevel,
                                     int RestartMinutes) {
            Logger.StartLogging(Path, null, (LogLevel)LogLevel,
                  RestartMinutes, false);
        }

        public static void LogToFileStop() {
            Logger.StopLogging(false);
        }

        public static void Log(string Text) {
            Logger.Log(null, LogLevel.L_LOG, Text);
        }

        /// <summary>
        /// For an odd group with an element of 255 or less, only VR "LO" and VM "1" are allowed.
        /// Any existing entry for the tag is removed before adding, so a repeat call replaces the
        /// entry rather than failing.
        /// </summary>
        public static void AddDictionaryElement(
            int Group, int Element, string VR,
            string VM,
            string Description) {
            if (Group % 2 != 0 && Element <= 255) {
                if (VR != "LO") {
                    throw new DicomException(505);
                }

                if (VM != "1") {
                    throw new DicomException(506);
                }
            }

            CDataDict.RemoveElement((ushort)Group,
                                    (ushort)Element);
            CDataDict.AddElement((ushort)Group,
                                 (ushort)Element, VR, VM,
                                 Description);
        }

        /// <summary>
        /// Private elements are only allowed in odd groups. The entry is keyed by group, element
        /// byte and creator, and any existing match is removed first so the call acts as
        /// add-or-replace.
        /// </summary>
        public static void
        AddPrivateDictionaryElement(int Group, byte Element,
                                    string Creator, string VR,
                                    string VM,
                                    string Description) {
            if (Group % 2 == 0) {
                throw new DicomException(733);
            }

            CDataDict.RemovePrivateElement((ushort)Group,
                                           Element, Creator);
            CDataDict.AddPrivateElement((ushort)Group,
                                        Element, VR, VM,
                                        Description,
                                        Creator);
        }

        public static DicomDataSet MakeDictionary() {
            return CDataDict.MakeDictionary();
        }

        /// <summary>
        /// Upper-cases, trims and converts backslashes to forward slashes, so " net\\timeout " and
        /// "NET/TIMEOUT" share one key.
        /// </summary>
        internal static string NormalizeKey(string key) {
            key = key.ToUpper().Trim();
            key = key.Replace('\\', '/');

            return key;
        }

        /// <summary>
        /// Returns the stored value for the normalised name, or Default when the name was never
        /// set. A stored zero is returned as zero, not replaced by Default.
        /// </summary>
        public static int GetRegWord(string Name, int Default) {
            string x = NormalizeKey(Name);
            if (RegWords.ContainsKey(x)) {
                return RegWords[x];
            }

            return Default;
        }

        public static int GetRegWord(string Name) {
            return GetRegWord(Name, 0);
        }

        /// <summary>
        /// Overwrites any existing value, logs the normalised key and value, then runs
        /// RefreshRegistryFlags. That notifies RegValuesChangedEvent on every write, even when the
        /// value is unchanged.
        /// </summary>
        public static void SetRegWord(string Name, int Value) {
            string k = NormalizeKey(Name);
            RegWords[k] = Value;

            Logger.Log(null, LogLevel.L_LOG, string.Format("RegWord [ {0} = {1} ]", k, Value));

            RefreshRegistryFlags();
        }

        public static string GetRegString(string Name, string Default) {
            string x = NormalizeKey(Name);
            if (RegStrings.ContainsKey(x)) {
                return RegStrings[x];
            }

            return Default;
        }

        public static string GetRegString(string Name) {
            return GetRegString(Name, "");
        }

        /// <summary>
        /// String counterpart of SetRegWord, with the same normalisation, logging and refresh.
        /// </summary>
        public static void SetRegString(string Name, string Value) {
            string x = NormalizeKey(Name);
            RegStrings[x] = Value;

            Logger.Log(null,
                  LogLevel.L_LOG,
                  "RegString [ " + x + " = " + Value + " ]");

            RefreshRegistryFlags();
        }

        /// <summary>
        /// All the work happens in the loader's constructor; the instance itself is not kept.
        /// </summary>
        public static void LoadConfigFile() {
            new ActivationConfigLoader();
        }

        /// <summary>
        /// Builds the root, followed by the local time as a 4-digit year and then 2-digit month,
        /// day, hour, minute and second. Then come the process id, the thread hash masked to
        /// 0–1023, and the shared counter modulo 1,000,000, separated by dots. A "X" root, the
        /// default when UIDRoot is unset, is replaced by a fixed prefix plus two random numbers
        /// below 99999.
        /// </summary>
        public static string NewUID() {
            int procId;
            string uid;
            string str;

            using (Process proc = Process.GetCurrentProcess()) {
                procId = proc.Id;
            }

            uid = UIDRoot;
            if (uid == "X") {
                uid = "1.2.826.0.1.3680043.6." + RandomSource.Next(99999) + "." +
                      RandomSource.Next(99999);
            }

            while (true) {
                // Incremented on every pass, so a retry never reuses the counter value of the
                // previous attempt.
                long count = Interlocked.Increment(ref uidCounter);
                if (!uid.EndsWith(".")) {
                    uid += ".";
                }

                var dt = DateTime.Now;
                str = string.Format("{0:G}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6:D2}.{7:D}.{8:D}.{9:D}", uid, dt.Year,
                                    dt.Month,
                                    dt.Day, dt.Hour, dt.Minute,
                                    dt.Second,
                                    procId,
                                    Thread.CurrentThread.GetHashCode()
                                    & 1023, count % 1000000);
                // Trims the root by its last two characters for the next pass. The loop only ends
                // once the whole string fits 64 characters; the trim after a successful pass only
                // changes the discarded local.
                uid = uid.Substring(0,
                                    uid.Length - 2);

                if (str.Length <= 64) {
                    break;
                }
            }

            return str;
        }

        /// <summary>
        /// Parses hex pairs into a buffer one byte longer than needed, whose last byte stays zero.
        /// After reversing, that zero is first and is skipped, then a zero is appended at the end.
        /// For "0102" the steps give [01,02,00], [00,02,01] and finally [02,01,00]. That is a
        /// little-endian, non-negative BigInteger, 258.
        /// </summary>
        private static byte[] HexToBytes(string hex) {
            int length = hex.Length;
            var bytearray = new byte[length / 2 + 1];

            for (int i = 0; i < length; i += 2) {
                bytearray[i / 2] = Convert.ToByte(hex.Substring(i, 2),
                                                  16);
            }

            Array.Reverse(bytearray);
            return bytearray.Skip(1).Concat(new byte[1]).ToArray();
        }

        /// <summary>
        /// The Guid's 32 hex digits, without dashes, are read as one unsigned 128-bit number in
        /// text order and written in decimal after "2.25.". The trailing zero byte from HexToBytes
        /// keeps BigInteger from treating a high first digit as a sign.
        /// </summary>
        public static string GuidToUID(Guid guid) {
            var byteArray = HexToBytes(guid.ToString().Replace("-", ""));
            return "2.25." +
                   (new BigInteger(byteArray)).ToString();
        }

        /// <summary>
        /// Uses the same counter as NewUID, so each call returns a fresh decimal string unique
        /// within the process.
        /// </summary>
        internal static string NextIdString() {
            int count = Interlocked.Increment(ref uidCounter);
            return count.ToString();
        }

        /// <summary>
        /// Monotonically increasing values assigned to objects
        /// </summary>
        internal static long GetObjectId(object item) {
            // ObjectIDGenerator gives the same id each time it is handed the same object. The
            // first-time flag is not used.
            bool firstTime;
            return objectIds.GetId(item, out firstTime);
        }

        /// <summary>
        /// Stored as the "UIDRoot" reg string. "X" is the default and makes NewUID build a random
        /// root on each call.
        /// </summary>
        public static string UIDRoot {
            get => GetRegString("UIDRoot", "X");
            set => SetRegString("UIDRoot", value);
        }

        internal static string ProcessName {
            get { return Process.GetCurrentProcess().ProcessName; }
        }

        /// <summary>
        /// If the category exists and reregister is false, nothing happens, whatever register says.
        /// With reregister true the category is deleted first. It is then rebuilt with five 64-bit
        /// item counters only when register is true, so register false with reregister true just
        /// removes it.
        /// </summary>
        public static void RegisterPerformanceCounters(bool register,
                                                       bool reregister) {
            if (PerformanceCounterCategory.Exists("WelroVo.NET")) {
                if (!reregister) {
                    return;
                }
                PerformanceCounterCategory.Delete("WelroVo.NET");
            }

            if (!register) {
                return;
            }

            CounterCreationDataCollection ccdc = new CounterCreationDataCollection();
            ccdc.Add(new CounterCreationData {
                CounterType = PerformanceCounterType.NumberOfItems64,
                CounterName = "ForcedCacheClears"
            });
            ccdc.Add(new CounterCreationData {
                CounterType = PerformanceCounterType.NumberOfItems64,
                CounterName = "FramesPerSecond"
            });
            string[] counters = new[] {
                "PixelContent",
                "HuffmanTable",
                "CLookup"
            };

            for (int i = 0; i < counters.Length; ++i) {

                string counter = counters[i];

                ccdc.Add(new CounterCreationData {
                    CounterType = PerformanceCounterType.NumberOfItems64,
                    CounterName = counter
                });
            }

            PerformanceCounterCategory.Create("WelroVo.NET", "WelroVo.NET counters",
                                              PerformanceCounterCategoryType.MultiInstance,
                                              ccdc);
        }

        /// <summary>
        /// Resets the forced-cache-clear counter to zero when one could be opened. Otherwise it
        /// leaves the field null, and users must check it for null.
        /// </summary>
        internal static void InitCacheCounter() {
            ForcedCacheClearCounter = CreateCounter("ForcedCacheClears");
            if (ForcedCacheClearCounter == null) {
                return;
            }

            ForcedCacheClearCounter.RawValue = 0;
        }

        public static string SigningLicensePrefix {
            get => signingLicensePrefix;
            set => signingLicensePrefix = value;
        }

        public static bool UsePerformanceCounters {
            get => usePerformanceCounters;
            set => usePerformanceCounters = value;
        }

        /// <summary>
        /// Opens a writable counter instance named after the current process, but only when
        /// counters are enabled and the category exists. Otherwise it returns null rather than
        /// throwing.
        /// </summary>
        internal static PerformanceCounter CreateCounter(string name) {
            if (UsePerformanceCounters && PerformanceCounterCategory.Exists("WelroVo.NET")) {
                return new PerformanceCounter("WelroVo.NET", name, ProcessName,
                                              false);
            }
            return null;
        }

        public static int Echo(string Node, int Port, string CallingAET,
                               string CalledAET) {
            return VerifyConnection(Node, Port, CallingAET, CalledAET);
        }

        /// <summary>
        /// Opens an association that requests only the Verification context, sends an echo and
        /// returns the association's last status. The association is disposed even if Open or Echo
        /// throws, and that exception reaches the caller.
        /// </summary>
        internal static int VerifyConnection(string node, int port, string callingAet, string calledAet) {
            int ret;
            using (DicomAssociation da = new DicomAssociation()) {
                da.RequestedContexts.Add((string)SOPClasses.Verification);
                da.Open(node, port, callingAet, calledAet);
                da.Echo();
                ret = da.LastStatus;
            }
            return ret;
        }

        public static bool CombinePDVs {
            get => combinePdvs;
            set => combinePdvs = value;
        }

        public static bool LockGdiOperations {
            get => lockGdiOperations;
            set => lockGdiOperations = value;
        }

        /// <summary>
        /// The checks run in order, so earlier matches win. 0 is success. 1 and any code whose top
        /// four bits are 0xB are warnings, so 0xB000 &gt;&gt; 12 = 0xB gives Warning. Two named
        /// codes are also warnings, and 0xFF00 and 0xFF01 are pending. Top bits 0xA or 0xC are
        /// failures, so 0xA700 gives Failure. Undefined values are Unknown, and any other defined
        /// code is Failure.
        /// </summary>
        public static StatusType
        GetStatusCodeType(StatusCode statusCode) {
            var code = (int)statusCode;

            if (code == 0)
                return StatusType.Success;

            if (code == 1)
                return StatusType.Warning;

            if (code >> 12 == 0xB)
                return StatusType.Warning;

            if (statusCode == StatusCode.AttributeListError)
                return StatusType.Warning;

            if (statusCode == StatusCode.AttributeValueOutOfRange)
                return StatusType.Warning;

            if (code == 0xFF00 || code == 0xFF01)
                return StatusType.Pending;

            if (statusCode == StatusCode.Cancel)
                return StatusType.Cancel;

            if (code >> 12 == 0xA || code >> 12 == 0xC)
                return StatusType.Failure;

            if (!Enum.IsDefined(typeof(StatusCode), statusCode))
                return StatusType.Unknown;

            return StatusType.Failure;
        }

        public static float FontScaling {
            get { return fontScaling; }
            set { fontScaling = value; }
        }

        public static bool IndentJson {
            get { return indentJson; }
            set { indentJson = value; }
        }

        /// <summary>
        /// Thread-safe increasing sequence starting at 1 for the first call.
        /// </summary>
        internal static int NextSequence() {
            return Interlocked.Increment(ref SequenceCounter);
        }

        internal static bool ValidateFragmentsSet {
            get { return validateFragmentsHandlers != null; }
        }

        public static ViewerMode PreferredBitmapMode {
            get { return preferredBitmapMode; }
            set { preferredBitmapMode = value; }
        }

        /// <summary>
        /// Uses the preferred mode only when it is not GDI and the DirectX renderer has been
        /// initialised. Otherwise it falls back to GDI, so the preference is a request, not a
        /// guarantee.
        /// </summary>
        internal static ViewerMode usedBitmapMode {
            get {
                if (PreferredBitmapMode != ViewerMode.Gdi
                    && DirectXRenderer.IsInitialized()) {
                    return PreferredBitmapMode;
                }
                return ViewerMode.Gdi;
            }
        }

        /// <summary>
        /// Builds the arguments, lets every subscribed handler see and change them, then returns
        /// null if the change is not allowed. Otherwise it returns the NewUID the handlers left in
        /// the arguments.
        /// </summary>
        internal static string
        RaiseChangeUid(DicomDataSet dataSet,
          ChangeUidReason reason,
          string oldUid,
          object tag) {
            var args = new ChangeUidArgs(dataSet,
                                         reason,
                                         oldUid,
                                         tag);
            changeUidHandlers?.Invoke(args);
            if (!args.AllowChange) {
                return null;
            }
            return args.NewUID;
        }

        /// <summary>
        /// Disposes the shared renderer instance returned by GetInstance.
        /// </summary>
        internal static void ReleaseRenderer() {
            DirectXRenderer.GetInstance().Dispose();
        }

        /// <summary>
        /// The setter only assigns when the value differs; the end state is the same either way.
        /// </summary>
        public static string DefaultFFmpegFilter {
            get => ffmpegFilter;
            set {
                if (ffmpegFilter != value) {
                    ffmpegFilter = value;
                }
            }
        }

        /// <summary>
        /// Wraps the internal list without copying it, so callers cannot change it but would see
        /// any internal changes.
        /// </summary>
        public static
        ReadOnlyCollection<string> DefaultSOPClasses {
            get {
                return defaultSopClassList.AsReadOnly();
            }
        }

        public static bool ReuseOnlyExactArraySize {
            get { return reuseOnlyExactArraySize; }
            set { reuseOnlyExactArraySize = value; }
        }

        public static bool ReUseArrays {
            get { return reUseArrays; }
            set { reUseArrays = value; }
        }

        public static bool FailOnSuspiciousPreamble {
            get { return failOnSuspiciousPreamble; }
            set { failOnSuspiciousPreamble = value; }
        }

        public static List<FileSignature> PreambleFileSignatures {
            get { return preambleFileSignatures; }
            set { preambleFileSignatures = value; }
        }

        public static bool PreserveDoublePrecision {
            get { return preserveDoublePrecision; }
            set { preserveDoublePrecision = value; }
        }

        public static bool Enable10BitDisplay {
            get { return enable10BitDisplay; }
            set { enable10BitDisplay = value; }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static RectangleF
        CustomTransform(Matrix ImageMatrix,
                        RectangleF Area) {
            return MatrixExtensions.TransformRectangleF(ImageMatrix,
                        Area,
                        true);
        }

        /// <summary>
        /// Runs every task synchronously on the thread that queues or waits on it. Nothing is ever
        /// held in a queue, which is why GetScheduledTasks is always empty.
        /// </summary>
        internal class InlineTaskScheduler : TaskScheduler {
            protected override IEnumerable<Task>
            GetScheduledTasks() {
                return Enumerable.Empty<Task>();
            }

            protected override void QueueTask(Task task) {
                TryExecuteTask(task);
            }

            /// <summary>
            /// Always reports the task as run inline, whatever TryExecuteTask returned.
            /// </summary>
            protected override bool
            TryExecuteTaskInline(Task task,
                                 bool taskWasPreviouslyQueued) {
                TryExecuteTask(task);
                return true;
            }
        }

        /// <summary>
        /// Receives the current MillisecondCounter value after each timer tick.
        /// </summary>
        internal delegate void MilliSecondHandler(int milliseconds);
    }
}
