/*
 * Frame source driven by a viewer, which is held only weakly. It builds a fresh pixel request from
 * the viewer for the image on every call and is always deferred.
 */
using System;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal class ViewerFrameSource : FrameSourceBase
{
    internal ViewerFrameSource(DicomImage image, DicomViewer viewer, bool keepAlive, bool cacheResult)
        : base(image, keepAlive, cacheResult, image.Frame)
    {
        this.viewer = new WeakReference(viewer);
    }

    public DicomViewer Viewer()
    {
        return this.viewer.Target as DicomViewer;
    }

    /// <summary>
    /// Sources whose image, decoder or viewer is gone rank lowest. Frames not yet started rank 10000;
    /// others get the frame count, but at least 1000.
    /// </summary>
    public override int Priority()
    {
        IDecodeSession cache = base.Cache();
        DicomImage dicomImage = base.Image();
        DicomViewer viewer = this.Viewer();
        int result;
        if (cache == null || dicomImage == null || viewer == null)
        {
            result = int.MinValue;
        }
        else
        {
            // Example: a session reporting 40 frames gives 1000, and one reporting 2500 gives
            // 2500.
            bool flag = cache.DownloadStatus(this.Request()) == DownloadStatus.NotStarted;
            if (flag)
            {
                result = 10000;
            }
            else
            {
                result = Math.Max(cache.FrameCount(), 1000);
            }
        }
        // Keeps the viewer reachable until here, because the Request() call above looks it up
        // again through the weak reference.
        GC.KeepAlive(viewer);
        return result;
    }

    public override PixelRequest Request()
    {
        return this.Viewer().GetPixelRequest(this.Image());
    }

    public override bool IsDeferred()
    {
        return true;
    }

    private readonly WeakReference viewer;
}
