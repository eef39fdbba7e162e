#pragma warning disable CA1416 
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using WelroVo.EventArguments;
using global::WelroVo.Internal;

namespace WelroVo
{
	/// <summary>   Provides station-wide support routines. </summary>

	public static class DicomGlobal
	{
		/// <summary>
		/// Every default is assigned before any step that can throw, so a failure in a later step
		/// still leaves each setting usable.
		/// </summary>
		static DicomGlobal()
		{
			unusedCounter = 0;
			ignoredAttributes = new List<ulong>();
			weakReferences = new List<WeakReference>();
			defaultIpAddressFamily = System.Net.Sockets.AddressFamily.InterNetwork;
			colourConverter = new DefaultColourConverter();
			renderException = false;
			validDateMin = DateTime.MinValue;
			validDateMax = DateTime.MaxValue;
			minimumDateTime = DateTime.MinValue;
			maximumDateTime = DateTime.MaxValue;
			defaultCharacterSet = "ISO_IR 100";
			assume2022Escapes = true;
			sopClassGroups = new Dictionary<Enums.SOPClassGroups, List<string>>();
			offeredTransferSyntaxes = new Dictionary<Enums.SOPClassGroups, List<string>>();
			acceptedTransferSyntaxes = new Dictionary<Enums.SOPClassGroups, List<string>>();
			directionStrings = new string[] { "R", "L", "A", "P", "I", "S" };
			quadrupedDirectionStrings = new string[] { "Le", "Rt", "Pr", "Di", "Pa", "Pl", "Cr", "Cd", "D", "V", "R", "Cd", "M", "L" };
			threadCount = 1;
			productName = "WelroVo";
			implementationUid = "";
			implementationName = "";
			minFontSize = 8f;
			objectIdGenerator = new ObjectIDGenerator();
			usePerformanceCounters = false;
			lockGdiOperations = false;
			defaultFFmpegFilter = "yadif=deint=interlaced";
			reuseOnlyExactArraySize = false;
			reuseArrays = true;
			FlushLevel = Enums.LogLevel.L_ERROR;
			random = new Random();
			regStrings = new Dictionary<string, string>();
			regWords = new Dictionary<string, int>();
			MaximumNesting = 20;
			PreferredBitmapMode = Enums.ViewerMode.DirectX;
			uidNames = new Dictionary<string, string>();
			deidentifyInLog = new List<Enums.Keyword>();
			// Each start-up step has its own try block, so one failure is logged and the remaining
			// steps still run.
			try
			{
				threadCount = Environment.ProcessorCount;
				PresentationStateFont = BufferAllocator.e(8);
				platform = DetectPlatform();
				// Thread count, font, platform and administrator check share one try block, so a
				// throw here skips the steps after it in this block and leaves platform at its
				// default.
				isAdministrator = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
			}
			catch (Exception ex)
			{
				LogWriter.LogException(null, ex, "DicomGlobal static constructor: general");
			}
			try
			{
				LoadSOPGroups();
			}
			catch (Exception ex)
			{
				LogWriter.LogException(null, ex, "DicomGlobal static constructor: LoadSOPGroups");
			}
			try
			{
				LoadUIDs();
			}
			catch (Exception ex)
			{
				LogWriter.LogException(null, ex, "DicomGlobal static constructor: LoadUIDs");
			}
			try
			{
				LoadConfigFile();
			}
			catch (Exception ex)
			{
				LogWriter.LogException(null, ex, "DicomGlobal static constructor: LoadConfigFile");
			}
			// Runs after the configuration file is loaded, so DsAndIsAsStrings and the change
			// listeners see the loaded values.
			ReloadRegistry();
			try
			{
				// The tick timer is only started on the Platform2.a platform; elsewhere tickCount
				// stays at zero.
				if (platform == Platform2.a)
				{
					tickTimer = new bs.CallbackTimer(new TimerCallback(OnTimerTick), null, 1, 1);
				}
				// Hooked to both DomainUnload and ProcessExit, so OnDomainUnload can run twice.
				AppDomain.CurrentDomain.DomainUnload += OnDomainUnload;
				AppDomain.CurrentDomain.ProcessExit += OnDomainUnload;
				ResetForcedCacheClears();
			}
			catch (Exception ex)
			{
				LogWriter.LogException(null, ex, "DicomGlobal static constructor : end section");
			}
			defaultSopClasses = new List<string>()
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

		private static Action regValuesChanged;
		internal static bool DsAndIsAsStrings;

		private static int uidCounter;
		internal static Random random;
		internal static Dictionary<string, string> regStrings;
		internal static Dictionary<string, int> regWords;

		internal static volatile int tickCount;

		internal static int unusedCounter;

		internal static bool isShuttingDown;

		internal static readonly Platform2 platform;
		internal static readonly bool isAdministrator;

		internal static List<ulong> ignoredAttributes;
		internal static bs.CallbackTimer tickTimer;

		internal static List<WeakReference> weakReferences;

		internal static Dictionary<string, string> uidNames;

		/// <summary>   Stops the timer. </summary>
		///
		/// <param name="sender">   Event source. </param>
		/// <param name="e">        Event information. </param>

		private static void OnDomainUnload(object sender, EventArgs e)
		{
			isShuttingDown = true;
			// The null check and reset under the lock make a second call, from either event, do
			// nothing.
			lock (typeof(DicomGlobal))
			{
				if (tickTimer != null)
				{
					tickTimer.e();
					tickTimer = null;
				}
			}
		}

		/// <summary>   Callback, called every millisecond by the timer. </summary>
		///
		/// <param name="state">    The state. </param>

		internal static void OnTimerTick(System.Object state)
		{
			// Incremented from the timer callback; volatile lets readers on other threads see the
			// latest value.
			tickCount++;
			millisecondHandler?.Invoke(tickCount);
		}

		/// <summary>   Gets the number of timer ticks counted so far. </summary>

		internal static int ElapsedMillseconds
		{
			get { return tickCount; }
		}

		/// <summary>
		/// Adds an attribute to the list of attributes that are ignored.
		/// </summary>
		/// <param name="Group"></param>
		/// <param name="Element"></param>
		public static void IgnoreAttribute(int Group, int Element)
		{
			// Group and element are cut to 16 bits each before being packed into one tag.
			uint tag = DicomAttribute.MakeTag((ushort)Group, (ushort)Element);
			// The lock and Contains check keep each tag in the list at most once, however many
			// threads add it.
			lock (ignoredAttributes)
			{
				if (!ignoredAttributes.Contains(tag))
				{
					ignoredAttributes.Add(tag);
				}
			}
		}

		/// <summary>
		/// Returns a task scheduler for the given number of threads. A single thread runs tasks inline.
		/// </summary>
		internal static TaskScheduler CreateTaskScheduler(int threads = 0)
		{
			// Zero means "use ThreadCount".
			if (threads == 0)
			{
				threads = ThreadCount;
			}
			// One thread gets an inline scheduler, so tasks run on the calling thread. Any other
			// count returns the current scheduler, which does not limit how many threads are used.
			if (threads == 1)
			{
				return new InlineTaskScheduler();
			}
			return TaskScheduler.Current;
		}

		/// <summary>
		/// Checks if given file is encrypted.
		/// </summary>
		/// <param name="Filename"></param>
		/// <returns></returns>
		public static bool IsEncrypted(string Filename)
		{
			// Compares the first 13 bytes of the file with this fixed header; a single differing
			// byte returns false.
			byte[] pattern = new byte[] {
				0x30, 0x80, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x07, 0x03
			};
			byte[] buffer = BufferAllocator.g(pattern.Length);
			using (var f = File.OpenRead(Filename))
			{
				f.Read(buffer, 0, pattern.Length);
			}
			for (int i = 0; i < pattern.Length; i++)
			{
				if (buffer[i] != pattern[i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Check if given stream is a DICOM file with preamble and file meta information.
		/// The position of a seekable stream is restored; the stream is closed if reading fails.
		/// </summary>
		/// <param name="stream"></param>
		/// <returns></returns>
		public static bool IsDICOM(Stream stream)
		{
			try
			{
				long initial = 0L;

				// A non-seekable stream cannot be rewound, so the 128-byte preamble is read and
				// dropped. Its position is not restored afterwards.
				if (!stream.CanSeek)
				{
					byte[] preamble = new byte[0x80];
					stream.Read(preamble, 0, 0x80);
				}
				else
				{
					initial = stream.Position;
					// Offset 0x80 (128) skips the preamble and points at the "DICM" marker.
					stream.Position = 0x80L;
				}
				byte[] pattern = new byte[4];
				stream.Read(pattern, 0, 4);
				if (pattern[0] != 'D' || pattern[1] != 'I' || pattern[2] != 'C' || pattern[3] != 'M')
				{
					if (stream.CanSeek)
					{
						stream.Position = initial;
					}
					return false;
				}
				byte[] header = new byte[8];
				stream.Read(header, 0, 8);
				// The position is restored before the header check, so the result does not depend
				// on where a seekable stream was left.
				if (stream.CanSeek)
				{
					stream.Position = initial;
				}
				// The 8 bytes after "DICM" must be tag (0002,0000) in explicit VR little endian,
				// VR UL and length 4. That is the file meta information group length, so a "DICM"
				// marker with no meta header still returns false.
				return header[0] == 0x02 && header[1] == 0x00 && header[2] == 0x00 && header[3] == 0x00 && header[4] == 'U' && header[5] == 'L' && header[6] == 0x04 && header[7] == 0x00;
			}
			catch
			{
				// Any read or seek failure closes the caller's stream before returning false.
				stream.Close();
				return false;
			}
		}

		/// <summary>
		/// Check if given file is a DICOM file.
		/// </summary>
		/// <param name="Filename"></param>
		/// <returns></returns>
		public static bool IsDICOM(string Filename)
		{
			using (var fs = new FileStream(Filename, FileMode.Open, FileAccess.Read))
				return IsDICOM((Stream)fs);
		}

		/// <summary>
		/// Set CloseFilesAfterReading = true if you do not want files to be memory mapped when reading.
		/// </summary>
		public static bool CloseFilesAfterReading
		{
			// Stored as the registry word DisableMemoryMapping; any positive value counts as true.
			get { return GetRegWord("DisableMemoryMapping", 0) > 0; }
			set { SetRegWord("DisableMemoryMapping", value ? 1 : 0); }
		}

		/// <summary>
		/// Set/read the colour converter.
		/// </summary>
		public static IColourConverter ColourConverter
		{
			get { return colourConverter; }
			set { colourConverter = value; }
		}

		internal static IColourConverter colourConverter;

		private static bool renderException;

		/// <summary>
		/// If true causes WelroVo to raise exceptions during rendering of images and presentation states.
		/// </summary>
		public static bool RenderException
		{
			get { return renderException; }
			set { renderException = value; }
		}

		private static DateTime validDateMin;
		private static DateTime validDateMax;
		private static DateTime minimumDateTime;
		private static DateTime maximumDateTime;

		/// <summary>
		/// Specifies the minimum date that will be used if any of the date attributes contains 0001/01/01. The default value is DateTime.MinValue.
		/// </summary>
		public static DateTime ValidDateMin
		{
			get { return validDateMin; }
			set { validDateMin = value; }
		}

		/// <summary>
		/// Specifies the maximum date that will be used if any of the date attributes contains value of 9999/12/31. Useful for displaying text. The default value is DateTime.MaxValue.
		/// </summary>
		public static DateTime ValidDateMax
		{
			get { return validDateMax; }
			set { validDateMax = value; }
		}

		/// <summary>
		/// Specifies the minimum date/time that will be used if any of the date/time attributes contains 0001/01/01 00:00:00.000. The default value is DateTime.MinValue.
		/// </summary>
		public static DateTime MinimumDateTime
		{
			get { return minimumDateTime; }
			set { minimumDateTime = value; }
		}

		/// <summary>
		/// Specifies the maximum date that will be used if any of the date/time attributes contains value of 9999/12/31 23:59:59.999. Useful for displaying text. The default value is DateTime.MaxValue.
		/// </summary>
		public static DateTime MaximumDateTime
		{
			get { return maximumDateTime; }
			set { maximumDateTime = value; }
		}

		private static string defaultCharacterSet;

		/// <summary>
		/// Gets or sets the character set used as a default when a character set is not specified. Defaults to ISO_IR 100.
		/// </summary>
		public static string DefaultCharacterSet
		{
			get { return defaultCharacterSet; }
			set { defaultCharacterSet = value; }
		}

		private static bool assume2022Escapes;

		/// <summary>
		/// If true, default character sets will operate in escape mode. The default value is true.
		/// </summary>
		public static bool Assume2022Escapes
		{
			get { return assume2022Escapes; }
			set { assume2022Escapes = value; }
		}

		/// <summary>
		/// Get or set the network timeout in seconds. The default value is 60 seconds.
		/// </summary>
		public static int Timeout
		{
			get { return GetRegWord("Timeout", 60); }
			set { SetRegWord("Timeout", value); }
		}

		/// <summary>
		/// If set then MoveScu will stop waiting for an association
		/// to send the images once it has received all responses regardless of the
		/// network timeout. Defaults to true.
		/// </summary>
		public static bool MoveTimesOut
		{
			get { return GetRegWord("MoveTimesOut", 1) > 0; }
			set { SetRegWord("MoveTimesOut", value ? 1 : 0); }
		}

		/// <summary>
		/// If true then changes UIDs of images compresssed using lossy compression. True by default.
		/// </summary>
		public static bool ChangeLossyUIDs
		{
			get { return GetRegWord("ChangeLossyUIDs", 1) > 0; }
			set { SetRegWord("ChangeLossyUIDs", value ? 1 : 0); }
		}

		private static ReadBehaviours defaultReadBehaviour;

		/// <summary>   The default read behaviour. </summary>

		public static ReadBehaviours DefaultReadBehaviour
		{
			get { return defaultReadBehaviour; }
			set { defaultReadBehaviour = value; }
		}

		private static WriteBehaviours defaultWriteBehaviour;

		/// <summary>   The default write behaviour. </summary>

		public static WriteBehaviours DefaultWriteBehaviour
		{
			get { return defaultWriteBehaviour; }
			set { defaultWriteBehaviour = value; }
		}

		/// <summary>
		/// Gets or sets the maximum PDU size. Default value is 65,536.
		/// </summary>
		public static int MaximumPDUSize
		{
			get { return GetRegWord("MaxPDU", 65536); }
			set { SetRegWord("MaxPDU", value); }
		}

		private static Action<ValidateFragmentsArgs> validateFragments;

		/// <summary>
		/// Raised to allow the fragments of encapsulated pixel data to be validated.
		/// </summary>
		public static event Action<ValidateFragmentsArgs> ValidateFragments
		{
			// Lock-free add: the combined delegate is stored only if no other thread changed the
			// field meanwhile, otherwise the loop retries. The same pattern is used by every event
			// in this class.
			add
			{
				Action<ValidateFragmentsArgs> original, combined;
				do
				{
					original = validateFragments;
					combined = (Action<ValidateFragmentsArgs>)Delegate.Combine(original, value);
				}
				while (original != System.Threading.Interlocked.CompareExchange(ref validateFragments, combined, original));
			}
			remove
			{
				Action<ValidateFragmentsArgs> original, combined;
				do
				{
					original = validateFragments;
					combined = (Action<ValidateFragmentsArgs>)Delegate.Remove(original, value);
				}
				while (original != System.Threading.Interlocked.CompareExchange(ref validateFragments, combined, original));
			}
		}

		internal static void ApplyValidateFragments(EncapsulatedPixelCodec codec, DicomDataSet dataSet)
		{
			// Fragment validation is skipped entirely when no handler is attached.
			if (validateFragments != null)
			{
				codec.ValidateFragments(validateFragments, dataSet);
			}
		}

		internal static string[] directionStrings;

		private static string[] quadrupedDirectionStrings;

		/// <summary>
		/// Creates an empty list for a group on first use, so the accessors below never fail on a
		/// missing key.
		/// </summary>
		static void EnsureGroup(Dictionary<Enums.SOPClassGroups, List<String>> groups, Enums.SOPClassGroups group)
		{
			lock (groups)
			{
				if (!groups.ContainsKey(group))
				{
					groups.Add(group, new List<string>());
				}
			}
		}

		/// <summary>   Returns the SOP classes of a group. </summary>
		///
		/// <param name="Group">            The group. </param>

		public static List<string> SOPClassGroup(Enums.SOPClassGroups Group)
		{
			// Returns the live list, not a copy; changes to it change the group.
			EnsureGroup(sopClassGroups, Group);
			return sopClassGroups[Group];
		}

		/// <summary>   Returns the offered transfer syntaxes of a group. </summary>
		///
		/// <param name="Group">            The group. </param>

		public static List<string> OfferedTransferSyntaxes(Enums.SOPClassGroups Group)
		{
			EnsureGroup(offeredTransferSyntaxes, Group);
			return offeredTransferSyntaxes[Group];
		}

		/// <summary>   Returns the accepted transfer syntaxes of a group. </summary>
		///
		/// <param name="Group">            The group. </param>

		public static List<string> AcceptedTransferSyntaxes(Enums.SOPClassGroups Group)
		{
			EnsureGroup(acceptedTransferSyntaxes, Group);
			return acceptedTransferSyntaxes[Group];
		}

		/// <summary>   Returns the group that contains a SOP class, or Services if none does. </summary>
		///
		/// <param name="UID">            The SOP class UID. </param>

		public static Enums.SOPClassGroups FindGroup(string UID)
		{
			// Returns the first group that holds the UID. Unknown UIDs fall back to Services.
			foreach (var groups in sopClassGroups)
			{
				if (groups.Value.Contains(UID))
				{
					return groups.Key;
				}
			}
			return Enums.SOPClassGroups.Services;
		}

		/// <summary>   Moves a SOP class into a group. </summary>
		///
		/// <param name="Group">            The group. </param>
		/// <param name="SOPClass">         The SOP class. </param>

		public static void AddToSOPClassGroup(Enums.SOPClassGroups Group, DicomUIDs.UID SOPClass)
		{
			// Removing the class from every group first keeps each SOP class in at most one group.
			foreach (var grp in sopClassGroups.Values)
			{
				grp.Remove((string)SOPClass);
			}
			EnsureGroup(sopClassGroups, Group);
			sopClassGroups[Group].Add((string)SOPClass);
		}

		/// <summary>   Removes the SOP class from a group. </summary>
		///
		/// <param name="Group">        The group. </param>
		/// <param name="SOPClass">     The SOP class. </param>

		public static void RemoveFromSOPClassGroup(Enums.SOPClassGroups Group, DicomUIDs.UID SOPClass)
		{
			EnsureGroup(sopClassGroups, Group);
			sopClassGroups[Group].Remove(SOPClass.Value);
		}

		/// <summary>   Clears the SOP class group. </summary>
		///
		/// <param name="Group">        The group. </param>

		public static void ClearSOPClassGroup(Enums.SOPClassGroups Group)
		{
			EnsureGroup(sopClassGroups, Group);
			sopClassGroups[Group].Clear();
		}

		/// <summary>   Adds a transfer syntax to the accepted transfer syntaxes. </summary>
		///
		/// <param name="Group">            The group. </param>
		/// <param name="TransferSyntax">   The transfer syntax. </param>

		public static void AddToAcceptedTransferSyntaxes(Enums.SOPClassGroups Group, DicomUIDs.UID TransferSyntax)
		{
			EnsureGroup(acceptedTransferSyntaxes, Group);
			// The check keeps each transfer syntax in the accepted list at most once.
			if (acceptedTransferSyntaxes[Group].Contains(TransferSyntax.Value))
			{
				return;
			}
			acceptedTransferSyntaxes[Group].Add(TransferSyntax.Value);
		}

		/// <summary>   Removes a transfer syntax from the accepted transfer syntaxes. </summary>
		///
		/// <param name="Group">            The group. </param>
		/// <param name="TransferSyntax">   The transfer syntax. </param>

		public static void RemoveFromAcceptedTransferSyntaxes(Enums.SOPClassGroups Group, DicomUIDs.UID TransferSyntax)
		{
			EnsureGroup(acceptedTransferSyntaxes, Group);
			acceptedTransferSyntaxes[Group].Remove(TransferSyntax.Value);
		}

		/// <summary>   Clears the accepted transfer syntaxes. </summary>
		///
		/// <param name="Group">        The group. </param>

		public static void ClearAcceptedTransferSyntaxes(Enums.SOPClassGroups Group)
		{
			EnsureGroup(acceptedTransferSyntaxes, Group);
			acceptedTransferSyntaxes[Group].Clear();
		}

		/// <summary>   Adds a transfer syntax to the offered transfer syntaxes. </summary>
		///
		/// <param name="Group">            The group. </param>
		/// <param name="TransferSyntax">   The transfer syntax. </param>

		public static void AddToOfferedTransferSyntaxes(Enums.SOPClassGroups Group, DicomUIDs.UID TransferSyntax)
		{
			EnsureGroup(offeredTransferSyntaxes, Group);
			// The check keeps each transfer syntax in the offered list at most once.
			if (offeredTransferSyntaxes[Group].Contains(TransferSyntax.Value))
			{
				return;
			}
			offeredTransferSyntaxes[Group].Add(TransferSyntax.Value);
		}

		/// <summary>   Removes a transfer syntax from the offered transfer syntaxes. </summary>
		///
		/// <param name="Group">            The group. </param>
		/// <param name="TransferSyntax">   The transfer syntax. </param>

		public static void RemoveFromOfferedTransferSyntaxes(Enums.SOPClassGroups Group, DicomUIDs.UID TransferSyntax)
		{
			EnsureGroup(offeredTransferSyntaxes, Group);
			offeredTransferSyntaxes[Group].Remove(TransferSyntax.Value);
		}

		/// <summary>   Clears the offered transfer syntaxes. </summary>
		///
		/// <param name="Group">        The group. </param>

		public static void ClearOfferedTransferSyntaxes(Enums.SOPClassGroups Group)
		{
			EnsureGroup(offeredTransferSyntaxes, Group);
			offeredTransferSyntaxes[Group].Clear();
		}

		/// <summary>   Loads the SOP groups. </summary>

		static void LoadSOPGroups()
		{
			// These two SOP classes go into ImplicitVrOnly instead of the group their UID type
			// gives, so they only get implicit VR little endian.
			var implicitOnly = new List<string>() { "1.2.840.10008.5.1.4.1.1.481.2", "1.2.840.10008.5.1.4.1.1.481.3" };

			// Every public static field of DicomUIDs.SOPClasses is expected to hold a
			// DicomUIDs.UID; the UID type number is cast directly to a group.
			foreach (FieldInfo field in typeof(DicomUIDs.SOPClasses).GetFields(BindingFlags.Static | BindingFlags.Public))
			{
				DicomUIDs.UID value = field.GetValue(null) as DicomUIDs.UID;
				Enums.SOPClassGroups group = (Enums.SOPClassGroups)value.Type;
				if (implicitOnly.Contains(value.Value))
				{
					group = Enums.SOPClassGroups.ImplicitVrOnly;
				}
				AddToSOPClassGroup(group, (DicomUIDs.UID)value.Value);
			}
			// Lists are filled with Add, not the duplicate-checking helpers. This relies on
			// running once, at static construction.
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Services).Add((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Services).Add((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Services).Add((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Services).Add((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.NonImageObjects).Add((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.NonImageObjects).Add((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.NonImageObjects).Add((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.NonImageObjects).Add((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Images32Bit).Add((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Images32Bit).Add((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Images32Bit).Add((string)DicomUIDs.TransferSyntaxes.RLELossless);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images32Bit).Add((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images32Bit).Add((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images32Bit).Add((string)DicomUIDs.TransferSyntaxes.RLELossless);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Images16Bit).Add((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Images16Bit).Add((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Images16Bit).Add((string)DicomUIDs.TransferSyntaxes.JPEGLossless);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Images16Bit).Add((string)DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Images16Bit).Add((string)DicomUIDs.TransferSyntaxes.RLELossless);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images16Bit).Add((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images16Bit).Add((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images16Bit).Add((string)DicomUIDs.TransferSyntaxes.JPEGLossless);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images16Bit).Add((string)DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images16Bit).Add((string)DicomUIDs.TransferSyntaxes.RLELossless);
			// For image groups, the accepted list is a superset of the offered list: lossy and
			// JPEG 2000 encodings are accepted but never offered.
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images16Bit).Add((string)DicomUIDs.TransferSyntaxes.JPEGExtended);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images16Bit).Add((string)DicomUIDs.TransferSyntaxes.JPEG2000Lossless);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images16Bit).Add((string)DicomUIDs.TransferSyntaxes.JPEG2000Lossy);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Images8Bit).Add((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Images8Bit).Add((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Images8Bit).Add((string)DicomUIDs.TransferSyntaxes.JPEGLossless);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Images8Bit).Add((string)DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Images8Bit).Add((string)DicomUIDs.TransferSyntaxes.RLELossless);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images8Bit).Add((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images8Bit).Add((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images8Bit).Add((string)DicomUIDs.TransferSyntaxes.JPEGLossless);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images8Bit).Add((string)DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images8Bit).Add((string)DicomUIDs.TransferSyntaxes.RLELossless);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images8Bit).Add((string)DicomUIDs.TransferSyntaxes.JPEGExtended);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images8Bit).Add((string)DicomUIDs.TransferSyntaxes.JPEGBaseline);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images8Bit).Add((string)DicomUIDs.TransferSyntaxes.JPEG2000Lossless);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images8Bit).Add((string)DicomUIDs.TransferSyntaxes.JPEG2000Lossy);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Images1Bit).Add((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.Images1Bit).Add((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images1Bit).Add((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.Images1Bit).Add((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			OfferedTransferSyntaxes(Enums.SOPClassGroups.ImplicitVrOnly).Add((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			AcceptedTransferSyntaxes(Enums.SOPClassGroups.ImplicitVrOnly).Add((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
		}

		private static Dictionary<Enums.SOPClassGroups, List<String>> sopClassGroups;

		private static Dictionary<Enums.SOPClassGroups, List<String>> offeredTransferSyntaxes;

		private static Dictionary<Enums.SOPClassGroups, List<String>> acceptedTransferSyntaxes;

		private static int threadCount;

		/// <summary>
		/// Sets or gets the number of threads/cores used when processing.
		/// </summary>
		public static int ThreadCount
		{
			get { return threadCount; }
			set
			{
				threadCount = value;
				LogWriter.LogMessage(null, Enums.LogLevel.L_PROFILE, "ThreadCount = " + value);
			}
		}

		private static string productName;

		/// <summary>
		/// Returns/replaces the product name.
		/// </summary>
		public static string ProductName
		{
			get { return productName; }
			set { productName = value; }
		}

		private static string implementationUid;

		/// <summary>
		/// Returns/replaces the implementation UID written into transfer streams. The value is validated as an UID and an exception is thrown if not valid. Max 64 chars.
		/// </summary>
		public static string ImplementationUID
		{
			get
			{
				if (implementationUid == "")
				{
					// Loaded lazily from the "ImplementationUID" registry string the first time
					// the field is still empty.
					implementationUid = BufferAllocator.u(GetRegString("ImplementationUID", ImplementationInfo.ImplementationUid));
				}
				return implementationUid;
			}
			set
			{
				// The setter accepts at most 64 characters that match the UID pattern; anything
				// else throws error 454.
				if (value.Length <= 64)
				{
					if (DicomAttribute.UidPattern.IsMatch(value))
					{
						implementationUid = value;
						return;
					}
				}
				throw new DicomException(454, value);
			}
		}

		private static string implementationName;

		/// <summary>
		/// Returns/replaces the implementation name written into transfer streams. Max 16 chars.
		/// </summary>
		public static string ImplementationName
		{
			get
			{
				if (implementationName == "")
				{
					implementationName = GetRegString("ImplementationName", "WelroVo.NET");
					// A registry value longer than 16 characters is truncated here, while the
					// setter throws instead.
					if (implementationName.Length > 16)
					{
						implementationName = implementationName.Substring(0, 16);
					}
				}
				return implementationName;
			}
			set
			{
				if (value.Length <= 16)
				{
					implementationName = value;
					return;
				}
				throw new DicomException(511);
			}
		}

		/// <summary>
		/// Returns/replaces the array that translates the direction cosines to a single
		/// character string {R, L, A, P, I, S}. Exactly 6 strings must be given.
		/// </summary>
		public static string[] DirectionStrings
		{
			get { return directionStrings; }
			set
			{
				// Exactly six entries, one per patient direction.
				if (value.Length != 6)
				{
					throw new DicomException(486, "DirectionStrings", 6);
				}
				directionStrings = value;
			}
		}

		/// <summary>
		/// Returns/replaces the array that translates the direction cosines for quadrupeds.
		/// {Le, Rt, Pr, Di, Pa, Pl, Cr, Cd, D, V, R, Cd, M, L}. Exactly 14 strings must be given.
		/// </summary>
		public static string[] QuadrupedDirectionStrings
		{
			get { return quadrupedDirectionStrings; }
			set
			{
				// Exactly fourteen entries are required.
				if (value.Length != 14)
				{
					throw new DicomException(486, "QuadrupedDirectionStrings", 14);
				}
				quadrupedDirectionStrings = value;
			}
		}

		private static float minFontSize;

		/// <summary>
		/// Returns/replaces the minimum font size used on presentation state overlays. The default value is 8.
		/// </summary>
		public static float MinFontSize
		{
			get { return minFontSize; }
			set { minFontSize = value; }
		}

		private static Delegates.LogHandler logHandler;

		private static Enums.LogLevel eventLogLevel;

		/// <summary>
		/// Event allows log events to be received.
		/// </summary>
		public static event Delegates.LogHandler LogEvent
		{
			add
			{
				Delegates.LogHandler original, combined;
				do
				{
					original = logHandler;
					combined = (Delegates.LogHandler)Delegate.Combine(original, value);
				}
				while (original != System.Threading.Interlocked.CompareExchange(ref logHandler, combined, original));
			}
			remove
			{
				Delegates.LogHandler original, combined;
				do
				{
					original = logHandler;
					combined = (Delegates.LogHandler)Delegate.Remove(original, value);
				}
				while (original != System.Threading.Interlocked.CompareExchange(ref logHandler, combined, original));
			}
		}

		/// <summary>
		/// Specifies the level of detail used when raising the LogEvent.
		/// </summary>
		public static Enums.LogLevel EventLogLevel
		{
			get { return eventLogLevel; }
			set { eventLogLevel = value; }
		}

		/// <summary>   Query if events are raised for a log level. </summary>
		///
		/// <param name="level"> Log level. </param>
		///
		/// <returns>	True if a handler is attached and the level is enabled. </returns>

		internal static bool IsLogLevelEnabled(Enums.LogLevel level)
		{
			// Both conditions must hold: the level flag is set in EventLogLevel and a handler is
			// attached.
			if (EventLogLevel.HasFlag(level))
			{
				return logHandler != null;
			}
			else
			{
				return false;
			}
		}

		/// <summary>   Raises the log event. </summary>
		///
		/// <param name="level">    Log level. </param>
		/// <param name="method">   The method. </param>
		/// <param name="message">  The message. </param>

		internal static void RaiseLogEvent(int level, string method, string message)
		{
			// Raises the event for any level; callers are expected to filter with
			// IsLogLevelEnabled first.
			if (logHandler != null)
			{
				LogEventArgs e = new LogEventArgs(level, method, message);
				logHandler(e);
			}
		}

		/// <summary>
		/// The cache is per thread, so buffers are never shared across threads.
		/// </summary>
		[ThreadStatic]
		private static WeakReference pixelCache;

		/// <summary>
		/// Per thread: setting UsePixelCache affects only the calling thread, and each new thread
		/// starts with false.
		/// </summary>
		[ThreadStatic]
		private static bool usePixelCache;

		public static bool UsePixelCache
		{
			get { return usePixelCache; }
			set { usePixelCache = value; }
		}

		private static bool use32BitTexture;

		public static bool Use32BitTexture
		{
			get { return use32BitTexture; }
			set { use32BitTexture = value; }
		}

		public static void ResetPixelCache()
		{
			// Clears only the calling thread's cache.
			pixelCache = null;
		}

		/// <summary>   Returns a pixel buffer, reusing the cached one when allowed and large enough. </summary>
		///
		/// <typeparam name="T"></typeparam>
		/// <param name="size">  Required number of elements. </param>
		///
		/// <returns>   The array. </returns>

		internal static T[] GetPixelBuffer<T>(long size)
		{
			T[] buffer;
			if (UsePixelCache)
			{
				// A WeakReference lets the garbage collector reclaim the cached buffer. A
				// collected target falls through to a fresh allocation.
				if (pixelCache != null)
				{
					buffer = pixelCache.Target as T[];
					if (buffer != null)
					{
						// A cached buffer may be longer than size, so callers must use size, not
						// Length. Repeated calls on one thread return the same array, overwriting
						// earlier contents.
						if (buffer.Length >= size)
						{
							return buffer;
						}
					}
				}
				// A new buffer replaces the cached one, so the cache keeps only the latest
				// allocation on each thread.
				buffer = BufferAllocator.h<T>(size);
				pixelCache = new WeakReference(buffer);
				return buffer;
			}
			return BufferAllocator.h<T>(size);
		}

		static readonly ObjectIDGenerator objectIdGenerator;

		internal static long GetObjectId(object value)
		{
			bool firstTime;
			// The same object always gets the same id while it is alive; whether the id is new is
			// discarded.
			return objectIdGenerator.GetId(value, out firstTime);
		}

		/// <summary>   Returns the zoom factor of a transformation. </summary>
		///
		/// <param name="m">    The transformation. </param>
		///
		/// <returns>	The smaller of the horizontal and vertical scale. </returns>

		public static float Zoom(System.Drawing.Drawing2D.Matrix m)
		{
			// Measures the length of the transformed unit x and unit y vectors. For example, a
			// scale of 2 horizontally and 3 vertically gives a zoom of 2.
			System.Drawing.SizeF a = MatrixExtensions.GetAbsoluteSize(m, new System.Drawing.SizeF(1, 0));
			System.Drawing.SizeF b = MatrixExtensions.GetAbsoluteSize(m, new System.Drawing.SizeF(0, 1));
			return Math.Min(BufferAllocator.c(a), BufferAllocator.c(b));
		}

		internal static PerformanceCounter forcedCacheClearsCounter;

		/// <summary>   Returns the pathname of the assembly directory. </summary>
		///
		/// <value> The pathname of the assembly directory. </value>

		public static string AssemblyDirectory
		{
			get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
		}

		/// <summary>   Returns the pathname of the executable directory. </summary>
		///
		/// <value> The pathname of the exe directory. </value>

		internal static string ExeDirectory
		{
			get
			{
				Assembly exeAssembly = Assembly.GetExecutingAssembly();
				if (exeAssembly == null)
				{
					return "";
				}
				return Path.GetDirectoryName(exeAssembly.Location);
			}
		}

		/// <summary>   Gets the assembly version. </summary>
		///
		/// <value> The assembly version. </value>

		public static string AssemblyVersion
		{
			get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
		}

		/// <summary>   Gets the file version. </summary>
		///
		/// <value> The file version. </value>

		public static string FileVersion
		{
			get
			{
				try
				{
					// Any failure, including a missing attribute, gives "Unknown" instead of an
					// exception.
					return ((AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyFileVersionAttribute), false)).Version;
				}
				catch
				{
					return "Unknown";
				}
			}
		}

		/// <summary>   Log to file. </summary>
		///
		/// <param name="Path">     Full pathname of the file. </param>
		/// <param name="LogLevel"> Log level. </param>

		public static void LogToFile(string Path, int LogLevel)
		{
			LogWriter.StartLog(Path, null, (Enums.LogLevel)LogLevel, 0, false);
		}

		/// <summary>   Log to stream. </summary>
		///
		/// <param name="Stream">   The stream. </param>
		/// <param name="LogLevel"> Log level. </param>

		public static void LogToStream(System.IO.Stream Stream, int LogLevel)
		{
			LogWriter.StartLog(null, Stream, (Enums.LogLevel)LogLevel, 0, false);
		}

		/// <summary>   Log to file. </summary>
		///
		/// <param name="Path">             Full pathname of the file. </param>
		/// <param name="LogLevel">         Log level. </param>
		/// <param name="RestartMinutes">   The restart minutes. </param>

		public static void LogToFile(string Path, int LogLevel, int RestartMinutes)
		{
			LogWriter.StartLog(Path, null, (Enums.LogLevel)LogLevel, RestartMinutes, false);
		}

		/// <summary>   Stops logging. </summary>

		public static void LogToFileStop()
		{
			LogWriter.StopLog(false);
		}

		/// <summary>   Writes a text to the log. </summary>
		///
		/// <param name="Text"> The text. </param>

		public static void Log(string Text)
		{
			LogWriter.LogMessage(null, Enums.LogLevel.L_LOG, Text);
		}

		/// <summary>
		/// Add a dictionary element. Private creator elements (odd group, element up to 0xFF) must have VR LO and VM 1.
		/// </summary>
		/// <param name="Group"></param>
		/// <param name="Element"></param>
		/// <param name="VR"></param>
		/// <param name="VM"></param>
		/// <param name="Description"></param>
		public static void AddDictionaryElement(int Group, int Element, string VR, string VM, string Description)
		{
			// Odd group with element 0x00 to 0xFF is a private creator slot. It must be VR LO and
			// VM 1, otherwise error 505 or 506 is thrown.
			if (Group % 2 != 0 && Element <= 0xff)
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
			// Removing first makes adding an existing tag replace its entry.
			CDataDict.RemoveElement((ushort)Group, (ushort)Element);
			CDataDict.AddElement((ushort)Group, (ushort)Element, VR, VM, Description);
		}

		/// <summary>
		/// Add a private dictionary element. The group must be odd.
		/// </summary>
		/// <param name="Group"></param>
		/// <param name="Element"></param>
		/// <param name="Creator"></param>
		/// <param name="VR"></param>
		/// <param name="VM"></param>
		/// <param name="Description"></param>
		public static void AddPrivateDictionaryElement(int Group, byte Element, string Creator, string VR, string VM, string Description)
		{
			// Private elements live only in odd groups; an even group throws error 733.
			if (Group % 2 == 0)
			{
				throw new DicomException(733);
			}
			CDataDict.RemovePrivateElement((ushort)Group, Element, Creator);
			CDataDict.AddPrivateElement((ushort)Group, Element, VR, VM, Description, Creator);
		}

		/// <summary>
		/// Create a new dictionary.
		/// </summary>
		/// <returns></returns>
		public static DicomDataSet MakeDictionary()
		{
			return CDataDict.MakeDictionary();
		}

		/// <summary>   Normalises a registry key. </summary>
		///
		/// <param name="value">    The value. </param>
		///
		/// <returns>   The upper case, trimmed key. </returns>

		internal static string NormaliseRegKey(string value)
		{
			// Keys match regardless of case, surrounding spaces and slash direction: " Timeout",
			// "TIMEOUT" and "timeout" are one key.
			value = value.ToUpper().Trim();
			value = value.Replace('\\', '/');
			return value;
		}

		/// <summary>   Gets a registry word. </summary>
		///
		/// <param name="Name">     The name. </param>
		/// <param name="Default">  The value returned if the word is not set. </param>
		///
		/// <returns>   The registry word. </returns>

		public static int GetRegWord(string Name, int Default)
		{
			string name = NormaliseRegKey(Name);
			return regWords.ContainsKey(name) ? regWords[name] : Default;
		}

		/// <summary>   Gets a registry word. </summary>
		///
		/// <param name="Name"> The name. </param>
		///
		/// <returns>   The registry word. </returns>

		public static int GetRegWord(string Name)
		{
			return GetRegWord(Name, 0);
		}

		/// <summary>   Sets a registry word. </summary>
		///
		/// <param name="Name">     The name. </param>
		/// <param name="Value">    The value. </param>

		public static void SetRegWord(string Name, int Value)
		{
			var name = NormaliseRegKey(Name);
			regWords[name] = Value;
			LogWriter.LogMessage(null, Enums.LogLevel.L_LOG, string.Format("RegWord [ {0} = {1} ]", name, Value));
			// Each set raises the change event and recomputes DsAndIsAsStrings.
			ReloadRegistry();
		}

		/// <summary>   Gets a registry string. </summary>
		///
		/// <param name="Name">     The name. </param>
		/// <param name="Default">  The value returned if the string is not set. </param>

		public static string GetRegString(string Name, string Default)
		{
			var name = NormaliseRegKey(Name);
			return regStrings.ContainsKey(name) ? regStrings[name] : Default;
		}

		/// <summary>   Gets a registry string. </summary>
		///
		/// <param name="Name"> The name. </param>
		///
		/// <returns>   The registry string. </returns>

		public static string GetRegString(string Name)
		{
			return GetRegString(Name, "");
		}

		/// <summary>   Sets a registry string. </summary>
		///
		/// <param name="Name">     The name. </param>
		/// <param name="Value">    The value. </param>

		public static void SetRegString(string Name, string Value)
		{
			var name = NormaliseRegKey(Name);
			regStrings[name] = Value;
			LogWriter.LogMessage(null, Enums.LogLevel.L_LOG, string.Format("RegString [ {0} = {1} ]", name, Value));
			// Each set raises the change event, so cached registry values elsewhere are refreshed.
			ReloadRegistry();
		}

		private static TimerTickHandler millisecondHandler;

		internal static event TimerTickHandler MilliSecondEvent
		{
			add
			{
				TimerTickHandler original, combined;
				do
				{
					original = millisecondHandler;
					combined = (TimerTickHandler)Delegate.Combine(original, value);
				}
				while (original != System.Threading.Interlocked.CompareExchange(ref millisecondHandler, combined, original));
			}
			remove
			{
				TimerTickHandler original, combined;
				do
				{
					original = millisecondHandler;
					combined = (TimerTickHandler)Delegate.Remove(original, value);
				}
				while (original != System.Threading.Interlocked.CompareExchange(ref millisecondHandler, combined, original));
			}
		}

		private static Delegates.ChangeUidHandler changeUidHandler;

		/// <summary>
		/// Raised when a UID is to be changed, allowing the change to be refused or the new UID to be chosen.
		/// </summary>
		public static event Delegates.ChangeUidHandler OnChangeUid
		{
			add
			{
				Delegates.ChangeUidHandler original, combined;
				do
				{
					original = changeUidHandler;
					combined = (Delegates.ChangeUidHandler)Delegate.Combine(original, value);
				}
				while (original != System.Threading.Interlocked.CompareExchange(ref changeUidHandler, combined, original));
			}
			remove
			{
				Delegates.ChangeUidHandler original, combined;
				do
				{
					original = changeUidHandler;
					combined = (Delegates.ChangeUidHandler)Delegate.Remove(original, value);
				}
				while (original != System.Threading.Interlocked.CompareExchange(ref changeUidHandler, combined, original));
			}
		}

		internal static string ChangeUid(DicomDataSet dataSet, Enums.ChangeUidReason reason, string oldUid, object tag)
		{
			ChangeUidArgs args = new ChangeUidArgs(dataSet, reason, oldUid, tag);
			Delegates.ChangeUidHandler handler = changeUidHandler;
			// With no handler, or a handler that refuses, the result is null and the caller keeps
			// the old UID.
			if (handler != null)
			{
				handler(args);
			}
			if (args.AllowChange)
			{
				return args.NewUID;
			}
			return null;
		}

		private static bool showTextBoxForPresentationStates;

		public static bool ShowTextBoxForPresentationStates
		{
			get { return showTextBoxForPresentationStates; }
			set { showTextBoxForPresentationStates = value; }
		}

		private static int maximumNesting;

		internal static int MaximumNesting
		{
			get { return maximumNesting; }
			set { maximumNesting = value; }
		}

		internal static string currentLogFileName;

		/// <summary>   Gets the name of the current log file. </summary>

		public static string CurrentLogFileName
		{
			get { return currentLogFileName; }
		}

		private static System.Net.Sockets.AddressFamily defaultIpAddressFamily;

		public static System.Net.Sockets.AddressFamily DefaultIpAddressFamily
		{
			get { return defaultIpAddressFamily; }
			set { defaultIpAddressFamily = value; }
		}

		private static Font presentationStateFont;

		public static Font PresentationStateFont
		{
			get { return presentationStateFont; }
			set { presentationStateFont = value; }
		}

		internal delegate void TimerTickHandler(int ticks);

		internal class InlineTaskScheduler : TaskScheduler
		{
			protected override IEnumerable<Task> GetScheduledTasks()
			{
				return Enumerable.Empty<Task>();
			}

			protected override void QueueTask(Task task)
			{
				// Runs the task immediately on the queuing thread, so nothing is ever left
				// pending.
				TryExecuteTask(task);
			}

			protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
			{
				TryExecuteTask(task);
				// Reports success whatever the task's outcome; exceptions are held in the task
				// itself.
				return true;
			}
		}


		/// <summary>
		/// Loads the configuration file.
		/// </summary>
		public static void LoadConfigFile()
		{
			new LicenseConfigLoader();
		}

		internal static int nextSequenceNumber;

		/// <summary>   Generates a DICOM UID. </summary>
		///
		/// <returns>   The new UID. </returns>

		public static string NewUID()
		{
			int processId;
			using (Process proc = Process.GetCurrentProcess())
			{
				processId = proc.Id;
			}
			string uid = UIDRoot;
			// "X" is the default root: a random root is built from two numbers each below 99999,
			// and it differs on every call.
			if (uid == "X")
			{
				uid = "1.2.826.0.1.3680043.6." + random.Next(99999).ToString() + "." + random.Next(99999).ToString();
			}
			string newUid;
			do
			{
				// The counter is shared with NextIdText and taken atomically, so two calls in the
				// same second on one thread still differ.
				long counter = System.Threading.Interlocked.Increment(ref uidCounter);
				if (!uid.EndsWith("."))
				{
					uid += ".";
				}
				DateTime now = DateTime.Now;
				// The thread hash is cut to 0 to 1023, at most four digits.
				int hg = (Thread.CurrentThread.GetHashCode()) & 1023;
				// Layout is root, then yyyyMMddHHmmss (14 digits), process id, thread value and
				// counter mod 1000000 (at most six digits). For example, root "1.2.3." with
				// process 4321, thread 17 and counter 5 gives "1.2.3." + 14 digits + ".4321.17.5".
				newUid = String.Format("{0:G}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6:D2}.{7:D}.{8:D}.{9:D}", uid, now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, processId, hg, counter % 1000000L);
				// Drops the last two characters of the root before retrying; a trailing dot is
				// added back next pass. The loop ends once the UID fits the 64-character limit.
				uid = uid.Substring(0, uid.Length - 2);
			}
			while (newUid.Length > 64);
			return newUid;
		}

		/// <summary>   Returns the next identifier as text. </summary>
		///
		/// <returns>   A string. </returns>

		internal static string NextIdText()
		{
			return System.Threading.Interlocked.Increment(ref uidCounter).ToString();
		}

		/// <summary>   Gets the process name. </summary>
		///
		/// <value> The name of the process. </value>

		internal static string ProcessName
		{
			get { return Process.GetCurrentProcess().ProcessName; }
		}

		/// <summary>
		/// Gets or sets a prefix for all generated UIDs. If "X" (the default), a random prefix is used.
		/// </summary>
		public static string UIDRoot
		{
			get { return GetRegString("UIDRoot", "X"); }
			set { SetRegString("UIDRoot", value); }
		}

		/// <summary>
		/// Registers the performance counters. An existing category is only replaced when
		/// reregister is set.
		/// </summary>
		/// <param name="register"></param>
		/// <param name="reregister"></param>
		public static void RegisterPerformanceCounters(bool register, bool reregister)
		{
			// An existing category is kept unless reregister is set. With reregister set and
			// register not set, the category is only deleted.
			if (PerformanceCounterCategory.Exists("WelroVo.NET"))
			{
				if (!reregister)
				{
					return;
				}
				PerformanceCounterCategory.Delete("WelroVo.NET");
			}
			if (register)
			{
				CounterCreationDataCollection colDataCollection = new CounterCreationDataCollection();
				CounterCreationData counterData1 = new CounterCreationData { CounterType = PerformanceCounterType.NumberOfItems64, CounterName = "ForcedCacheClears" };
				colDataCollection.Add(counterData1);
				CounterCreationData counterData2 = new CounterCreationData { CounterType = PerformanceCounterType.NumberOfItems64, CounterName = "FramesPerSecond" };
				colDataCollection.Add(counterData2);
				string[] names = { "CDisplayCacheObject", "PixelContent", "HuffmanTable", "CLookup" };
				for (int i = 0; i < names.Length; i++)
				{
					CounterCreationData ccd = new CounterCreationData { CounterType = PerformanceCounterType.NumberOfItems64, CounterName = names[i] };
					colDataCollection.Add(ccd);
				}
				PerformanceCounterCategory.Create("WelroVo.NET", "WelroVo.NET counters", PerformanceCounterCategoryType.MultiInstance, colDataCollection);
			}
		}

		/// <summary>   Sets the forced cache clears counter to zero. </summary>

		internal static void ResetForcedCacheClears()
		{
			forcedCacheClearsCounter = GetPerformanceCounter("ForcedCacheClears");
			if (forcedCacheClearsCounter != null)
			{
				forcedCacheClearsCounter.RawValue = 0;
			}
		}

		private static bool usePerformanceCounters;

		public static bool UsePerformanceCounters
		{
			get { return usePerformanceCounters; }
			set { usePerformanceCounters = value; }
		}

		internal static PerformanceCounter GetPerformanceCounter(string name)
		{
			// Returns null when counters are disabled or the category is missing, so callers must
			// check for null. Each process uses its own instance, named after the process.
			if (UsePerformanceCounters && PerformanceCounterCategory.Exists("WelroVo.NET"))
			{
				return new PerformanceCounter("WelroVo.NET", name, ProcessName, false);
			}
			return null;
		}

		public static int Echo(string Node, int Port, string CallingAET, string CalledAET)
		{
			return EchoNode(Node, Port, CallingAET, CalledAET);
		}

		internal static int EchoNode(string node, int port, string callingAet, string calledAet)
		{
			int val;
			// The association is disposed even if Open or Echo throws, and the exception still
			// reaches the caller.
			using (DicomAssociation da = new DicomAssociation())
			{
				da.RequestedContexts.Add((string)DicomUIDs.SOPClasses.Verification);
				da.Open(node, port, callingAet, calledAet);
				da.Echo();
				val = da.LastStatus;
			}
			return val;
		}

		private static bool combinePdvs;

		public static bool CombinePDVs
		{
			get { return combinePdvs; }
			set { combinePdvs = value; }
		}

		private static bool lockGdiOperations;

		public static bool LockGdiOperations
		{
			get { return lockGdiOperations; }
			set { lockGdiOperations = value; }
		}

		/// <summary>   Returns the type of a DICOM status code. </summary>
		///
		/// <param name="statusCode">.</param>
		///
		/// <returns>.</returns>

		public static Enums.StatusType GetStatusCodeType(Enums.StatusCode statusCode)
		{
			var group = (int)statusCode;

			// Order matters: exact codes are tested before the high-nibble ranges. Example: 0xB000
			// >> 12 is 11, giving Warning.
			if (group == 0)
			{
				return Enums.StatusType.Success;
			}

			if (group == 1 || group >> 12 == 11 || statusCode == Enums.StatusCode.AttributeListError || statusCode == Enums.StatusCode.AttributeValueOutOfRange)
			{
				return Enums.StatusType.Warning;
			}

			// 0xFF00 and 0xFF01 are the two pending codes.
			if (group == 0xFF00 || group == 0xFF01)
			{
				return Enums.StatusType.Pending;
			}

			if (statusCode == Enums.StatusCode.Cancel)
			{
				return Enums.StatusType.Cancel;
			}

			// High nibble 0xA or 0xC means Failure. Codes outside every range are Unknown only if
			// the enum does not define them; defined ones count as Failure.
			if (group >> 12 == 10 || group >> 12 == 12)
			{
				return Enums.StatusType.Failure;
			}

			if (!Enum.IsDefined(typeof(Enums.StatusCode), statusCode))
			{
				return Enums.StatusType.Unknown;
			}
			return Enums.StatusType.Failure;
		}

		private static float fontScaling;

		/// <summary>
		/// Specifies a scaling factor used when displaying text in presentation state graphic layers.
		/// </summary>
		public static float FontScaling
		{
			get { return fontScaling; }
			set { fontScaling = value; }
		}

		private static bool indentJson;

		/// <summary>   Returns/replaces the flag that specifies whether JSON output is formatted or not. Defaults to not formatted. </summary>
		///
		/// <returns>   True if JSON output is formatted and false if not. </returns>

		public static bool IndentJson
		{
			get { return indentJson; }
			set { indentJson = value; }
		}

		internal static int NextSequence()
		{
			return System.Threading.Interlocked.Increment(ref nextSequenceNumber);
		}

		internal static bool ValidateFragmentsSet
		{
			get { return validateFragments != null; }
		}

		private static Enums.ViewerMode preferredBitmapMode;

		/// <summary>
		/// Returns/replaces the flag that specifies which viewer to use by default. Defaults to DirectX.
		/// </summary>
		public static Enums.ViewerMode PreferredBitmapMode
		{
			get { return preferredBitmapMode; }
			set { preferredBitmapMode = value; }
		}

		/// <summary>
		/// Determines which mechanism is used when rendering bitmaps: the preferred mode when DirectX is
		/// available, otherwise GDI.
		/// </summary>
		internal static Enums.ViewerMode usedBitmapMode
		{
			get
			{
				// The enum's default value means no preference; GDI is used then, and also when
				// DirectX is not initialised.
				if (PreferredBitmapMode != default(Enums.ViewerMode))
				{
					if (DirectXContext.IsInitialized())
					{
						return PreferredBitmapMode;
					}
				}
				return Enums.ViewerMode.Gdi;
			}
		}

		internal static void DisposeStaticResources()
		{
			DirectXContext.GetInstance().Dispose();
		}

		private static string defaultFFmpegFilter;

		public static string DefaultFFmpegFilter
		{
			get { return defaultFFmpegFilter; }
			set
			{
				if (defaultFFmpegFilter != value)
				{
					defaultFFmpegFilter = value;
				}
			}
		}

		internal static List<string> defaultSopClasses;

		public static ReadOnlyCollection<string> DefaultSOPClasses
		{
			// A read-only wrapper over the live list, so callers cannot add or remove entries.
			get { return defaultSopClasses.AsReadOnly(); }
		}

		private static bool reuseOnlyExactArraySize;

		public static bool ReuseOnlyExactArraySize
		{
			get { return reuseOnlyExactArraySize; }
			set { reuseOnlyExactArraySize = value; }
		}

		private static bool reuseArrays;

		public static bool ReUseArrays
		{
			get { return reuseArrays; }
			set { reuseArrays = value; }
		}

		internal static event Action RegValuesChangedEvent
		{
			add
			{
				Action original, combined;
				do
				{
					original = regValuesChanged;
					combined = (Action)Delegate.Combine(original, value);
				}
				while (original != System.Threading.Interlocked.CompareExchange(ref regValuesChanged, combined, original));
			}
			remove
			{
				Action original, combined;
				do
				{
					original = regValuesChanged;
					combined = (Action)Delegate.Remove(original, value);
				}
				while (original != System.Threading.Interlocked.CompareExchange(ref regValuesChanged, combined, original));
			}
		}

		internal static void ReloadRegistry()
		{
			Action handler = regValuesChanged;
			if (handler != null)
			{
				handler();
			}
			// Missing registry word defaults to 1, so DS and IS values are kept as strings unless
			// set to 0.
			DsAndIsAsStrings = GetRegWord("DSandISAsStrings", 1) > 0;
		}

		/// <summary>   Returns a random colour. </summary>
		///
		/// <returns>.</returns>

		internal static System.Drawing.Color RandomColour()
		{
			var random = new System.Random();
			return System.Drawing.Color.FromArgb(random.Next(256), random.Next(256), random.Next(256));
		}

		/// <summary>   Gets a keyword. </summary>
		///
		/// <param name="Group">    The group. </param>
		/// <param name="Element">  The element. </param>
		///
		/// <returns>   The keyword. </returns>

		public static Enums.Keyword Keyword(ushort Group, ushort Element)
		{
			// Packs the tag as group in the high 16 bits and element in the low 16:
			// (0x0010,0x0020) gives 0x00100020.
			return (Enums.Keyword)(uint)((Group << 16) + Element);
		}

		/// <summary>   Keyword group. </summary>
		///
		/// <param name="keyword">  The keyword. </param>
		///
		/// <returns>   The keyword group. </returns>

		internal static ushort GroupOf(this Enums.Keyword keyword)
		{
			// Inverse of Keyword: the high 16 bits.
			return (ushort)((uint)keyword >> 16);
		}

		/// <summary>   Keyword element. </summary>
		///
		/// <param name="keyword">  The keyword. </param>
		///
		/// <returns>   The keyword element. </returns>

		internal static ushort ElementOf(this Enums.Keyword keyword)
		{
			// Inverse of Keyword: the low 16 bits.
			return (ushort)((uint)keyword & 0xffff);
		}

		/// <summary>
		/// Gets or sets the FlushLevel.
		/// </summary>
		public static Enums.LogLevel FlushLevel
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

		private static Enums.LogLevel flushLevel;

		/// <summary>   Loads the names of the well-known UIDs. </summary>
		private static void LoadUIDs()
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			foreach (var id in new[] { "ApplicationContexts", "FramesOfReference", "MetaSOPClasses", "SOPClasses", "TransferSyntaxes", "WellKnownInstances" })
			{
				var fields = assembly.GetType(string.Format("{0}.DicomUIDs.{1}", typeof(DicomGlobal).Namespace, id)).GetFields();
				for (var uid = 0; uid < fields.Length; uid++)
				{
					var field = fields[uid];
					// Dictionary.Add throws on a repeated UID value, which ends loading of the
					// remaining names.
					uidNames.Add(field.GetValue(null).ToString(), field.Name);
				}
			}
		}

		private static readonly List<Enums.Keyword> deidentifyInLog;

		/// <summary>   Gets the attributes that are de-identified in the log. </summary>

		public static List<Enums.Keyword> DeidentifyInLog
		{
			get { return deidentifyInLog; }
		}

		private static Platform2 DetectPlatform()
		{
			PlatformID id = Environment.OSVersion.Platform;
			switch (id)
			{
				case PlatformID.Win32NT:
					{
						return Platform2.a;
					}
				case PlatformID.Unix:
				case PlatformID.MacOSX:
				// Unix, MacOSX and raw value 128 are accepted only under Mono; otherwise error 715
				// is thrown.
				case (PlatformID)128:
					{
						if (Type.GetType("Mono.Runtime") != null)
						{
							return Platform2.b;
						}
						throw new DicomException((DicomErrorSource)null, 715);
					}
			}
			// Any other platform throws error 701 with the platform name.
			throw new DicomException(701, Environment.OSVersion.Platform.ToString());
		}
	}
}
