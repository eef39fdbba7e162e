/*
 * Serves decoded frames from an IFrameSource as RGB pixel data: decompression copies one frame
 * into the destination array, the frame count comes from the source, and compression always
 * throws.
 */
using System;

namespace WelroVo.DicomCodecs
{
    public class VideoCodec : SimpleCodec
    {
        private readonly IFrameSource frameSource;
        public VideoCodec(IFrameSource frameSource)
            : base(8, false)
        {
            this.frameSource = frameSource;
        }
        public override void Compress(CompressionArguments args)
        {
            throw new NotSupportedException("Compression to video is not supported");
        }
        public override void Decompress(DecompressionArguments args)
        {
            // Subtracts one from args.Frame, so frame 1 reads source index 0.
            frameSource.ReadFrame(args.Frame - 1, args.DestinationArray);
        }
        public override string DecompressedPhotmetricInterpretation(DicomDataSet parent)
        {
            return "RGB";
        }
        public override int CalculatedFrameCount()
        {
            return frameSource.calculatedNumberOfFrames();
        }
    }
}
