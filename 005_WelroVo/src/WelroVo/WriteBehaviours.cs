/*
 * Holds the options that control how DICOM data is written: JPEG comments, odd lengths, icon
 * compression, undefined sequence lengths, lossy UID changes and basic offset table handling. A
 * new instance takes its starting values from registry words through DicomGlobal.GetRegWord and
 * from DicomGlobal.ChangeLossyUIDs. Clone gives a caller its own copy to adjust.
 */
using WelroVo;
using WelroVo.Enums;
using System;

namespace WelroVo
{
	public class WriteBehaviours
	{
		private BasicOffsetTableHandling nonSeekableBotHandling;

		private bool omitJpegComments;
		private bool omitBot;
		private bool allowOddLengths;
		private bool dontCompressIcons;
		private bool implicitSequenceLength;
		private bool implicitSequenceItemLength;
		private bool rescaleCTs;
		private bool changeLossyUIDs;
		private BasicOffsetTableHandling seekableBotHandling;
		
		public bool OmitJpegComments
		{
			get
			{
				return omitJpegComments;
			}
			set
			{
				omitJpegComments = value;
			}
		}

		[Obsolete("Please use SeekableBotHandling & NonSeekableBotHandling for finer control")]
		public bool OmitBOT
		{
			get
			{
				return omitBot;
			}
			set
			{
				omitBot = value;
			}
		}

		public bool AllowOddLengths
		{
			get
			{
				return allowOddLengths;
			}
			set
			{
				allowOddLengths = value;
			}
		}

		public bool DontCompressIcons
		{
			get
			{
				return dontCompressIcons;
			}
			set
			{
				dontCompressIcons = value;
			}
		}

		public bool ImplicitSequenceLength
		{
			get
			{
				return implicitSequenceLength;
			}
			set
			{
				implicitSequenceLength = value;
			}
		}

		public bool ImplicitSequenceItemLength
		{
			get
			{
				return implicitSequenceItemLength;
			}
			set
			{
				implicitSequenceItemLength = value;
			}
		}

		public bool RescaleCTs
		{
			get
			{
				return rescaleCTs;
			}
			set
			{
				rescaleCTs = value;
			}
		}

		public bool ChangeLossyUIDs
		{
			get
			{
				return changeLossyUIDs;
			}
			set
			{
				changeLossyUIDs = value;
			}
		}

		public BasicOffsetTableHandling SeekableBotHandling
		{
			get
			{
				return seekableBotHandling;
			}
			set
			{
				seekableBotHandling = value;
			}
		}

		public BasicOffsetTableHandling NonSeekableBotHandling
		{
			get
			{
				return nonSeekableBotHandling;
			}
			set
			{
				// Seek is refused for non-seekable output: the setter throws DicomException 559
				// and the previous value stays in place.
				if (value == BasicOffsetTableHandling.Seek)
				{
					throw new DicomException(559);
				}
				nonSeekableBotHandling = value;
			}
		}

		public WriteBehaviours()
		{
			// Each flag is on when its registry word is above zero. The second argument is the
			// default, so with no stored word AllowOddLengths and RescaleCTs start on and the
			// others start off.
			OmitBOT = DicomGlobal.GetRegWord("OmitBOT", 0) > 0;
			AllowOddLengths = DicomGlobal.GetRegWord("AllowOddLengths", 1) > 0;
			DontCompressIcons = DicomGlobal.GetRegWord("DontCompressIcons", 0) > 0;
			// One ImplicitSequence word feeds two flags: bit 1 sets ImplicitSequenceLength and bit
			// 2 sets ImplicitSequenceItemLength. A stored 3 turns on both, and a stored 2 turns on
			// only the item length.
			ImplicitSequenceLength = (DicomGlobal.GetRegWord("ImplicitSequence", 0) & 1) == 1;
			ImplicitSequenceItemLength = (DicomGlobal.GetRegWord("ImplicitSequence", 0) & 2) == 2;
			RescaleCTs = DicomGlobal.GetRegWord("RescaleCTs", 1) > 0;
			ChangeLossyUIDs = DicomGlobal.ChangeLossyUIDs;
			SeekableBotHandling = BasicOffsetTableHandling.Seek;
			NonSeekableBotHandling = BasicOffsetTableHandling.CompressAndCache;
		}

		internal static WriteBehaviours Clone(WriteBehaviours source)
		{
			if (source != null)
			{
				// MemberwiseClone copies every field, and all of them are bools or enum values, so
				// changing the copy leaves the source untouched. A null source yields a fresh
				// instance with registry defaults.
				return source.MemberwiseClone() as WriteBehaviours;
			}
			return new WriteBehaviours();
		}
	}
}
