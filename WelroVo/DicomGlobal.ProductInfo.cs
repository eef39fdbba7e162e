using System;
using System.Reflection;
using WelroVo.DicomCodecs;
using WelroVo.DicomUIDs;
using WelroVo.Enums;

namespace WelroVo
{
	public
	static
	partial class DicomGlobal {

		internal static void LoadMpegAdapter()
		{
			// Returns at once when IsCacheDirty is already set, and the flag is only set after a
			// successful merge, so calling this again adds nothing twice.
			if (IsCacheDirty)
				return;

			try
			{
				// A missing adapter yields null and only a warning is logged; any exception here
				// is caught and logged, so loading never fails the caller.
				Assembly l_mediaLibLocation = DicomHelpers.LoadPlatformAssembly("MpegLibraryLocation", "FFmpeg.Adapter", "FFmpeg", false);

				if (l_mediaLibLocation != null)
				{
					//  initialise the mpeg factory and pass it to the codec
					CodecFactory mpegFactory = l_mediaLibLocation.CreateInstance("FFmpeg.Adapter.MpegFactory") as CodecFactory;

					// Syntaxes are still added when the factory cannot be created.
					if (mpegFactory != null)
						CodecGlobal.RegisterCodec(mpegFactory);

					// Each MPEG syntax is added only if absent, so rerunning leaves no duplicates
					// in the accepted or offered lists.
					SOPClassGroups[] imageGroups = { SOPClassGroups.Images8Bit, SOPClassGroups.Images16Bit, SOPClassGroups.Images32Bit };
					string[] mpegSyntaxes = { TransferSyntaxes.MPEG2, TransferSyntaxes.MPEG2_HL, TransferSyntaxes.MPEG4, TransferSyntaxes.MPEG4_BD };

					foreach (SOPClassGroups group in imageGroups)
						foreach (string syntax in mpegSyntaxes)
							if (!AcceptedTransferSyntaxes(group).Contains(syntax))
								AcceptedTransferSyntaxes(group).Add(syntax);

					foreach (SOPClassGroups group in imageGroups)
						foreach (string syntax in mpegSyntaxes)
							if (!OfferedTransferSyntaxes(group).Contains(syntax))
								OfferedTransferSyntaxes(group).Add(syntax);

					// Runs after both lists are extended so the merged group syntaxes include the
					// MPEG entries.
					MergeGroupTransferSyntaxes();
					IsCacheDirty = true;
				}
				else
					global::Logger.LogMessage(null, LogLevel.L_WARN, "MPEG Adapter DLL not found"); 
			}
			catch (Exception  e) { global::Logger.LogException(null, e, "Error loading FFmpeg adapter"); }
		}



		/// <summary>
		/// Get and set the number of threads used by the engine.
		/// </summary>
		public static int ThreadCount { 
			get { return GeometryHelper; } 
			set
			{
				GeometryHelper = value;
				global::Logger.LogMessage(null, LogLevel.L_PROFILE, "ThreadCount = " + value.ToString());
			}
		}

		/// <summary>
		/// Get and set the name of the product making use WelroVo
		/// </summary>
		public static string ProductName
		{
			set { applicationName = value; }
			get { return applicationName; }
		}


		/// <summary>
		/// Get and set the value to use for the root UID. 
		/// </summary>
		public static string ImplementationUID
		{
			set
			{
				DicomHelpers.ValidateDataSet(value);
				implementationUid = value;
			}
			get
			{
				// An empty value means unset; the registry value or the built-in class UID is used
				// and kept.
				if (implementationUid == "")
					implementationUid = DicomHelpers.NormalizeNumericString(GetRegString("ImplementationUID", ImplementationInfo.ImplementationUid));
				return implementationUid;
			}
		}

		/// <summary>
		/// Get and set the name for this specific implementation need not be unique, at most 16 characters
		/// </summary>
		public static string ImplementationName
		{
			get
			{
				if (implementationName == "")
				{
					implementationName = GetRegString("ImplementationName", "WelroVo.NET");
					// A registry value over 16 characters is cut to its first 16, while the setter
					// rejects such a value.
					if (implementationName.Length > 16)
						implementationName = implementationName.Substring(0, 16);
				}
				return implementationName;
			}
			set
			{
				if (value.Length <= 16)
					implementationName = value;
				else
					throw new DicomException(0x1FF);
			}
		}

		/// <summary>
		/// The direction strings; the array must contain exactly 6 values.
		/// </summary>
		public static string[] DirectionStrings
		{
			get { return OrientationCodes; }
			set
			{
				// Only the count is checked; null or empty entries are accepted as given.
				if (value.Length != 6)
					throw new DicomException(0x1E6, "DirectionStrings", 6);

				OrientationCodes = value;
			}
		}

		/// <summary>
		/// The quadruped direction strings; the array must contain exactly 14 values.
		/// </summary>
		public static string[] QuadrupedDirectionStrings
		{
			get { return ShortCodes; }
			set
			{
				if (value.Length != 14)
					throw new DicomException(0x1E6, "QuadrupedDirectionStrings", 14);

				ShortCodes = value;
			}
		}
	}

}
