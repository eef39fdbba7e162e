/*
 * Writes timestamped log entries to one shared StreamWriter, which is either a new, uniquely named
 * file in a directory or a stream the caller supplies, and also forwards entries to DicomGlobal's
 * log event. StartLogging opens the writer, writes a header of environment details and replays
 * errors that were stored while no file would take them. Log, LogDirection and the hex and format
 * helpers all end in WriteEntry, which checks per source whether the file and the event want the
 * entry. A one-second timer calls RollLog, which flushes and, when a roll period is set, starts a
 * continuation file through StartLogging. Writer changes and writes are serialized by locking
 * typeof(Logger).
 */
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;

internal class Logger
{
    internal enum DumpMode { Plain, Rule, Footer };

    /// <summary>
    /// The single instance exists so that its constructor hooks ProcessExit once, and it holds the
    /// writer behind the static Writer property.
    /// </summary>
    static readonly Logger instance = new Logger();
    /// <summary>
    /// L_ERROR entries that neither the file nor the event would accept are kept here with time and
    /// source name, under a lock on the list itself, until the next StartLogging writes and clears
    /// them.
    /// </summary>
    static readonly List<string> storedErrors = new List<string>();
    /// <summary>
    /// Filled only by LogInfoLine, and only when the LogMachineIDInfo registry word is at least 1;
    /// nothing here clears it.
    /// </summary>
    internal static List<string> machineInfoLines = new List<string>();

    /// <summary>
    /// Created by StartLogging with a one-second period and disposed by StopLogging only when an
    /// open writer is closed.
    /// </summary>
    static Timer rollTimer;
    /// <summary>
    /// Rolling compares minute buckets rather than elapsed time: with startMinute 125 and
    /// rollMinutes 60, the bucket is 125/60 = 2, and the first roll happens at minute 180 (bucket
    /// 3), which is 55 minutes later.
    /// </summary>
    static int startMinute;              // starting minute
    /// <summary>
    /// Zero disables rolling, and the check in RollLog also avoids a division by zero.
    /// </summary>
    static int rollMinutes = 0;          // minutes per log file
    /// <summary>
    /// Holds the path passed to StartLogging, which is null for a stream-only log; RollLog passes
    /// it back when it opens a continuation.
    /// </summary>
    static string logName = "";          // log directory
    static LogLevel logLevel = 0;        // level the log was started with
    /// <summary>
    /// Read in StartLogging: once a start happens while this is true, configuredFromConfig latches
    /// true, and later non-continuation starts and unforced stops are refused.
    /// </summary>
    internal static bool StartedFromConfig = false;
    static bool configuredFromConfig = false;
    /// <summary>
    /// Read from the registry on each start, with "HH:mm:ss" as the default; an invalid format is
    /// caught in WriteEntry and the error text is written in place of the time.
    /// </summary>
    static string timeFormat;            // log time format
    static string timeText;              // log time

    StreamWriter writer;

    /// <summary>
    /// The file mask used when an entry has no source; a source with its own FileLogLevel ignores
    /// it.
    /// </summary>
    private static LogLevel level;

    private static StreamWriter Writer
    {
        get
        {
            return instance.writer;
        }

        set
        {
            instance.writer = value;
        }
    }

    internal static LogLevel Level
    {
        get
        {
            return level;
        }

        private set
        {
            level = value;
        }
    }

    /// <summary>
    /// Because the instance is created statically, process exit forces StopLogging, which flushes
    /// and closes an open file even for a log started from Config.
    /// </summary>
    internal Logger() { AppDomain.CurrentDomain.ProcessExit += (sender, args) => StopLogging(true); }

    /// <summary>
    /// force is true on exit and for continuations; otherwise a Config-started log stays open and a
    /// warning is written to it instead.
    /// </summary>
    internal static void StopLogging(bool force)
    {
        if (configuredFromConfig && !StartedFromConfig && !force)
        {
            Log(null, LogLevel.L_WARN, "Log NOT stopped - cannot stop a log started from Config file");
            return;
        }

        lock (typeof(Logger))
        {
            // Closes the writer only if its stream is still writable, and the timer is disposed
            // only in that case.
            if (Writer != null && Writer.BaseStream.CanWrite)
            {
                Writer.Close();
                Writer = null;
                if (rollTimer != null)
                {
                    rollTimer.Dispose();
                    rollTimer = null;
                }
            }
        }
    }

    /// <summary>
    /// Writes the message with its context, the stack trace and the full ToString, then recurses
    /// into related exceptions so that each nested exception gets the same three lines.
    /// </summary>
    internal static void LogException(Loggable source, Exception exception, string context)
    {
        Log(source, LogLevel.L_ERROR, context + " : " + exception.Message);
        Log(source, LogLevel.L_ERROR, exception.StackTrace);
        Log(source, LogLevel.L_ERROR, exception.ToString());

        if (exception is AggregateException)
        {
            // Flatten lifts nested AggregateExceptions so that every leaf exception is logged with
            // the context "AggregateException".
            foreach (Exception inner in (exception as AggregateException).Flatten().InnerExceptions)
                LogException(source, inner, "AggregateException");
        }

        if (exception is ReflectionTypeLoadException)
        {
            foreach (Exception loaderException in (exception as ReflectionTypeLoadException).LoaderExceptions)
                LogException(source, loaderException, "LoaderException");
        }

        // Each nesting level adds one '>' to the context, so the inner exception of the inner
        // exception of "Load" is labelled ">>Load".
        if (exception.InnerException != null)
            LogException(source, exception.InnerException, ">" + context);
    }

    /// <summary>
    /// Pads or cuts the label to exactly 18 characters: "Mode" gets 14 trailing spaces, and "Local
    /// system information: " becomes "Local system infor". The 20-space pad keeps Substring in
    /// range even for an empty label, and nothing is written while there is no writer.
    /// </summary>
    internal static void WriteLabeled(string label, string value)
    {
        if (Writer != null)
            Writer.WriteLine((label + "                    ").Substring(0, 18) + ": " + value);
    }

    /// <summary>
    /// Writes the text as it is, with no time or source prefix, and does nothing while there is no
    /// writer.
    /// </summary>
    internal static void WriteLine2(string text)
    {
        if (Writer != null)
            Writer.WriteLine(text);
    }

    /// <summary>
    /// If the directory can't be created for lack of access, path is changed to the current
    /// directory plus a separator; other exceptions reach the catch in StartLogging.
    /// </summary>
    private static void EnsureDirectory(ref string path)
    {
        try
        {
            Directory.CreateDirectory(path);
        }
        catch (UnauthorizedAccessException)
        {
            path = Environment.CurrentDirectory + Path.DirectorySeparatorChar.ToString();
            Directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// On access denial, keeps the file name but moves it to the current directory; the caller
    /// reads the name actually used through ref.
    /// </summary>
    private static void OpenLogFile(ref string fileName)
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

    /// <summary>
    /// Applies a new level and destination and writes the header. A null path and stream only
    /// detach the writer, path "" means the default directory, and continuation is true only when
    /// RollLog calls this.
    /// </summary>
    internal static void StartLogging(string path, Stream stream, LogLevel newLevel, int minutes, bool continuation)
    {
        try
        {
            // A log begun from Config can't be replaced by an ordinary call; only a continuation
            // from RollLog gets past this guard.
            if (configuredFromConfig && !StartedFromConfig && !continuation)
            {
                Log(null, LogLevel.L_WARN, "Logging NOT changed - cannot change a log started from Config file");
                return;
            }

            if (StartedFromConfig)
                configuredFromConfig = true;

            // These are stored before the lock and before any file is opened, so RollLog reuses
            // them even if opening the file fails below.
            rollMinutes = minutes;
            startMinute = DicomUtilities.MinutesSince2000();
            logName = path;
            logLevel = newLevel;
            timeFormat = DicomGlobal.GetRegString("LogFileTimeFormat", "HH:mm:ss");

            lock (typeof(Logger))
            {
                Level = newLevel;

                // With no destination, the writer is flushed and detached and the new Level is
                // kept, so entries can still reach the event through IsLogEnabled.
                if (stream == null && path == null)
                {
                    StreamWriter current = Writer;
                    if (current != null)
                        current.Flush();
                    Writer = null;
                    return;
                }

                // Forced only for a continuation, so that a roll can close a Config-started file;
                // the lock is reentrant, so the nested lock in StopLogging doesn't block.
                StopLogging(continuation);

                if (path != null)
                {
                    // An empty path skips directory creation and takes the platform default below:
                    // the current directory on Linux, otherwise C:\.
                    if (path != "")
                        EnsureDirectory(ref path);
                    string separator = new string(Path.DirectorySeparatorChar, 1);

                    if (path == "")
                        path = DicomGlobal.RunningPlatform == ColourSpace.Linux ? Environment.CurrentDirectory : "C:\\";

                    if (!path.EndsWith(separator))
                        path += separator;

                    // The name has a timestamp to five fractional digits plus an index. If the
                    // name with index 0 exists, index 1 is tried next, and so on, so an existing
                    // log is never overwritten.
                    int index = 0;
                    string fileName;
                    do
                    {
                        fileName = path + "D.O.Net." + DateTime.Now.ToString("yyyyMMdd.HHmmss.fffff") + "." + index.ToString() + ".log";
                        index++;
                    }
                    while (File.Exists(fileName));

                    OpenLogFile(ref fileName);
                    // Records the name actually opened, which may be the current-directory
                    // fallback.
                    DicomGlobal.CurrentLogFile = fileName;
                }

                // When a stream is given, its writer becomes the active writer, including when a
                // path was also given.
                if (stream != null)
                    Writer = new StreamWriter(stream);

                Writer.WriteLine("WelroVo.NET");
                WriteLabeled("Full Version ", Assembly.GetExecutingAssembly().ToString());
                WriteLabeled("Assembly Version", DicomGlobal.AssemblyVersion);
                WriteLabeled("File Version", DicomGlobal.FileVersion);
                WriteLabeled("DLL directory", DicomGlobal.AssemblyDirectory);

                // The name and admin rights are written only when an identity is returned.
                if (WindowsIdentity.GetCurrent() != null)
                {
                    WriteLabeled("Effective User", WindowsIdentity.GetCurrent().Name);
                    WriteLabeled("Has admin rights", DicomGlobal.RunningAsAdministrator.ToString());
                }

                if (IsVirtualMachine())
                    WriteLabeled("Running on VM", "True");

                // Name resolution failures are caught here, so only this line of the header is
                // replaced and the rest still gets written.
                try
                {
                    foreach (IPAddress address in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    {
                        if (address.AddressFamily == AddressFamily.InterNetwork || address.AddressFamily == AddressFamily.InterNetworkV6)
                            WriteLabeled("Local IP: ", address.ToString());
                    }
                }
                catch (Exception)
                {
                    WriteLabeled("Local IP: ", "Unobtainable");
                }

                WriteLabeled("Architecture", Environment.OSVersion.Version.ToString());
                // Pointer size gives the process bitness: 8 bytes prints "64 Bit", 4 prints "32
                // Bit".
                WriteLabeled("Mode", (IntPtr.Size * 8).ToString() + " Bit");
                // The level mask is written in hexadecimal, so a value of 255 prints "0xFF".
                WriteLabeled("LogLevel", "0x" + newLevel.ToString("X"));
                WriteLabeled("Language", DicomException.GetLanguage(0));
                WriteLabeled("Processors", Environment.ProcessorCount.ToString());
                WriteLabeled("ThreadCount", DicomGlobal.ThreadCount.ToString());
                WriteLabeled("DicomImage", "included");
                WriteLabeled("DicomViewer", "included");
                WriteLabeled("Licensing Scheme:", "In-house/CD");

                // Every registry string and word setting is listed so that the log shows the
                // configuration it ran with.
                foreach (KeyValuePair<string, string> entry in DicomGlobal.RegStrings)
                    WriteLabeled("REG String", entry.Key + " = " + entry.Value);

                foreach (KeyValuePair<string, int> entry in DicomGlobal.RegWords)
                    WriteLabeled("REG Word", entry.Key + " = " + entry.Value.ToString());

                WriteLabeled("Date", DateTime.Now.Date.ToShortDateString());

                // The first tick comes after one second and then every second; each tick flushes,
                // and it rolls when the minute bucket changes.
                rollTimer = new Timer(state => RollLog(), null, 1000, 1000);
                Writer.Flush();

                // Closes the log on a WinForms application exit as well as on process exit.
                System.Windows.Forms.Application.ApplicationExit += (sender, args) => StopLogging(true);

                // Errors that arrived while neither the file nor the event wanted them are written
                // after the header without timestamps of their own, since each one already carries
                // its time.
                if (storedErrors.Count > 0)
                {
                    WriteLine2("===Stored Errors===");
                    foreach (string error in storedErrors)
                        WriteLine2(error);
                    storedErrors.Clear();
                    WriteLine2("===Stored Errors End===");
                }
            }
        }
        catch
        {
            WriteLabeled("Local system information: ", "Unobtainable");
        }
    }

    /// <summary>
    /// Matches the markers as case-sensitive substrings: on Windows against the WMI
    /// Win32_ComputerSystem manufacturer and model, on Linux against the output of each hardware
    /// tool. Other platforms, and any exception, give false.
    /// </summary>
    internal static bool IsVirtualMachine()
    {
        string[] markers = new string[] { "VirtualBox", "Oracle", "VMware", "QEMU", "VBOX", "Parallels" };

        try
        {
            ColourSpace platform = DicomGlobal.RunningPlatform;

            if (platform == ColourSpace.Windows)
            {
                using (ManagementObjectCollection systems = new ManagementObjectSearcher("Select * from Win32_ComputerSystem").Get())
                {
                    foreach (ManagementBaseObject system in systems)
                    {
                        string manufacturer = system["Manufacturer"].ToString();
                        string model = system["Model"].ToString();
                        foreach (string marker in markers)
                        {
                            if (manufacturer.Contains(marker) || model.Contains(marker))
                                return true;
                        }
                    }
                }
            }
            else if (platform == ColourSpace.Linux)
            {
                foreach (string tool in SystemIdentity.HardwareToolPaths)
                {
                    string output = SystemIdentity.RunShellCommand(tool, "");
                    foreach (string marker in markers)
                    {
                        if (output.Contains(marker))
                            return true;
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    /// <summary>
    /// Logs one attribute as a line of '&gt;' characters for depth, then its tag, VR and value. For
    /// sequences the mode chooses a start line, a rule or an end line with the item count.
    /// </summary>
    public static void LogAttribute(DicomAttribute attribute, DicomDataCodec codec, Priority2 direction, DumpMode mode)
    {
        // Lowest is the incoming direction and uses the incoming mask; every other direction is
        // tested against the outgoing mask.
        LogLevel attributeLevel = direction == Priority2.Lowest ? LogLevel.L_ELEMENTSIN : LogLevel.L_ELEMENTSOUT;

        if (!IsLoggable(codec, attributeLevel)) return;

        try
        {
            if (codec == null) return;
            if (direction != Priority2.Lowest && direction != Priority2.Low) return;
            if (!(attributeLevel.HasFlag(LogLevel.L_ELEMENTSIN) && direction == Priority2.Lowest) &&
                !(attributeLevel.HasFlag(LogLevel.L_ELEMENTSOUT) && direction == Priority2.Low)) return;

            // GetReadLimit sets the depth marker, so a value of 2 prefixes ">>".
            string text = new string('>', codec.GetReadLimit()) + attribute.Tags + " " + attribute.VR + " : ";

            if (attribute.VRType != 0x5351) // "SQ"
            {
                text += attribute.GetDisplayValue();
            }
            else
            {
                // An incoming Plain entry always says "Sequence Start"; outgoing entries report
                // the item count when the sequence is a DicomDataSetCollection.
                switch (mode)
                {
                    case DumpMode.Plain:
                        if (direction == Priority2.Lowest)
                            text += "Sequence Start";
                        else if (attribute.sequence == null)
                            text += "Empty Sequence";
                        else if (attribute.sequence is DicomDataSetCollection)
                            text += string.Format("Sequence Start - {0} Items", (attribute.sequence as DicomDataSetCollection).Count);
                        else
                            text += "Sequence Start - indeterminate Items";
                        break;
                    case DumpMode.Rule:
                        text += "--------------";
                        break;
                    case DumpMode.Footer:
                        if (attribute.sequence is DicomDataSetCollection)
                            text += string.Format("Sequence End - {0} Items", (attribute.sequence as DicomDataSetCollection).Count);
                        else if (attribute.sequence != null)
                            text += "Sequence End - indeterminate Items";
                        else
                            text += "Sequence End - 0 Items";
                        break;
                }
            }

            LogDirection(codec, direction, attributeLevel, text);
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
    }

    /// <summary>
    /// Writes the title, then the text as 4-digit hex UTF-16 code units, eight per line, so "AB"
    /// becomes "0041 0042 ". The High direction writes nothing, because LogDirection drops it, and
    /// empty or null text logs "No Data".
    /// </summary>
    public static void LogFormattedText(Loggable source, Priority2 direction, LogLevel textLevel, string title, string text)
    {
        if (!IsLoggable(source, textLevel)) return;

        try
        {
            LogDirection(source, direction, textLevel, title);

            if (text == null || text.Length == 0)
            {
                LogDirection(source, direction, textLevel, "No Data");
                return;
            }

            if (direction == Priority2.High) return;

            StringBuilder line = new StringBuilder();
            line.EnsureCapacity(64);
            char[] characters = text.ToCharArray();

            int index;
            for (index = 0; index < characters.Length; index++)
            {
                if (index % 8 == 0)
                {
                    if (index > 0)
                        LogDirection(source, direction, textLevel, line.ToString());
                    line.Length = 0;
                }

                line.Append(((ushort)characters[index]).ToString("X4")).Append(" ");
            }

            LogDirection(source, direction, textLevel, line.ToString());
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
    }

    /// <summary>
    /// Dumps the first length bytes, 16 per line, each line starting with prefix. With length 20
    /// there is one line of 16 values and one of 4.
    /// </summary>
    public static void LogBytes(Loggable source, Priority2 direction, LogLevel bytesLevel, string prefix, byte[] data, uint length)
    {
        if (!IsLoggable(source, bytesLevel)) return;

        try
        {
            if (data == null || data.Length == 0)
            {
                LogDirection(source, direction, bytesLevel, prefix + " No Data");
                return;
            }

            if (direction == Priority2.High) return;

            StringBuilder line = new StringBuilder();
            line.EnsureCapacity(64);

            int index;
            // The loop is bounded by length rather than data.Length; indexing past the array
            // throws, and the catch reports the exception through LogError after the lines already
            // written.
            for (index = 0; index < length; index++)
            {
                if (index % 16 == 0)
                {
                    if (index > 0)
                        LogDirection(source, direction, bytesLevel, line.ToString());
                    line.Length = 0;
                    line.Append(prefix);
                }

                line.Append(data[index].ToString("X2")).Append(" ");
            }

            LogDirection(source, direction, bytesLevel, line.ToString());
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
    }

    /// <summary>
    /// Only when the LogMachineIDInfo registry word is at least 1, logs "name = value", or just
    /// name when value is empty, at L_LOG and keeps a copy in machineInfoLines.
    /// </summary>
    internal static void LogInfoLine(string name, string value = "")
    {
        if (DicomGlobal.GetRegWord("LogMachineIDInfo", 0) >= 1)
        {
            string line = name + (string.IsNullOrEmpty(value) ? string.Empty : " = " + value);
            Log(null, LogLevel.L_LOG, line);
            machineInfoLines.Add(line);
        }
    }

    /// <summary>
    /// Lowest gets the "IN  " prefix and any other non-High direction gets "OUT "; both prefixes
    /// are four characters, so the text lines up.
    /// </summary>
    public static void LogDirection(Loggable source, Priority2 direction, LogLevel directionLevel, string text)
    {
        if (direction == Priority2.High) return;

        WriteEntry(source, directionLevel, (direction == Priority2.Lowest ? "IN  " : "OUT ") + text);
    }

    public static void Log(Loggable source, LogLevel entryLevel, string text)
    {
        WriteEntry(source, entryLevel, text);
    }

    /// <summary>
    /// A single sink: an entry goes to the file when the source's mask allows it, and to the event
    /// when DicomGlobal enables it. Errors that neither side would take are stored for the next
    /// start, and any failure is sent to the Windows event log.
    /// </summary>
    private static void WriteEntry(Loggable source, LogLevel entryLevel, string text)
    {
        try
        {
            if (!IsLoggable(source, entryLevel))
            {
                if (entryLevel == LogLevel.L_ERROR)
                {
                    lock (storedErrors)
                    {
                        storedErrors.Add(string.Format("{0:HH:mm:ss} ({1}) {2}", DateTime.Now, DicomUtilities.GetLoggableName(source), text));
                    }
                }
                return;
            }

            // Writing happens under the class lock so that timer rolls and concurrent callers
            // don't interleave or swap the writer in the middle of a line.
            lock (typeof(Logger))
            {
                if (IsFileLoggable(source, entryLevel))
                {
                    try
                    {
                        timeText = DateTime.Now.ToString(timeFormat);
                    }
                    catch (FormatException ex)
                    {
                        timeText = "'" + timeFormat + "': " + ex.Message;
                    }

                    Writer.WriteLine(timeText + " (" + DicomUtilities.GetLoggableName(source) + ") " + text);

                    // Levels in FlushLevel trigger RollLog at once, which flushes and may roll;
                    // this works because the lock is reentrant.
                    if (DicomGlobal.FlushLevel.HasFlag(entryLevel))
                        RollLog();
                }
            }

            // The event is raised outside the lock and doesn't depend on the file, so listeners
            // still get entries when no log file is open.
            if (DicomGlobal.IsLogEnabled(entryLevel))
                DicomGlobal.RaiseLogEvent((int)entryLevel, DicomUtilities.GetLoggableName(source), text);
        }
        catch (Exception ex)
        {
            WriteEventLog((ex == null ? null : ex.ToString()) + " : " + text);
        }
    }

    /// <summary>
    /// Registering the source can need admin rights; any failure here is ignored, so logging
    /// problems never escape to callers.
    /// </summary>
    private static void WriteEventLog(string message)
    {
        string source = "WelroVo.NET";
        string log = "Application";

        try
        {
            if (!EventLog.SourceExists(source)) EventLog.CreateEventSource(source, log);

            EventLog.WriteEntry(source, message, EventLogEntryType.Error);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// An entry goes to the file when its level shares a bit with the mask and a writer exists: an
    /// entry of 0x2 against a mask of 0x5 gives 0, so it is skipped.
    /// </summary>
    private static bool IsFileLoggable(Loggable source, LogLevel entryLevel)
    {
        LogLevel fileLevel;
        if (source == null)
            fileLevel = Level;
        else
            fileLevel = source.FileLogLevel;

        if ((entryLevel & fileLevel) <= 0) return false;

        return Writer != null;
    }

    /// <summary>
    /// True if either the file or an event listener wants the level; the helpers use it to skip
    /// formatting work that nobody would see.
    /// </summary>
    private static bool IsLoggable(Loggable source, LogLevel entryLevel)
    {
        if (!IsFileLoggable(source, entryLevel)) return DicomGlobal.IsLogEnabled(entryLevel);

        return true;
    }

    internal static bool IsEnabled(LogLevel entryLevel)
    {
        return IsLoggable(null, entryLevel);
    }

    /// <summary>
    /// string.Format runs only after the level and direction checks; a format that doesn't match
    /// its arguments throws to the caller, since nothing here catches it.
    /// </summary>
    public static void LogFormatInt(Loggable source, Priority2 direction, LogLevel formatLevel, string format, int value)
    {
        if (!IsLoggable(source, formatLevel)) return;
        if (direction == Priority2.High) return;

        LogDirection(source, direction, formatLevel, string.Format(format, value));
    }

    public static void LogFormatText(Loggable source, Priority2 direction, LogLevel formatLevel, string format, string value)
    {
        if (!IsLoggable(source, formatLevel)) return;
        if (direction == Priority2.High) return;

        LogDirection(source, direction, formatLevel, string.Format(format, value));
    }

    public static void LogFormatTwoInts(Loggable source, Priority2 direction, LogLevel formatLevel, string format, int first, int second)
    {
        if (!IsLoggable(source, formatLevel)) return;
        if (direction == Priority2.High) return;

        LogDirection(source, direction, formatLevel, string.Format(format, first, second));
    }

    public static void LogFormatThreeInts(Loggable source, Priority2 direction, LogLevel formatLevel, string format, int first, int second, int third)
    {
        if (!IsLoggable(source, formatLevel)) return;
        if (direction == Priority2.High) return;

        LogDirection(source, direction, formatLevel, string.Format(format, first, second, third));
    }

    /// <summary>
    /// Called every second by the timer and from WriteEntry for flush levels. When the minute
    /// bucket changes, it marks the old file, starts a continuation with the stored settings and
    /// marks the new file.
    /// </summary>
    internal static void RollLog()
    {
        lock (typeof(Logger))
        {
            if (Writer == null) return;

            if (rollMinutes != 0 && startMinute / rollMinutes != DicomUtilities.MinutesSince2000() / rollMinutes)
            {
                Writer.WriteLine("Log continues .......");
                // For a log started on a stream, logName is null, so this call only detaches the
                // writer and the check below stops the roll there.
                StartLogging(logName, null, logLevel, rollMinutes, true);
                if (Writer == null) return;
                Writer.WriteLine("Continuation Log .......");
            }

            Writer.Flush();
        }
    }

    /// <summary>
    /// A DicomException contributes its codec as the source, so that codec's file mask decides the
    /// entry; other exceptions use the global Level.
    /// </summary>
    private static void LogError(Exception exception)
    {
        DicomDataCodec codec = null;
        if (exception is DicomException)
            codec = (exception as DicomException).Codec;

        WriteEntry(codec, LogLevel.L_ERROR, "Error Location 3: " + exception.Message);
    }

    internal static void ReserveLogSlot(string name)
    {
    }
}
