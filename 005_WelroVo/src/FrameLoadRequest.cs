/*
 * Decode job for one specific frame that returns the pixel request it was given when built. It can
 * be built from an image, which supplies its current frame, or from a data set with an explicit
 * frame. It always reports itself as not a prefetch.
 */
using WelroVo;
using WelroVo.Internal;

internal class FrameLoadRequest : DecodeJob
{
    internal int FrameIndex;
    private readonly PixelRequest request;

    public FrameLoadRequest(DicomImage image, PixelRequest pixelRequest, int frameIndex, bool firstFlag, bool secondFlag) : base(image, firstFlag, secondFlag, image.Frame)
    {
        FrameIndex = frameIndex;
        request = pixelRequest;
    }

    public FrameLoadRequest(DicomDataSet dataSet, PixelRequest pixelRequest, int frameIndex, bool firstFlag, bool secondFlag, int frame) : base(dataSet, firstFlag, secondFlag, frame)
    {
        FrameIndex = frameIndex;
        request = pixelRequest;
    }

    public override PixelRequest Request
    {
        get
        {
            return request;
        }
    }

    /// <summary>
    /// This interval is simply the stored frame index and does not depend on any download state.
    /// </summary>
    public override int PollInterval
    {
        get
        {
            return FrameIndex;
        }
    }

    public override bool IsPrefetch
    {
        get
        {
            return false;
        }
    }
}
