/*
 * Decides, before pixel data is written, whether it must be recompressed from its source transfer
 * syntax to a target one, and creates a compressor when the target is lossy. Configure takes the
 * target from a DicomElementCodec and adds dataset checks that can force recompression.
 * ConfigureFromSyntax takes a bare syntax string and skips those checks. Both fill the same public
 * fields, which callers read afterwards.
 */
using WelroVo;
using WelroVo.Enums;
using WelroVo.DicomCodecs;
using WelroVo.DicomUIDs;

internal class CodecSelector
{
    /// <summary>
    /// Holds the format given to Configure; ConfigureFromSyntax resets it to null.
    /// </summary>
    internal DicomElementCodec sourceFile;

    public bool ChangeLossyUids;
    public bool NeedsRecompression;
    public bool TargetIsLossy;
    public bool SourceIsLossy;
    public ICompressor Compressor;
    public string SourceSyntax;
    public string TargetSyntax;

    public void Configure(PixelDataSource codec, DicomElementCodec format, DicomDataSet ds)
    {
        // A null codec leaves every field as an earlier call set it.
        if (codec == null)
        {
            return;
        }
        this.ChangeLossyUids = format.GetWriteBehaviours().ChangeLossyUIDs;
        this.SourceSyntax = codec.GetTransferSyntax();
        this.TargetSyntax = format.TransferSyntax;
        this.sourceFile = format;
        this.NeedsRecompression = !ArrayFactory.a(this.SourceSyntax, this.TargetSyntax);
        // JPEG-LS lossless data in a dataset where HasItlVersion is true is recompressed even when
        // the call above returned true.
        this.NeedsRecompression |= DicomDataSet.HasItlVersion(ds) && this.SourceSyntax == TransferSyntaxes.JPEGLSLossless;
        if (!this.NeedsRecompression && this.SourceSyntax == TransferSyntaxes.JPEGLossless)
        {
            if (JpegLossless.CheckForBadCompression || DicomDataSet.HasImplementationClassPrefix(ds))
            {
                if (ds.GetDecompressor(this.SourceSyntax, 1, true) is JpegLossless)
                {
                    // Frame 1 is decoded so that IsCached on the encapsulated pixel source can
                    // decide whether the JPEG lossless data is re-encoded.
                    codec.DecodeFrame(1, ds, null, true);
                    if ((ds.Pixels as EncapsulatedFrameSource).IsCached)
                    {
                        this.NeedsRecompression = true;
                    }
                }
            }
        }
        if (this.NeedsRecompression)
        {
            this.TargetIsLossy = ArrayFactory.s(this.TargetSyntax);
            this.SourceIsLossy = ArrayFactory.s(this.SourceSyntax);
            if (this.TargetIsLossy)
            {
                this.Compressor = CodecGlobal.CreateCompressor(CodecOperation.Compress, format.TransferSyntax, true);
                // A lossy target is rejected when BitsStored exceeds the compressor's MaximumBits
                // or when BitsAllocated is 1.
                if (ds.BitsStored > this.Compressor.MaximumBits)
                {
                    throw new DicomException(format, 507, ds.BitsStored, this.TargetSyntax, this.Compressor.MaximumBits);
                }
                if (ds.BitsAllocated == 1)
                {
                    throw new DicomException(710);
                }
            }
        }
    }

    public void ConfigureFromSyntax(PixelDataSource codec, string format)
    {
        if (codec == null)
        {
            return;
        }
        // Unlike Configure, no lossy UID change is requested, and no dataset check or bit-depth
        // limit applies.
        this.ChangeLossyUids = false;
        this.SourceSyntax = codec.GetTransferSyntax();
        this.TargetSyntax = format;
        sourceFile = null;
        this.NeedsRecompression = !ArrayFactory.a(this.SourceSyntax, this.TargetSyntax);
        if (this.NeedsRecompression)
        {
            this.TargetIsLossy = ArrayFactory.s(this.TargetSyntax);
            this.SourceIsLossy = ArrayFactory.s(this.SourceSyntax);
            if (this.TargetIsLossy)
            {
                this.Compressor = CodecGlobal.CreateCompressor(CodecOperation.Compress, this.TargetSyntax, true);
            }
        }
    }
}
