/*
 * Decides whether a data set's pixel data must change transfer syntax and, when the target syntax
 * is encapsulated, creates the compressor for it. Both planning methods fill the same public
 * fields; their early returns leave later fields holding values from any earlier call.
 */
using WelroVo;
using WelroVo.Internal;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Exceptions;
using WelroVo.Packets;
using WelroVo.SopClasses;
using WelroVo.Utilities;

internal class CompressionPlanner
{
    internal FragmentedValueCodec metaInfo;
    public bool changeLossyUids;
    public bool syntaxChanged;
    public bool targetIsLossy;
    public bool sourceIsLossy;
    public ICompressor compressor;
    public string sourceSyntax;
    public string targetSyntax;

    public void PlanCompression(PixelDataDecoder decoder, FragmentedValueCodec output, DicomDataSet dataSet)
    {
        if (decoder == null)
            return;

        changeLossyUids = output.GetWriteBehaviours().ChangeLossyUIDs;
        sourceSyntax = decoder.TransferSyntaxUid();
        targetSyntax = output.TransferSyntax;
        metaInfo = output;
        syntaxChanged = !ImageUtilities.SyntaxMatches(sourceSyntax, targetSyntax);

        // A JPEG-LS lossless source in a data set with a known implementation version counts as
        // changed even when the two syntaxes match.
        bool knownLossless = DicomDataSet.HasKnownImplementationVersion(dataSet)
            && sourceSyntax == WelroVo.DicomUIDs.TransferSyntaxes.JPEGLSLossless;
        syntaxChanged = syntaxChanged | knownLossless;

        if (!syntaxChanged
            && sourceSyntax == WelroVo.DicomUIDs.TransferSyntaxes.JPEGLossless
            && (JpegLossless.CheckForBadCompression || DicomDataSet.HasVendorImplementationClass(dataSet)))
        {
            // Decoding frame 1 acts as a probe: if the pixel codec then reports itself cached, the
            // syntax is marked changed.
            if (dataSet.GetDecompressor(sourceSyntax, 1, true) is JpegLossless)
            {
                decoder.DecodeFrame(1, dataSet, null, true);
                if ((dataSet.Pixels as PixelDataCodec).IsCached)
                    syntaxChanged = true;
            }
        }

        if (!syntaxChanged)
            return;

        // These flags are set only after a change is known, from whether each syntax is
        // encapsulated.
        targetIsLossy = ImageUtilities.IsEncapsulatedSyntax(targetSyntax);
        sourceIsLossy = ImageUtilities.IsEncapsulatedSyntax(sourceSyntax);

        if (!targetIsLossy)
            return;

        // The compressor is checked against the data: bits stored above its maximum, or one bit
        // allocated, throws.
        compressor = CodecGlobal.CreateCompressor(CodecOperation.Compress, output.TransferSyntax, true);
        if (dataSet.BitsStored > compressor.MaximumBits)
            throw new DicomException(output, 507, dataSet.BitsStored, targetSyntax, compressor.MaximumBits);
        if (dataSet.BitsAllocated == 1)
            throw new DicomException(710);
    }

    /// <summary>
    /// Plans for a bare syntax UID with no output, so lossy UID changes are off and the
    /// implementation, probe and bit-depth checks are skipped.
    /// </summary>
    public void PlanCompressionForSyntax(PixelDataDecoder decoder, string syntax)
    {
        if (decoder == null)
            return;

        changeLossyUids = false;
        sourceSyntax = decoder.TransferSyntaxUid();
        targetSyntax = syntax;
        metaInfo = null;
        syntaxChanged = !ImageUtilities.SyntaxMatches(sourceSyntax, targetSyntax);

        if (!syntaxChanged)
            return;

        targetIsLossy = ImageUtilities.IsEncapsulatedSyntax(targetSyntax);
        sourceIsLossy = ImageUtilities.IsEncapsulatedSyntax(sourceSyntax);

        if (!targetIsLossy)
            return;

        compressor = CodecGlobal.CreateCompressor(CodecOperation.Compress, targetSyntax, true);
    }
}
