/*
 * Holds the options that steer how DICOM data is read, with one private field behind each public
 * property. The constructor fills most flags from DicomGlobal.GetRegWord and the blank transfer
 * syntax from GetRegString, so the settings in force when an instance is built decide its starting
 * state. CloneBehaviours turns a possibly null instance into one a caller can change separately,
 * though the list and array members stay shared with the source.
 */
using System.Collections.Generic;
using WelroVo.DicomUIDs;

namespace WelroVo
{
	public class ReadBehaviours
	{
		public string BlankTransferSyntax
		{
			get
			{
				return this.blankTransferSyntax;
			}
			set
			{
				this.blankTransferSyntax = value;
			}
		}

		public bool ZeissBug
		{
			get
			{
				return this.zeissBug;
			}
			set
			{
				this.zeissBug = value;
			}
		}

		public bool DontReadPixels
		{
			get
			{
				return this.dontReadPixels;
			}
			set
			{
				this.dontReadPixels = value;
			}
		}

		public bool IgnoreAfterPixels
		{
			get
			{
				return this.ignoreAfterPixels;
			}
			set
			{
				this.ignoreAfterPixels = value;
			}
		}

		public bool IgnoreUNImplicitRule
		{
			get
			{
				return this.ignoreUNImplicitRule;
			}
			set
			{
				this.ignoreUNImplicitRule = value;
			}
		}

		public bool IgnorePrivateSequences
		{
			get
			{
				return this.ignorePrivateSequences;
			}
			set
			{
				this.ignorePrivateSequences = value;
			}
		}

		public bool IgnoreIconLengths
		{
			get
			{
				return this.ignoreIconLengths;
			}
			set
			{
				this.ignoreIconLengths = value;
			}
		}

		public bool TolerateBadOffsets
		{
			get
			{
				return this.tolerateBadOffsets;
			}
			set
			{
				this.tolerateBadOffsets = value;
			}
		}

		public bool ThrowNotDICOMDIRError
		{
			get
			{
				return this.throwNotDicomDirError;
			}
			set
			{
				this.throwNotDicomDirError = value;
			}
		}

		public bool CloseFilesAfterReading
		{
			get
			{
				return this.closeFilesAfterReading;
			}
			set
			{
				this.closeFilesAfterReading = value;
			}
		}

		public bool DiscardBadIcons
		{
			get
			{
				return this.discardBadIcons;
			}
			set
			{
				this.discardBadIcons = value;
			}
		}

		public bool IgnoreBOT
		{
			get
			{
				return this.ignoreBot;
			}
			set
			{
				this.ignoreBot = value;
			}
		}

		public bool SilentEndOfFileReached
		{
			get
			{
				return this.silentEndOfFileReached;
			}
			set
			{
				this.silentEndOfFileReached = value;
			}
		}

		public uint IgnoreAfterTag
		{
			get
			{
				return this.ignoreAfterTag;
			}
			set
			{
				this.ignoreAfterTag = value;
			}
		}

		/// <summary>
		/// The constructor never assigns this, so it is null on a new instance until a caller sets
		/// it, and code reading it must allow for null.
		/// </summary>
		public int[] IgnoreExceptions
		{
			get
			{
				return this.ignoreExceptions;
			}
			set
			{
				this.ignoreExceptions = value;
			}
		}

		public bool DelayedSequenceLoad
		{
			get
			{
				return this.delayedSequenceLoad;
			}
			set
			{
				this.delayedSequenceLoad = value;
			}
		}

		public bool TolerateDelayedSequenceOddLength
		{
			get
			{
				return this.tolerateDelayedSequenceOddLength;
			}
			set
			{
				this.tolerateDelayedSequenceOddLength = value;
			}
		}

		public bool IgnoreAllPrivateAttributes
		{
			get
			{
				return this.ignoreAllPrivateAttributes;
			}
			set
			{
				this.ignoreAllPrivateAttributes = value;
			}
		}

		public bool ReadAndDiscardPrivateAttributes
		{
			get
			{
				return this.readAndDiscardPrivateAttributes;
			}
			set
			{
				this.readAndDiscardPrivateAttributes = value;
			}
		}

		/// <summary>
		/// MemberwiseClone copies only the reference, so a clone from CloneBehaviours and its
		/// source add to and remove from the same list; assign a new list to the clone to separate
		/// them.
		/// </summary>
		public List<ulong> PrivateAttributesToRead
		{
			get
			{
				return this.privateAttributesToRead;
			}
			set
			{
				this.privateAttributesToRead = value;
			}
		}

		public bool TryConvertInvalidTags
		{
			get
			{
				return this.tryConvertInvalidTags;
			}
			set
			{
				this.tryConvertInvalidTags = value;
			}
		}

		public bool AttemptToFixHologicCompressedFrames
		{
			get
			{
				return this.attemptToFixHologicCompressedFrames;
			}
			set
			{
				this.attemptToFixHologicCompressedFrames = value;
			}
		}

		public bool TreatD8AsD9ForJ2KEOC
		{
			get
			{
				return this.treatD8AsD9ForJ2KEOC;
			}
			set
			{
				this.treatD8AsD9ForJ2KEOC = value;
			}
		}

		public ReadBehaviours()
		{
			// Unlike the flags, this keeps GetRegString's string result as it is rather than
			// comparing it with zero.
			this.BlankTransferSyntax = DicomGlobal.GetRegString("BlankTransferSyntax", (string)TransferSyntaxes.ImplicitVRLittleEndian);
			this.ZeissBug = (DicomGlobal.GetRegWord("ZeissBug", 0) > 0);
			this.DontReadPixels = (DicomGlobal.GetRegWord("DontReadPixels", 0) > 0);
			this.IgnoreAfterPixels = (DicomGlobal.GetRegWord("IgnoreAfterPixels", 0) > 0);
			this.IgnoreUNImplicitRule = (DicomGlobal.GetRegWord("IgnoreUNImplicitRule", 0) > 0);
			this.IgnoreIconLengths = (DicomGlobal.GetRegWord("IgnoreIconLengths", 0) > 0);
			this.TolerateBadOffsets = (DicomGlobal.GetRegWord("TolerateBadOffsets", 0) > 0);
			// This is the only flag whose call passes 1 rather than 0 as the second argument, so
			// its starting value differs from the other flags' when GetRegWord returns that
			// argument.
			this.ThrowNotDICOMDIRError = (DicomGlobal.GetRegWord("ThrowNotDICOMDIRError", 1) > 0);
			this.IgnorePrivateSequences = (DicomGlobal.GetRegWord("IgnorePrivateSequences", 0) > 0);
			this.DiscardBadIcons = (DicomGlobal.GetRegWord("DiscardBadIcons", 0) > 0);
			// Copies the current value of DicomGlobal.CloseFilesAfterReading, so a later change to
			// that global does not reach instances already built.
			this.CloseFilesAfterReading = DicomGlobal.CloseFilesAfterReading;
			// Not taken from a stored setting: a new instance starts with this off, and it is on
			// only if a caller sets IgnoreBOT or clones an instance where it was set.
			this.IgnoreBOT = false;
			// Reading options of the data set and attribute readers: each is on only when its stored
			// word is above zero. No stop tag, no ignored exception codes and no private
			// attributes kept by default.
			this.SilentEndOfFileReached = (DicomGlobal.GetRegWord("SilentEndOfFileReached", 0) > 0);
			this.DelayedSequenceLoad = (DicomGlobal.GetRegWord("DelayedSequenceLoad", 0) > 0);
			this.TolerateDelayedSequenceOddLength = (DicomGlobal.GetRegWord("TolerateDelayedSequenceOddLength", 0) > 0);
			this.IgnoreAllPrivateAttributes = (DicomGlobal.GetRegWord("IgnoreAllPrivateAttributes", 0) > 0);
			this.ReadAndDiscardPrivateAttributes = (DicomGlobal.GetRegWord("ReadAndDiscardPrivateAttributes", 0) > 0);
			this.TryConvertInvalidTags = (DicomGlobal.GetRegWord("TryConvertInvalidTags", 0) > 0);
			this.AttemptToFixHologicCompressedFrames = (DicomGlobal.GetRegWord("AttemptToFixHologicCompressedFrames", 0) > 0);
			this.TreatD8AsD9ForJ2KEOC = (DicomGlobal.GetRegWord("TreatD8AsD9ForJ2KEOC", 0) > 0);
			this.IgnoreAfterTag = 0U;
			// Each constructed instance gets its own empty list, so instances made with new never
			// share it; clones are the exception.
			this.PrivateAttributesToRead = new List<ulong>();
		}

		/// <summary>
		/// A null source yields a fresh instance built by the constructor, so it reflects the
		/// stored settings at that moment rather than any caller's changes. Otherwise
		/// MemberwiseClone copies every field: the bools, the uint and the string reference are
		/// independent afterwards since strings are immutable, but IgnoreExceptions and
		/// PrivateAttributesToRead point at the same array and list as the source.
		/// </summary>
		internal static ReadBehaviours CloneBehaviours(ReadBehaviours source)
		{
			if (source != null)
			{
				return source.MemberwiseClone() as ReadBehaviours;
			}
			return new ReadBehaviours();
		}

		private string blankTransferSyntax;

		private bool zeissBug;

		private bool dontReadPixels;

		private bool ignoreAfterPixels;

		private bool ignoreUNImplicitRule;

		private bool ignorePrivateSequences;

		private bool ignoreIconLengths;

		private bool tolerateBadOffsets;

		private bool throwNotDicomDirError;

		private bool closeFilesAfterReading;

		private bool discardBadIcons;

		private bool ignoreBot;

		private bool silentEndOfFileReached;

		private uint ignoreAfterTag;

		private int[] ignoreExceptions;

		private bool delayedSequenceLoad;

		private bool tolerateDelayedSequenceOddLength;

		private bool ignoreAllPrivateAttributes;

		private bool readAndDiscardPrivateAttributes;

		/// <summary>
		/// Never null after construction, but a caller may still assign null through the setter.
		/// </summary>
		private List<ulong> privateAttributesToRead;

		private bool tryConvertInvalidTags;

		private bool attemptToFixHologicCompressedFrames;

		private bool treatD8AsD9ForJ2KEOC;
	}
}
