/*
 * Writes the library's diagnostic log: a single static logger that opens a timestamped file or a
 * caller-supplied stream, writes a block of environment details, then appends timestamped entries
 * whose level bits match the active log level. Every entry goes through WriteEntry, which writes
 * to the file when file logging matches, raises the global log event when that level is enabled,
 * and otherwise keeps errors until a log is opened. A one-second timer calls FlushLog, which also
 * rolls over to a new file when the tick count crosses an interval boundary. Writer state is
 * guarded by a lock on typeof(LogWriter), and StartLog, StopLog and FlushLog re-enter it through
 * each other.
 */
using WelroVo;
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
using System.Windows.Forms;

internal class LogWriter
{
	/// <summary>
	/// Built by the static initializer, so its constructor runs once per AppDomain; it only holds
	/// the writer behind the static Writer property.
	/// </summary>
	private static readonly LogWriter instance = new LogWriter();

	private StreamWriter writer;

	private static readonly List<string> storedErrors = new List<string>();

	/// <summary>
	/// Collects each value passed to LogStartupValue, so callers can read those lines back without
	/// parsing the log.
	/// </summary>
	internal static List<string> startupLines = new List<string>();

	/// <summary>
	/// Tick count when the current log was started; FlushLog divides it and the current count by
	/// rolloverInterval to detect rollover.
	/// </summary>
	private static int logStartTicks;

	private static int rolloverInterval;

	private static string logDirectory = "";

	private static System.Threading.Timer flushTimer;

	private static WelroVo.Enums.LogLevel requestedLevel;

	private static WelroVo.Enums.LogLevel fileLogLevel;

	internal static bool startedFromConfig = false;

	/// <summary>
	/// Becomes true once a log is started while startedFromConfig is set, and is never cleared
	/// here; after that, non-forced StartLog and non-silent StopLog calls are refused unless
	/// startedFromConfig is set.
	/// </summary>
	private static bool configLogActive;

	private static string timeFormat;

	private static string timeStamp;

	internal LogWriter()
	{
		// Closes the log silently on process exit, so the config guard in StopLog is bypassed.
		AppDomain.CurrentDomain.ProcessExit += (sender, args) => StopLog(true);
	}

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

	internal static WelroVo.Enums.LogLevel GetLevel()
	{
		return fileLogLevel;
	}

	private static void SetLevel(WelroVo.Enums.LogLevel level)
	{
		fileLogLevel = level;
	}

	/// <summary>
	/// silent both skips the config guard and suppresses its warning; the exit handlers and a
	/// forced StartLog pass true.
	/// </summary>
	internal static void StopLog(bool silent)
	{
		if (configLogActive && !startedFromConfig && !silent)
		{
			LogMessage(null, WelroVo.Enums.LogLevel.L_WARN, "Log NOT stopped - cannot stop a log started from Config file");
			return;
		}
		lock (typeof(LogWriter))
		{
			// Closing also disposes the flush timer, so the timer only lives alongside an open
			// writer.
			if (Writer != null && Writer.BaseStream.CanWrite)
			{
				Writer.Close();
				Writer = null;
				if (flushTimer != null)
				{
					flushTimer.Dispose();
					flushTimer = null;
				}
			}
		}
	}

	/// <summary>
	/// Writes three error entries per exception, then recurses into flattened aggregate children,
	/// loader exceptions and the inner exception; each inner level adds one '&gt;' to the prefix,
	/// so a second-level inner shows as "&gt;&gt;prefix".
	/// </summary>
	internal static void LogException(Loggable source, Exception exception, string prefix)
	{
		LogMessage(source, WelroVo.Enums.LogLevel.L_ERROR, prefix + " : " + exception.Message);
		LogMessage(source, WelroVo.Enums.LogLevel.L_ERROR, exception.StackTrace);
		LogMessage(source, WelroVo.Enums.LogLevel.L_ERROR, exception.ToString());
		if (exception is AggregateException)
		{
			foreach (Exception inner in (exception as AggregateException).Flatten().InnerExceptions)
			{
				LogException(source, inner, "AggregateException");
			}
		}
		if (exception is ReflectionTypeLoadException)
		{
			Exception[] loaderExceptions = (exception as ReflectionTypeLoadException).LoaderExceptions;
			for (int i = 0; i < loaderExceptions.Length; i++)
			{
				LogException(source, loaderExceptions[i], "LoaderException");
			}
		}
		if (exception.InnerException != null)
		{
			LogException(source, exception.InnerException, ">" + prefix);
		}
	}

	/// <summary>
	/// Pads the name with spaces and cuts it to 18 characters so the values line up; "Mode" becomes
	/// "Mode" plus 14 spaces, and a longer name such as "Local system information: " is cut to
	/// "Local system infor".
	/// </summary>
	internal static void WriteField(string name, string value)
	{
		if (Writer != null)
		{
			Writer.WriteLine((name + "                    ").Substring(0, 18) + ": " + value);
		}
	}

	internal static void WriteLine2(string line)
	{
		if (Writer != null)
		{
			Writer.WriteLine(line);
		}
	}

	/// <summary>
	/// When the requested directory can't be created for lack of rights, the working directory is
	/// used instead, and the ref argument reports the change to the caller.
	/// </summary>
	private static void EnsureDirectory(ref string directory)
	{
		try
		{
			Directory.CreateDirectory(directory);
		}
		catch (UnauthorizedAccessException)
		{
			directory = Environment.CurrentDirectory + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(directory);
		}
	}

	/// <summary>
	/// Same fallback as EnsureDirectory: on an access error the file keeps its name but moves to
	/// the working directory, and fileName is updated so the recorded path matches.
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
	/// directory null with stream null turns file logging off; directory "" picks a platform
	/// default; force overrides the config guard and is passed to StopLog as its silent flag. The
	/// header block is written only when a new file or stream is opened.
	/// </summary>
	internal static void StartLog(string directory, Stream stream, WelroVo.Enums.LogLevel level, int interval, bool force)
	{
		try
		{
			if (configLogActive && !startedFromConfig && !force)
			{
				LogMessage(null, WelroVo.Enums.LogLevel.L_WARN, "Logging NOT changed - cannot change a log started from Config file");
				return;
			}
			if (startedFromConfig)
			{
				configLogActive = true;
			}
			rolloverInterval = interval;
			logStartTicks = ArrayFactory.GetTickCount();
			logDirectory = directory;
			requestedLevel = level;
			// Read again on every start, so a changed LogFileTimeFormat setting takes effect at
			// the next start or rollover.
			timeFormat = DicomGlobal.GetRegString("LogFileTimeFormat", "HH:mm:ss");
			lock (typeof(LogWriter))
			{
				SetLevel(level);
				if (stream == null && directory == null)
				{
					// Only flushed and detached here, which stops file output while the requested
					// level is still recorded.
					if (Writer != null)
					{
						Writer.Flush();
					}
					Writer = null;
					return;
				}
				StopLog(force);
				if (directory != null)
				{
					if (directory != "")
					{
						EnsureDirectory(ref directory);
					}
					string separator = new string(Path.DirectorySeparatorChar, 1);
					if (directory == "")
					{
						string defaultDirectory;
						if (DicomGlobal.platform == Platform2.Linux)
						{
							defaultDirectory = Environment.CurrentDirectory;
						}
						else
						{
							defaultDirectory = "C:\\";
						}
						directory = defaultDirectory;
					}
					if (!directory.EndsWith(separator))
					{
						directory += separator;
					}
					int index = 0;
					string fileName;
					// DateTime.Now is read again on each pass, and index grows until the name is
					// unused, giving names like D.O.Net.yyyyMMdd.HHmmss.fffff.0.log, then .1.log
					// for a clash.
					do
					{
						fileName = directory + "D.O.Net." + DateTime.Now.ToString("yyyyMMdd.HHmmss.fffff") + "." + index + ".log";
						index++;
					}
					while (File.Exists(fileName));
					OpenLogFile(ref fileName);
					DicomGlobal.currentLogFileName = fileName;
				}
				// A supplied stream becomes the writer, replacing any file writer opened just
				// above.
				if (stream != null)
				{
					Writer = new StreamWriter(stream);
				}
				Writer.WriteLine("WelroVo.NET");
				WriteField("Full Version ", Assembly.GetExecutingAssembly().ToString());
				WriteField("Assembly Version", DicomGlobal.AssemblyVersion);
				WriteField("File Version", DicomGlobal.FileVersion);
				WriteField("DLL directory", DicomGlobal.AssemblyDirectory);
				// Written only when a Windows identity is returned; admin status comes from a flag
				// held elsewhere.
				if (WindowsIdentity.GetCurrent() != null)
				{
					WriteField("Effective User", WindowsIdentity.GetCurrent().Name);
					WriteField("Has admin rights", DicomGlobal.isAdministrator.ToString());
				}
				if (IsRunningInVm())
				{
					WriteField("Running on VM", "True");
				}
				try
				{
					// Lists every IPv4 and IPv6 address of the host; any failure to resolve the
					// name is logged as one "Unobtainable" line instead.
					IPAddress[] addressList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
					for (int i = 0; i < addressList.Length; i++)
					{
						IPAddress address = addressList[i];
						if (address.AddressFamily == AddressFamily.InterNetwork || address.AddressFamily == AddressFamily.InterNetworkV6)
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
				// Pointer size in bits, so a 64-bit process shows "64 Bit".
				WriteField("Mode", IntPtr.Size * 8 + " Bit");
				WriteField("LogLevel", "0x" + level.ToString("X"));
				WriteField("Language", DicomException.GetResourceMessage(0));
				WriteField("Processors", Environment.ProcessorCount.ToString());
				WriteField("ThreadCount", DicomGlobal.ThreadCount.ToString());
				WriteField("DicomImage", "included");
				WriteField("DicomViewer", "included");
				WriteField("Licensing Scheme:", "In-house/CD");
				foreach (KeyValuePair<string, string> entry in DicomGlobal.regStrings)
				{
					WriteField("REG String", entry.Key + " = " + entry.Value);
				}
				foreach (KeyValuePair<string, int> entry in DicomGlobal.regWords)
				{
					WriteField("REG Word", entry.Key + " = " + entry.Value);
				}
				WriteField("Date", DateTime.Now.Date.ToShortDateString());
				// Fires first after one second and then every second; StopLog disposes it, and
				// each start creates a new one.
				flushTimer = new System.Threading.Timer(state => FlushLog(), null, 1000, 1000);
				Writer.Flush();
				// Added on each start that reaches this point; StopLog(true) tolerates a writer
				// that is already closed.
				Application.ApplicationExit += (sender, args) => StopLog(true);
				// Errors stored by WriteEntry while no output took them are replayed here between
				// markers, then cleared so they appear only once.
				if (storedErrors.Count > 0)
				{
					WriteLine2("===Stored Errors===");
					foreach (string line in storedErrors)
					{
						WriteLine2(line);
					}
					storedErrors.Clear();
					WriteLine2("===Stored Errors End===");
				}
			}
		}
		catch
		{
			// Any exception during a start ends up here and is written as a single field, which
			// only reaches output if a writer is already open.
			WriteField("Local system information: ", "Unobtainable");
		}
	}

	/// <summary>
	/// Matches the fixed names case-sensitively against WMI manufacturer and model on Windows, or
	/// against the output of each hardware tool on Linux; other platforms and any exception give
	/// false.
	/// </summary>
	internal static bool IsRunningInVm()
	{
		string[] vmNames = new string[]
		{
			"VirtualBox",
			"Oracle",
			"VMware",
			"QEMU",
			"VBOX",
			"Parallels"
		};
		try
		{
			Platform2 platform = DicomGlobal.platform;
			if (platform == Platform2.Windows)
			{
				using (ManagementObjectCollection results = new ManagementObjectSearcher("Select * from Win32_ComputerSystem").Get())
				{
					foreach (ManagementBaseObject item in results)
					{
						string manufacturer = item["Manufacturer"].ToString();
						string model = item["Model"].ToString();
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
			else if (platform == Platform2.Linux)
			{
				foreach (string toolPath in MachineIdentity.HardwareToolPaths)
				{
					string output = MachineIdentity.RunCommand(toolPath, "");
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

	public static void LogAttribute(DicomAttribute attribute, DicomElementCodec codec, Alignment2 direction, LogWriter.LogDetail detail)
	{
		// Left is treated as incoming and any other direction as outgoing; only Left and Center go
		// on to produce output.
		WelroVo.Enums.LogLevel logLevel = direction == Alignment2.Left ? WelroVo.Enums.LogLevel.L_ELEMENTSIN : WelroVo.Enums.LogLevel.L_ELEMENTSOUT;
		if (!ShouldLog(codec, logLevel))
		{
			return;
		}
		try
		{
			if (codec == null)
			{
				return;
			}
			if (direction != Alignment2.Left && direction != Alignment2.Center)
			{
				return;
			}
			bool traced = (logLevel.HasFlag(WelroVo.Enums.LogLevel.L_ELEMENTSIN) && direction == Alignment2.Left)
				|| (logLevel.HasFlag(WelroVo.Enums.LogLevel.L_ELEMENTSOUT) && direction == Alignment2.Center);
			if (!traced)
			{
				return;
			}
			// One '>' per nesting depth of the codec, so an element at depth 2 starts ">>"
			// followed by its tags and VR.
			string text = new string('>', codec.Depth) + attribute.Tags + " " + attribute.VR + " : ";
			// When ValueRepresentation equals 21329 the text describes a sequence by detail level;
			// any other element prints its log-safe value.
			if (attribute.ValueRepresentation == 21329)
			{
				if (detail == LogWriter.LogDetail.Brief)
				{
					if (direction == Alignment2.Left)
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
				}
				else if (detail == LogWriter.LogDetail.Standard)
				{
					text += "--------------";
				}
				else if (detail == LogWriter.LogDetail.Extended)
				{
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
				}
			}
			else
			{
				text += attribute.GetLogSafeString();
			}
			LogDirection(codec, direction, logLevel, text);
		}
		catch (Exception ex)
		{
			LogError(ex);
		}
	}

	/// <summary>
	/// The header goes out first; the text then follows as 4-digit hex UTF-16 code units, eight per
	/// line, so "AB" gives "0041 0042 " and a 20-character text gives lines of 8, 8 and 4 units.
	/// </summary>
	public static void LogText(Loggable source, Alignment2 direction, WelroVo.Enums.LogLevel level, string header, string text)
	{
		if (!ShouldLog(source, level))
		{
			return;
		}
		try
		{
			LogDirection(source, direction, level, header);
			if (text == null || text.Length == 0)
			{
				LogDirection(source, direction, level, "No Data");
				return;
			}
			if (direction == Alignment2.Right)
			{
				return;
			}
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.EnsureCapacity(64);
			char[] array = text.ToCharArray();
			int num = 0;
			while (num < array.Length)
			{
				if (num % 8 == 0)
				{
					if (num > 0)
					{
						LogDirection(source, direction, level, stringBuilder.ToString());
					}
					stringBuilder.Length = 0;
				}
				stringBuilder.Append(Convert.ToUInt16(array[num]).ToString("X4")).Append(" ");
				num++;
			}
			LogDirection(source, direction, level, stringBuilder.ToString());
		}
		catch (Exception ex)
		{
			LogError(ex);
		}
	}

	/// <summary>
	/// Prints length bytes as 2-digit hex, sixteen per line, each line starting with the header;
	/// length 20 gives one line of 16 and one of 4. The loop is bounded by length rather than
	/// data.Length, and any exception goes to LogError.
	/// </summary>
	public static void LogBytes(Loggable source, Alignment2 direction, WelroVo.Enums.LogLevel level, string header, byte[] data, uint length)
	{
		if (!ShouldLog(source, level))
		{
			return;
		}
		try
		{
			if (data == null || data.Length == 0)
			{
				LogDirection(source, direction, level, header + " No Data");
				return;
			}
			if (direction == Alignment2.Right)
			{
				return;
			}
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.EnsureCapacity(64);
			int num = 0;
			while (num < length)
			{
				if (num % 16 == 0)
				{
					if (num > 0)
					{
						LogDirection(source, direction, level, stringBuilder.ToString());
					}
					stringBuilder.Length = 0;
					stringBuilder.Append(header);
				}
				stringBuilder.Append(data[num].ToString("X2")).Append(" ");
				num++;
			}
			LogDirection(source, direction, level, stringBuilder.ToString());
		}
		catch (Exception ex)
		{
			LogError(ex);
		}
	}

	/// <summary>
	/// Active only when the LogMachineIDInfo registry word is 1 or more; the text is "name =
	/// value", or just name when value is null or empty.
	/// </summary>
	internal static void LogStartupValue(string name, string value = "")
	{
		if (DicomGlobal.GetRegWord("LogMachineIDInfo", 0) < 1)
		{
			return;
		}
		string text = name + (string.IsNullOrEmpty(value) ? string.Empty : (" = " + value));
		LogMessage(null, WelroVo.Enums.LogLevel.L_LOG, text);
		startupLines.Add(text);
	}

	/// <summary>
	/// Right suppresses the entry; Left is tagged "IN  " and every other direction "OUT ".
	/// </summary>
	public static void LogDirection(Loggable source, Alignment2 direction, WelroVo.Enums.LogLevel level, string message)
	{
		if (direction == Alignment2.Right)
		{
			return;
		}
		WriteEntry(source, level, ((direction == Alignment2.Left) ? "IN  " : "OUT ") + message);
	}

	public static void LogMessage(Loggable source, WelroVo.Enums.LogLevel level, string message)
	{
		WriteEntry(source, level, message);
	}

	/// <summary>
	/// File output and the event are decided separately: the file line needs IsFileLogEnabled, and
	/// the event needs the global level. When neither is enabled, errors are kept in storedErrors;
	/// any failure goes to the Windows event log.
	/// </summary>
	private static void WriteEntry(Loggable source, WelroVo.Enums.LogLevel level, string message)
	{
		try
		{
			if (ShouldLog(source, level))
			{
				lock (typeof(LogWriter))
				{
					if (IsFileLogEnabled(source, level))
					{
						try
						{
							timeStamp = DateTime.Now.ToString(timeFormat);
						}
						catch (FormatException ex)
						{
							// An invalid time format from the registry does not stop logging; the
							// format and the error text stand in for the time.
							timeStamp = string.Format("'{0}': {1}", timeFormat, ex.Message);
						}
						Writer.WriteLine(string.Format("{0} ({1}) {2}", timeStamp, ArrayFactory.GetSourceName(source), message));
						// Levels present in the flush mask are pushed to disk at once instead of
						// waiting for the timer.
						if (DicomGlobal.FlushLevel.HasFlag(level))
						{
							FlushLog();
						}
					}
				}
				if (DicomGlobal.IsLogLevelEnabled(level))
				{
					DicomGlobal.RaiseLogEvent((int)level, ArrayFactory.GetSourceName(source), message);
				}
			}
			else if (level == WelroVo.Enums.LogLevel.L_ERROR)
			{
				// Stored with a fixed HH:mm:ss time, since timeFormat may not have been read
				// before any log starts.
				lock (storedErrors)
				{
					storedErrors.Add(string.Format("{0:HH:mm:ss} ({1}) {2}", DateTime.Now, ArrayFactory.GetSourceName(source), message));
				}
			}
		}
		catch (Exception ex)
		{
			WriteEventLog(ex + " : " + message);
		}
	}

	/// <summary>
	/// Last fallback for failures in WriteEntry; creating the source can fail without the needed
	/// rights, and every exception is ignored so logging never throws.
	/// </summary>
	private static void WriteEventLog(string message)
	{
		string text = "WelroVo.NET";
		try
		{
			if (!EventLog.SourceExists(text))
			{
				EventLog.CreateEventSource(text, "Application");
			}
			EventLog.WriteEntry(text, message, EventLogEntryType.Error);
		}
		catch (Exception)
		{
		}
	}

	private static bool IsFileLogEnabled(Loggable source, WelroVo.Enums.LogLevel level)
	{
		// A source's own FileLogLevel overrides the global level; the bitwise AND means any shared
		// bit enables the entry, and an open writer is also required.
		return (((source == null) ? GetLevel() : source.FileLogLevel) & level) > 0 && Writer != null;
	}

	/// <summary>
	/// True when the file or the event subscribers would take the entry; callers test it before
	/// building text so unused messages cost little.
	/// </summary>
	private static bool ShouldLog(Loggable source, WelroVo.Enums.LogLevel level)
	{
		if (IsFileLogEnabled(source, level))
		{
			return true;
		}
		return DicomGlobal.IsLogLevelEnabled(level);
	}

	internal static bool IsEnabled(WelroVo.Enums.LogLevel level)
	{
		return ShouldLog(null, level);
	}

	/// <summary>
	/// These format helpers check the level and direction before calling string.Format, so
	/// formatting runs only when some output will take the entry.
	/// </summary>
	public static void LogFormat(Loggable source, Alignment2 direction, WelroVo.Enums.LogLevel level, string format, int value)
	{
		if (!ShouldLog(source, level))
		{
			return;
		}
		if (direction == Alignment2.Right)
		{
			return;
		}
		LogDirection(source, direction, level, string.Format(format, value));
	}

	public static void LogFormatText(Loggable source, Alignment2 direction, WelroVo.Enums.LogLevel level, string format, string value)
	{
		if (!ShouldLog(source, level))
		{
			return;
		}
		if (direction == Alignment2.Right)
		{
			return;
		}
		LogDirection(source, direction, level, string.Format(format, value));
	}

	public static void LogFormatPair(Loggable source, Alignment2 direction, WelroVo.Enums.LogLevel level, string format, int value1, int value2)
	{
		if (!ShouldLog(source, level))
		{
			return;
		}
		if (direction == Alignment2.Right)
		{
			return;
		}
		LogDirection(source, direction, level, string.Format(format, value1, value2));
	}

	public static void LogFormatTriple(Loggable source, Alignment2 direction, WelroVo.Enums.LogLevel level, string format, int value1, int value2, int value3)
	{
		if (!ShouldLog(source, level))
		{
			return;
		}
		if (direction == Alignment2.Right)
		{
			return;
		}
		LogDirection(source, direction, level, string.Format(format, value1, value2, value3));
	}

	internal static void FlushLog()
	{
		lock (typeof(LogWriter))
		{
			if (Writer != null)
			{
				// Rolls over when the interval bucket of the start ticks differs from the current
				// one; with interval 1000, start 2500 (bucket 2) and now 3100 (bucket 3), a new
				// file is started. Interval 0 disables rollover.
				if (rolloverInterval != 0 && logStartTicks / rolloverInterval != ArrayFactory.GetTickCount() / rolloverInterval)
				{
					Writer.WriteLine("Log continues .......");
					// Re-enters the lock already held, which Monitor allows; the forced start
					// closes the old file and opens a new one, so the continuation note lands in
					// the new file.
					StartLog(logDirectory, null, requestedLevel, rolloverInterval, true);
					Writer?.WriteLine("Continuation Log .......");
				}
				Writer?.Flush();
			}
		}
	}

	/// <summary>
	/// Uses the codec carried by a DicomException as the source, so that codec's own file level
	/// decides whether the error is written.
	/// </summary>
	private static void LogError(Exception exception)
	{
		DicomElementCodec source = null;
		if (exception is DicomException)
		{
			source = (exception as DicomException).Source;
		}
		WriteEntry(source, WelroVo.Enums.LogLevel.L_ERROR, "Error Location 3: " + exception.Message);
	}

	internal static void LogNote(string message)
	{
	}

	/// <summary>
	/// Chooses the text LogAttribute writes for a sequence element: start details, a separator
	/// line, or end details with the item count.
	/// </summary>
	internal enum LogDetail
	{
		Brief,
		Standard,
		Extended
	}
}
