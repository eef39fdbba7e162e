/*
 * An image request for one frame with a fixed pixel request that never runs asynchronously; the
 * smallestHires value is kept as FrameIndex and returned as Priority.
 */
using WelroVo;
using WelroVo.Internal;

internal class FrameRequest2 : ImageRequest
{
  private readonly PixelRequest _request;
  internal int FrameIndex;

  public FrameRequest2(DicomImage image, PixelRequest request, int smallestHires, bool progressive, bool inMemory)
    : base(image, progressive, inMemory, image.Frame)
  {
    // FrameIndex holds smallestHires, not the frame handed to the base constructor, which here is
    // image.Frame.
    FrameIndex = smallestHires;
    _request = request;
  }

  public FrameRequest2(DicomDataSet dataset, PixelRequest request, int smallestHires, bool progressive, bool inMemory, int frameIndex)
    : base(dataset, progressive, inMemory, frameIndex)
  {
    FrameIndex = smallestHires;
    _request = request;
  }

  public override PixelRequest Request
  {
    get { return _request; }
  }

  public override int Priority
  {
    get { return FrameIndex; }
  }

  public override bool RunsAsync
  {
    get { return false; }
  }
}
