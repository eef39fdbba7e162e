/*
 * Collects per-writer options for DICOM output, seeded in the constructor from words read through
 * DicomGlobal.GetRegWord, each with a fallback value, and from DicomGlobal.ChangeLossyUIDs.
 * Duplicate gives each caller its own copy, so later changes do not reach the source object. Every
 * property is a plain setter except NonSeekableBotHandling, which refuses Seek.
 */
using System;
namespace WelroVo
{
	public class WriteBehaviours
	{
		private WelroVo.Enums.BasicOffsetTableHandling nonSeekableBotHandling;

		private bool omitJpegComments;

		private bool omitBot;

		private bool allowOddLengths;

		private bool dontCompressIcons;

		private bool implicitSequenceLength;

		private bool implicitSequenceItemLength;

		private bool rescaleCTs;

		private bool changeLossyUIDs;

		private WelroVo.Enums.BasicOffsetTableHandling seekableBotHandling;

		public bool OmitJpegComments
		{
			get
			{
				return this.omitJpegComments;
			}
			set
			{
				this.omitJpegComments = value;
			}
		}

		[Obsolete("Please use SeekableBotHandling & NonSeekableBotHandling for finer control", false)]
		public bool OmitBOT
		{
			get
			{
				return this.omitBot;
			}
			set
			{
				this.omitBot = value;
			}
		}

		public bool AllowOddLengths
		{
			get
			{
				return this.allowOddLengths;
			}
			set
			{
				this.allowOddLengths = value;
			}
		}

		public bool DontCompressIcons
		{
			get
			{
				return this.dontCompressIcons;
			}
			set
			{
				this.dontCompressIcons = value;
			}
		}

		public bool ImplicitSequenceLength
		{
			get
			{
				return this.implicitSequenceLength;
			}
			set
			{
				this.implicitSequenceLength = value;
			}
		}

		public bool ImplicitSequenceItemLength
		{
			get
			{
				return this.implicitSequenceItemLength;
			}
			set
			{
				this.implicitSequenceItemLength = value;
			}
		}

		public bool RescaleCTs
		{
			get
			{
				return this.rescaleCTs;
			}
			set
			{
				this.rescaleCTs = value;
			}
		}

		public bool ChangeLossyUIDs
		{
			get
			{
				return this.changeLossyUIDs;
			}
			set
			{
				this.changeLossyUIDs = value;
			}
		}

		public WelroVo.Enums.BasicOffsetTableHandling SeekableBotHandling
		{
			get
			{
				return this.seekableBotHandling;
			}
			set
			{
				this.seekableBotHandling = value;
			}
		}

		public WelroVo.Enums.BasicOffsetTableHandling NonSeekableBotHandling
		{
			get
			{
				return this.nonSeekableBotHandling;
			}
			set
			{
				// Seek is the one value refused here, raising DicomException 559;
				// SeekableBotHandling accepts it without a check.
				if (value == WelroVo.Enums.BasicOffsetTableHandling.Seek)
				{
					throw new DicomException(559);
				}
				this.nonSeekableBotHandling = value;
			}
		}

		public WriteBehaviours()
		{
			this.OmitBOT = (DicomGlobal.GetRegWord("OmitBOT", 0) > 0);
			// AllowOddLengths and RescaleCTs fall back to on (default 1); the other looked-up
			// words fall back to off (default 0).
			this.AllowOddLengths = (DicomGlobal.GetRegWord("AllowOddLengths", 1) > 0);
			this.DontCompressIcons = (DicomGlobal.GetRegWord("DontCompressIcons", 0) > 0);
			// One ImplicitSequence word feeds two flags: bit value 1 sets ImplicitSequenceLength
			// and bit value 2 sets ImplicitSequenceItemLength, so 3 turns both on and 2 turns on
			// only the item flag.
			this.ImplicitSequenceLength = ((DicomGlobal.GetRegWord("ImplicitSequence", 0) & 1) == 1);
			this.ImplicitSequenceItemLength = ((DicomGlobal.GetRegWord("ImplicitSequence", 0) & 2) == 2);
			this.RescaleCTs = (DicomGlobal.GetRegWord("RescaleCTs", 1) > 0);
			this.ChangeLossyUIDs = DicomGlobal.ChangeLossyUIDs;
			// Assigning through the properties runs the NonSeekableBotHandling check, which
			// CompressAndCache passes.
			this.SeekableBotHandling = WelroVo.Enums.BasicOffsetTableHandling.Seek;
			this.NonSeekableBotHandling = WelroVo.Enums.BasicOffsetTableHandling.CompressAndCache;
		}

		internal static WelroVo.WriteBehaviours Duplicate(WelroVo.WriteBehaviours source)
		{
			if (source != null)
			{
				// MemberwiseClone is enough because every field is a bool or enum value, so the
				// copy shares no mutable state with the source.
				return source.MemberwiseClone() as WelroVo.WriteBehaviours;
			}
			return new WelroVo.WriteBehaviours();
		}
	}
}
