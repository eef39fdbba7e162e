/*
 * Decides whether pixel data read through a PixelDataReader must be transcoded to the source
 * codec's transfer syntax, and keeps the flags and compressor that later steps read.
 * DetermineTranscoding or ConfigureFromSyntax fills the fields, and either returns without changes
 * when the reader is null. The lossy flags are set only when a transcode is required, and
 * Compressor is set only when the source is lossy.
 */
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using System;
using System.IO;

internal class TranscodeState
{
	internal DicomDataCodec SourceFile;
	public bool ChangeLossyUids;
	public bool ChangeLossyAttributes;
	public bool RequiresTranscode;
	public bool SourceIsLossy;
	public bool TargetIsLossy;
	public ICompressor Compressor;
	public string TargetTransferSyntax;
	public string SourceTransferSyntax;
	private Func<int, Stream> streamFactory;

	internal Func<int, Stream> StreamFactory
	{
		get
		{
			return this.streamFactory;
		}
		set
		{
			this.streamFactory = value;
		}
	}

	public void DetermineTranscoding(PixelDataReader reader, DicomDataCodec source, DicomDataSet dataSet)
	{
		if (reader == null)
		{
			return;
		}
		this.ChangeLossyUids = source.GetWriteBehaviours().ChangeLossyUIDs;
		this.ChangeLossyAttributes = source.GetWriteBehaviours().ChangeLossyAttributes;
		this.TargetTransferSyntax = reader.GetTransferSyntaxUid();
		this.SourceTransferSyntax = source.TransferSyntax;
		this.SourceFile = source;
		// Incompatible syntaxes force a transcode. A legacy-implementation dataset whose reader
		// syntax is JPEG-LS Lossless also forces one, even when the syntaxes match.
		this.RequiresTranscode = !DicomUtilities.AreCompatibleSyntaxes(this.TargetTransferSyntax, this.SourceTransferSyntax);
		this.RequiresTranscode |= DicomDataSet.IsLegacyImplementation(dataSet) && this.TargetTransferSyntax == (string)DicomUIDs.TransferSyntaxes.JPEGLSLossless;

		// Matching JPEG Lossless data gets frame 1 decoded as a probe when the bad-compression
		// check is on or the dataset is a vendor implementation, provided the decompressor is
		// JpegLossless.
		if (!this.RequiresTranscode
			&& this.TargetTransferSyntax == (string)DicomUIDs.TransferSyntaxes.JPEGLossless
			&& (JpegLossless.CheckForBadCompression || DicomDataSet.IsVendorImplementation(dataSet))
			&& dataSet.GetDecompressor(this.TargetTransferSyntax, 1, true) is JpegLossless)
		{
			reader.ReadFrame(1, dataSet, null, true);
			// A frame that is still pending after the probe read forces a transcode.
			if ((dataSet.Pixels as FragmentCodec).IsPending)
			{
				this.RequiresTranscode = true;
			}
		}

		if (!this.RequiresTranscode)
		{
			return;
		}
		this.SourceIsLossy = DicomUtilities.IsNonStandardSyntax(this.SourceTransferSyntax);
		this.TargetIsLossy = DicomUtilities.IsNonStandardSyntax(this.TargetTransferSyntax);
		if (!this.SourceIsLossy)
		{
			return;
		}
		// The compressor is looked up for the source syntax. Stored bits above its maximum, or
		// 1-bit allocation, throw.
		this.Compressor = CodecGlobal.GetCompressor(CodecOperation.Compress, source.TransferSyntax, true);
		if (dataSet.BitsStored > this.Compressor.MaximumBits)
		{
			throw new DicomException(source, 507, dataSet.BitsStored, this.SourceTransferSyntax, this.Compressor.MaximumBits);
		}
		if (dataSet.BitsAllocated == 1)
		{
			throw new DicomException(710);
		}
	}

	/// <summary>
	/// Makes the same decision without a source codec: lossy-UID changes are off, SourceFile is
	/// cleared, and no legacy, probe or bit-depth checks run.
	/// </summary>
	public void ConfigureFromSyntax(PixelDataReader reader, string sourceTransferSyntax)
	{
		if (reader == null)
		{
			return;
		}
		this.ChangeLossyUids = false;
		this.TargetTransferSyntax = reader.GetTransferSyntaxUid();
		this.SourceTransferSyntax = sourceTransferSyntax;
		this.SourceFile = null;
		this.RequiresTranscode = !DicomUtilities.AreCompatibleSyntaxes(this.TargetTransferSyntax, this.SourceTransferSyntax);
		if (!this.RequiresTranscode)
		{
			return;
		}
		this.SourceIsLossy = DicomUtilities.IsNonStandardSyntax(this.SourceTransferSyntax);
		this.TargetIsLossy = DicomUtilities.IsNonStandardSyntax(this.TargetTransferSyntax);
		if (this.SourceIsLossy)
		{
			this.Compressor = CodecGlobal.GetCompressor(CodecOperation.Compress, this.SourceTransferSyntax, true);
		}
	}
}
