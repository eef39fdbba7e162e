/*
 * Frame source for a fixed pixel request whose priority is its rank and which is never deferred.
 */
using WelroVo;
using WelroVo.Internal;

internal class PixelFrameSource : FrameSourceBase
{
    /// <summary>
    /// This form decodes the image's current frame; the other takes the frame explicitly, for a
    /// dataset.
    /// </summary>
    public PixelFrameSource(DicomImage image, PixelRequest request, int rank, bool keepAlive, bool cacheResult)
        : base(image, keepAlive, cacheResult, image.Frame)
    {
        this.Rank = rank;
        this.request = request;
    }

    public PixelFrameSource(DicomDataSet dataSet, PixelRequest request, int rank, bool keepAlive, bool cacheResult, int frame)
        : base(dataSet, keepAlive, cacheResult, frame)
    {
        this.Rank = rank;
        this.request = request;
    }

    public override PixelRequest Request()
    {
        return this.request;
    }

    public override int Priority()
    {
        return this.Rank;
    }

    public override bool IsDeferred()
    {
        return false;
    }

    internal int Rank;

    /// <summary>
    /// Held strongly, unlike the image or dataset in the base.
    /// </summary>
    private readonly PixelRequest request;
}
