/*
 * Decides whether pixel data must be transcoded between a source transfer syntax and the target
 * syntax reported by the pixel provider. Configure works from a source codec and dataset;
 * Reconfigure works from a bare syntax string. Both return without changes when pixels is null,
 * and both return early once no recompression is needed, leaving IsSourceCompressed,
 * IsTargetCompressed and Codec as earlier calls set them.
 */
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using System;
using System.IO;
using DicomUIDs = WelroVo.DicomUIDs;

internal class CodecState
{
	public bool ChangeLossyUids;

	public bool ChangeLossyAttributes;

	public bool NeedsRecompression;

	public bool IsSourceCompressed;

	public bool IsTargetCompressed;

	public ICompressor Codec;

	public string TargetTransferSyntax;

	public string SourceTransferSyntax;

	internal DataElementCodec SourceFile;

	private Func<int, Stream> streamFactory;

	internal Func<int, Stream> GetStreamFactory()
	{
		return streamFactory;
	}

	internal void SetStreamFactory(Func<int, Stream> factory)
	{
		streamFactory = factory;
	}

	public void Configure(PixelDataProvider pixels, DataElementCodec codec, DicomDataSet dataSet)
	{
		if (pixels == null)
		{
			return;
		}
		this.ChangeLossyUids = codec.GetWriteBehaviours().ChangeLossyUIDs;
		this.ChangeLossyAttributes = codec.GetWriteBehaviours().ChangeLossyAttributes;
		this.TargetTransferSyntax = pixels.GetTransferSyntax();
		this.SourceTransferSyntax = codec.transferSyntaxUid;
		SourceFile = codec;
		this.NeedsRecompression = !DicomHelpers.IsCompatibleSyntax(this.TargetTransferSyntax, this.SourceTransferSyntax);
		// Forces recompression for a JPEG-LS lossless target when the dataset has a legacy
		// implementation version, even if the syntaxes are compatible.
		this.NeedsRecompression |= DicomDataSet.HasLegacyImplementationVersion(dataSet) && this.TargetTransferSyntax == DicomUIDs.TransferSyntaxes.JPEGLSLossless;
		// This applies only to a JPEG lossless target where the bad-compression flag or a matching
		// implementation class applies, and frame 1 decodes with JpegLossless. Frame 1 is then
		// created, and recompression is forced if the fragmented frames report loaded.
		if (!this.NeedsRecompression && this.TargetTransferSyntax == DicomUIDs.TransferSyntaxes.JPEGLossless
			&& (JpegLossless.CheckForBadCompression || DicomDataSet.IsMatchingImplementationClass(dataSet))
			&& dataSet.GetFrameDecompressor(this.TargetTransferSyntax, 1, true) is JpegLossless)
		{
			pixels.CreateFrame(1, dataSet, null, true);
			if ((dataSet.Pixels as FragmentedFrames).IsLoaded)
			{
				this.NeedsRecompression = true;
			}
		}
		if (!this.NeedsRecompression)
		{
			return;
		}
		this.IsSourceCompressed = DicomHelpers.IsNonNativeSyntax(this.SourceTransferSyntax);
		this.IsTargetCompressed = DicomHelpers.IsNonNativeSyntax(this.TargetTransferSyntax);
		// A native source needs no compressor, so Codec is left unchanged.
		if (!this.IsSourceCompressed)
		{
			return;
		}
		this.Codec = CodecGlobal.GetCompressor(CodecOperation.Compress, codec.transferSyntaxUid, true);
		// Rejects data wider than the compressor supports; for example, 16 bits stored against a
		// 12-bit maximum throws.
		if (dataSet.BitsStored > this.Codec.MaximumBits)
		{
			throw new DicomException(codec, 507, dataSet.BitsStored, this.SourceTransferSyntax, this.Codec.MaximumBits);
		}
		if (dataSet.BitsAllocated == 1)
		{
			throw new DicomException(710);
		}
	}

	public void Reconfigure(PixelDataProvider pixels, string transferSyntax)
	{
		if (pixels == null)
		{
			return;
		}
		// Unlike Configure, this clears the UID flag and SourceFile but leaves
		// ChangeLossyAttributes as it was.
		this.ChangeLossyUids = false;
		this.TargetTransferSyntax = pixels.GetTransferSyntax();
		this.SourceTransferSyntax = transferSyntax;
		this.SourceFile = null;
		this.NeedsRecompression = !DicomHelpers.IsCompatibleSyntax(this.TargetTransferSyntax, this.SourceTransferSyntax);
		if (!this.NeedsRecompression)
		{
			return;
		}
		this.IsSourceCompressed = DicomHelpers.IsNonNativeSyntax(this.SourceTransferSyntax);
		this.IsTargetCompressed = DicomHelpers.IsNonNativeSyntax(this.TargetTransferSyntax);
		if (this.IsSourceCompressed)
		{
			this.Codec = CodecGlobal.GetCompressor(CodecOperation.Compress, this.SourceTransferSyntax, true);
		}
	}
}
