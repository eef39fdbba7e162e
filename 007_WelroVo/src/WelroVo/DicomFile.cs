using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace WelroVo
{
	#region ReadBehaviours

	/// <summary>
	/// Properties that controls how a DICOM file should/is read from file or buffer.
	/// </summary>
	public class ReadBehaviours
	{
		/// <summary>
		/// Each default is read from stored configuration every time an instance is created. A flag
		/// is on only when its stored word is greater than zero, so a missing value leaves it off.
		/// </summary>
		public ReadBehaviours()
		{
			// When nothing is stored, files with a blank transfer syntax are treated as Implicit
			// VR Little Endian.
			BlankTransferSyntax = DicomGlobal.GetRegString("BlankTransferSyntax", (string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			ZeissBug = DicomGlobal.GetRegWord("ZeissBug") > 0;
			DontReadPixels = DicomGlobal.GetRegWord("DontReadPixels") > 0;
			IgnoreAfterPixels = DicomGlobal.GetRegWord("IgnoreAfterPixels") > 0;
			IgnoreUNImplicitRule = DicomGlobal.GetRegWord("IgnoreUNImplicitRule") > 0;
			IgnoreIconLengths = DicomGlobal.GetRegWord("IgnoreIconLengths") > 0;
			TolerateBadOffsets = DicomGlobal.GetRegWord("TolerateBadOffsets") > 0;
			// The only flag that defaults to on when nothing is stored, because the fallback
			// passed in is 1.
			ThrowNotDICOMDIRError = DicomGlobal.GetRegWord("ThrowNotDICOMDIRError", 1) > 0;
			IgnorePrivateSequences = DicomGlobal.GetRegWord("IgnorePrivateSequences") > 0;
			DiscardBadIcons = DicomGlobal.GetRegWord("DiscardBadIcons") > 0;
			// Taken from the global setting rather than read by name, so it follows whatever
			// DicomGlobal currently holds.
			CloseFilesAfterReading = DicomGlobal.CloseFilesAfterReading;
            // Always starts off whatever is stored, and can only be turned on in code.
            IgnoreBOT = false;
			SilentEndOfFileReached = DicomGlobal.GetRegWord("SilentEndOfFileReached") > 0;
			ForceImplicitVRForPrivateSequenceItem = DicomGlobal.GetRegWord("ForceImplicitVRForPrivateSequenceItem") > 0;
            TolerateBadSequenceEndMarkerLength = DicomGlobal.GetRegWord("TolerateBadSequenceEndMarkerLength") > 0;
		}

		string BlankTransferSyntax_;
		/// <summary>
		/// Some DICOM files have a blank TransferSyntaxUID. This property controls how such files are dealt with.
		/// Set to DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian to force TransferSyntaxUID to be Explicit_VR_Little_Endian.
		/// Set to DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian to force TransferSyntaxUID to be Implicit_VR_Little_Endian.
		/// Set to a custom TransferSyntaxUID string to force TransferSyntaxUID to be successfully to parsed custom class.
		/// Set to an empty string to discard the import.
		/// </summary>
		public string BlankTransferSyntax
		{
			get
			{
				return BlankTransferSyntax_;
			}
			set
			{
				BlankTransferSyntax_ = value;
			}
		}

		bool ZeissBug_;
		/// <summary>
		/// If true un-nests attributes (0002,0010) and (0002,0012) from their Sequence.
        /// The DICOM standard is versatile on how the meta information is encoded, but most implementations require these attributes to be at root level.
		/// </summary>
		public bool ZeissBug
		{
			get
			{
				return ZeissBug_;
			}
			set
			{
				ZeissBug_ = value;
			}
		}

		bool DontReadPixels_ = false;
		/// <summary>
		/// If this is true Dicom will not read pixel attributes.
		/// </summary>
		public bool DontReadPixels
		{
			get
			{
				return DontReadPixels_;
			}
			set
			{
				DontReadPixels_ = value;
			}
		}

		bool IgnoreAfterPixels_;
		/// <summary>
        /// When Dicom encounters a PixelData attribute it stops reading attributes of that DataSet unless this property is set to true.
        /// If this is true Dicom continues to read attribute after encountering a PixelData element.
		/// </summary>
		public bool IgnoreAfterPixels
		{
			get
			{
				return IgnoreAfterPixels_;
			}
			set
			{
				IgnoreAfterPixels_ = value;
			}
		}

		/// <summary>
		/// Zero is the "no stop tag" value, so it can never name a real attribute to stop after.
		/// </summary>
		uint IgnoreAfterTag_ = 0U;
        /// <summary>
        /// If this is set Dicom stops reading after the specified attribute.
        /// Set this property to 0 to avoid this behaviour.
        /// </summary>
        public uint IgnoreAfterTag
		{
			get
			{
				return IgnoreAfterTag_;
			}
			set
			{
				IgnoreAfterTag_ = value;
			}
		}

		/// <summary>
		/// Left null by the constructor. Readers of this property must accept null as well as an
		/// empty array.
		/// </summary>
		int[] IgnoreExceptions_;
        /// <summary>
        /// This property allows you to let Dicom ignore some exceptions.
        /// Add any exception number to make the operation continue disregarding the error that caused the exception.
        /// </summary>
        public int[] IgnoreExceptions
		{
			get
			{
				return IgnoreExceptions_;
			}
			set
			{
				IgnoreExceptions_ = value;
			}
		}

		bool SilentEndOfFileReached_;
		public bool SilentEndOfFileReached
		{
			get
			{
				return SilentEndOfFileReached_;
			}
			set
			{
				SilentEndOfFileReached_ = value;
			}
		}

        bool IgnoreUNImplicitRule_;
        /// <summary>
        /// Still read from configuration and copied, so existing settings keep loading even though
        /// the value has no effect.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("IgnoreUNImplicitRule is no longer in use. Automatic detection of change of Explicitness is in place")]
		public bool IgnoreUNImplicitRule
		{
			get
			{
				return IgnoreUNImplicitRule_;
			}
			set
			{
				IgnoreUNImplicitRule_ = value;
			}
		}

        bool IgnorePrivateSequences_;
        public bool IgnorePrivateSequences
		{
			get
			{
                return IgnorePrivateSequences_;
			}
			set
			{
                IgnorePrivateSequences_ = value;
			}
		}

		bool IgnoreIconLengths_;
        public bool IgnoreIconLengths
		{
			get
			{
				return IgnoreIconLengths_;
			}
			set
			{
				IgnoreIconLengths_ = value;
			}
		}

		bool TolerateBadOffsets_;
		public bool TolerateBadOffsets
		{
			get
			{
				return TolerateBadOffsets_;
			}
			set
			{
				TolerateBadOffsets_ = value;
			}
		}

		bool ThrowNotDICOMDIRError_;
		public bool ThrowNotDICOMDIRError
		{
			get
			{
				return ThrowNotDICOMDIRError_;
			}
			set
			{
				ThrowNotDICOMDIRError_ = value;
			}
		}

        bool ForceImplicitVRForPrivateSequenceItem_;
        /// <summary>
        /// Kept for compatibility in the same way as IgnoreUNImplicitRule.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("ForceImplicitVRForPrivateSequenceItem is no longer in use. Automatic detection of change of Explicitness is in place")]
        public bool ForceImplicitVRForPrivateSequenceItem
		{
			get
			{
				return ForceImplicitVRForPrivateSequenceItem_;
			}
			set
			{
				ForceImplicitVRForPrivateSequenceItem_ = value;
			}
		}
		
        bool TolerateBadSequenceEndMarkerLength_;
        /// <summary>
        /// Tolerate SequenceDelimitationItem with a length different than 0
        /// Violates Part 6: Data Dictionary of the DICOM specification which requires this attribute to have a length of 0x0000000
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool TolerateBadSequenceEndMarkerLength
		{
			get
			{
				return TolerateBadSequenceEndMarkerLength_;
			}
			set
			{
				TolerateBadSequenceEndMarkerLength_ = value;
			}
        }

        /// <summary>
        /// Not set by the constructor, so it is always off unless assigned in code.
        /// </summary>
        bool TryToCorrectSequenceItemLength_;
        /// <summary>
        /// Try to correct SequenceItemLength if it seems wrong 
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool TryToCorrectSequenceItemLength
        {
            get
            {
                return TryToCorrectSequenceItemLength_;
            }
            set
            {
                TryToCorrectSequenceItemLength_ = value;
            }
        }
        
		/// <summary>
		/// Sets whether or not the remote file or drive should be closed when caching a file.
		/// </summary>
		bool CloseFilesAfterReading_;
		public bool CloseFilesAfterReading
		{
			get
			{
				return CloseFilesAfterReading_;
			}
			set
			{
				CloseFilesAfterReading_ = value;
			}
		}

		bool DiscardBadIcons_;
        public bool DiscardBadIcons
		{
			get
			{
				return DiscardBadIcons_;
			}
			set
			{
				DiscardBadIcons_ = value;
			}
		}


        bool IgnoreBOT_;
        public bool IgnoreBOT
        {
            get
            {
                return IgnoreBOT_;
            }
            set
            {
                IgnoreBOT_ = value;
            }
        }

        
        
        
        /// <summary>
        /// Returns a shallow copy so a caller can change settings without affecting the instance it
        /// was given. Arrays such as IgnoreExceptions are shared with the source, not duplicated.
        /// With null, a fresh instance is built from stored configuration.
        /// </summary>
        internal static ReadBehaviours CopyOrCreate(ReadBehaviours src)
		{
			if (src != null)
				return (ReadBehaviours)src.MemberwiseClone();
			return new ReadBehaviours();
		}
	}
	#endregion ReadBehaviours

	#region ItemLocation
	/// <summary>
	/// Records where an item sits: the attribute holding it and its position within that attribute.
	/// </summary>
	public class ItemLocation
	{
		/// <summary>
		/// DataSet is captured from the attribute at construction and is not kept in step if the
		/// attribute later moves to another dataset. The attribute must not be null.
		/// </summary>
		internal ItemLocation(DicomAttribute attribute, int index)
		{
			this.Attribute = attribute;
			this.DataSet = attribute.DataSet;
			this.Index = index;
		}

		public DicomDataSet DataSet { get; internal set; }
		public int Index { get; internal set; }
		public DicomAttribute Attribute { get; internal set; }

		/// <summary>
		/// The copy refers to the same attribute and dataset objects. Only the references and the
		/// index are duplicated.
		/// </summary>
		internal ItemLocation ShallowCopy()
		{
			return (ItemLocation)this.MemberwiseClone();
		}
	}
	#endregion ItemLocation

    /// <summary>
    /// Tag holds any value the caller wants to attach. The collection never reads it.
    /// </summary>
    public class DicomAssociationCollection : System.Collections.ObjectModel.Collection<DicomAssociation>
	{
		public object Tag
		{
			get;
			set;
		}
    }
}
