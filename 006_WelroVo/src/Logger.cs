/*
 * Writes timestamped diagnostic lines to a log file or caller-supplied stream, and passes them on
 * through DicomGlobal's log event. Start opens the writer and writes a header with version,
 * identity, machine and registry details. It then replays errors held while no log was open and
 * starts a one-second timer whose callback, RollOverIfNeeded, flushes and, when a cycle length is
 * set, reopens a new file at each cycle boundary. Every message passes through WriteMessage, which
 * checks IsLoggable, stamps the time and writes under a lock on the Logger type that Start, Stop
 * and RollOverIfNeeded also take. The phase-taking helpers format attributes, hex dumps and format
 * strings, prefix IN or OUT, and write nothing for Phase.Third.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

// The class that enables WelroVo.NET to log to a user specified file
internal class Logger
{
    /// <summary>
    /// Selects which marker LogAttribute writes for a sequence attribute: start, item divider or
    /// end.
    /// </summary>
    internal enum SequenceBoundary
    {
        Open,
        Divider,
        Close3,
    }

    /// <summary>
    /// Holds the one writer; constructing it at type initialization registers the ProcessExit
    /// handler a single time.
    /// </summary>
    private static readonly Logger instance = new Logger();

    /// <summary>
    /// Error lines that arrived while no sink accepted L_ERROR; Start writes them at the head of
    /// the next log and then clears the list. Additions lock the list itself.
    /// </summary>
    private static readonly List<string> storedErrors = new List<string>();

    /// <summary>
    /// Lines passed to RecordSetting while the LogMachineIDInfo registry word is at least 1, in the
    /// order recorded.
    /// </summary>
    internal static List<string> RecordedSettings = new List<string>();

    /// <summary>
    /// Created by Start with a one-second period and disposed by Stop; its callback is
    /// RollOverIfNeeded.
    /// </summary>
    private static Timer flushTimer;

    /// <summary>
    /// Minute count from ImageUtilities.MinutesSince2000 taken at the last Start; RollOverIfNeeded
    /// compares its cycle bucket with the current one.
    /// </summary>
    private static int cycleStart;

    /// <summary>
    /// Cycle length in minutes; zero turns rollover off, so RollOverIfNeeded only flushes.
    /// </summary>
    private static int cycleMinutes;

    /// <summary>
    /// Path given to the last Start, replayed when RollOverIfNeeded reopens the log; null when that
    /// Start logged only to a stream.
    /// </summary>
    private static string startPath = "";

    /// <summary>
    /// Level given to the last Start, replayed on rollover.
    /// </summary>
    private static LogLevel startLevel = default(LogLevel);

    // This allows the logging to be modified when logging started from config file or reg entries
    internal static bool StartedFromConfig = false;

    /// <summary>
    /// Set by any Start made while StartedFromConfig is true and never cleared here; once set,
    /// Start and Stop calls without force are refused whenever StartedFromConfig is false.
    /// </summary>
    private static bool configStartLatched;

    private static string timeFormat; // The User selected time format

    private static string timeText; // The current time string

    /// <summary>
    /// Null while no log is open; the writing paths check it before use.
    /// </summary>
    private StreamWriter writer;

    /// <summary>
    /// Bit mask of levels written to file when the source is null or gives no FileLogLevel of its
    /// own.
    /// </summary>
    private static LogLevel currentLevel;

    internal Logger()
    {
        // Forces Stop when the process exits, so Close flushes buffered text even for a log
        // latched from config.
        AppDomain.CurrentDomain.ProcessExit += (sender, args) => Stop(true);
    }

    /// <summary>
    /// Static access to the single instance's writer, so all static members share one writer.
    /// </summary>
    private static StreamWriter Writer
    {
        get { return instance.writer; }
        set { instance.writer = value; }
    }

    /// <summary>
    /// Only Start assigns this.
    /// </summary>
    internal static LogLevel CurrentLevel
    {
        get { return currentLevel; }
        private set { currentLevel = value; }
    }

    /// <summary>
    /// Closes the writer and disposes the flush timer under the type lock. Without force it
    /// refuses, logging a warning, while configStartLatched is set and StartedFromConfig is false.
    /// It returns early with the timer untouched when there is no writer or its stream can no
    /// longer be written.
    /// </summary>
    internal static void Stop(bool force)
    {
        if (configStartLatched && !StartedFromConfig && !force)
        {
            LogMessage(null, LogLevel.L_WARN, "Log NOT stopped - cannot stop a log started from Config file");
            return;
        }

        lock (typeof(Logger))
        {
            if (Writer == null)
            {
                return;
            }

            if (!Writer.BaseStream.CanWrite)
            {
                return;
            }

            Writer.Close();
            // Clearing the field makes later writes find no log.
            Writer = null;

            if (flushTimer == null)
            {
                return;
            }

            flushTimer.Dispose();
            flushTimer = null;
        }
    }

    // This writes a single exception to the log.
    internal static void LogException(Loggable source, Exception exception, string context)
    {
        // Log the message itself
        LogMessage(source, LogLevel.L_ERROR, context + " : " + exception.Message);

        // Write stack trace
        LogMessage(source, LogLevel.L_ERROR, exception.StackTrace);

        // This text will give a detailed interpretation of the stack trace
        LogMessage(source, LogLevel.L_ERROR, exception.ToString());

        // If that self reports as an Aggregate Exception, we'll add all the inner exceptions too ( there could be hundreds ).
        if (exception is AggregateException)
        {
            // Flatten unwraps nested aggregates, so each leaf exception is logged in turn,
            // recursively, under the context AggregateException.
            foreach (Exception inner in (exception as AggregateException).Flatten().InnerExceptions)
            {
                LogException(source, inner, "AggregateException");
            }
        }

        if (exception is ReflectionTypeLoadException)
        {
            // This exception has an attached array of Loader exceptions - which are a list of inner expceptions !
            Exception[] loaderExceptions = (exception as ReflectionTypeLoadException).LoaderExceptions;
            // Each loader exception is logged recursively, so its own inner exceptions are
            // followed too.
            for (int index = 0; index < loaderExceptions.Length; index++)
            {
                Exception loaderException = loaderExceptions[index];
                LogException(source, loaderException, "LoaderException");
            }
        }

        // The chain is walked by recursion, each level prefixing another '>' to the context:
        // "Load" becomes ">Load", then ">>Load".
        if (exception.InnerException != null)
        {
            // Now add the Inner exception.
            LogException(source, exception.InnerException, ">" + context);
        }
    }

    // Used for output of strings that are pre-formatted. Suppresses output of leading stuff
    // such as time and log level.
    internal static void WriteField(string name, string value)
    {
        // Reads the writer once into a local, so the null check and the write use the same
        // reference; no lock is taken.
        StreamWriter streamWriter = Writer;
        if (streamWriter != null)
        {
            // Pads the name with twenty spaces and cuts it to 18 characters to align values in one
            // column: "Mode" becomes "Mode" plus 14 spaces, then ": 64 Bit". Longer names are
            // truncated.
            streamWriter.WriteLine((name + "                    ").Substring(0, 18) + ": " + value);
        }
    }

    internal static void WriteLine2(string line)
    {
        StreamWriter streamWriter = Writer;
        if (streamWriter != null)
        {
            streamWriter.WriteLine(line);
        }
    }

    /// <summary>
    /// Creates the directory, which does nothing when it already exists. If access is denied, it
    /// switches the caller's path to the current directory with a trailing separator and creates
    /// that instead. Other exceptions propagate to Start's catch.
    /// </summary>
    private static void EnsureDirectory(ref string path)
    {
        try
        {
            Directory.CreateDirectory(path);
        }
        catch (UnauthorizedAccessException)
        {
            path = Environment.CurrentDirectory + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// Creates or overwrites the file. On access denial it keeps the file name but moves it to the
    /// current directory, updating the caller's variable so the recorded name matches the file
    /// actually opened.
    /// </summary>
    private static void OpenWriter(ref string fileName)
    {
        try
        {
            Writer = new StreamWriter(fileName);
        }
        catch (UnauthorizedAccessException)
        {
            fileName = Path.Combine(Environment.CurrentDirectory, Path.GetFileName(fileName));
            Writer = new StreamWriter(fileName);
        }
    }

    // All calls to Start will come through this method
    internal static void Start(string path, Stream stream, LogLevel level, int cycle, bool force)
    {
        // Any exception below ends in the final catch, which writes one field to whatever writer
        // is current.
        try
        {
            // Without force, a normal caller cannot change a log latched from config;
            // RollOverIfNeeded passes force, so cycling still works.
            if (configStartLatched && !StartedFromConfig && !force)
            {
                LogMessage(null, LogLevel.L_WARN, "Logging NOT changed - cannot change a log started from Config file");
                return;
            }

            // The latch is set before any work, so it holds even if the rest of this Start fails.
            if (StartedFromConfig)
            {
                configStartLatched = true;
            }

            // Saved so RollOverIfNeeded can reopen the log with the same settings and measure
            // cycles from this moment.
            cycleMinutes = cycle;
            cycleStart = ImageUtilities.MinutesSince2000();
            startPath = path;
            startLevel = level;
            // Reread on every Start; if this pattern is invalid, WriteMessage prints the pattern
            // and the error in place of the time.
            timeFormat = DicomGlobal.GetRegString("LogFileTimeFormat", "HH:mm:ss");
            // The lock is reentrant, so the Stop call below, and a Start reached from
            // RollOverIfNeeded while it already holds the lock, do not deadlock.
            lock (typeof(Logger))
            {
                CurrentLevel = level;
                // With neither a path nor a stream, file logging is turned off: the writer is
                // flushed and dropped without closing, and later timer ticks find no writer.
                if (stream == null && path == null)
                {
                    if (Writer != null)
                    {
                        Writer.Flush();
                    }

                    Writer = null;
                    return;
                }

                // Stop applies the same latch test as above, so it goes ahead whenever Start
                // reaches this point.
                Stop(force);

                if (path != null)
                {
                    // File logging specified, but must check the path exists
                    if (path != "")
                    {
                        EnsureDirectory(ref path);
                    }

                    string separator = new string(Path.DirectorySeparatorChar, 1);
                    if (path == "")
                    {
                        // Under CacheMode2.PID the default is the current directory; otherwise it
                        // is the root of drive C.
                        if (DicomGlobal.platform == CacheMode2.PID)
                        {
                            path = Environment.CurrentDirectory;
                        }
                        else
                        {
                            path = "C:\\";
                        }
                    }

                    // It may not have ended with a "\" in which cse hte file name is appended straight on to the root with
                    // no separator char.
                    if (!path.EndsWith(separator))
                    {
                        path += separator;
                    }

                    // Now some important initial information about status and identity
                    int sequence = 0;
                    string fileName;
                    // The name holds the date and the time down to hundred-thousandths of a second
                    // plus a counter, for example D.O.Net.<date>.140509.12345.0.log. If that file
                    // exists, the counter moves to 1, 2 and so on, with the clock reread on each
                    // try, until the name is free.
                    do
                    {
                        fileName = path + "D.O.Net." + DateTime.Now.ToString("yyyyMMdd.HHmmss.fffff") + "." + sequence + ".log";
                        sequence++;
                    }
                    while (File.Exists(fileName));

                    OpenWriter(ref fileName);
                    // Published so other code can find the file in use, after any move made by
                    // OpenWriter.
                    DicomGlobal.currentLogFileName = fileName;
                }

                // When a path and a stream are both given, the stream writer replaces the file
                // writer without closing it, and the header goes to the stream.
                if (stream != null)
                {
                    // Logging from Stream object
                    Writer = new StreamWriter(stream);
                }

                // Header block of identity, environment and settings; all lines after the first
                // use WriteField's column alignment.
                Writer.WriteLine("WelroVo.NET");
                WriteField("Full Version ", Assembly.GetExecutingAssembly().ToString());
                WriteField("Assembly Version", DicomGlobal.AssemblyVersion);
                WriteField("File Version", DicomGlobal.FileVersion);
                WriteField("DLL directory", DicomGlobal.AssemblyDirectory);
                if (WindowsIdentity.GetCurrent() != null)
                {
                    WriteField("Effective User", WindowsIdentity.GetCurrent().Name);
                    WriteField("Has admin rights", DicomGlobal.isAdministrator.ToString());
                }

                if (IsVirtualMachine())
                {
                    // Is running on a VM ?
                    WriteField("Running on VM", "True");
                }

                // Any failure in name lookup writes a single Unobtainable line instead of ending
                // the header.
                try
                {
                    // For information should something happen to this machine !
                    IPAddress[] addressList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                    for (int num = 0; num < addressList.Length; num++)
                    {
                        IPAddress address = addressList[num];
                        // Only IPv4 and IPv6 addresses are listed, one field per address.
                        if (address.AddressFamily == global::System.Net.Sockets.AddressFamily.InterNetwork ||
                            address.AddressFamily == global::System.Net.Sockets.AddressFamily.InterNetworkV6)
                        {
                            WriteField("Local IP: ", address.ToString());
                        }
                    }
                }
                catch (Exception)
                {
                    WriteField("Local IP: ", "Unobtainable");
                }

                WriteField("Architecture", Environment.OSVersion.Version.ToString());
                // Pointer size in bytes times 8 gives the process bitness: 8 bytes gives "64 Bit",
                // 4 gives "32 Bit".
                WriteField("Mode", IntPtr.Size*8 + " Bit");
                // Enum format X prints the mask as hex digits padded to the width of the enum's
                // underlying type.
                WriteField("LogLevel", "0x" + level.ToString("X"));
                WriteField("Language", DicomException.LookupMessage(0));
                WriteField("Processors", Environment.ProcessorCount.ToString());
                WriteField("ThreadCount", DicomGlobal.ThreadCount.ToString());

                WriteField("DicomImage", "included");
                WriteField("DicomViewer", "included");

                // Reveal the Licensing scheme in place and the requisite Reg strings found
                WriteField("Licensing Scheme:", "In-house/CD");
                // Each registry string and word held by DicomGlobal is echoed as name = value.
                foreach (KeyValuePair<string, string> t in DicomGlobal.regStrings)
                {
                    WriteField("REG String", t.Key + " = " + t.Value);
                }

                foreach (KeyValuePair<string, int> t in DicomGlobal.regWords)
                {
                    WriteField("REG Word", t.Key + " = " + t.Value);
                }

                // D.O.Net is intended as a long-running Daemon, so we have output date ar start and at the end of all separate log segments

                WriteField("Date", DateTime.Now.Date.ToShortDateString());

                // The timer first fires one second after Start and then every second. Each tick
                // flushes and checks for rollover under the same type lock.
                flushTimer = new Timer(state => RollOverIfNeeded(), null, 1000, 1000); // 1S interval for flush )
                Writer.Flush();

                // Subscribe to application termination event
                System.Windows.Forms.Application.ApplicationExit += (sender, args) => Stop(true);
                // Errors held by WriteMessage while no log accepted them are replayed between
                // markers and then cleared, so each is written once.
                if (storedErrors.Count > 0)
                {
                    // We are restarting a log after an error was encountered in an earlier log.
                    WriteLine2("===Stored Errors===");
                    foreach (string t in storedErrors)
                    {
                        WriteLine2(t); // Write out all our stored error messages
                    }

                    storedErrors.Clear();
                    WriteLine2("===Stored Errors End===");
                }
            }
        }
        catch
        {
            // WriteField ignores a null writer, so this writes only if a writer is open.
            WriteField("Local system information: ", "Unobtainable");
        }
    }

    // Method to test environment - whethr running on a VM
    internal static bool IsVirtualMachine()
    {
        // Vendor strings searched for in hardware reports; a case-sensitive substring match on any
        // of them counts as a virtual machine.
        string[] array = new[] { "VirtualBox", "Oracle", "VMware", "QEMU", "VBOX", "Parallels" };
        try
        {
            // CacheMode2.PID runs each tool in MachineIdentity.HardwareToolPaths and scans its
            // output; CacheMode2.WMI queries Win32_ComputerSystem and scans Manufacturer and
            // Model. Any other platform value returns false.
            switch (DicomGlobal.platform)
            {
                case CacheMode2.PID:
                {
                    string[] toolPaths = MachineIdentity.HardwareToolPaths;
                    for (int i = 0; i < toolPaths.Length; i++)
                    {
                        string output = MachineIdentity.RunShellCommand(toolPaths[i], "");
                        string[] vendors = array;
                        for (int j = 0; j < vendors.Length; j++)
                        {
                            string text = vendors[j];
                            // The first match returns at once, skipping the remaining tools.
                            if (output.Contains(text))
                            {
                                return true;
                            }
                        }
                    }

                    break;
                }
                case CacheMode2.WMI:
                    // The using block disposes the query results even when a match returns early.
                    using (ManagementObjectCollection managementObjectCollection = new ManagementObjectSearcher("Select * from Win32_ComputerSystem").Get())
                    {
                        foreach (ManagementBaseObject managementBaseObject in managementObjectCollection)
                        {
                            string manufacturer = managementBaseObject["Manufacturer"].ToString();
                            string model = managementBaseObject["Model"].ToString();
                            string[] vendors = array;
                            for (int k = 0; k < vendors.Length; k++)
                            {
                                string vendor = vendors[k];
                                if (manufacturer.Contains(vendor) || model.Contains(vendor))
                                {
                                    return true;
                                }
                            }
                        }
                    }

                    break;
            }
        }
        catch (Exception)
        {
        }

        // Reached when nothing matched or any step threw, for example a failing tool or a missing
        // property.
        return false;
    }

    /// <summary>
    /// Writes one attribute as a single line: as many '&gt;' characters as codec.GetStreamOffset()
    /// returns, then tag, VR and either its value or a sequence marker. With offset 2 the line
    /// starts "&gt;&gt;" followed by tag, VR and " : ".
    /// </summary>
    public static void LogAttribute(DicomAttribute attribute, FragmentedValueCodec codec, Phase phase, SequenceBoundary boundary)
    {
        // Phase.First maps to L_ELEMENTSIN; any other phase maps to L_ELEMENTSOUT.
        LogLevel logLevel = phase == Phase.First ? LogLevel.L_ELEMENTSIN : LogLevel.L_ELEMENTSOUT;

        if (!IsLoggable(codec, logLevel))
        {
            return;
        }

        try
        {
            if (codec == null)
            {
                return;
            }

            // For Phase.Third neither clause holds, so nothing is logged.
            bool wanted = (phase == Phase.First && EnumHelper.HasFlag(logLevel, LogLevel.L_ELEMENTSIN))
                || (phase == Phase.Second && EnumHelper.HasFlag(logLevel, LogLevel.L_ELEMENTSOUT));
            if (!wanted)
            {
                return;
            }

            string text = new string('>', codec.GetStreamOffset()) + attribute.Tags + " " + attribute.VR + " : ";
            // Sequence attributes print a marker for the boundary instead of a value.
            if (attribute.ValueRepresentation == 0x5351) // SQ
            {
                switch (boundary)
                {
                    case SequenceBoundary.Open:
                        // At Open, Phase.First only marks the start; other phases also report the
                        // item count when the sequence is a DicomDataSetCollection, and report an
                        // empty sequence when it is null.
                        if (phase == Phase.First)
                        {
                            text += "Sequence Start";
                        }
                        else if (attribute.sequence == null)
                        {
                            text += "Empty Sequence";
                        }
                        else if (attribute.sequence is DicomDataSetCollection)
                        {
                            text += string.Format("Sequence Start - {0} Items", (attribute.sequence as DicomDataSetCollection).Count);
                        }
                        else
                        {
                            text += "Sequence Start - indeterminate Items";
                        }

                        break;
                    case SequenceBoundary.Divider:
                        text += "--------------";
                        break;
                    case SequenceBoundary.Close3:
                        // At Close3, a DicomDataSetCollection reports its Count, another non-null
                        // sequence is indeterminate, and null reports 0 Items.
                        if (attribute.sequence is DicomDataSetCollection)
                        {
                            text += string.Format("Sequence End - {0} Items", (attribute.sequence as DicomDataSetCollection).Count);
                        }
                        else if (attribute.sequence != null)
                        {
                            text += "Sequence End - indeterminate Items";
                        }
                        else
                        {
                            text += "Sequence End - 0 Items";
                        }

                        break;
                }
            }
            else
            {
                text += attribute.GetLogValue();
            }

            // LogDirection adds the IN or OUT prefix.
            LogDirection(codec, phase, logLevel, text);
        }
        catch (Exception ex)
        {
            // Formatting errors are logged as an internal error rather than reaching the caller.
            LogInternalError(ex);
        }
    }

    /// <summary>
    /// Writes the heading, then the string's UTF-16 code units as four-digit hex, eight per line.
    /// For "AB" the data line is "0041 0042 ".
    /// </summary>
    public static void LogHexText(Loggable source, Phase phase, LogLevel level, string text, string data)
    {
        if (!IsLoggable(source, level))
        {
            return;
        }

        try
        {
            LogDirection(source, phase, level, text);

            // Null or empty data writes "No Data" after the heading.
            if (data == null || data.Length == 0)
            {
                LogDirection(source, phase, level, "No Data");
                return;
            }

            if (phase == Phase.Third)
            {
                return;
            }

            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.EnsureCapacity(64);
            char[] array = data.ToCharArray();
            for (int i = 0; i < array.Length; i++)
            {
                // Every eighth character sends out the previous group, so 20 characters give lines
                // of 8, 8 and 4 codes; the last partial line goes out after the loop.
                if (i % 8 == 0)
                {
                    if (i > 0)
                    {
                        LogDirection(source, phase, level, stringBuilder.ToString());
                    }

                    stringBuilder.Length = 0;
                }

                stringBuilder.Append(((ushort)array[i]).ToString("X4")).Append(" ");
            }

            LogDirection(source, phase, level, stringBuilder.ToString());
        }
        catch (Exception ex)
        {
            // Raise an internal error
            LogInternalError(ex);
        }
    }

    /// <summary>
    /// Writes the first count bytes as two-digit hex, sixteen per line, each line starting with
    /// text and with no separate heading. For count 20 it writes a 16-byte line and then a 4-byte
    /// line.
    /// </summary>
    public static void LogHexDump(Loggable source, Phase phase, LogLevel level, string text, byte[] data, uint count)
    {
        if (!IsLoggable(source, level))
        {
            return;
        }

        try
        {
            // Only data is checked for emptiness; a count larger than data.Length makes the
            // indexing throw, which the catch logs as an internal error.
            if (data == null || data.Length == 0)
            {
                LogDirection(source, phase, level, text + " No Data");
                return;
            }

            if (phase == Phase.Third)
            {
                return;
            }

            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.EnsureCapacity(64);
            uint num = 0;
            while (num < count)
            {
                if (num%16 == 0)
                {
                    // The length check skips output at byte 0, while the builder is still empty.
                    if (stringBuilder.Length > 0)
                    {
                        LogDirection(source, phase, level, stringBuilder.ToString());
                    }

                    stringBuilder.Length = 0;
                    stringBuilder.Append(text);
                }

                stringBuilder.Append(data[num].ToString("X2")).Append(" ");
                num += 1U;
            }

            LogDirection(source, phase, level, stringBuilder.ToString());
        }
        catch (Exception ex)
        {
            // Raise an internal error
            LogInternalError(ex);
        }
    }

    internal static void RecordSetting(string name, string value = "")
    {
        // Acts only when the LogMachineIDInfo registry word is at least 1.
        if (DicomGlobal.GetRegWord("LogMachineIDInfo", 0) >= 1)
        {
            // A null or empty value gives just the name; otherwise the line reads "name = value".
            string text = name + (string.IsNullOrEmpty(value) ? string.Empty : " = " + value);
            LogMessage(null, LogLevel.L_LOG, text);
            RecordedSettings.Add(text);
        }
    }

    /// <summary>
    /// Phase.First prefixes "IN  " and any other phase "OUT "; both prefixes are four characters,
    /// so texts line up. Phase.Third is dropped.
    /// </summary>
    public static void LogDirection(Loggable source, Phase phase, LogLevel level, string text)
    {
        if (phase == Phase.Third)
        {
            return;
        }

        WriteMessage(source, level, (phase == Phase.First ? "IN  " : "OUT ") + text);
    }

    public static void LogMessage(Loggable source, LogLevel level, string text)
    {
        WriteMessage(source, level, text);
    }

    /// <summary>
    /// Every log line passes through here. If neither the file nor the event sink accepts the
    /// level, an L_ERROR line is held in storedErrors for the next Start and anything else is
    /// dropped. Otherwise the line goes to the file when enabled, then to the log event when
    /// DicomGlobal.ShouldLog allows. Any exception is sent with the text to the Windows event log.
    /// </summary>
    private static void WriteMessage(Loggable source, LogLevel level, string text)
    {
        try
        {
            if (!IsLoggable(source, level))
            {
                // Exact comparison: a level that combines L_ERROR with other bits is not held.
                if (level == LogLevel.L_ERROR)
                {
                    lock (storedErrors)
                    {
                        storedErrors.Add(string.Format("{0:HH:mm:ss} ({1}) {2}", DateTime.Now, ImageUtilities.LoggableName(source), text));
                    }
                }

                return;
            }

            lock (typeof(Logger))
            {
                if (IsFileEnabled(source, level))
                {
                    try
                    {
                        // An invalid user pattern throws FormatException, so the pattern and the
                        // error message are written in place of the time and the line still
                        // appears.
                        timeText = DateTime.Now.ToString(timeFormat);
                    }
                    catch (FormatException formatException)
                    {
                        timeText = string.Format("'{0}': {1}", timeFormat, formatException.Message);
                    }

                    // The line reads: time, source name in parentheses, text, for example
                    // "14:05:09 (name) IN  text".
                    Writer.WriteLine(String.Format("{0} ({1}) {2}", timeText, ImageUtilities.LoggableName(source), text));

                    // Levels in DicomGlobal.FlushLevel call RollOverIfNeeded at once, which
                    // flushes and may roll the file, rather than waiting for the timer tick.
                    if (EnumHelper.HasFlag(DicomGlobal.FlushLevel, level))
                    {
                        RollOverIfNeeded();
                    }
                }
            }

            // The event is raised outside the file lock.
            if (DicomGlobal.ShouldLog(level))
            {
                DicomGlobal.RaiseLogEvent((int)level, ImageUtilities.LoggableName(source), text);
            }
        }
        catch (Exception ex)
        {
            WriteToEventLog(ex + " : " + text);
        }
    }

    // This is a low level last resort method to write to Windows Event Log
    private static void WriteToEventLog(string message)
    {
        // Creating an event source needs administrative rights. If this throws, the message is
        // dropped.
        string console = "WelroVo.NET";
        // Name of the event log the source is registered under.
        string text = "Application";
        try
        {
            if (!EventLog.SourceExists(console))
            {
                EventLog.CreateEventSource(console, text);
            }

            // Errors in the whole Loggeing process are written here...
            EventLog.WriteEntry(console, message, EventLogEntryType.Error);
        }
        catch (Exception)
        {
        }
    }

    private static bool IsFileEnabled(Loggable source, LogLevel level)
    {
        // Takes the source's FileLogLevel, or CurrentLevel when the source is null or gives none.
        // The result is true when any bit of level is in that mask and a writer is open: level
        // 0x04 against mask 0x06 gives 0x04, which is greater than 0.
        LogLevel logLevel = source?.FileLogLevel ?? CurrentLevel;
        return (level & logLevel) > 0 && Writer != null;
    }

    // Used for all regular events
    private static bool IsLoggable(Loggable source, LogLevel level)
    {
        // A level counts if either sink, file or event, would take it; callers use this to skip
        // formatting work.
        return IsFileEnabled(source, level) || DicomGlobal.ShouldLog(level);
    }

    internal static bool IsEnabled(LogLevel level)
    {
        // With no source, only the global CurrentLevel decides the file side.
        return IsLoggable(null, level);
    }

    public static void LogFormattedInt(Loggable source, Phase phase, LogLevel level, string format, int value)
    {
        switch (phase)
        {
            case Phase.Third:
                return;
        }

        if (!IsLoggable(source, level))
        {
            return;
        }

        // string.Format runs only after the phase and level checks pass, so disabled logging costs
        // no formatting.
        LogDirection(source, phase, level, string.Format(format, value));
    }

    // Used for strings with a {0} format specifier.
    public static void LogFormattedString(Loggable source, Phase phase, LogLevel level, string format, string value)
    {
        switch (phase)
        {
            case Phase.Third:
                return;
        }

        if (!IsLoggable(source, level))
        {
            return;
        }

        // As with the int form, formatting happens only after both checks pass.
        LogDirection(source, phase, level, string.Format(format, value));
    }

    // Used for strings with two {0} and {1} format specifiers.
    public static void LogFormattedTwoInts(Loggable source, Phase phase, LogLevel level, string format, int first, int second)
    {
        switch (phase)
        {
            case Phase.Third:
                return;
        }

        if (!IsLoggable(source, level))
        {
            return;
        }

        LogDirection(source, phase, level, string.Format(format, first, second));
    }

    // Used for strings with three {0}, {1} and {2} format specifiers.
    public static void LogFormattedThreeInts(Loggable source, Phase phase, LogLevel level, string format, int first, int second, int third)
    {
        switch (phase)
        {
            case Phase.Third:
                return;
        }

        if (!IsLoggable(source, level))
        {
            return;
        }

        LogDirection(source, phase, level, string.Format(format, first, second, third));
    }

    /// <summary>
    /// Runs on each timer tick and after flush-level messages. Integer division puts both minute
    /// counts into cycle buckets: with cycleMinutes 60, a start of 125 and a current count of 185
    /// give buckets 2 and 3, so a new file opens. A current count of 179 gives bucket 2, so only a
    /// flush happens.
    /// </summary>
    internal static void RollOverIfNeeded()
    {
        lock (typeof(Logger))
        {
            if (Writer == null)
            {
                return;
            }

            if (cycleMinutes != 0)
            {
                int num = cycleStart/cycleMinutes;
                int num2 = ImageUtilities.MinutesSince2000()/cycleMinutes;
                // A null startPath means stream-only logging, which is never rolled.
                if (num != num2 && startPath != null)
                {
                    // Time has rolled over a Log Cycle - so start a new log, pushing this one down.
                    Writer.WriteLine("Log continues .......");

                    // NB, Direct call intended
                    Start(startPath, null, startLevel, cycleMinutes, true);

                    // Start leaves no writer when opening the new file fails, so this check guards
                    // the continuation line.
                    if (Writer == null)
                    {
                        return;
                    }

                    Writer.WriteLine("Continuation Log .......");
                }
            }

            Writer.Flush();
        }
    }

    private static void LogInternalError(Exception exception)
    {
        // Takes the source from a DicomException, so the error is checked against that source's
        // file level; other exceptions log with no source.
        Loggable loggable = !(exception is DicomException) ? null : (exception as DicomException).source;
        WriteMessage(loggable, LogLevel.L_ERROR, "Error Location 3: " + exception.Message);
    }

    internal static void Noop(string message)
    {
    }
}
