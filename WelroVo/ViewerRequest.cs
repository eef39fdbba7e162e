/*
 * An image request bound to a viewer, which is also held weakly, for the image's current frame. It
 * runs asynchronously, builds its pixel request from the viewer on every access, and derives its
 * priority from the decoder's download status.
 */
using System;
using System.Linq;
using WelroVo;
using WelroVo.Internal;

internal class ViewerRequest : ImageRequest
{
  private readonly WeakReference _viewerInfo;

  internal ViewerRequest(DicomImage image, DicomViewer viewer, bool progressive, bool inMemory)
    : base(image, progressive, inMemory, image.Frame)
  {
    _viewerInfo = new WeakReference(viewer);
  }


  public DicomViewer Viewer
  {
    get { return _viewerInfo.Target as DicomViewer; }
  }



  public override int Priority
  {
    get
    {
      var entry = Entry;
      var image = Image;
      var viewer = Viewer;
      // int.MinValue when the decoder, image or viewer is gone; 10000 when the download status is
      // 0; otherwise the frame count but at least 1000, so 3 frames give 1000 and 2500 frames give
      // 2500.
      if (entry == null || image == null || viewer == null)
        return int.MinValue;
      if (entry.DownloadStatus(viewer.CreatePixelRequest(image)) == 0)
        return 10000;
      return Math.Max(entry.GetFrameCount(), 1000);
    }
  }

  public override PixelRequest Request
  {
    get { return Viewer.CreatePixelRequest(Image); }
  }


  public override bool RunsAsync
  {
    get { return true; }
  }
}
