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

		public ReadBehaviours()
		{
			// Transfer syntax assumed when a file states none; defaults to implicit VR little
			// endian unless the stored setting overrides it.
			this.BlankTransferSyntax = DicomGlobal.GetRegString("BlankTransferSyntax", (string)TransferSyntaxes.ImplicitVRLittleEndian);
			// Each flag below is on only when its stored word is above zero, so a missing setting
			// leaves it off.
			this.ZeissBug = (DicomGlobal.GetRegWord("ZeissBug", 0) > 0);
			this.DontReadPixels = (DicomGlobal.GetRegWord("DontReadPixels", 0) > 0);
			this.IgnoreAfterPixels = (DicomGlobal.GetRegWord("IgnoreAfterPixels", 0) > 0);
			this.IgnoreUNImplicitRule = (DicomGlobal.GetRegWord("IgnoreUNImplicitRule", 0) > 0);
			this.IgnoreIconLengths = (DicomGlobal.GetRegWord("IgnoreIconLengths", 0) > 0);
			this.TolerateBadOffsets = (DicomGlobal.GetRegWord("TolerateBadOffsets", 0) > 0);
			// Unlike the other flags this one defaults to on, because its fallback word is 1.
			this.ThrowNotDICOMDIRError = (DicomGlobal.GetRegWord("ThrowNotDICOMDIRError", 1) > 0);
			this.IgnorePrivateSequences = (DicomGlobal.GetRegWord("IgnorePrivateSequences", 0) > 0);
			this.DiscardBadIcons = (DicomGlobal.GetRegWord("DiscardBadIcons", 0) > 0);
			// Taken from the global setting rather than a stored word, so later changes to the
			// global affect only behaviours created afterwards.
			this.CloseFilesAfterReading = DicomGlobal.CloseFilesAfterReading;
			// Always starts off; no stored setting is consulted.
			this.IgnoreBOT = false;
		}

		/// <summary>
		/// Returns a shallow copy so a single read can change options without touching the source;
		/// a null source yields fresh defaults from stored settings.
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
	}
}
