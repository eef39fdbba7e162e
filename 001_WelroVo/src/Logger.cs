/*
 * Writes a single process-wide, timestamped text log file and can also forward messages as log
 * events. StartLogging picks a unique file, writes a header describing the machine and assembly,
 * and starts a one-second timer whose FlushTimerTick flushes the file and, when a period is set,
 * rolls over to a continuation file. Callers go through LogMessage, LogDirectional and the hex and
 * formatted helpers, which all end in WriteMessage. Each write is filtered by a bit mask taken
 * from the source object or from the global level. All access to the shared writer and timer is
 * serialised on a lock on the Logger type.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Management;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using System.Threading;
using System.Windows.Forms;

/// <summary> Logger writes the toolkit's internal log file </summary>
internal class Logger
{
    /// <summary>
    /// Created once by the static constructor; it owns the writer and hooks ProcessExit so an open
    /// log is closed when the process ends.
    /// </summary>
    private static Logger instance;

    private StreamWriter _wr;
    /// <summary>
    /// Global bit mask, used whenever a message has no source object to supply its own
    /// FileLogLevel.
    /// </summary>
    private static LogLevel currentLevel;

    private static System.Threading.Timer timer;
    /// <summary>
    /// Minute count from MinutesSince2000 taken when the current file was started; FlushTimerTick
    /// compares it with the current minute to decide on rollover.
    /// </summary>
    private static int periodStart;
    /// <summary>
    /// Rollover period in minutes; 0 turns rollover off.
    /// </summary>
    private static int currentLogTimerPeriod;
    /// <summary>
    /// Path and level are kept so FlushTimerTick can reopen a continuation file with the same
    /// settings.
    /// </summary>
    private static string logPath;
    private static LogLevel logLevel;
    internal static bool StartedFromConfig;
    /// <summary>
    /// Set when a log is started while StartedFromConfig is true; nothing in this class clears it,
    /// so afterwards only config-driven or forced calls may stop or change the log.
    /// </summary>
    private static bool configLogRunning;
    [ThreadStatic]
    private static bool inWriteFailure;

    static Logger()
    {
        instance = new Logger();
        periodStart = 0;
        currentLogTimerPeriod = 0;
        logPath = "";
        logLevel = default(LogLevel);
        StartedFromConfig = false;
        configLogRunning = false;
    }

    internal Logger()
    {
        AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);
    }

    private void OnProcessExit(object sender, EventArgs e)
    {
        StopLogging(true);
    }

    /// <summary>
    /// Static access to the singleton's writer; null means no log file is open, and every write
    /// path checks for that.
    /// </summary>
    static StreamWriter s_wr
    {
        get { return instance._wr; }
        set { instance._wr = value; }
    }

    private static void OnApplicationExit(object sender, EventArgs e)  //called by Application.ApplicationExit
    {
        StopLogging(true);
    }

    internal static void StopLogging(bool force)
    {
        // A non-forced call from outside the config path is refused once a config-started log is
        // running; the refusal itself is logged as a warning.
        if (configLogRunning && !StartedFromConfig && !force)
        {
            LogMessage(null, LogLevel.L_WARN, "Log NOT stopped - cannot stop a log started from Config file");
            return;
        }
        lock (typeof(Logger))
        {
            // The timer is disposed only together with a writable writer, so a tick cannot land on
            // a closed file.
            if (s_wr != null && s_wr.BaseStream.CanWrite)
            {
                s_wr.Close();
                s_wr = null;
                if (timer != null) timer.Dispose();
                timer = null;
            }
        }
    }
    //
    //
    //===============   Logging section ===========================
    //
    //
    //
    //
    //
    //===============       private routines     =========================
    //

    internal static void WriteEntry(string label, string value)
    {
        // label is left justified into an 18 (character) column, followed by ": "
        if (s_wr == null) return;
        // The label is padded with 20 spaces and cut to 18 characters, e.g. "Date" becomes "Date"
        // plus 14 spaces, then ": ". A longer label such as "Local system information: " (26
        // characters) is truncated to "Local system infor".
        s_wr.WriteLine((label + "                    ").Substring(0, 18) + ": " + value);
    }


    private static void EnsureDirectory(ref string nn)
    {
        try
        {
            // The ref parameter lets the fallback below replace the caller's path, so the file
            // name is then built inside the current directory.
            Directory.CreateDirectory(nn);
        }
        catch (UnauthorizedAccessException)
        {
            // On an access failure the log moves to the current directory with a trailing
            // separator, matching the form the caller expects.
            nn = Environment.CurrentDirectory + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(nn);
        }
    }

    private static void OpenWriter(ref string nn)
    {
        try
        {
            s_wr = new StreamWriter(nn);
        }
        catch (UnauthorizedAccessException)
        {
            // Keeps the generated file name but moves it to the current directory; the ref update
            // means logPathMade records where the file really went.
            nn = Path.Combine(Environment.CurrentDirectory, Path.GetFileName(nn));
            s_wr = new StreamWriter(nn);
        }
    }

    internal static void StartLogging(String path, LogLevel Level, int period, bool force)
    {
        string dataDir;
        int k;
        int rr;

        try
        {
            // Same config guard as StopLogging; a refused call leaves the running log untouched.
            if (configLogRunning && !StartedFromConfig && !force)
            {
                LogMessage(null, LogLevel.L_WARN, "Logging NOT changed - cannot change a log started from Config file");
                return;
            }
            if (StartedFromConfig)
            {
                configLogRunning = true;
            }

            // These are stored before taking the lock so a later rollover in FlushTimerTick reuses
            // them.
            currentLogTimerPeriod = period;
            periodStart = DicomUtilities.MinutesSince2000();
            logPath = path;
            logLevel = Level;

            lock (typeof(Logger))
            {
                // The monitor is re-entrant, so closing the old log while this lock is held does
                // not deadlock.
                StopLogging(force);
                currentLevel = Level;
                string separator = new string(Path.DirectorySeparatorChar, 1);

                if (path == "")
                {
                    if (DicomGlobal.os == LicenseMode.Linux)
                    {
                        path = Environment.CurrentDirectory;
                    }
                    else
                    {
                        // The empty path defaults to the current directory on Linux and to the
                        // root of drive C otherwise.
                        path = "C:\\";
                    }
                }
                if (!path.EndsWith(separator))
                {
                    path = path + separator;
                }
                EnsureDirectory(ref path);
                k = 0;
                do
                {
                    // DateTime.Now is read again on each pass and k grows until no file of that
                    // name exists, giving names like D.O.Net.20240101.120000.12345.0.log with a
                    // different stamp and index.
                    dataDir = path + "D.O.Net." + DateTime.Now.ToString("yyyyMMdd.HHmmss.fffff") + "." + k.ToString() + ".log";
                    k = k + 1;
                }
                while (File.Exists(dataDir));
                OpenWriter(ref dataDir);

                //write details to log
                DicomGlobal.logPathMade = dataDir;
                // The header is written straight to the writer, bypassing level filtering, so
                // every log file starts with the same environment summary.
                s_wr.WriteLine("WelroVo.NET");
                WriteEntry("Full Version ", System.Reflection.Assembly.GetExecutingAssembly().ToString());
                WriteEntry("Assembly Version", DicomGlobal.AssemblyVersion);
                WriteEntry("File Version", DicomGlobal.FileVersion);
                WriteEntry("DLL directory", DicomGlobal.AssemblyDirectory);

                if (System.Security.Principal.WindowsIdentity.GetCurrent() != null)
                {
                    WriteEntry("Effective User", System.Security.Principal.WindowsIdentity.GetCurrent().Name);
                    WriteEntry("Has admin rights", DicomGlobal.isElevated.ToString());
                }

                if (IsRunningInVm())
                {
                    WriteEntry("Running on VM", "True");
                }

                // try to get IP addresses of local machine
                try
                {
                    // Only IPv4 and IPv6 addresses are listed; a DNS failure writes one
                    // "Unobtainable" line instead of aborting the header.
                    IPAddress[] localIPs = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                    rr = 0;
                    while (rr < localIPs.Length)
                    {
                        IPAddress aA = localIPs[rr];
                        if (aA.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            || aA.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                        {
                            WriteEntry("Local IP: ", aA.ToString());
                        }
                        rr++;
                    }
                }
                catch (Exception)
                {
                    WriteEntry("Local IP: ", "Unobtainable");
                }

                WriteEntry("Architecture", System.Environment.OSVersion.Version.ToString());
                WriteEntry("Mode", (IntPtr.Size * 8).ToString() + " Bit");
                // The level mask is shown in hex, e.g. a mask of 255 is written as 0xFF.
                WriteEntry("LogLevel", "0x" + Level.ToString("X"));
                WriteEntry("Language", DicomException.GetErrorMessage(0));
                WriteEntry("Processors", System.Environment.ProcessorCount.ToString());
                WriteEntry("ThreadCount", DicomGlobal.ThreadCount.ToString());
                WriteEntry("DicomImage", "included");
                WriteEntry("DicomViewer", "included");
                WriteEntry("Licensing Scheme:", "In-house/CD");

                foreach (KeyValuePair<string, string> pair in DicomGlobal.envi)
                {
                    WriteEntry("REG String", pair.Key + " = " + pair.Value.ToString());
                }
                foreach (KeyValuePair<string, int> pair in DicomGlobal.envi2)
                {
                    WriteEntry("REG Word", pair.Key + " = " + pair.Value.ToString());
                }

                WriteEntry("Date", DateTime.Now.Date.ToShortDateString());
                // The first tick fires after one second and then once a second, driving both
                // flushing and rollover.
                timer = new System.Threading.Timer(new TimerCallback(FlushTimerTick), null, 1000, 1000);
                s_wr.Flush();
                Application.ApplicationExit += new EventHandler(OnApplicationExit);
            }
        }
        catch
        {
            // Any failure while starting ends here; the line is only written if a writer was
            // already opened.
            WriteEntry("Local system information: ", "Unobtainable");
        }
    }

    internal static bool IsRunningInVm()
    {
        // Matching is a case-sensitive substring test against manufacturer and model, so the short
        // "VM" entry matches any value containing those two capitals.
        var identifiers = new[]{"Virtual", "VM", // Hyper-V

                                "VirtualBox", // Virtual Box

                                "VMware", // VMware

                                "QEMU"}; // KVM and Xen HVM
        try
        {
            // On Windows it queries the WMI Win32_ComputerSystem class; on Linux it scans the
            // output of lshw and lspci. Any exception, including a query that cannot run, yields
            // false.
            if (DicomGlobal.os == LicenseMode.Windows)
            {
                using (ManagementObjectCollection collection = new ManagementObjectSearcher("Select * from Win32_ComputerSystem").Get())
                {
                    foreach (ManagementBaseObject item in collection)
                    {
                        string man = item["Manufacturer"].ToString();
                        string mod = item["Model"].ToString();
                        for (int k = 0; k < identifiers.Length; ++k)
                        {
                            if (man.Contains(identifiers[k]) || mod.Contains(identifiers[k]))
                                return true;
                        }
                    }
                }
            }
            else if (DicomGlobal.os == LicenseMode.Linux)
            {
                String[] names = new[]{"lshw",
                                       "lspci"};
                for (int i = 0; i < names.Length; ++i)
                {
                    String comOut = MachineInfo.RunCommand(names[i]);
                    for (int k = 0; k < identifiers.Length; ++k)
                    {
                        if (comOut.Contains(identifiers[k]))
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

    internal static LogLevel GetLogLevel()
    {
        return currentLevel;
    }

    /// <summary>
    /// Writes one element line, prefixed by one '&gt;' per codec depth (depth 2 gives "&gt;&gt;").
    /// The direction selects the level: In uses L_ELEMENTSIN, any other value uses L_ELEMENTSOUT.
    /// </summary>
    public static void LogElement(DicomAttribute attribute, DicomCodec codec, LogCategory inout, Logger.ElementDetail detail)
    {
        const ushort SequenceVr = 0x5351; // "SQ"
        LogLevel Level;
        string s;

        if (inout == LogCategory.In)
        {
            Level = LogLevel.L_ELEMENTSIN;
        }
        else
        {
            Level = LogLevel.L_ELEMENTSOUT;
        }
        // The enablement check runs before the null codec check, so a disabled level returns
        // without touching the attribute.
        if (!IsEnabled(codec, Level)) return;

        try
        {
            if (codec == null) return;
            if (inout != LogCategory.In && inout != LogCategory.Out) return;
            if (!((inout == LogCategory.In && Level.HasFlag(LogLevel.L_ELEMENTSIN))
                || (inout == LogCategory.Out && Level.HasFlag(LogLevel.L_ELEMENTSOUT)))) return;

            s = new string('>', codec.GetDepth()) + attribute.Tags + " " + attribute.VR + " : ";

            // Sequence elements do not print their value. The detail argument selects the line:
            // Basic marks the start, Extended a separator, Full the end with an item count.
            if (attribute.Reader == SequenceVr)
            {
                object items = attribute.SequenceItems;
                switch (detail)
                {
                    case ElementDetail.Basic:
                        // Incoming sequences are marked as started without a count, as their items
                        // are not yet available.
                        if (inout == LogCategory.In)
                        {
                            s += "Sequence Start";
                        }
                        else if (items == null)
                        {
                            s += "Empty Sequence";
                        }
                        else if (items is DicomDataSetCollection)
                        {
                            s += string.Format("Sequence Start - {0} Items", (items as DicomDataSetCollection).Count);
                        }
                        else
                        {
                            s += "Sequence Start - indeterminate Items";
                        }
                        break;
                    case ElementDetail.Extended:
                        s += "--------------";
                        break;
                    case ElementDetail.Full:
                        if (items is DicomDataSetCollection)
                        {
                            s += string.Format("Sequence End - {0} Items", (items as DicomDataSetCollection).Count);
                        }
                        else if (items != null)
                        {
                            s += "Sequence End - indeterminate Items";
                        }
                        else
                        {
                            s += "Sequence End - 0 Items";
                        }
                        break;
                }
            }
            else
            {
                // Non-sequence elements are rendered by the attribute's own long string form.
                s += attribute.ToLongString();
            }

            LogDirectional(codec, inout, Level, s);
        }
        catch (Exception e)
        {
            LogException(e);
        }
    }

    /// <summary>
    /// Logs the header s, then each character of p as a 4-digit hex code, 8 per line. For example,
    /// "AB" gives the line "0041 0042 ". An empty or null p logs "No Data".
    /// </summary>
    public static void LogHexChars(Loggable source, LogCategory bhk, LogLevel Level, string s, string p)
    {
        StringBuilder hexByteOutput = null;
        char[] ch = null;
        int chind = 0;

        if (!IsEnabled(source, Level)) return;
        try
        {
            LogDirectional(source, bhk, Level, s);
            if (p == null || p.Length == 0)
            {
                LogDirectional(source, bhk, Level, "No Data");
                return;
            }
            if (bhk == LogCategory.None) return;

            hexByteOutput = new StringBuilder();
            hexByteOutput.EnsureCapacity(64);
            ch = p.ToCharArray();
            chind = 0;

            while (chind < ch.Length)
            {
                // The buffer is emitted at each 8-character boundary after the first; the final
                // partial line is written after the loop.
                if (chind % 8 == 0)     //8 chars per line of output gives clean reading
                {
                    if (chind > 0)
                    {
                        LogDirectional(source, bhk, Level, hexByteOutput.ToString());
                    }
                    hexByteOutput.Length = 0;
                }
                //add a block to the hex line
                ushort xushort = ch[chind];
                hexByteOutput.Append(xushort.ToString("X4")).Append(" ");
                chind++;
            }
            LogDirectional(source, bhk, Level, hexByteOutput.ToString());
        }
        catch (Exception e)
        {
            LogException(e);
        }
    }

    /// <summary>
    /// Dumps the first r bytes of q as 2-digit hex, 16 per line, each line starting with the prefix
    /// p. For example, r = 20 gives one line of 16 bytes and one of 4.
    /// </summary>
    public static void LogByteDump(Loggable source, LogCategory bhk, LogLevel Level, string p, byte[] q, uint r)
    {
        StringBuilder hexByteOutput = null;
        int chind = 0;

        if (!IsEnabled(source, Level)) return;
        try
        {
            if (q == null || q.Length == 0)
            {
                LogDirectional(source, bhk, Level, p + " No Data");
                return;
            }
            if (bhk == LogCategory.None) return;

            hexByteOutput = new StringBuilder();
            hexByteOutput.EnsureCapacity(64);
            chind = 0;

            // The loop is bounded by r, not q.Length. An index past the array throws, and the
            // catch logs it after the lines already written.
            while (chind < r)
            {
                if (chind % 16 == 0)    //16 bytes per line of output gives clean reading
                {
                    if (chind > 0)
                    {
                        LogDirectional(source, bhk, Level, hexByteOutput.ToString());
                    }
                    hexByteOutput.Length = 0;
                    hexByteOutput.Append(p);
                }
                //add a block to the hex line
                hexByteOutput.Append(q[chind].ToString("X2")).Append(" ");
                chind++;
            }
            LogDirectional(source, bhk, Level, hexByteOutput.ToString());
        }
        catch (Exception e)
        {
            LogException(e);
        }
    }

    public static void LogDirectional(Loggable source, LogCategory bhk, LogLevel Level, string s)
    {
        if (bhk == LogCategory.None) return;
        // The 4-character tags keep IN and OUT text aligned; any category other than In or None is
        // tagged OUT.
        WriteMessage(source, Level, ((bhk == LogCategory.In) ? "IN  " : "OUT ") + s);
    }

    public static void LogMessage(Loggable source, LogLevel Level, string s)
    {
        WriteMessage(source, Level, s);
    }

    private static void WriteMessage(Loggable source, LogLevel Level, string s)
    {
        try
        {
            if (!IsEnabled(source, Level)) return;
            lock (typeof(Logger))
            {
                if (IsFileLevel(source, Level))
                {
                    // Each line holds the time, a description of the source and the text.
                    s_wr.WriteLine("{0:HH:mm:ss} ({1}) {2}", DateTime.Now, DicomUtilities.DescribeLoggable(source), s);
                    if (Level == LogLevel.L_ERROR)
                    {
                        // Errors are flushed at once rather than waiting for the timer; this call
                        // may also trigger a rollover.
                        FlushTimerTick(null);
                    }
                }
            }
            // Event forwarding is checked separately from the file level and happens outside the
            // lock, so a message can go to either target, both or neither.
            if (DicomGlobal.IsEventLogLevel(Level))
            {
                DicomGlobal.RaiseLogEvent((int)Level, DicomUtilities.DescribeLoggable(source), s);
            }
        }
        catch (Exception e)
        {
            // LogException writes through this method again, so without the flag a persistent
            // write failure would recurse without end.
            if (inWriteFailure) return;
            inWriteFailure = true;
            try
            {
                LogException(e);
            }
            finally
            {
                inWriteFailure = false;
            }
        }
    }

    private static bool IsFileLevel(Loggable source, LogLevel Level)
    {
        LogLevel result;
        // A source's own FileLogLevel replaces the global mask. The test is a bitwise AND, so any
        // shared bit enables the message, but only while a writer is open.
        if (source != null)
            result = source.FileLogLevel;
        else
            result = currentLevel;
        if ((Level & result) > 0)
        {
            return s_wr != null;
        }
        else
        {
            return false;
        }
    }

    private static bool IsEnabled(Loggable source, LogLevel Level)
    {
        if (IsFileLevel(source, Level)) return true;
        return DicomGlobal.IsEventLogLevel(Level);
    }

    internal static bool IsLevelEnabled(LogLevel Level)
    {
        return IsEnabled(null, Level);
    }

    public static void LogFormattedInt(Loggable source, LogCategory inout, LogLevel level, string s, int result)
    {
        // The enablement check comes before string.Format, so disabled levels skip the formatting
        // cost; the same pattern is used by the three overloads below.
        if (!IsEnabled(source, level)) return;
        if (inout == LogCategory.None) return;
        LogDirectional(source, inout, level, string.Format(s, result));
    }

    public static void LogFormattedString(Loggable source, LogCategory inout, LogLevel level, string s, string value)
    {
        if (!IsEnabled(source, level)) return;
        if (inout == LogCategory.None) return;
        LogDirectional(source, inout, level, string.Format(s, value));
    }

    public static void LogFormattedTwoInts(Loggable source, LogCategory inout, LogLevel Level, string s, int s1, int s2)
    {
        if (!IsEnabled(source, Level)) return;
        if (inout == LogCategory.None) return;
        LogDirectional(source, inout, Level, string.Format(s, s1, s2));
    }

    public static void LogFormattedThreeInts(Loggable source, LogCategory inout, LogLevel Level, string s, int s1, int s2, int s3)
    {
        if (!IsEnabled(source, Level)) return;
        if (inout == LogCategory.None) return;
        LogDirectional(source, inout, Level, string.Format(s, s1, s2, s3));
    }

    /// <summary>
    /// Flushes the log every second, called by the timer;
    /// starts a continuation log when the log period has elapsed
    /// </summary>
    /// <param name="stateInfo"></param>
    internal static void FlushTimerTick(object stateInfo)
    {
        // Both timer ticks and error flushes take this lock, so flushing never overlaps a write or
        // a restart.
        lock (typeof(Logger))
        {
            if (s_wr == null) return;
            if (currentLogTimerPeriod != 0)
            {
                // Rollover happens when the minute count crosses a multiple of the period, not a
                // full period after the start. For example, with a period of 60, a start at minute
                // 125 gives block 2, and minute 180 gives block 3, triggering a new file after 55
                // minutes.
                if ((periodStart / currentLogTimerPeriod) != (DicomUtilities.MinutesSince2000() / currentLogTimerPeriod))
                {
                    s_wr.WriteLine("Log continues .......");
                    // The old file gets a closing marker, then a forced restart closes it and
                    // opens a new file. If opening fails the writer stays null, hence the recheck.
                    StartLogging(logPath, logLevel, currentLogTimerPeriod, true);
                    if (s_wr == null) return;
                    s_wr.WriteLine("Continuation Log .......");
                }
            }
            s_wr.Flush();
        }
    }

    /// <summary>
    /// Dumps exception to log.
    /// </summary>
    /// <param name="e"></param>
    private static void LogException(Exception e)
    {
        // A DicomException carries the codec it came from, so the error is filtered by that
        // codec's file level; other exceptions fall back to the global level.
        DicomCodec l = null;
        DicomException dicomException = e as DicomException;
        if (dicomException != null)
        {
            l = dicomException.logSource;
        }
        WriteMessage(l, LogLevel.L_ERROR, "Error Location 3: " + e.Message);
    }

    internal static void LogNote(string s)
    {
    }

    /// <summary>
    /// Selects which sequence line LogElement writes: start, separator or end.
    /// </summary>
    internal enum ElementDetail
    {
        Basic = 0,
        Extended = 1,
        Full = 2
    }
}
