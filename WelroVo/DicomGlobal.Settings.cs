using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WelroVo.Enums;
using WelroVo.EventArguments;

namespace WelroVo
{
    /// <summary>
    /// Provides an aggregated place for static members
    /// </summary>
	public static partial class DicomGlobal
	{
        /// <summary>
        /// Determines whether a given stream contains DICOM data
        /// </summary>
        /// <param name="stream">The source stream</param>
        /// <returns>True if the stream contains a DICOM file</returns>
        /// <remarks>
        /// <para>For seekable streams, the original position is restored after the check</para>
        /// </remarks>
		public static bool IsDICOM(Stream stream)
		{
			bool result;
			try
			{
				long oldStreamPosition = 0L;
				byte[] testBytes;

				// A DICOM file starts with a 128-byte preamble followed by the "DICM" prefix at
				// offset 128.
				if (stream.CanSeek)
				{
					oldStreamPosition = stream.Position;
					stream.Position = 128;
				}
				else
				{
					// A non-seekable stream cannot jump ahead, so the preamble is read and
					// discarded instead; its bytes are consumed and cannot be restored.
					testBytes = new byte[128];
					stream.Read(testBytes, 0, 128);
					oldStreamPosition = 0;
				}

				testBytes = new byte[4];
				stream.Read(testBytes, 0, 4);

				// Without the prefix the stream is not treated as DICOM; a seekable stream is
				// rewound before returning.
				if (testBytes[0] != 'D' || testBytes[1] != 'I' || testBytes[2] != 'C' || testBytes[3] != 'M')
				{
					if (stream.CanSeek)
						stream.Position = oldStreamPosition;
					return false;
				}

				// The next 8 bytes must be the first element of the file meta information: tag
				// (0002,0000), explicit VR "UL" and a 2-byte length of 4, stored little-endian.
				byte[] headerBytes = new byte[8];
				stream.Read(headerBytes, 0, 8);

                if (stream.CanSeek)
					stream.Position = oldStreamPosition;

				// For a seekable stream the position was already restored above, whatever the
				// result.
				result = headerBytes[0] == 2 && headerBytes[1] == 0 && headerBytes[2] == 0 && headerBytes[3] == 0
					&& headerBytes[4] == 'U' && headerBytes[5] == 'L' && headerBytes[6] == 4 && headerBytes[7] == 0;
			}
			catch
			{
				// Any exception counts as "not DICOM"; note that the caller's stream is closed in
				// this case.
				stream.Close();
				result = false;
			}
			return result;
		}

        /// <summary>
        /// Determines whether a given file contains DICOM data
        /// </summary>
        /// <param name="Filename">The source file</param>
        /// <returns>True if the file contains a DICOM file</returns>
		public static bool IsDICOM(string Filename)
		{
			bool result;
			// The file is opened read-only and always disposed, even if the check fails.
			using (FileStream fileStream = new FileStream(Filename, FileMode.Open, FileAccess.Read))
			{
				result = DicomGlobal.IsDICOM(fileStream);
			}
			return result;
		}

        /// <summary>
        /// Specifies whether files are closed after reading instead of being memory mapped - default false
        /// </summary>
		public static bool CloseFilesAfterReading
		{
			get
			{
				// Stored under the registry name "DisableMemoryMapping"; any value above zero
				// means true.
				return GetRegWord("DisableMemoryMapping", 0) > 0;
			}
			set
			{
				SetRegWord("DisableMemoryMapping", value ? 1 : 0);
				// Also updates the default read behaviour, so reads that use the defaults see the
				// change immediately, not only after the registry is read again.
				DicomGlobal.DefaultReadBehaviour.CloseFilesAfterReading = value;
			}
		}

        /// <summary>
        /// Specifies the colour converter to be used
        /// </summary>
        public static IColourConverter ColourConverter
		{
			get
			{
				return DicomGlobal.colourConverter;
			}
			set
			{
                DicomGlobal.colourConverter = value;
			}
		}

        /// <summary>
        /// Specifies whether application exceptions are to be thrown or rendered as an exploded DICOM image
        /// </summary>
		public static bool RenderException
		{
			get
			{
				return DicomGlobal.legacyMode;
			}
			set
			{
				DicomGlobal.legacyMode = value;
			}
		}

        /// <summary>
        /// Specified the valid minimum date for a Dicom date field
        /// </summary>
		public static DateTime ValidDateMin
		{
			get
			{
				return DicomGlobal.earliestDate;
			}
			set
			{
				DicomGlobal.earliestDate = value;
			}
		}

        /// <summary>
        /// Specifies the highest valid Dicom date
        /// </summary>
		public static DateTime ValidDateMax
		{
			get
			{
				return DicomGlobal.latestDate;
			}
			set
			{
				DicomGlobal.latestDate = value;
			}
		}

        /// <summary>
        /// Specifies the earliest valid date and time
        /// </summary>
		public static DateTime MinimumDateTime
		{
			get
			{
				return DicomGlobal.earliestTimestamp;
			}
			set
			{
				DicomGlobal.earliestTimestamp = value;
			}
		}
        
        /// <summary>
        /// Specifies the latest valid date and time
        /// </summary>
		public static DateTime MaximumDateTime
		{
			get
			{
				return DicomGlobal.latestTimestamp;
			}
			set
			{
				DicomGlobal.latestTimestamp = value;
			}
		}

        /// <summary>
        /// Specified the default character set used to interpret Dicom files
        /// </summary>
		public static string DefaultCharacterSet
		{
			get
			{
				return DicomGlobal.defaultCharacterSet;
			}
			set
			{
				DicomGlobal.defaultCharacterSet = value;
			}
		}

        /// <summary>
        /// Specifies whether ISO 2022 escape sequences are assumed when interpreting character sets
        /// </summary>
        public static bool Assume2022Escapes
		{
			get
			{
				return DicomGlobal.assume2022Escapes;
			}
			set
			{
				DicomGlobal.assume2022Escapes = value;
			}
		}

        /// <summary>
        /// Specifies the timeout in seconds for network connections - default is 60 seconds
        /// </summary>
		public static int Timeout
		{
			get
			{
				// The value is in seconds; 60 is returned when nothing is stored.
				return GetRegWord("Timeout", 60);
			}
			set
			{
				SetRegWord("Timeout", value);
			}
		}

        /// <summary>
        /// Defines if aasociation move requests from C-FIND, C-GET abd C-MOVE timeout after tehabove timeout in seconds, default is yes
        /// </summary>
        public static bool MoveTimesOut
		{
			get
			{
                // Absent a stored value this defaults to 1, which means true.
                return GetRegWord("MoveTimesOut", 1) > 0;
			}
			set
			{
				SetRegWord("MoveTimesOut", value ? 1 : 0);
			}
		}

        /// <summary>
        /// Specifies whether UIDs are changed when lossy compression is applied - default is yes
        /// </summary>
        public static bool ChangeLossyUIDs
		{
			get
			{
                return GetRegWord("ChangeLossyUIDs", 1) > 0;
			}
			set
			{
				SetRegWord("ChangeLossyUIDs", value ? 1 : 0);
			}
		}

        /// <summary>
        /// Specifies the maximum size of the PDU to be created - default is 64Kbytes
        /// </summary>
		public static int MaximumPDUSize
		{
			get
			{
				// 65536 bytes (64 KB) when nothing is stored; the value is passed through
				// unchecked.
				return GetRegWord("MaxPDU", 65536);
			}
			set
			{
				SetRegWord("MaxPDU", value);
			}
		}

        /// <summary>
        /// Fires to allow validation of the fragments of pixel data
        /// </summary>
        public static event Action<ValidateFragmentsArgs> ValidateFragments
        {
            add
            {
                Action<ValidateFragmentsArgs> current = fragmentValidator;
                Action<ValidateFragmentsArgs> previous;
                do
                {
                    previous = current;
                    var combined = (Action<ValidateFragmentsArgs>)Delegate.Combine(previous, value);
                    // Swap in the combined list only if no other thread changed the field since it
                    // was read; otherwise retry with the newer value, so concurrent subscriptions
                    // are never lost.
                    current = Interlocked.CompareExchange(ref fragmentValidator, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                Action<ValidateFragmentsArgs> current = fragmentValidator;
                Action<ValidateFragmentsArgs> previous;
                do
                {
                    previous = current;
                    // Same lock-free retry as add: removing an absent handler leaves the list
                    // unchanged, and the swap then succeeds at once.
                    var reduced = (Action<ValidateFragmentsArgs>)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref fragmentValidator, reduced, previous);
                }
                while (current != previous);
            }
        }

        internal static void ValidateDataSet(
            FragmentReaderBase fragmentSequence, DicomDataSet ds)
        {
            // With no subscribers the fragment reader is never invoked, so validation costs
            // nothing by default.
            if (fragmentValidator != null)
                fragmentSequence.ValidateFragments(fragmentValidator, ds);
        }

        private static void EnsureGroupEntry(
            Dictionary<SOPClassGroups, List<string>> groups, SOPClassGroups group)
        {
            // Locking the dictionary itself keeps concurrent first requests for the same group
            // from both adding it, which would throw on the duplicate key.
            lock (groups)
            {
                if (!groups.ContainsKey(group))
                    groups.Add(group, new List<string>());
            }
        }

        /// <summary>
        /// Returns the list of SOP Class IDs referenced by the supplied enumeration
        /// </summary>
        public static List<string> SOPClassGroup(SOPClassGroups Group)
        {
            EnsureGroupEntry(sopClassGroups, Group);

            // The caller gets the shared list itself, so any change it makes is seen by every
            // later caller for that group.
            return sopClassGroups[Group];
        }

        /// <summary>
        /// Used by testing classes to access private methods - usage is undefined 
        /// </summary>
        /// <exception cref="DicomException">Method not defined</exception>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static object DebugMethod(string MethodName, params object[] Args)
        {
            // Only "ActualFrameCount" is recognised; any other name raises error 739.
            if (MethodName == "ActualFrameCount")
            {
                if (Args.Length != 1)
                    throw new DicomException(738);

                // The single argument may be either a data set or an image, whose data set is then
                // used; anything else raises error 738.
                var ds = Args[0] as DicomDataSet;
                if (ds == null)
                {
                    var image = Args[0] as DicomImage;
                    if (image != null)
                        ds = image.DataSet;
                }

                if (ds == null)
                    throw new DicomException(738);

                return ds.ActualFrameCount;
            }
            throw new DicomException(739, MethodName);
        }

        /// <summary>
        /// Returns the list of transfer syntax values supported by a particular
        /// SOP class
        /// </summary>
		public static List<string> OfferedTransferSyntaxes(SOPClassGroups Group)
        {
            // Same lazy, shared-list behaviour as SOPClassGroup, but kept in a separate
            // dictionary.
            EnsureGroupEntry(offeredSyntaxGroups, Group);

            return offeredSyntaxGroups[Group];
        }
	}
}
