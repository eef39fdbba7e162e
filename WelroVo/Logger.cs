/*
 * Writes the library's diagnostic log to a timestamped file or a caller-supplied stream, and
 * raises log events through DicomGlobal. StartLogging opens the output and writes a header of
 * environment and registry details. It then replays errors held back while nothing was logging,
 * and starts a one-second timer that calls FlushLog. Every message passes through WriteLog, which
 * tests the message's level bits against the caller's FileLogLevel or DefaultLevel and writes one
 * timestamped line under the typeof(Logger) lock. FlushLog also rolls to a new file when the clock
 * crosses a rollMinutes boundary, and StopLogging closes the writer and the timer.
 */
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
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal class Logger
{
    /// <summary>
    /// Holds the single writer slot reached through the Writer property; creating it in the static
    /// constructor registers the ProcessExit handler once.
    /// </summary>
    private static readonly Logger instance;
    /// <summary>
    /// Error lines captured by WriteLog when neither the file nor an event listener would take
    /// them; StartLogging writes them under a "Stored Errors" banner and clears the list.
    /// </summary>
    private static readonly List<string> storedErrors;
    /// <summary>
    /// Each text that LogConfigValue actually logged, kept in call order.
    /// </summary>
    internal static readonly List<string> LoggedSettings;
    private static Timer flushTimer;
    /// <summary>
    /// Minute count from DicomHelpers.MinutesSince2000 at the last StartLogging; with rollMinutes
    /// it decides in FlushLog when to start a new file, and a rollMinutes of 0 turns rolling off.
    /// </summary>
    private static int logStartMinutes;
    private static int rollMinutes;
    /// <summary>
    /// Path and level from the last StartLogging, kept so a roll in FlushLog reopens with the same
    /// settings.
    /// </summary>
    private static string logPath;
    private static LogLevel logLevel;
    private static bool exiting;
    /// <summary>
    /// Set when StartLogging runs while Exiting is true; after that, start and stop calls without
    /// force are refused with a warning unless Exiting is still true.
    /// </summary>
    private static bool fixedLog;
    /// <summary>
    /// Format for each line's timestamp, read from the "LogFileTimeFormat" registry string with
    /// "HH:mm:ss" as default.
    /// </summary>
    private static string timeFormat;
    private static string lastTimestamp;
    /// <summary>
    /// Null means there is no file output, so ShouldWriteToFile returns false and the
    /// null-conditional writes do nothing.
    /// </summary>
    private StreamWriter writer;
    private static LogLevel defaultLevel;

    internal static bool Exiting
    {
        get { return exiting; }
        set { exiting = value; }
    }

    /// <summary>
    /// The ProcessExit handler forces StopLogging, so the file is closed on exit even when fixedLog
    /// would refuse an ordinary stop.
    /// </summary>
    internal Logger()
    {
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => StopLogging(true);
    }

    private static StreamWriter Writer
    {
        get { return instance.writer; }
        set { instance.writer = value; }
    }

    internal static LogLevel DefaultLevel
    {
        get { return defaultLevel; }
        private set { defaultLevel = value; }
    }

    /// <summary>
    /// Closes the current writer and disposes the flush timer. It does nothing when the writer is
    /// null or its stream can no longer be written, which also leaves any timer alone.
    /// </summary>
    internal static void StopLogging(bool force)
    {
        if (fixedLog && !Exiting && !force)
        {
            LogMessage(null, LogLevel.L_WARN, "Log NOT stopped - cannot stop a log started from Config file");
            return;
        }

        // Same monitor used by WriteLog, FlushLog and StartLogging; Monitor locks are reentrant,
        // so StartLogging and FlushLog can reach this while already holding it.
        lock (typeof(Logger))
        {
            if (Writer == null || !Writer.BaseStream.CanWrite)
            {
                return;
            }
            Writer.Close();
            Writer = null;
            if (flushTimer != null)
            {
                flushTimer.Dispose();
                flushTimer = null;
            }
        }
    }

    /// <summary>
    /// Logs three error lines per exception: context with message, stack trace and the full
    /// ToString text. It then recurses into flattened aggregate inner exceptions, loader exceptions
    /// and InnerException. Each InnerException step prefixes the context with "&gt;", so a
    /// second-level inner of "Load" is logged as "&gt;&gt;Load".
    /// </summary>
    internal static void LogException(ILoggable source, Exception exception, string context)
    {
        LogMessage(source, LogLevel.L_ERROR, context + " : " + exception.Message);
        LogMessage(source, LogLevel.L_ERROR, exception.StackTrace);
        LogMessage(source, LogLevel.L_ERROR, exception.ToString());

        if (exception is AggregateException)
        {
            foreach (Exception inner in (exception as AggregateException).Flatten().InnerExceptions)
            {
                LogException(source, inner, "AggregateException");
            }
        }

        if (exception is ReflectionTypeLoadException)
        {
            foreach (Exception loaderException in (exception as ReflectionTypeLoadException).LoaderExceptions)
            {
                LogException(source, loaderException, "LoaderException");
            }
        }

        if (exception.InnerException != null)
        {
            LogException(source, exception.InnerException, ">" + context);
        }
    }

    /// <summary>
    /// Writes a bare "key: value" line with no timestamp or level check; used for the header, and a
    /// no-op when no writer is open.
    /// </summary>
    internal static void WriteKeyValue(string key, string value)
    {
        Writer?.WriteLine(key + ": " + value);
    }

    private static void WriteLine(string text)
    {
        Writer?.WriteLine(text);
    }

    /// <summary>
    /// Creates the directory. On UnauthorizedAccessException it falls back to the current directory
    /// plus a separator and passes the new path back through ref. Other exceptions reach
    /// StartLogging's catch.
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
    /// On UnauthorizedAccessException it keeps only the file name and retries in the current
    /// directory. For example, "D:\logs\a.log" becomes "&lt;current dir&gt;\a.log", and the caller
    /// sees the changed name.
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

    /// <summary>
    /// With both path and stream null, it flushes and detaches the writer and returns. Otherwise it
    /// stops the old log, opens a new file under path, and wraps stream if one is given. It then
    /// writes the header, starts the flush timer and replays stored errors.
    /// </summary>
    internal static void StartLogging(string path, Stream stream, LogLevel level, int rollInterval, bool force)
    {
        try
        {
            if (fixedLog && !Exiting && !force)
            {
                LogMessage(null, LogLevel.L_WARN, "Logging NOT changed - cannot change a log started from Config file");
                return;
            }

            // A start made while exiting marks the log fixed, so later unforced calls cannot
            // change or stop it.
            if (Exiting)
            {
                fixedLog = true;
            }

            // Stored before the lock so a later roll in FlushLog repeats these exact settings.
            rollMinutes = rollInterval;
            logStartMinutes = DicomHelpers.MinutesSince2000();
            logPath = path;
            logLevel = level;
            timeFormat = DicomGlobal.GetRegString("LogFileTimeFormat", "HH:mm:ss");

            lock (typeof(Logger))
            {
                DefaultLevel = level;

                // Detaches without closing, so a stream-based writer's underlying stream stays
                // usable by its owner.
                if (stream == null && path == null)
                {
                    StreamWriter current = Writer;
                    if (current != null)
                    {
                        current.Flush();
                    }
                    Writer = null;
                    return;
                }

                // Closes any previous file and timer before a new writer is assigned.
                StopLogging(force);

                if (path != null)
                {
                    // An empty path skips directory creation and is replaced below by a default
                    // directory chosen from DicomGlobal.MultimediaTimer.
                    if (path.Length > 0)
                    {
                        EnsureDirectory(ref path);
                    }
                    string separator = new string(Path.DirectorySeparatorChar, 1);
                    if (path == "")
                    {
                        path = DicomGlobal.MultimediaTimer == Corner.West ? Environment.CurrentDirectory : "C:\\";
                    }
                    if (!path.EndsWith(separator))
                    {
                        path += separator;
                    }

                    // The timestamp is rebuilt on every pass and the counter rises, so if
                    // "….0.log" already exists the next attempt uses a fresh time and ".1.log".
                    int index = 0;
                    string fileName;
                    do
                    {
                        fileName = path + "DO.Net." + DateTime.Now.ToString("yyyyMMdd.HHmmss.fffff") + "." + index.ToString() + ".log";
                        index++;
                    }
                    while (File.Exists(fileName));

                    OpenWriter(ref fileName);
                    // The final name, possibly changed by the OpenWriter fallback, is published
                    // through DicomGlobal.ProductName2.
                    DicomGlobal.ProductName2 = fileName;
                }

                // A supplied stream becomes the writer, taking over from any file writer just
                // opened for path.
                if (stream != null)
                {
                    Writer = new StreamWriter(stream);
                }

                WriteKeyValue("Product", "WelroVo.NET");
                WriteKeyValue("Full Version ", Assembly.GetExecutingAssembly().ToString());
                WriteKeyValue("Assembly Version", DicomGlobal.AssemblyVersion);
                WriteKeyValue("File Version", DicomGlobal.FileVersion);
                WriteKeyValue("DLL directory", DicomGlobal.AssemblyDirectory);

                // Identity and admin-rights lines are written only when a Windows identity is
                // available.
                if (WindowsIdentity.GetCurrent() != null)
                {
                    WriteKeyValue("Effective User", WindowsIdentity.GetCurrent().Name);
                    WriteKeyValue("Has admin rights", DicomGlobal.IsRunningAsAdministrator.ToString());
                }

                if (IsVirtualMachine())
                {
                    WriteKeyValue("Running on VM", "True");
                }

                // A failed host lookup is recorded as "Unobtainable" instead of aborting the
                // header; only IPv4 and IPv6 addresses are listed.
                try
                {
                    foreach (IPAddress address in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    {
                        if (address.AddressFamily == AddressFamily.InterNetwork || address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            WriteKeyValue("Local IP: ", address.ToString());
                        }
                    }
                }
                catch (Exception)
                {
                    WriteKeyValue("Local IP: ", "Unobtainable");
                }

                WriteKeyValue("Architecture", Environment.OSVersion.Version.ToString());
                WriteKeyValue("Mode", (IntPtr.Size * 8).ToString() + " Bit");
                // Writes the level as a hex bit mask, so a level value of 5 appears as "0x5".
                WriteKeyValue("LogLevel", "0x" + level.ToString("X"));
                WriteKeyValue("Language", DicomException.LookupMessage(0));
                WriteKeyValue("Processors", Environment.ProcessorCount.ToString());
                WriteKeyValue("ThreadCount", DicomGlobal.ThreadCount.ToString());
                WriteKeyValue("DicomImage", "included");
                WriteKeyValue("DicomViewer", "included");

                // Dumps every cached registry string and word so the log records the settings in
                // effect.
                foreach (KeyValuePair<string, string> pair in DicomGlobal.StringCache)
                {
                    WriteKeyValue("REG String", pair.Key + " = " + pair.Value);
                }

                foreach (KeyValuePair<string, int> pair in DicomGlobal.NameIndex)
                {
                    WriteKeyValue("REG Word", pair.Key + " = " + pair.Value.ToString());
                }

                WriteKeyValue("Date", DateTime.Now.Date.ToShortDateString());

                // First tick after 1000 ms and then every 1000 ms, each calling FlushLog on a
                // thread-pool thread.
                flushTimer = new Timer(state => FlushLog(), null, 1000, 1000);
                Writer.Flush();

                // Forces StopLogging when a Windows Forms application exits, as the ProcessExit
                // handler does for the process.
                System.Windows.Forms.Application.ApplicationExit += (sender, e) => StopLogging(true);

                if (storedErrors.Count > 0)
                {
                    WriteLine("===Stored Errors===");
                    foreach (string error in storedErrors)
                    {
                        WriteLine(error);
                    }
                    storedErrors.Clear();
                    WriteLine("===Stored Errors End===");
                }
            }
        }
        catch (Exception exception)
        {
            // Any failure while opening or writing the header lands here: the error is logged if a
            // writer exists. A timer is started when a writer was opened but the timer was not yet
            // created, so a partly written log is still flushed.
            WriteKeyValue("Local system information: ", "Unobtainable");
            LogException(null, exception, "StartLogging");
            lock (typeof(Logger))
            {
                if (Writer != null && flushTimer == null)
                {
                    flushTimer = new Timer(state => FlushLog(), null, 1000, 1000);
                }
            }
        }
    }

    /// <summary>
    /// Case-sensitive substring search for six vendor names. When DicomGlobal.MultimediaTimer is
    /// Corner.North it reads Manufacturer and Model from WMI Win32_ComputerSystem. For Corner.West
    /// it searches the output of each SystemIdentity.HardwareToolPaths command. Other values and
    /// any exception give false.
    /// </summary>
    internal static bool IsVirtualMachine()
    {
        string[] vmNames = new string[] { "VirtualBox", "Oracle", "VMware", "QEMU", "VBOX", "Parallels" };
        try
        {
            Corner platform = DicomGlobal.MultimediaTimer;
            if (platform == Corner.North)
            {
                using (ManagementObjectCollection results = new ManagementObjectSearcher("Select * from Win32_ComputerSystem").Get())
                {
                    foreach (ManagementBaseObject system in results)
                    {
                        // A missing Manufacturer or Model value throws here, which the empty catch
                        // turns into a false result.
                        string manufacturer = system["Manufacturer"].ToString();
                        string model = system["Model"].ToString();
                        foreach (string name in vmNames)
                        {
                            if (manufacturer.Contains(name) || model.Contains(name))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            else if (platform == Corner.West)
            {
                foreach (string tool in SystemIdentity.HardwareToolPaths)
                {
                    string output = SystemIdentity.RunShellCommand(tool, "");
                    foreach (string name in vmNames)
                    {
                        if (output.Contains(name))
                        {
                            return true;
                        }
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
    /// Writes one line for a data element. The direction picks the level: Default uses L_ELEMENTSIN
    /// and anything else L_ELEMENTSOUT. Elements that are not sequences show their GetLogText
    /// value; sequences get a start, separator or end line chosen by style.
    /// </summary>
    public static void LogElement(DicomAttribute attribute, DataElementCodec codec, ScanMode direction, LineStyle style)
    {
        LogLevel level = direction == ScanMode.Default ? LogLevel.L_ELEMENTSIN : LogLevel.L_ELEMENTSOUT;
        if (!ShouldLog(codec, level))
        {
            return;
        }

        try
        {
            if (codec == null)
            {
                return;
            }

            // Only Default (incoming) and Small (outgoing) directions pass; any other direction
            // returns without writing.
            bool wanted = direction == ScanMode.Default
                ? (level & LogLevel.L_ELEMENTSIN) != 0
                : direction == ScanMode.Small && (level & LogLevel.L_ELEMENTSOUT) != 0;
            if (!wanted)
            {
                return;
            }

            // One '>' per nesting level shows sequence depth, for example ">>" for an element two
            // sequences deep.
            string text = new string('>', codec.GetNestingLevel()) + attribute.Tags + " " + attribute.VR + " : ";

            // 0x5351 is the "SQ" value representation
            if (attribute.VRType != 0x5351)
            {
                text += attribute.GetLogText();
            }
            else
            {
                // Plain gives the start line and reports an item count only for non-Default
                // directions. Ruled gives a separator. Boxed gives the end line, reporting
                // "indeterminate" while DelayedSequenceLoad is set and "0 Items" when there is no
                // sequence.
                switch (style)
                {
                    case LineStyle.Plain:
                        if (direction == ScanMode.Default)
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

                    case LineStyle.Ruled:
                        text += "--------------";
                        break;

                    case LineStyle.Boxed:
                        if (codec.ResolveReadBehaviours().DelayedSequenceLoad)
                        {
                            text += "Indeterminate items (sequence not yet parsed)";
                        }
                        else if (attribute.sequence is DicomDataSetCollection)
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

            LogDirectional(codec, direction, level, text);
        }
        catch (Exception exception)
        {
            LogInternalError(exception);
        }
    }

    /// <summary>
    /// Logs the header and then each UTF-16 code unit as four hex digits, eight per line. For
    /// example, "AB" gives "0041 0042 ", and 20 characters give lines of 8, 8 and 4 codes.
    /// </summary>
    public static void LogCharCodes(ILoggable source, ScanMode direction, LogLevel level, string header, string text)
    {
        if (!ShouldLog(source, level))
        {
            return;
        }

        try
        {
            LogDirectional(source, direction, level, header);
            if (direction == ScanMode.Medium)
            {
                return;
            }

            if (string.IsNullOrEmpty(text))
            {
                LogDirectional(source, direction, level, "No Data");
                return;
            }

            StringBuilder builder = new StringBuilder();
            builder.EnsureCapacity(64);
            char[] chars = text.ToCharArray();
            for (int index = 0; index < chars.Length; index++)
            {
                if (index % 8 == 0)
                {
                    if (index > 0)
                    {
                        LogDirectional(source, direction, level, builder.ToString());
                    }
                    builder.Length = 0;
                }
                builder.Append(((ushort)chars[index]).ToString("X4")).Append(" ");
            }
            LogDirectional(source, direction, level, builder.ToString());
        }
        catch (Exception exception)
        {
            LogInternalError(exception);
        }
    }

    /// <summary>
    /// Logs `length` bytes as two-digit hex, 16 per line, with header prefixed on every line; 20
    /// bytes give a line of 16 and a line of 4. A length beyond data.Length throws, and the catch
    /// reports it through LogInternalError.
    /// </summary>
    public static void LogBytes(ILoggable source, ScanMode direction, LogLevel level, string header, byte[] data, uint length)
    {
        if (!ShouldLog(source, level))
        {
            return;
        }

        try
        {
            if (direction == ScanMode.Medium)
            {
                return;
            }

            if (data == null || data.Length == 0)
            {
                LogDirectional(source, direction, level, header + " No Data");
                return;
            }

            StringBuilder builder = new StringBuilder();
            builder.EnsureCapacity(64);
            for (int index = 0; index < length; index++)
            {
                if (index % 16 == 0)
                {
                    if (index > 0)
                    {
                        LogDirectional(source, direction, level, builder.ToString());
                    }
                    builder.Length = 0;
                    builder.Append(header);
                }
                builder.Append(data[index].ToString("X2")).Append(" ");
            }
            LogDirectional(source, direction, level, builder.ToString());
        }
        catch (Exception exception)
        {
            LogInternalError(exception);
        }
    }

    /// <summary>
    /// Runs only when the "LogMachineIDInfo" registry word is at least 1. It logs "name = value",
    /// or just name when value is null or empty, at L_LOG.
    /// </summary>
    internal static void LogConfigValue(string name, string value = "")
    {
        if (DicomGlobal.GetRegWord("LogMachineIDInfo", 0) < 1)
        {
            return;
        }

        string text = name + (string.IsNullOrEmpty(value) ? string.Empty : " = " + value);
        LogMessage(null, LogLevel.L_LOG, text);
        LoggedSettings.Add(text);
    }

    /// <summary>
    /// Drops Medium messages. It prefixes Default with "IN  " and every other direction with "OUT
    /// ", two prefixes of equal width that keep columns aligned.
    /// </summary>
    public static void LogDirectional(ILoggable source, ScanMode direction, LogLevel level, string message)
    {
        if (direction == ScanMode.Medium)
        {
            return;
        }
        WriteLog(source, level, (direction == ScanMode.Default ? "IN  " : "OUT ") + message);
    }

    public static void LogMessage(ILoggable source, LogLevel level, string message)
    {
        WriteLog(source, level, message);
    }

    /// <summary>
    /// Central write path. It writes to the file when levels match, raises a log event when
    /// DicomGlobal enables the level, and stores unlogged L_ERROR lines for replay. Any failure is
    /// sent to the Windows event log instead.
    /// </summary>
    private static void WriteLog(ILoggable source, LogLevel level, string message)
    {
        try
        {
            if (ShouldLog(source, level))
            {
                lock (typeof(Logger))
                {
                    // Checked again under the lock because another thread may have closed or
                    // replaced the writer since ShouldLog ran.
                    if (ShouldWriteToFile(source, level))
                    {
                        try
                        {
                            // An invalid custom time format is written in place of the timestamp
                            // with its error text, instead of losing the line.
                            lastTimestamp = DateTime.Now.ToString(timeFormat);
                        }
                        catch (FormatException exception)
                        {
                            lastTimestamp = "'" + timeFormat + "': " + exception.Message;
                        }
                        Writer.WriteLine(lastTimestamp + " (" + DicomHelpers.GetLoggableName(source) + ") " + message);
                        // Levels in DicomGlobal.FlushLevel are flushed at once rather than waiting
                        // up to a second for the timer.
                        if ((DicomGlobal.FlushLevel & level) != 0)
                        {
                            FlushLog();
                        }
                    }
                }

                // The event is raised outside the file lock, so a listener cannot hold up other
                // writers.
                if (DicomGlobal.IsLevelEnabled(level))
                {
                    DicomGlobal.RaiseLogEvent((int)level, DicomHelpers.GetLoggableName(source), message);
                }
            }
            else if (level == LogLevel.L_ERROR)
            {
                lock (storedErrors)
                {
                    storedErrors.Add(string.Format("{0:HH:mm:ss} ({1}) {2}", DateTime.Now, DicomHelpers.GetLoggableName(source), message));
                }
            }
        }
        catch (Exception exception)
        {
            WriteEventLog(exception.ToString() + " : " + message);
        }
    }

    /// <summary>
    /// Registers the "WelroVo.NET" source under the Application log if it is missing, then writes
    /// an Error entry; failures here are swallowed.
    /// </summary>
    private static void WriteEventLog(string message)
    {
        string source = "WelroVo.NET";
        string logName = "Application";
        try
        {
            if (!EventLog.SourceExists(source))
            {
                EventLog.CreateEventSource(source, logName);
            }
            EventLog.WriteEntry(source, message, EventLogEntryType.Error);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Uses the source's FileLogLevel, or DefaultLevel for a null source, and needs at least one
    /// shared bit. For example, an L_ERROR message fails when the file level lacks that bit. It
    /// also needs an open writer.
    /// </summary>
    private static bool ShouldWriteToFile(ILoggable source, LogLevel level)
    {
        LogLevel fileLevel = source != null ? source.FileLogLevel : DefaultLevel;
        if ((level & fileLevel) <= 0)
        {
            return false;
        }
        return Writer != null;
    }

    /// <summary>
    /// True if the message would reach the file or an event listener.
    /// </summary>
    private static bool ShouldLog(ILoggable source, LogLevel level)
    {
        if (!ShouldWriteToFile(source, level))
        {
            return DicomGlobal.IsLevelEnabled(level);
        }
        return true;
    }

    internal static bool IsLevelEnabled(LogLevel level)
    {
        return ShouldLog(null, level);
    }

    /// <summary>
    /// These variants skip string formatting entirely when the message would be dropped.
    /// </summary>
    public static void LogFormatted(ILoggable source, ScanMode direction, LogLevel level, string format, int value)
    {
        if (!ShouldLog(source, level) || direction == ScanMode.Medium)
        {
            return;
        }
        LogDirectional(source, direction, level, string.Format(format, value));
    }

    public static void LogFormattedString(ILoggable source, ScanMode direction, LogLevel level, string format, string value)
    {
        if (!ShouldLog(source, level) || direction == ScanMode.Medium)
        {
            return;
        }
        LogDirectional(source, direction, level, string.Format(format, value));
    }

    public static void LogFormattedPair(ILoggable source, ScanMode direction, LogLevel level, string format, int first, int second)
    {
        if (!ShouldLog(source, level) || direction == ScanMode.Medium)
        {
            return;
        }
        LogDirectional(source, direction, level, string.Format(format, first, second));
    }

    public static void LogFormattedTriple(ILoggable source, ScanMode direction, LogLevel level, string format, int first, int second, int third)
    {
        if (!ShouldLog(source, level) || direction == ScanMode.Medium)
        {
            return;
        }
        LogDirectional(source, direction, level, string.Format(format, first, second, third));
    }

    /// <summary>
    /// Called by the timer and by WriteLog for flush levels. Rolling compares integer buckets: with
    /// rollMinutes 60, a start at minute 125 is bucket 2 and minute 180 is bucket 3, so a new file
    /// begins. The old file ends with "Log continues" and the new one starts with "Continuation
    /// Log".
    /// </summary>
    internal static void FlushLog()
    {
        lock (typeof(Logger))
        {
            if (Writer == null)
            {
                return;
            }

            if (rollMinutes != 0 && logStartMinutes / rollMinutes != DicomHelpers.MinutesSince2000() / rollMinutes)
            {
                Writer.WriteLine("Log continues .......");
                // Forced so a fixed log can still roll; the reentrant lock lets StartLogging run
                // from inside this lock.
                StartLogging(logPath, null, logLevel, rollMinutes, true);
                Writer?.WriteLine("Continuation Log .......");
            }

            Writer?.Flush();
        }
    }

    /// <summary>
    /// Uses a DicomException's Source codec so that codec's FileLogLevel applies; other exceptions
    /// log under DefaultLevel.
    /// </summary>
    private static void LogInternalError(Exception exception)
    {
        DataElementCodec source = null;
        if (exception is DicomException)
        {
            source = (exception as DicomException).Source;
        }
        WriteLog(source, LogLevel.L_ERROR, "Error Location 3: " + exception.Message);
    }

    internal static void LogNotice(string text)
    {
    }

    /// <summary>
    /// Creates the instance before anything else, so the Writer property and the ProcessExit hook
    /// exist before the first call.
    /// </summary>
    static Logger()
    {
        instance = new Logger();
        storedErrors = new List<string>();
        LoggedSettings = new List<string>();
        logPath = "";
        logLevel = 0;
        exiting = false;
    }

    /// <summary>
    /// Selects which sequence line LogElement writes for an SQ element.
    /// </summary>
    internal enum LineStyle
    {
        Plain = 0,
        Ruled = 1,
        Boxed = 2
    }
}
