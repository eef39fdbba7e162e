/*
 * Prefetch decode job that holds its viewer only through a weak reference, so the job does not
 * keep the viewer alive. Its pixel request comes from the viewer for the image returned by q().
 */
using System;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal class ViewerFrameSource : DecodeJob
{
    private readonly WeakReference viewerReference;

    internal ViewerFrameSource(DicomImage image, DicomViewer viewer, bool firstFlag, bool secondFlag) : base(image, firstFlag, secondFlag, image.Frame)
    {
        viewerReference = new WeakReference(viewer);
    }

    public DicomViewer Viewer
    {
        get
        {
            return viewerReference.Target as DicomViewer;
        }
    }

    public override int PollInterval
    {
        get
        {
            var monitor = p();
            var image = q();
            // If either lookup yields null, the result is int.MinValue. A failed download gives
            // 10000; otherwise the value from i3 is raised to at least 1000.
            return monitor == null || image == null
                ? int.MinValue
                : monitor.DownloadStatus(Request) == DownloadStatus.Failed
                    ? 10000
                    : Math.Max(monitor.i3(), 1000);
        }
    }

    public override PixelRequest Request
    {
        get
        {
            return Viewer.b(q());
        }
    }

    public override bool IsPrefetch
    {
        get
        {
            return true;
        }
    }
}
