using System;
using System.Windows.Forms;

namespace WelroVo.DicomCodecs;

/// <summary>
///     Provides decompression of DICOM image data using the
///     video transfer syntaxes defined in
///     PS3.5 8.2.6. "Video Pixel Data Encoding".
/// </summary>
public class VideoCodec : SimpleCodec
{
    private readonly IFrameSource frameSource;

    /// <summary>
    ///     Initializes a new instance of the <see cref="VideoCodec" />class.
    /// </summary>
    /// <param name="d">The frame source.</param>
    public VideoCodec(IFrameSource d)
        : base(8, false)
    {
        frameSource = d;
    }

    /// <summary>
    ///     Compression is not supported by this codec.
    /// </summary>
    public override void Compress(CompressionArguments args)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    ///     Decompresses the specified args.
    /// </summary>
    public override void Decompress(DecompressionArguments args)
    {
        // DICOM frame numbers start at 1, while the frame source indexes from 0.
        frameSource.ReadFrame(args.Frame - 1, args.DestinationArray);
    }

    /// <summary>
    ///     Gets the photometric interpretation of the uncompressed image. The current DICOM pixel data will always be RGB.
    /// </summary>
    /// <param name="parent">
    ///     The parent dataset of the pixel data in which to find the compression transfer syntax
    ///     attribute.
    /// </param>
    /// <returns></returns>
    public override string DecompressedPhotmetricInterpretation(DicomDataSet parent)
    {
        // Always reports RGB, whatever the parent dataset holds.
        return "RGB";
    }

    /// <summary>
    ///     Calculates the number of frames in the video.
    /// </summary>
    public override int CalculatedFrameCount()
    {
        // The frame count comes from the video stream itself rather than from the dataset.
        return frameSource.calculatedNumberOfFrames();
    }
}
