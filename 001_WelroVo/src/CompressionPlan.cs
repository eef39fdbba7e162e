/*
 * Decides, before pixel data is written, whether frames must be transcoded from the source
 * transfer syntax to a target one, and fetches the compressor for that. One overload takes the
 * target syntax and lossy-UID setting from a codec and also checks bit depth. The other takes a
 * bare syntax string and leaves Context null. Both leave every field untouched when orig is null.
 */
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using DicomUIDs = WelroVo.DicomUIDs;
using DicomCodecs = WelroVo.DicomCodecs;

internal class CompressionPlan
{
	public bool ChangeLossyUids;

	public bool NeedsTranscode;

	public bool IsCompressible;

	public bool IsSourceCompressed;

	public string SourceSyntax;

	public string TargetSyntax;

	public DicomCodecs.ICompressor Compressor;

	internal DicomCodec Context;

	public void Configure(PixelDataSource orig, DicomCodec codec, DicomDataSet ds)
	{
		if (orig == null)
		{
			return;
		}
		ChangeLossyUids = codec.writeBehaviours.ChangeLossyUIDs;
		SourceSyntax = orig.GetTransferSyntax();
		TargetSyntax = codec.transferSyntax;
		Context = codec;
		NeedsTranscode = !DicomUtilities.AreCompatible(SourceSyntax, TargetSyntax);
		// Syntaxes judged compatible can still need transcoding: when JPEG lossless
		// bad-compression checking is on, reading frame 1 through the decompressor sets
		// BadCompressionDetected on it.
		if (!NeedsTranscode && SourceSyntax == DicomUIDs.TransferSyntaxes.JPEGLossless && DicomCodecs.JpegLossless.CheckForBadCompression)
		{
			DicomCodecs.IDecompressor decompressor = ds.GetDecompressor(SourceSyntax, 1, true);
			DicomCodecs.JpegLossless jpegLossless = decompressor as DicomCodecs.JpegLossless;
			if (jpegLossless != null)
			{
				orig.ReadFrame(1, ds, null);
				if (jpegLossless.BadCompressionDetected)
				{
					NeedsTranscode = true;
				}
			}
		}
		if (!NeedsTranscode)
		{
			return;
		}
		IsCompressible = DicomUtilities.IsNativeTransferSyntax(TargetSyntax);
		IsSourceCompressed = DicomUtilities.IsNativeTransferSyntax(SourceSyntax);
		if (!IsCompressible)
		{
			return;
		}
		Compressor = CodecGlobal.GetTranscoder(CodecOperation.Compress, codec.transferSyntax, true);
		// Fails early with error 507 if the stored bit depth exceeds what the compressor supports,
		// for example 16 bits against a 12-bit maximum.
		if (ds.BitsStored > Compressor.MaximumBits)
		{
			throw new DicomException(codec, 507, ds.BitsStored, TargetSyntax, Compressor.MaximumBits);
		}
	}

	public void Configure(PixelDataSource orig, string newTransferSyntax)
	{
		if (orig == null)
		{
			return;
		}
		ChangeLossyUids = false;
		SourceSyntax = orig.GetTransferSyntax();
		TargetSyntax = newTransferSyntax;
		Context = null;
		NeedsTranscode = !DicomUtilities.AreCompatible(SourceSyntax, TargetSyntax);
		if (!NeedsTranscode)
		{
			return;
		}
		IsCompressible = DicomUtilities.IsNativeTransferSyntax(TargetSyntax);
		IsSourceCompressed = DicomUtilities.IsNativeTransferSyntax(SourceSyntax);
		if (IsCompressible)
		{
			Compressor = CodecGlobal.GetTranscoder(CodecOperation.Compress, TargetSyntax, true);
		}
	}
}
