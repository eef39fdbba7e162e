/*
 * Supplies the GDI rendering target for the viewer. Paint surfaces wrap a WinForms Graphics, taken
 * either from a paint event or created for the viewer control. Drawing one image is handed to the
 * image's own GDI drawing, with this target passed back to it. The state, background and
 * invalidation hooks do nothing here, and RenderImages reads display pixels for each eligible
 * image in parallel.
 */
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using Color = System.Drawing.Color;
using Math = System.Math;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using Graphics = System.Drawing.Graphics;

internal class GdiViewerPanel : IRenderTarget, IDisposable
{
    public DeviceContextPair CreateState
    {
        get { return new DeviceContextPair(); }
    }

    public void DrawImage(DicomImage im, ViewportState dcontext)
    {
        im.DrawGdi(dcontext, this);
    }

    public void Dispose()
    {
        return;
    }

    public ControlStyles GetControlStyles()
    {
        // UserPaint with AllPaintingInWmPaint makes the control paint everything in WM_PAINT and
        // skip a separate background erase, while DoubleBuffer draws off-screen first to reduce
        // flicker.
        return ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer;
    }

    public void ResetState(DeviceContextPair data)
    {
        return;
    }

    public void FillBackground(Color backColor, PaintEventArgs e, DeviceContextPair data)
    {
        return;
    }

    public void RestoreState(DeviceContextPair data)
    {
        return;
    }

    public void InvalidateRegion(Rectangle clipRectangle)
    {
        return;
    }

    public RenderSurface GetPaintGraphics(PaintEventArgs e)
    {
        return new GdiCanvas(e.Graphics);
    }
    public ViewerMode Mode
    {
        get { return ViewerMode.Gdi; }
    }

    public bool CanRender(DicomViewer d)
    {
        return true;
    }

    public bool IsRenderSkipped()
    {
        return false;
    }


    /// <summary>
    /// contexts is indexed in step with ims, so it must hold at least ims.Count entries; a null
    /// viewer skips all work.
    /// </summary>
    public void RenderImages(List<DicomImage> ims, ViewportState[] contexts, DicomViewer d)
    {
        if (d == null)
            return;

        // Each index runs as its own task, so images are read concurrently and finish in no fixed
        // order; Parallel.For returns only after all of them have finished.
        Parallel.For(0, ims.Count, index =>
          {
              ViewportState dcontext = contexts[index];
              DicomImage im = ims[index];

              // An image is skipped if its cache lacks pixel data, it is not visible, the viewport
              // has no width or height, it has no pixels, or it is a projection.
              if (!im.CacheMode.HasFlag(CacheTypes.PixelData))
                  return;
              if (!d.IsImageVisible(index, null, im))
                  return;
              if (dcontext.Viewport.Width <= 0)
                  return;
              if (dcontext.Viewport.Height <= 0)
                  return;
              if (im.DataSet.Pixels == null)
                  return;
              if (im is IProjection)
                  return;

              // The request is built from the viewport's transform and grid size for display use,
              // then filled by ReadFrame.
              var pixels = im.DataSet.CreatePixelRequest(dcontext.Transform, dcontext.GridSize, RequestType.Display);
              im.DataSet.Pixels.ReadFrame(dcontext.GridSize, im.DataSet, pixels, true);
          });
    }

    public RenderSurface CreateViewerGraphics(DicomViewer d)
    {
        // Unlike GetPaintGraphics, which wraps the paint event's Graphics, this creates a new
        // Graphics for the control outside any paint event.
        return new GdiCanvas(d.CreateGraphics());
    }

    private class RenderScope : IDisposable
    {
        public void Dispose()
        {
            return;
        }
    }
}
