using System;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    public static partial class DicomGlobal
    {
        #region global font size

        /// <summary>
        /// Forces any drawn DicomObject to ensure at least this font size
        /// </summary>
        public static float MinFontSize
        {
            get { return fontSizeValue; }
            set { fontSizeValue = value; }
        }
        #endregion
        #region Event Log handling

        /// <summary>
        /// Handle this event if you wish to gather messages about WHAT this DICOM library is doing
        /// Must be set for any diagnostic logging to be active
        /// </summary>
        public static event LogHandler LogEvent
        {
            // The add and remove accessors use a compare-and-swap loop, so concurrent subscribers
            // cannot overwrite each other's handlers. Each pass combines onto the snapshot it
            // read. If another thread changed logHandler in between, CompareExchange returns that
            // newer value and the loop retries with it.
            add
            {
                LogHandler current;
                LogHandler original;
                current = logHandler;
                do
                {
                    original = current;
                    current = System.Threading.Interlocked.CompareExchange<LogHandler>(ref logHandler, (LogHandler)System.Delegate.Combine(original, value), original);
                }
                while (current != original);
            }
            // This mirrors the add accessor. Removing a handler that was never added leaves the
            // delegate unchanged, and the loop ends after one pass.
            remove
            {
                LogHandler current;
                LogHandler original;
                current = logHandler;
                do
                {
                    original = current;
                    current = System.Threading.Interlocked.CompareExchange<LogHandler>(ref logHandler, (LogHandler)System.Delegate.Remove(original, value), original);
                }
                while (current != original);
            }
        }

        /// <summary>
        /// Set this to choose what you log
        /// </summary>
        public static LogLevel EventLogLevel
        {
            get { return logLevel; }
            set { logLevel = value; }
        }

        /// <summary>
        /// Internal function to check if logging is enabled
        /// </summary>
        /// <param name="level">level of information you wish to event.  The EventLogLevel must contain this bit as well</param>
        internal static bool IsLevelEnabled(LogLevel level)
        {
            // EventLogLevel is treated as a bit mask. A level passes only if at least one of its
            // bits is also set in EventLogLevel. Even then nothing is logged unless some handler
            // is subscribed.
            if ((EventLogLevel & level) == 0)
                return false;

            return logHandler != null;
        }

        /// <summary>
        /// Internal function to generate log events
        /// </summary>
        internal static void RaiseLogEvent(int level, string category, string message)
        {
            if (logHandler != null)
                logHandler(new EventArguments.LogEventArgs(level, category, message));
        }

        #endregion

        #region swapping pixel caching

        /// <summary>
        /// Setting this to false avoids using the pixel cache at all.
        /// Enabling the pixel cache will reduce the cost of decoding but may consume much memory
        /// </summary>
        public static bool UsePixelCache
        {
            get { return isThreadProcessing; }
            set { isThreadProcessing = value; }
        }

        /// <summary>
        /// Clears the thread wide pixel cache
        /// Rarely required since pixel cache is self clearing
        /// </summary>
        public static void ResetPixelCache()
        {
            pixelCacheReference = null;
        }

        /// <summary>
        /// The returned array can be longer than the requested length, because a larger cached
        /// buffer is reused as it is. Callers must work from the length they asked for, not from
        /// buffer.Length. A reused buffer is not cleared, so it may still hold data from an earlier
        /// decode.
        /// </summary>
        internal static T[] GetPixelBuffer<T>(long length)
        {
            if (!UsePixelCache)
                return DicomHelpers.CreateArray<T>(length);

            T[] buffer = null;
            // The cache is held only through a WeakReference. The garbage collector may reclaim
            // the buffer at any time, and Target then returns null. That is what makes the cache
            // self clearing.
            if (pixelCacheReference != null)
                buffer = pixelCacheReference.Target as T[];

            // The cached buffer is replaced when it has been collected, is too small, or is an
            // array of a different element type. In each of those cases the "as T[]" cast gives
            // null.
            if (buffer == null || buffer.Length < length)
            {
                buffer = DicomHelpers.CreateArray<T>(length);
                pixelCacheReference = new WeakReference(buffer);
            }

            return buffer;
        }

        #endregion
        #region utilities
        /// <summary>
        /// Computes zoom for a rotation/scale matrix
        /// </summary>
        public static float Zoom(Matrix m)
        {
            // The matrix is applied to unit vectors along x and y. Scaling and rotation are kept,
            // and translation is not applied to a size. The smaller of the two lengths is
            // returned. For example, a scale of 2 in x and 3 in y gives 2.
            var xAxis = MatrixExtensions.AbsoluteTransformSize(m, new System.Drawing.SizeF(1, 0));
            var yAxis = MatrixExtensions.AbsoluteTransformSize(m, new System.Drawing.SizeF(0, 1));

            return System.Math.Min(DicomHelpers.Diagonal(xAxis), DicomHelpers.Diagonal(yAxis));
        }
        #endregion #helper functions
        #region misc Utilities
        /// <summary>
        /// Pathname for the WelroVo.net.dll
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
        }
        /// <summary>
        /// Pathname for the executing assembly
        /// </summary>
        internal static string ExeDirectory
        {
            get
            {
                Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

                if (assembly == null)
                    return "";

                return System.IO.Path.GetDirectoryName(assembly.Location);
            }
        }

        /// <summary>
        /// Returns the assembly version as a string
        /// </summary>
        public static string AssemblyVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }
        #endregion #Misc Utilities
        #region Version

        public static string FileVersion
        {
            get
            {
                try
                {
                    // If the assembly has no file version attribute, the cast gives null and
                    // dereferencing it throws. The catch turns that into "Unknown".
                    return (Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyFileVersionAttribute), false) as AssemblyFileVersionAttribute).Version;
                }
                catch
                {
                    return "Unknown";
                }
            }
        }
        #endregion
        #region diagnostic logging
        /// <summary>
        /// Log all internal operations to a text file
        /// </summary>
        /// <param name="Path">Filepath</param>
        /// <param name="LogLevel">level of logging.  Refer to WelroVo.LogLevel</param>
        public static void LogToFile(string Path, int LogLevel)
        {
            global::Logger.StartLogging(Path, null, (WelroVo.Enums.LogLevel)LogLevel, 0, false);
        }

        /// <summary>
        /// Log all internal operations to a text file with restart time
        /// </summary>
        /// <param name="Path">filepath</param>
        /// <param name="LogLevel">level of logging.  Refer to WelroVo.LogLevel</param>
        /// <param name="RestartMinutes">Restart frequency</param>
        public static void LogToFile(string Path, int LogLevel, int RestartMinutes)
        {
            global::Logger.StartLogging(Path, null, (WelroVo.Enums.LogLevel)LogLevel, RestartMinutes, false);
        }

        /// <summary>
        /// Log all internal operations to a Stream
        /// </summary>
        /// <param name="Stream">Stream</param>
        /// <param name="LogLevel">level of logging.  Refer to WelroVo.LogLevel</param>
        public static void LogToStream(System.IO.Stream Stream, int LogLevel)
        {
            global::Logger.StartLogging(null, Stream, (WelroVo.Enums.LogLevel)LogLevel, 0, false);
        }

        public static void LogToFileStop()
        {
            global::Logger.StopLogging(false);
        }

        /// <summary>
        /// Log a message
        /// </summary>
        /// <param name="Text">Text to insert into the log</param>
        public static void Log(string Text)
        {
            global::Logger.LogMessage(null, WelroVo.Enums.LogLevel.L_LOG, Text);
        }

        /// <summary>
        /// This adds a private element to the global dictionary
        /// </summary>
        /// <param name="Group">dicom group</param>
        /// <param name="Element">dicom element</param>
        /// <param name="VR">dicom comma separated VR list (no spaces)</param>
        /// <param name="VM">dicom VM</param>
        /// <param name="Description">Dicom descriptive name</param>
        public static void AddDictionaryElement(int Group, int Element, string VR, string VM, string Description)
        {
            lock (DicomHelpers.CacheLock)
            {
                // Any existing entry for the same tag is removed first, so adding it again
                // replaces the definition rather than duplicating it. The lock keeps other threads
                // from seeing the dictionary between the remove and the add.
                CDataDict.RemoveElement((ushort)Group, (ushort)Element);
                CDataDict.AddElement((ushort)Group, (ushort)Element, VR, VM, Description);
            }
        }

        /// <summary>
        /// This adds a private element to the global dictionary
        /// </summary>
        /// <param name="Group">odd dicom group</param>
        /// <param name="Element">element byte (0x10..0xFF are legal values)</param>
        /// <param name="Creator">dicom creator</param>
        /// <param name="VR">dicom comma separated VR list (no spaces)</param>
        /// <param name="VM">dicom VM</param>
        /// <param name="Description">Dicom descriptive name</param>
        public static void AddPrivateDictionaryElement(int Group, byte Element, string Creator, string VR, string VM, string Description)
        {
            // Private elements must use an odd group number. Element bytes below 0x10 are
            // rejected.
            if (Group % 2 == 0)
                throw new DicomException(733);

            if (Element < 0x10)
                throw new DicomException(855);

            lock (DicomHelpers.CacheLock)
            {
                // Private entries are keyed by group, element byte and creator. The same group and
                // element can therefore exist once for each creator.
                CDataDict.RemovePrivateElement((ushort)Group, Element, Creator);
                CDataDict.AddPrivateElement((ushort)Group, Element, VR, VM, Description, Creator);
            }
        }
        /// <summary>
        /// This function builds an up to date data dictionary
        /// </summary>
        /// <param name="includePrivateAttributes">Optional parameter to include private atttributes into the dictionary.</param>
        /// <returns>Returns a DicomDataSet holding the dictionary</returns>
        public static DicomDataSet MakeDictionary(bool includePrivateAttributes=false)
        {
            return CDataDict.MakeDictionary(includePrivateAttributes);
        }
        #endregion
        #region registry utilities
        internal static string NormalizePath(string path)
        {
            // Names are stored case-insensitively and separator-insensitively. For example, "
            // Path\Sub " and "path/sub" both become "PATH/SUB". The same normalization is applied
            // on every get and set, so they match.
            path = path.ToUpper().Trim();
            path = path.Replace('\\', '/');
            return path;
        }

        /// <summary>
        /// Gets an integer value from the stored registry
        /// </summary>
        /// <param name="Name">Name of the register</param>
        /// <param name="Default">Default value to use if not defined</param>
        /// <returns>value</returns>
        public static int GetRegWord(string Name, int Default)
        {
            string name = NormalizePath(Name);

            if (NameIndex.ContainsKey(name))
                return NameIndex[name];
            else
                return Default;
        }

        /// <summary>
        /// Gets an integer value from the stored registry
        /// </summary>
        /// <param name="Name">Name of the register</param>
        /// <returns>value</returns>
        public static int GetRegWord(string Name)
        {
            return GetRegWord(Name, 0);
        }

        /// <summary>
        /// Stores an integer value in the registry
        /// </summary>
        /// <param name="Name">Register name</param>
        /// <param name="Value">Integer value</param>
        public static void SetRegWord(string Name, int Value)
        {
            string s = NormalizePath(Name);
            NameIndex[s] = Value;

            global::Logger.LogMessage(null, WelroVo.Enums.LogLevel.L_LOG, string.Format("RegWord [ {0} = {1} ]", s, Value));
            // Every set refreshes the derived registry values, so new values take effect straight
            // away.
            RefreshRegistryValues();
        }

        /// <summary>
        /// Gets a string value from the stored registry
        /// </summary>
        /// <param name="Name">Name of register</param>
        /// <param name="Default">Default value if not found</param>
        /// <returns>value</returns>
        public static string GetRegString(string Name, string Default)
        {
            string Name1 = NormalizePath(Name);

            if (StringCache.ContainsKey(Name1))
                return StringCache[Name1];
            else
                return Default;
        }

        /// <summary>
        /// Gets a string value from the stored registry
        /// </summary>
        /// <param name="Name">Name of register</param>
        /// <returns>value or empty</returns>
        public static string GetRegString(string Name)
        {
            return GetRegString(Name, "");
        }

        /// <summary>
        /// Sets a string value in registry
        /// </summary>
        /// <param name="Name">Registry name</param>
        /// <param name="Value">string value</param>
        public static void SetRegString(string Name, string Value)
        {
            string s = NormalizePath(Name);
            StringCache[s] = Value;

            global::Logger.LogMessage(null, WelroVo.Enums.LogLevel.L_LOG, "RegString [ " + s + " = " + Value + " ]");
            RefreshRegistryValues();
        }
        #endregion

        /// <summary>
        /// Loads an XML configuration file which must match the welrovo internal XSD format
        /// </summary>
        public static void LoadConfigFile()
        {
            new LicenseBootstrap();
        }
        /// <summary>
        /// Creates a new legal DICOM UID of max length 64
        /// </summary>
        public static string NewUID()
        {
            int processId;
            using (Process process = Process.GetCurrentProcess())
                processId = process.Id;

            string root = UIDRoot;
            // The value "X" for UIDRoot selects a generated root with two random components, each
            // from 0 to 99998.
            if (root == "X")
                root = "1.2.826.0.1.3680043.6." + RandomSource.Next(99999).ToString() + "." + RandomSource.Next(99999).ToString();

            string UID;
            do
            {
                // Interlocked.Increment gives each call a distinct counter value, even when
                // several threads call at the same time.
                long Count = Interlocked.Increment(ref uidCounter);

                if (!root.EndsWith("."))
                    root += ".";

                DateTime now = DateTime.Now;
                // Masking with 1023 keeps the thread component in the range 0 to 1023, which is at
                // most four digits.
                int ThreadHash = Thread.CurrentThread.GetHashCode() & 1023;
                // The UID is built as root, then a 14-digit timestamp yyyyMMddHHmmss, then the
                // process id, thread value and counter. For example:
                // root.20240101120000.4321.17.42. Taking the counter modulo 1000000 caps it at six
                // digits.
                UID = string.Format("{0:G}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6:D2}.{7:D}.{8:D}.{9:D}", root, now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, processId, ThreadHash, Count % 1000000L);
                // Each pass shortens the root by two characters and rebuilds the UID. This repeats
                // until the UID fits the 64-character DICOM limit. The separator dot is added back
                // at the top of the loop if needed.
                root = root.Substring(0, root.Length - 2);
            }
            while (UID.Length > 64);

            return UID;
        }
        #region others
        private static byte[] ParseHexBytes(string hex)
        {
            int Length = hex.Length;

            // The array has one spare slot beyond the decoded bytes. Pairs of hex digits fill it
            // from the front.
            byte[] Bytes = new byte[Length / 2 + 1];
            int i = 0;
            while (i < Length)
            {
                Bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
                i += 2;
            }

            // After reversal, the spare zero slot is first, and Skip(1) drops it. A zero byte is
            // then appended. For example, "0A0B" gives 0B 0A 00, with the bytes reversed and a
            // trailing zero.
            Array.Reverse(Bytes);

            return Bytes.Skip(1).Concat(new byte[1]).ToArray();
        }
        #endregion
    }
}
