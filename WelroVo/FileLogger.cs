/*
 * Writes a diagnostic log for the library to a timestamped file or a caller-supplied stream, and
 * can raise each message as a log event through DicomGlobal. StartLog opens the output and writes
 * a header of machine and configuration details. It then starts a one-second timer whose RollLog
 * callback flushes the writer and, when the time bucket changes, reopens a fresh file through
 * StartLog again. Every message passes through WriteLog, which holds a lock on the FileLogger type
 * while it writes. Errors that arrive while nothing would record them are buffered and written out
 * at the next StartLog.
 */
using LogLevel = WelroVo.Enums.LogLevel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Reflection;
using System.Threading;
using WelroVo;
using WelroVo.Internal;

internal class FileLogger
{
	/// <summary>
	/// Fires Refresh every second while a log is open; it is disposed by SetEnabled and recreated
	/// by StartLog, so each reopen has exactly one live timer.
	/// </summary>
	Timer Timer;
	/// <summary>
	/// Value of MinutesSince2000 when the log was opened; RollLog divides it and the current value
	/// by MaxSecs to detect a new time bucket.
	/// </summary>
	int StartTicks;
	int MaxSecs;
	/// <summary>
	/// Level kept so that RollLog can restart the log with the same settings.
	/// </summary>
	WelroVo.Enums.LogLevel _Level;
	bool _Enable;
	bool _Initialized;
	string FileTimeFormat;
	/// <summary>
	/// Scratch holder for the formatted timestamp of the line being written; only touched under the
	/// type lock in WriteLog.
	/// </summary>
	string Append;
	private StreamWriter _Stream;
	WelroVo.Enums.LogLevel LLevel;
	string Suffix;
	/// <summary>
	/// L_ERROR messages recorded while no file or event listener wants them; StartLog writes and
	/// clears them once a log opens.
	/// </summary>
	private readonly List<string> SavedErrors = new List<string>();
	/// <summary>
	/// Text of each setting passed to LogSetting, kept whether or not it reached the file.
	/// </summary>
	internal readonly List<string> loggedMessages = new List<string>();
	string FullLogFilename = "";

	internal bool IsEnabled
	{
		get { return _Enable; }
		set { _Enable = value; }
	}

	private StreamWriter Stream
	{
		get { return _Stream; }
		set { _Stream = value; }
	}

	internal WelroVo.Enums.LogLevel Level
	{
		get { return LLevel; }
		private set { LLevel = value; }
	}

	internal FileLogger()
	{
		// Closes the writer when the process exits, so buffered lines are flushed to disk.
		AppDomain.CurrentDomain.ProcessExit += MyLogDisposer;
	}

	internal void SetEnabled(bool allowNoWarning)
	{
		// A log counted as initialized but not enabled cannot be stopped unless the caller passes
		// allowNoWarning; it then only warns.
		if (_Initialized && !IsEnabled && !allowNoWarning)
		{
			LogMessage(null, WelroVo.Enums.LogLevel.L_WARN, "Log NOT stopped - cannot stop a log started from Config file");
			return;
		}

		lock (typeof(FileLogger))
		{
			// The timer is disposed only together with a writable stream, so closing an already
			// closed log leaves any timer untouched.
			if (Stream != null && Stream.BaseStream.CanWrite)
			{
				Stream.Close();
				Stream = null;
				if (Timer != null)
				{
					Timer.Dispose();
					Timer = null;
				}
			}
		}
	}

	/// <summary>
	/// Logs the message, stack trace and full text, then recurses into flattened aggregate inners,
	/// type-loader exceptions and the inner exception; each inner level adds one more '&gt;' before
	/// mess, so depth shows as "&gt;&gt;StartLog" and so on.
	/// </summary>
	internal void LogException(ILoggable caller, Exception e, string mess)
	{
		LogMessage(caller, WelroVo.Enums.LogLevel.L_ERROR, mess + " : " + e.Message);
		LogMessage(caller, WelroVo.Enums.LogLevel.L_ERROR, e.StackTrace);
		LogMessage(caller, WelroVo.Enums.LogLevel.L_ERROR, e.ToString());

		if (e is AggregateException)
		{
			foreach (var ex in (e as AggregateException).Flatten().InnerExceptions)
			{
				LogException(caller, ex, "AggregateException");
			}
		}

		if (e is ReflectionTypeLoadException)
		{
			var loaderExceptions = (e as ReflectionTypeLoadException).LoaderExceptions;
			foreach (var ex in loaderExceptions)
			{
				LogException(caller, ex, "LoaderException");
			}
		}

		if (e.InnerException != null)
			LogException(caller, e.InnerException, ">" + mess);
	}

	internal void WriteEntry(string name, string value)
	{
		Stream?.WriteLine(name + ": " + value);
	}

	private void WriteRaw(string text)
	{
		Stream?.WriteLine(text);
	}

	/// <summary>
	/// On access denial the folder falls back to the current directory; the ref parameter hands the
	/// new path back to StartLog.
	/// </summary>
	private void EnsureFolder(ref string folder)
	{
		try
		{
			Directory.CreateDirectory(folder);
		}
		catch (UnauthorizedAccessException)
		{
			folder = Environment.CurrentDirectory + Path.DirectorySeparatorChar.ToString();
			Directory.CreateDirectory(folder);
		}
	}

	/// <summary>
	/// On access denial the same file name is opened in the current directory, and the changed path
	/// is returned through the ref parameter.
	/// </summary>
	private void OpenFile(ref string fileName)
	{
		try
		{
			Stream = new StreamWriter(fileName);
		}
		catch (UnauthorizedAccessException)
		{
			fileName = Path.Combine(Environment.CurrentDirectory, Path.GetFileName(fileName));
			Stream = new StreamWriter(fileName);
		}
	}

	/// <summary>
	/// A null name and null stream only flush and detach the writer; a name opens a new file in
	/// that folder, with "" resolving to a default folder; a stream is wrapped directly. The same
	/// guard as SetEnabled blocks changes unless allowNoWarning is set.
	/// </summary>
	internal void StartLog(string name, Stream stream, WelroVo.Enums.LogLevel lev, int secs, bool allowNoWarning, string suffix)
	{
		try
		{
			if (_Initialized && !IsEnabled && !allowNoWarning)
			{
				LogMessage(null, WelroVo.Enums.LogLevel.L_WARN, "Logging NOT changed - cannot change a log started from Config file");
				return;
			}

			if (IsEnabled)
				_Initialized = true;

			// Stored before taking the lock because the timer callback reads these values to
			// restart the log.
			MaxSecs = secs; // So timer can see from asynch
			StartTicks = DicomHelpers.MinutesSince2000();
			FullLogFilename = name; // So timer can see this
			_Level = lev;
			FileTimeFormat = DicomGlobal.GetRegString("LogFileTimeFormat", "HH:mm:ss");

			lock (typeof(FileLogger))
			{
				Level = lev;

				if (stream == null && name == null)
				{
					if (Stream != null)
						Stream.Flush();
					Stream = null;
					return;
				}

				// Closes any current writer and timer before the new output is opened.
				SetEnabled(allowNoWarning);

				if (name != null)
				{
					if (name == "")
					{
						if (DicomGlobal.MultimediaTimer == Corner.West)
							name = Environment.CurrentDirectory;
						else
							name = "C:\\";
					}

					EnsureFolder(ref name);
					string separator = new string(Path.DirectorySeparatorChar, 1);

					if (!name.EndsWith(separator))
						name += separator;

					// Adds a counter until the name is unused, e.g. name "C:\logs\" and suffix "A"
					// give C:\logs\DO.Net_A.20240101.120000.00000.0.log, then .1.log if that
					// exists; the time is re-read on each pass.
					int counter = 0;
					string fileName;
					do
					{
						fileName = string.Format("{0}DO.Net_{1}.{2:yyyyMMdd.HHmmss.fffff}.{3}.log", name, suffix, DateTime.Now, counter);
						counter++;
					} while (File.Exists(fileName));

					OpenFile(ref fileName);
					Suffix = suffix;
					// The final path, after any fallback in OpenFile, is published through
					// DicomGlobal.ProductName2.
					DicomGlobal.ProductName2 = fileName;
				}

				if (stream != null)
					Stream = new StreamWriter(stream);

				WriteEntry("Product", "WelroVo.NET");
				WriteEntry("Full Version ", Assembly.GetExecutingAssembly().ToString());
				WriteEntry("Assembly Version", DicomGlobal.AssemblyVersion);
				WriteEntry("File Version", DicomGlobal.FileVersion);
				WriteEntry("DLL directory", DicomGlobal.AssemblyDirectory);

				if (WindowsIdentity.GetCurrent() != null)
				{
					WriteEntry("Effective User", WindowsIdentity.GetCurrent().Name);
					WriteEntry("Has admin rights", DicomGlobal.IsRunningAsAdministrator.ToString());
				}

				if (IsRunningInVm())
					WriteEntry("Running on VM", "True");

				try
				{
					var host = Dns.GetHostEntry(Dns.GetHostName());
					foreach (var ipAddress in host.AddressList)
					{
						if (ipAddress.AddressFamily == AddressFamily.InterNetwork || ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
						{
							WriteEntry("Local IP: ", ipAddress.ToString());
						}
					}
				}
				catch (Exception)
				{
					WriteEntry("Local IP: ", "Unobtainable");
				}

				WriteEntry("Architecture", Environment.OSVersion.Version.ToString());
				// IntPtr.Size is 8 in a 64-bit process, giving "64 Bit", and 4 in a 32-bit one,
				// giving "32 Bit".
				WriteEntry("Mode", (8*IntPtr.Size) + " Bit");
				// The level is written as its hex flag value, e.g. a level of 3 gives
				// "0x00000003".
				WriteEntry("LogLevel", "0x" + lev.ToString("X"));
				WriteEntry("Language", DicomException.LookupMessage(0));
				WriteEntry("Processors", Environment.ProcessorCount.ToString());
				WriteEntry("ThreadCount", DicomGlobal.ThreadCount.ToString());
				WriteEntry("DicomImage", "included");
				WriteEntry("DicomViewer", "included");

				foreach (var setting in DicomGlobal.StringCache)
				{
					var reg = setting;
					WriteEntry("REG String", reg.Key + " = " + reg.Value);
				}

				foreach (var setting in DicomGlobal.NameIndex)
				{
					var reg = setting;
					WriteEntry("REG Word", reg.Key + " = " + reg.Value.ToString());
				}

				WriteEntry("Date", DateTime.Now.Date.ToShortDateString());

				Timer = new Timer(Refresh, null, 1000, 1000);
				Stream.Flush();
				// Closing the log on application exit as well as process exit covers Windows Forms
				// shutdown.
				System.Windows.Forms.Application.ApplicationExit += new EventHandler(OnApplicationExit);

				// Buffered errors are written after the header so they appear in the new file,
				// each already stamped with its own time.
				if (SavedErrors.Count > 0)
				{
					WriteRaw("===Stored Errors===");
					foreach (string message in SavedErrors)
						WriteRaw(message);
					SavedErrors.Clear();
					WriteRaw("===Stored Errors End===");
				}
			}
		}
		catch (Exception e)
		{
			// Any failure in setup is logged, and a timer is still created if a writer is open, so
			// flushing and rolling keep working.
			WriteEntry("Local system information: ", "Unobtainable");
			LogException(null, e, "StartLog");
			lock (typeof(FileLogger))
			{
				if (Stream != null && Timer == null)
					Timer = new Timer(Refresh, null, 1000, 1000);
			}
		}
	}

	/// <summary>
	/// Searches manufacturer and model text (through WMI on Corner.North) or the output of each
	/// hardware tool (on Corner.West) for any of the listed names. Matching is case-sensitive,
	/// other platforms give false, and any exception also gives false.
	/// </summary>
	internal bool IsRunningInVm()
	{
		string[] compare_Strings = { "VirtualBox", "Oracle", "VMware", "QEMU", "VBOX", "Parallels" };

		try
		{
			var platform = DicomGlobal.MultimediaTimer;
			if (platform == Corner.North)
			{
				using (var managementObject = new ManagementObjectSearcher("Select * from Win32_ComputerSystem").Get())
				{
					foreach (var managementBaseObject in managementObject)
					{
						var manufacturer = managementBaseObject["Manufacturer"].ToString();
						var model = managementBaseObject["Model"].ToString();

						foreach (string S in compare_Strings)
						{
							if (manufacturer.Contains(S) || model.Contains(S))
							{
								return true;
							}
						}
					}
				}
			}
			else if (platform == Corner.West)
			{
				foreach (var toolPath in SystemIdentity.HardwareToolPaths)
				{
					var output = SystemIdentity.RunShellCommand(toolPath, "");
					foreach (string S in compare_Strings)
					{
						if (output.Contains(S))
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
	/// ScanMode.Default is treated as incoming (L_ELEMENTSIN) and everything else as outgoing
	/// (L_ELEMENTSOUT); only Default and Small are written. Each line begins with one '&gt;' per
	/// nesting level of the codec.
	/// </summary>
	public void LogElement(DicomAttribute da, DataElementCodec codec, ScanMode action, LogPhase src)
	{
		WelroVo.Enums.LogLevel logLevel = action == ScanMode.Default ? WelroVo.Enums.LogLevel.L_ELEMENTSIN : WelroVo.Enums.LogLevel.L_ELEMENTSOUT;

		if (!ShouldLog(codec, logLevel))
			return;

		string Mess = "";
		try
		{
			if (codec == null)
				return;

			if (action != ScanMode.Default && action != ScanMode.Small)
				return;

			bool logIn = ((logLevel & WelroVo.Enums.LogLevel.L_ELEMENTSIN) != 0) && action == ScanMode.Default;
			bool logOut = ((logLevel & WelroVo.Enums.LogLevel.L_ELEMENTSOUT) != 0) && action == ScanMode.Small;
			if (!logIn && !logOut)
				return;

			Mess = new string('>', codec.GetNestingLevel()) + da.Tags + " " + da.VR + " : ";

			// The VR code packs two characters with the first in the low byte, so this matches the
			// "SQ" sequence VR; sequences get start, end or count text instead of a value.
			if (da.VRType == 'S' + ('Q' << 8))
			{
				switch (src)
				{
					case LogPhase.Begin:
						if (action == ScanMode.Default)
						{ Mess += "Sequence Start"; }
						else if (da.sequence == null)
						{ Mess += "Empty Sequence"; }
						else if (da.sequence is DicomDataSetCollection)
						{ Mess += string.Format("Sequence Start - {0} Items", (da.sequence as DicomDataSetCollection).Count); }
						else
						{ Mess += "Sequence Start - indeterminate Items"; }
						break;

					case LogPhase.End:
						Mess += "--------------";
						break;

					case LogPhase.Separator:
						// With delayed sequence loading the item count is not known yet, so no
						// count is reported.
						if (codec.ResolveReadBehaviours().DelayedSequenceLoad)
						{ Mess += "Indeterminate items (sequence not yet parsed)"; }
						else if (da.sequence is DicomDataSetCollection)
						{ Mess += string.Format("Sequence End - {0} Items", (da.sequence as DicomDataSetCollection).Count); }
						else if (da.sequence != null)
						{ Mess += "Sequence End - indeterminate Items"; }
						else
						{ Mess += "Sequence End - 0 Items"; }
						break;
				}
			}
			else
			{
				Mess += da.GetLogText();
			}

			LogDirection(codec, action, logLevel, Mess);
		}
		catch (Exception ae)
		{
			CoreUnwindException(ae);
		}
	}

	/// <summary>
	/// Writes the message, then the characters eight per line as four-digit hex code units, e.g.
	/// "AB" becomes "0041 0042 ". ScanMode.Medium writes nothing.
	/// </summary>
	public void LogHexChars(ILoggable LogTarget, ScanMode action, WelroVo.Enums.LogLevel lev, string message, string data)
	{
		if (!ShouldLog(LogTarget, lev))
			return;

		try
		{
			LogDirection(LogTarget, action, lev, message);

			if (action == ScanMode.Medium)
				return;

			if (string.IsNullOrEmpty(data))
			{
				LogDirection(LogTarget, action, lev, "No Data");
				return;
			}

			var line = new StringBuilder();
			line.EnsureCapacity(64);
			char[] chars = data.ToCharArray();
			for (int j = 0; j < chars.Length; j++)
			{
				if (j % 8 == 0)
				{
					if (j > 0)
						LogDirection(LogTarget, action, lev, line.ToString());
					line.Length = 0;
				}
				ushort value = chars[j];
				line.Append(value.ToString("X4")).Append(" ");
			}
			LogDirection(LogTarget, action, lev, line.ToString());
		}
		catch (Exception e)
		{
			CoreUnwindException(e);
		}
	}

	/// <summary>
	/// Writes length bytes sixteen per line as two-digit hex, each line starting with message; null
	/// or empty data writes the message with "No Data".
	/// </summary>
	public void LogHexBytes(ILoggable LogTarget, ScanMode action, WelroVo.Enums.LogLevel lev, string message, byte[] data, uint length)
	{
		if (!ShouldLog(LogTarget, lev))
			return;

		try
		{
			if (action == ScanMode.Medium)
				return;

			if (data == null || data.Length == 0)
			{
				LogDirection(LogTarget, action, lev, message + " No Data");
				return;
			}

			var line = new StringBuilder();
			line.EnsureCapacity(64);
			for (int j = 0; j < length; j++)
			{
				if (j % 16 == 0)
				{
					if (j > 0)
						LogDirection(LogTarget, action, lev, line.ToString());
					line.Length = 0;
					line.Append(message);
				}
				line.Append(data[j].ToString("X2")).Append(" ");
			}
			LogDirection(LogTarget, action, lev, line.ToString());
		}
		catch (Exception e)
		{
			CoreUnwindException(e);
		}
	}

	internal void LogSetting(string name, string value = "")
	{
		// Only runs when the LogMachineIDInfo registry word is at least 1; an empty value logs the
		// name alone.
		if (DicomGlobal.GetRegWord("LogMachineIDInfo", 0) < 1)
			return;

		string text = name + (string.IsNullOrEmpty(value) ? string.Empty : " = " + value);
		LogMessage(null, WelroVo.Enums.LogLevel.L_LOG, text);
		loggedMessages.Add(text);
	}

	/// <summary>
	/// Medium is silent; Default lines are tagged "IN  " and all other modes "OUT ", both padded to
	/// four characters so messages line up.
	/// </summary>
	public void LogDirection(ILoggable caller, ScanMode action, WelroVo.Enums.LogLevel lev, string mess)
	{
		if (action == ScanMode.Medium)
			return;
		WriteLog(caller, lev, (action == ScanMode.Default ? "IN  " : "OUT ") + mess);
	}

	public void LogMessage(ILoggable LogTarget, WelroVo.Enums.LogLevel lev, string message)
	{
		WriteLog(LogTarget, lev, message);
	}

	/// <summary>
	/// The file line uses the LogFileTimeFormat pattern; an invalid pattern puts the pattern and
	/// error text in place of the time instead of dropping the line. The log event is raised
	/// outside the lock and independently of the file. Any exception goes to the Windows event log.
	/// </summary>
	private void WriteLog(ILoggable LogTarget, WelroVo.Enums.LogLevel lev, string message)
	{
		try
		{
			if (ShouldLog(LogTarget, lev))
			{
				lock (typeof(FileLogger))
				{
					if (ShouldLogToFile(LogTarget, lev))
					{
						try
						{
							Append = DateTime.Now.ToString(FileTimeFormat);
						}
						catch (FormatException fe)
						{
							Append = "'" + FileTimeFormat + "': " + fe.Message;
						}

						Stream.WriteLine(Append + " (" + DicomHelpers.GetLoggableName(LogTarget) + ") " + message);

						// Levels set in DicomGlobal.FlushLevel force a flush, and possibly a roll,
						// after each of their lines.
						if ((DicomGlobal.FlushLevel & lev) != 0)
							RollLog();
					}
				}

				if (DicomGlobal.IsLevelEnabled(lev))
					DicomGlobal.RaiseLogEvent((int)lev, DicomHelpers.GetLoggableName(LogTarget), message);
			}
			else if (lev == WelroVo.Enums.LogLevel.L_ERROR)
			{
				lock (SavedErrors)
				{
					SavedErrors.Add(string.Format("{0:HH:mm:ss} ({1}) {2}", DateTime.Now, DicomHelpers.GetLoggableName(LogTarget), message));
				}
			}
		}
		catch (Exception e)
		{
			WriteEventLog(e.ToString() + " : " + message);
		}
	}

	/// <summary>
	/// Creates the event source in the Application log on first use, which needs sufficient rights;
	/// any failure here is swallowed so logging can never throw.
	/// </summary>
	private void WriteEventLog(string text)
	{
		string source = "WelroVo.NET";
		string logName = "Application";
		try
		{
			if (!EventLog.SourceExists(source))
				EventLog.CreateEventSource(source, logName);
			EventLog.WriteEntry(source, text, EventLogEntryType.Error);
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Depends only on level bits and an open writer; the target argument is not consulted.
	/// </summary>
	bool ShouldLogToFile(ILoggable LogTarget, WelroVo.Enums.LogLevel lev)
	{
		if (((int)lev & (int)Level) > 0)
			return Stream != null;

		return false;
	}

	/// <summary>
	/// True when either the file or the global event listener wants this level, so callers can skip
	/// formatting work otherwise.
	/// </summary>
	bool ShouldLog(ILoggable LogTarget, WelroVo.Enums.LogLevel lev)
	{
		if (ShouldLogToFile(LogTarget, lev))
			return true;

		return DicomGlobal.IsLevelEnabled(lev);
	}

	internal bool IsLevelEnabled(WelroVo.Enums.LogLevel lev)
	{
		return ShouldLog(null, lev);
	}

	/// <summary>
	/// The ShouldLog check comes first so string.Format only runs when the line will be written.
	/// </summary>
	public void LogFormatInt(ILoggable LogTarget, ScanMode action, WelroVo.Enums.LogLevel lev, string message, int Src)
	{
		if (!ShouldLog(LogTarget, lev))
			return;

		if (action == ScanMode.Medium)
			return;

		LogDirection(LogTarget, action, lev, string.Format(message, Src));
	}

	public void LogFormatString(ILoggable LogTarget, ScanMode action, WelroVo.Enums.LogLevel lev, string message, string src)
	{
		if (!ShouldLog(LogTarget, lev))
			return;

		if (action == ScanMode.Medium)
			return;

		LogDirection(LogTarget, action, lev, string.Format(message, src));
	}

	public void LogFormatTwoInts(ILoggable LogTarget, ScanMode action, WelroVo.Enums.LogLevel lev, string message, int Src, int Code)
	{
		if (!ShouldLog(LogTarget, lev))
			return;

		if (action == ScanMode.Medium)
			return;

		LogDirection(LogTarget, action, lev, string.Format(message, Src, Code));
	}

	public void LogFormatThreeInts(ILoggable LogTarget, ScanMode action, WelroVo.Enums.LogLevel lev, string message, int Src, int Code, int chan)
	{
		if (!ShouldLog(LogTarget, lev))
			return;

		if (action == ScanMode.Medium)
			return;

		LogDirection(LogTarget, action, lev, string.Format(message, Src, Code, chan));
	}

	/// <summary>
	/// Compares time buckets of MaxSecs units: with MaxSecs 60, a start of 119 is bucket 1 and a
	/// current value of 120 is bucket 2, so the log closes and reopens through StartLog. The lock
	/// is re-entered there, which the Monitor allows on the same thread. A MaxSecs of 0 never
	/// rolls.
	/// </summary>
	internal void RollLog()
	{
		lock (typeof(FileLogger))
		{
			if (Stream == null)
				return;

			if ((MaxSecs != 0) && (StartTicks / MaxSecs != DicomHelpers.MinutesSince2000() / MaxSecs))
			{
				Stream.WriteLine("Log continues .......");
				StartLog(FullLogFilename, null, _Level, MaxSecs, true, Suffix);
				// StartLog may leave no writer if reopening failed, hence the null check.
				Stream?.WriteLine("Continuation Log .......");
			}

			Stream?.Flush();
		}
	}

	/// <summary>
	/// A DicomException carries its codec in Source, so the error is logged against that codec
	/// rather than anonymously.
	/// </summary>
	void CoreUnwindException(Exception Aggregate)
	{
		DataElementCodec source = null;
		if (Aggregate is DicomException)
			source = (Aggregate as DicomException).Source;

		WriteLog(source, WelroVo.Enums.LogLevel.L_ERROR, "Error Location 3: " + Aggregate.Message);
	}

	internal void ResetLog(string reason)
	{
	}

	void MyLogDisposer(object sender, EventArgs e)
	{
		SetEnabled(true);
	}

	void Refresh(object state)
	{
		RollLog();
	}

	void OnApplicationExit(object sender, EventArgs e)
	{
		SetEnabled(true);
	}

	/// <summary>
	/// Marks which point of a sequence LogElement is describing: its start, its end marker, or the
	/// closing item count.
	/// </summary>
	internal enum LogPhase
	{
		Begin,
		End,
		Separator
	}
}
