using System;
using WelroVo.Enums;

namespace WelroVo.DicomCodecs
{
    /// <summary>
    /// Provides DICOM decompression support of DICOM video files, so that one can read the individual frames from a DICOM video file. This class
    /// requires video decoding support from another DLL such as DicomVideoCodec.dll
    /// </summary>
    public class VideoCodec : SimpleCodec
    {
        /// <summary>
        /// Set once in the constructor and used by every decode; a null source makes decoding
        /// throw.
        /// </summary>
        readonly IFrameSource frameSource;

        /// <summary>
        /// Create a video codec from a frame source.
        /// </summary>
        /// <param name="frameSource"></param>
        public VideoCodec(IFrameSource frameSource) : base(8, false)
        {
            this.frameSource = frameSource;
        }
        /// <summary>
        /// This method is not supported by VideoCodec and throws a <see cref="NotImplementedException"/>.
        /// </summary>
        /// <param name="args"></param>
        public override void Compress(CompressionArguments args)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Decompresses one frame from a DICOM video file.
        /// </summary>
        /// <param name="args"><see cref="DecompressionArguments"/> that contain inter alia the source and destination arrays</param>
        public override void Decompress(DecompressionArguments args)
        {
            // DICOM frame numbers start at 1 while the frame source is indexed from 0, so frame 1
            // reads index 0.
            frameSource.ReadFrame(args.Frame - 1, args.DestinationArray);
        }
        /// <summary>
        /// Always return the value "RGB".
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public override string DecompressedPhotmetricInterpretation(DicomDataSet parent)
        {
            // Frames are always reported as RGB regardless of the data set's stored photometric
            // interpretation.
            return "RGB";
        }
        /// <summary>
        /// Returns the calculate number of frames in the frame source that we are attached to
        /// </summary>
        /// <returns></returns>
        public override int CalculatedFrameCount()
        {
            // The frame count comes from the frame source rather than from the data set's own
            // attributes.
            return frameSource.calculatedNumberOfFrames();
        }
        
    }
}
