using System;
using System.Linq;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// Object for controlling the behaviour of WelroVo when writing to streams or files.
	/// </summary>
	public class WriteBehaviours
	{
		/// <summary>
		/// Only setting JPEG comment omission has no stored default and starts false.
		/// </summary>
		private bool omitJpegComments;

        private bool omitBOT;

        private bool allowOddLengths;

        private bool dontCompressIcons;

        private bool implicitSequenceLength;

        private bool implicitSequenceItemLength;

        private bool rescaleCTs;

        private bool changeLossyUIDs;

        private bool changeLossyAttributes;

        private BasicOffsetTableHandling seekableBotHandling;

        private BasicOffsetTableHandling nonSeekableBotHandling;

        /// <summary>
        /// Constructor
        /// </summary>
        public WriteBehaviours()
		{
            // Each default comes from a stored setting read with DicomGlobal.GetRegWord; the
            // second argument is the value used when none is stored, so odd lengths and CT
            // rescaling are on unless turned off.
            this.OmitBOT = DicomGlobal.GetRegWord("OmitBOT", 0) > 0;
            this.AllowOddLengths = DicomGlobal.GetRegWord("AllowOddLengths", 1) > 0;
            this.DontCompressIcons = DicomGlobal.GetRegWord("DontCompressIcons", 0) > 0;
            // One "ImplicitSequence" setting holds two flags: bit 1 selects implicit sequence
            // lengths and bit 2 implicit item lengths, so a stored value of 3 turns on both.
            this.ImplicitSequenceLength = (DicomGlobal.GetRegWord("ImplicitSequence", 0) & 1) == 1;
            this.ImplicitSequenceItemLength = (DicomGlobal.GetRegWord("ImplicitSequence", 0) & 2) == 2;
            this.RescaleCTs = DicomGlobal.GetRegWord("RescaleCTs", 1) > 0;
            this.ChangeLossyUIDs = DicomGlobal.ChangeLossyUIDs;
            // Lossy attribute changes are always on for a new instance, unlike the other flags,
            // which follow stored or global settings.
            this.ChangeLossyAttributes = true;
            this.SeekableBotHandling = BasicOffsetTableHandling.Seek;
            // A non-seekable stream cannot be rewound to fill in the offset table, so this default
            // must stay a compress mode; the setter rejects Seek.
            this.NonSeekableBotHandling = BasicOffsetTableHandling.CompressAndCache;

        }

		/// <summary>
		/// In the input data is JPEG encoded this setting causes any comments continued in the JPEG stream
		/// to be omitted.
		/// </summary>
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

		/// <summary>
		/// (Deprecated) Reinstates the previous OmitBOT behaviour. This allows backwards comparability and is equivalent to setting
		/// both SeekableBotHandling and NonSeekableBotHandling to Omit.
		/// </summary>
		[Obsolete("Please use SeekableBotHandling & NonSeekableBotHandling for finer control")]
		public bool OmitBOT
		{
			get
			{
				return this.omitBOT;
			}
			set
			{
				this.omitBOT = value;
			}
		}

		/// <summary>
		/// Some versions of DICOM officially allowed odd (1) length content to be written. Later we do not with this being on writing wit 
		/// a zero pad (and amending the length).
		/// </summary>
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

		/// <summary>
		/// Some software does not handle Jpeg images for the slices of the Overlay Icon image.
		/// This results in the Overlay not being displayed. This setting allows for this to be overridden.
		/// </summary>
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

		/// <summary>
		/// Determines if Sequences should have implicitly defined lengths.
		/// </summary>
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

		/// <summary>
		/// Determines if Sequence Items should have implicitly defined lengths.
		/// </summary>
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

		/// <summary>
		/// Enforces CT Raw/Rescale Intercept to be represented correctly.
		/// </summary>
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

		/// <summary>
		/// Changes the SOP, Media & Instance UIDs when writing following transfer, this is automatic only where the Transfer is changing
		/// to or from either RFC2557, Deflate, RLE or JPeg. See also "ChangeLossyAttributes" which also enforced this behaviour.
		/// </summary>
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

		/// <summary>
		/// Changes certain attributes and adds DerivationDescription making it clear that attributes related to Lossy coding have been handled (optional).
		/// See also "ChangeLossyUIDs" which also enforced this behaviour.
		/// </summary>
		public bool ChangeLossyAttributes
		{
			get
			{
				return this.changeLossyAttributes;
			}
			set
			{
				this.changeLossyAttributes = value;
			}
		}

		/// <summary>
		/// Controls the handling of the Basic Offset Table when compressing output to a seekable stream.
		/// </summary>
		public BasicOffsetTableHandling SeekableBotHandling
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

		/// <summary>
		/// Required when compressing output and using a non seekable stream. Only Compress modes are valid;
		/// setting Seek causes a DicomException to be thrown.
		/// </summary>
		public BasicOffsetTableHandling NonSeekableBotHandling
		{
		    get
		    {
		        return this.nonSeekableBotHandling;
		    }
		    set
		    {
		        // Only Seek is rejected here; the seekable setting accepts any value.
		        if (value == BasicOffsetTableHandling.Seek)
		        {
		            throw new DicomException(559);
		        }
		        this.nonSeekableBotHandling = value;
		    }
		}

		/// <summary>
		/// Returns a shallow copy, so later changes to the copy leave the source untouched; every
		/// field is a bool or an enum, so nothing is shared.
		/// </summary>
		internal static WriteBehaviours Duplicate(WriteBehaviours source)
		{
            // A null source gives a fresh instance with defaults reloaded from the stored settings
            // rather than a null result.
            if (source != null)
            {
                return (source.MemberwiseClone() as WriteBehaviours);
            }
            return new WriteBehaviours();
        }
	}
}
