using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Numerics;
using System.Threading;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using WelroVo.Enums;
using WelroVo.EventArguments;
using Microsoft.Win32;
using System.Security.Cryptography;
using SharpDX;

namespace WelroVo
{
	// Static global properties and methods used when reading or creating DICOM datasets and when using DICOM services.
	public static partial class DicomGlobal
	{
		// Generates a new UID from a Guid according to DICOM standards (Part5, Annexe B).
		// Because a UID should not have more than 64 characters, a further conversion is applied to the Guid.
		//
		// Arguments:
		// guid:				Guid of 128bit length
		//
		// The hexadecimal digits of the Guid are turned into a byte array, which is read as an unsigned integer.
		// The UID starts with the characters '2.25.', followed by the decimal representation of that integer.
		public static string GuidToUID(Guid guid)
		{
			string uid = "2.25.";
			byte[] data;
			BigInteger bigInt;

			// dicom standard: http://dicom.nema.org/dicom/2013/output/chtml/part05/apndx_b.html
			data = ParseHexBytes(guid.ToString().Replace("-", ""));
			// A zero byte is appended because BigInteger reads the array as little-endian two's
			// complement. Without it, a last byte of 0x80 or more would give a negative number.
			// For example, a single byte { 0xFF } reads as -1, but { 0xFF, 0 } reads as 255.
			bigInt = new BigInteger(data.Concat(new byte[] { 0 }).ToArray());

			// The result is always "2.25." followed by a non-negative decimal, as Part 5 Annex B
			// requires.
			return uid + bigInt.ToString();
		}

		// Standard globally incremental variable
		internal static string NextSequenceText()
		{
			return Interlocked.Increment(ref uidCounter).ToString();
		}

		internal static long GetObjectId(object obj)
		{
			bool firsttime;
			return objectIdGenerator.GetId(obj, out firsttime);
		}

		// Root of generated UIDs.
		public static string UIDRoot
		{
			get { return GetRegString("UIDRoot", "X"); }
			set { SetRegString("UIDRoot", value); }
		}

		internal static string ProcessName { get { return Process.GetCurrentProcess().ProcessName; } }

		// Creates the performance counter category.
		// When the category already exists, nothing happens unless reregister is true, in which case it is deleted first.
		//
		// Arguments:
		// register:		Creates the counters.
		// reregister:		When true, an existing category is deleted before the counters are created.
		public static void RegisterPerformanceCounters(bool register, bool reregister)
		{
			string[] names;
			int j;
			CounterCreationDataCollection ccdc;

			// The delete happens even when register is false, so (false, true) only removes an
			// existing category.
			if (PerformanceCounterCategory.Exists("WelroVo.NET"))
			{
				if (!reregister)
					return;
				PerformanceCounterCategory.Delete("WelroVo.NET");
			}

			if (register)
			{
				ccdc = new CounterCreationDataCollection();

				ccdc.Add(new CounterCreationData { CounterType = PerformanceCounterType.NumberOfItems64, CounterName = "ForcedCacheClears" });
				ccdc.Add(new CounterCreationData { CounterType = PerformanceCounterType.NumberOfItems64, CounterName = "FramesPerSecond" });

				names = new[] { "PixelContent", "HuffmanTable", "CLookup" };
				for (j = 0; j < names.Length; ++j)
					ccdc.Add(new CounterCreationData { CounterType = PerformanceCounterType.NumberOfItems64, CounterName = names[j] });

				// MultiInstance lets each process keep its own instance, which
				// CreatePerformanceCounter names after the process.
				PerformanceCounterCategory.Create("WelroVo.NET", "WelroVo.NET counters", PerformanceCounterCategoryType.MultiInstance, ccdc);
			}
		}

		// Opens the counter of forced cache clears and resets it.
		internal static void InitializeForcedCacheCounter()
		{
			forcedCacheClearsCounter = CreatePerformanceCounter("ForcedCacheClears");
			// The result is null when counters are disabled or the category is not registered, and
			// callers must allow for that.
			if (forcedCacheClearsCounter != null)
				forcedCacheClearsCounter.RawValue = 0;
		}

		public static string SigningLicensePrefix
		{
			get { return categoryName; }
			set { categoryName = value; }
		}

		// Defines whether performance counters are used.
		public static bool UsePerformanceCounters
		{
			get { return disableCompression; }
			set { disableCompression = value; }
		}

		internal static PerformanceCounter CreatePerformanceCounter(string counterName)
		{
			if (!UsePerformanceCounters)
				return null;
			if (!PerformanceCounterCategory.Exists("WelroVo.NET"))
				return null;
			// The counter is opened writable (readOnly false) so that RawValue can be set.
			return new PerformanceCounter("WelroVo.NET", counterName, ProcessName, false);
		}

		// A DICOM Verification command is sent to a specified node.
		// Arguments:
		// Node:	DNS-name or IP address of the receiving node
		// Port:	TCP port the receiving SCP application is listening to
		// CallingAET:	AE title of the associating application
		//	CalledAET:		AE title of the receiving application
		//	localIP:		IP address of the local network interface to use
		public static int Echo(string Node, int Port, string CallingAET, string CalledAET, string LocalIP = "")
		{
			return RunEcho(Node, Port, CallingAET, CalledAET, LocalIP);
		}

		internal static int RunEcho(string Node, int Port, string CallingAET, string CalledAET, string LocalIP = "")
		{
			DicomAssociation association;
			int status;

			status = 0;
			// Dispose runs in finally, so the association is released even when Open or Echo
			// throws. The exception still reaches the caller, and 0 is returned only if no
			// exception occurs.
			association = new DicomAssociation();
			try
			{
				association.RequestedContexts.Add((string)DicomUIDs.SOPClasses.Verification);
				association.Open(Node, Port, CallingAET, CalledAET, LocalIP);
				association.Echo();
				// The Verification context must be requested before Open, because contexts are
				// agreed when the association is opened.
				status = association.LastStatus;
			}
			finally
			{
				if (association != null)
					association.Dispose();
			}

			return status;
		}

		public static bool CombinePDVs
		{
			get { return combinePdvs; }
			set { combinePdvs = value; }
		}

		public static bool LockGdiOperations
		{
			get { return isDebugMode; }
			set { isDebugMode = value; }
		}

		// Maps a DICOM status to a status type.
		// Argument:
		// statusCode:	The status returned by the remote node.
		public static StatusType GetStatusCodeType(StatusCode statusCode)
		{
			int code = (int)statusCode;

			if (code == 0)
				return StatusType.Success;

			// A shift of 12 keeps the top hex digit, so 0xB000 to 0xBFFF (e.g. 0xB007 >> 12 = 11)
			// are warnings. These checks run before the failure ranges, so the two named codes
			// count as warnings wherever their values fall.
			if (code == 1 || code >> 12 == 11 || statusCode == StatusCode.AttributeListError || statusCode == StatusCode.AttributeValueOutOfRange)
				return StatusType.Warning;

			if (code == 0xFF00 || code == 0xFF01)
				return StatusType.Pending;

			// Cancel is tested before the 0xA000 and 0xC000 ranges, so it stays Cancel even if its
			// value lies inside one of them.
			if (statusCode == StatusCode.Cancel)
				return StatusType.Cancel;

			// 0xA000 to 0xAFFF and 0xC000 to 0xCFFF count as failures whether or not the enum
			// defines the value.
			if (code >> 12 == 10 || code >> 12 == 12)
				return StatusType.Failure;

			// Any other value counts as Unknown only when StatusCode does not define it; defined
			// values fall through to Failure.
			if (!Enum.IsDefined(typeof(StatusCode), statusCode))
				return StatusType.Unknown;

			return StatusType.Failure;
		}

		public static float FontScaling
		{
			get { return defaultScale; }
			set { defaultScale = value; }
		}

		// Defines whether the JSON encoding should be indented.
		public static bool IndentJson
		{
			get { return indentJson; }
			set { indentJson = value; }
		}

		// Hands out unique identifiers in a thread-safe way.
		internal static int NextIdentifier()
		{
			// Each call returns a distinct value, even across threads.
			return Interlocked.Increment(ref ProcessingDepth);
		}

		internal static bool ValidateFragmentsSet { get { return fragmentValidator != null; } }

		public static ViewerMode PreferredBitmapMode
		{
			get { return defaultViewerMode; }
			set { defaultViewerMode = value; }
		}

		// The preferred mode is used only when the graphics device is initialized; otherwise GDI is used.
		internal static ViewerMode UsedBitmapMode
		{
			get
			{
				// default(ViewerMode) counts as "no preference". Any other mode is used only when
				// the graphics device is ready; otherwise GDI is used.
				if (PreferredBitmapMode != default(ViewerMode) && GraphicsDevice.IsInitialized())
					return PreferredBitmapMode;

				return ViewerMode.Gdi;
			}
		}

		internal static string ApplyUidChange(DicomDataSet ds, ChangeUidReason reason, string originalUID, object data, string newUID = "")
		{
			ChangeUidArgs args = new ChangeUidArgs(ds, reason, originalUID, data);

			// A registered handler decides alone, and newUID is ignored in that case. Without a
			// handler, a blank or whitespace newUID leaves args.NewUID as constructed.
			if (changeUidHandler != null)
				changeUidHandler(args);
			else if (!string.IsNullOrWhiteSpace(newUID))
				args.NewUID = newUID;

			if (args.AllowChange)
				return args.NewUID;

			// Null means the change was refused, and callers must keep the original UID.
			return null;
		}

		internal static void ReleaseFilter()
		{
			GraphicsDevice.Instance().Dispose();
		}

		public static string DefaultFFmpegFilter
		{
			get { return defaultFfmpegFilter; }
			set
			{
				if (defaultFfmpegFilter != value)
					defaultFfmpegFilter = value;
			}
		}

		public static ReadOnlyCollection<string> DefaultSOPClasses
		{
			get { return SopClassUids.AsReadOnly(); }
		}
	}
}
