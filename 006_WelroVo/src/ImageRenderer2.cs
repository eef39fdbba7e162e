/*
 * Draws DICOM images through GDI+ into a Windows Forms control and keeps no state of its own. Both
 * BeginPaint and CreateGraphics wrap a System.Drawing Graphics in a GdiRenderer. Render gives the
 * drawing work back to the image and passes this renderer along. LoadImages runs before painting
 * and decodes, in parallel, the pixels of each image whose viewport has a visible size. The
 * attach, detach, resize and background hooks do nothing.
 */
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelroVo;

internal class ImageRenderer2 : IViewerRenderer, IDisposable
{
    public RenderContext Owner
    {
        get
        {
            return new RenderContext();
        }
    }

    public void Render(DicomImage image, PageViewport viewport)
    {
        image.DrawGdi(viewport, this);
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// With AllPaintingInWmPaint the erase-background message is ignored, so all drawing happens in
    /// the paint handler. DoubleBuffer draws off-screen first, which avoids flicker.
    /// </summary>
    public ControlStyles GetStyles()
    {
        return ControlStyles.UserPaint |
               ControlStyles.AllPaintingInWmPaint |
               ControlStyles.DoubleBuffer;
    }

    public void Attach(RenderContext context)
    {
    }

    public void PaintBackground(System.Drawing.Color color, System.Windows.Forms.PaintEventArgs e, RenderContext context)
    {
    }

    public void Detach(RenderContext context)
    {
    }

    public void Resize(System.Drawing.Rectangle bounds)
    {
    }

    /// <summary>
    /// The wrapped Graphics comes from the paint event, so the returned context is only usable
    /// during that paint.
    /// </summary>
    public IGraphicsContext BeginPaint(System.Windows.Forms.PaintEventArgs e)
    {
        return new GdiRenderer(e.Graphics);
    }

    public WelroVo.Enums.ViewerMode Mode
    {
        get
        {
            return ViewerMode.Gdi;
        }
    }

    public bool CanRender(WelroVo.DicomViewer viewer)
    {
        return true;
    }

    public bool IsValid()
    {
        return false;
    }

    /// <summary>
    /// Images and viewports are paired by index, so viewports must hold at least images.Count
    /// entries. A null viewer loads nothing.
    /// </summary>
    public void LoadImages(System.Collections.Generic.List<WelroVo.DicomImage> images, PageViewport[] viewports, WelroVo.DicomViewer viewer)
    {
        if (viewer == null)
        {
            return;
        }

        // Each index runs on a pool thread, possibly at the same time as the others, so viewer.a
        // is called concurrently for different indices.
        Parallel.For(0, images.Count, delegate(int index)
        {
            PageViewport viewport = viewports[index];
            DicomImage dicomImage = images[index];
            if (!EnumHelper.a(dicomImage.CacheMode, CacheTypes.PixelData))
            {
                return;
            }

            if (!viewer.a(index, null as Rectangle?, dicomImage))
            {
                return;
            }

            Rectangle rectangle = viewport.ImageBounds;
            // A collapsed viewport, such as 0×0, has nothing to draw, so decoding is skipped.
            if (rectangle.Width <= 0 || rectangle.Height <= 0)
            {
                return;
            }

            // IProjection images and data sets without pixel data are left alone. The value
            // DecodeFrame returns is not kept here.
            if (dicomImage.DataSet.Pixels != null && !(dicomImage is IProjection))
            {
                PixelRequest request = dicomImage.DataSet.CreateZoomedPixelRequest(viewport.Transform, viewport.BorderWidth, RequestType.Display);
                dicomImage.DataSet.Pixels.DecodeFrame(viewport.BorderWidth, dicomImage.DataSet, request, true);
            }
        });
    }
    
    /// <summary>
    /// This Graphics is created from the viewer control outside any paint event.
    /// </summary>
    public IGraphicsContext CreateGraphics(WelroVo.DicomViewer viewer)
    {
        return new GdiRenderer(viewer.CreateGraphics());
    }
}
