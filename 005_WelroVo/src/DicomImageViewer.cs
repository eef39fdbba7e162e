/*
 * Implements the renderer contract for plain GDI drawing. Most viewport and surface hooks do
 * nothing or wrap a Graphics object, and DrawImage hands each image back to its own DrawGdi
 * together with this renderer. RenderImagesParallel decodes display pixels for a batch of images
 * ahead of painting.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Threading.Tasks;
using WelroVo;
using WelroVo.Internal;
using WelroVo.Enums;
using Rectangle = System.Drawing.Rectangle;

internal class DicomImageViewer : IRenderer, IDisposable
{
  public RenderContexts CreateViewport()
  {
    return new RenderContexts();
  }

  public void DrawImage(DicomImage i, ViewportState a)
  {
    i.DrawGdi(a, this);
  }

  public void Dispose()
  {
  }

  public ControlStyles RequiredControlStyles()
  {
    // These styles make the control paint itself only in its paint handler and into an off-screen
    // buffer, which avoids flicker.
    return ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer;
  }

  public void SetViewport(RenderContexts state)
  {
  }

  public void PaintBackground(Color bgColor, PaintEventArgs e, RenderContexts state)
  {
  }

  public void ReleaseViewport(RenderContexts state)
  {
  }

  public void SetDisplayArea(Rectangle r)
  {
  }

  public IDrawingSurface WrapPaintGraphics(PaintEventArgs e)
  {
    return new GraphicsContext(e.Graphics);
  }

  public ViewerMode RenderMode()
  {
    return ViewerMode.Gdi;
  }

  public bool CanRender(DicomViewer dv)
  {
    return true;
  }

  public bool IsSuspended()
  {
    return false;
  }

  /// <summary>
  /// images and drawinfo are paired by index, so drawinfo needs at least images.Count entries. Each
  /// index runs on its own worker, and an image failing any check is skipped without affecting the
  /// others.
  /// </summary>
  public void RenderImagesParallel(List<DicomImage> images, ViewportState[] drawinfo, DicomViewer dicomViewer)
  {
    if (dicomViewer == null)
      return;

    Parallel.For(0, images.Count, new Action<int>(i =>
    {
      var info = drawinfo[i];
      var img = images[i];

      // Only images whose cache mode includes pixel data are decoded ahead.
      if (!img.CacheMode.HasFlag(CacheTypes.PixelData))
        return;

      if (!dicomViewer.GenerateProcessedImage(i, null, img))
        return;

      // A clip rectangle with zero or negative width or height is not visible, so decoding it
      // would be wasted.
      var rect = info.ClipBounds();
      if (rect.Width <= 0)
        return;

      rect = info.ClipBounds();
      if (rect.Height <= 0)
        return;

      if (img.DataSet.Pixels == null)
        return;

      if (img is IProjection)
        return;

      // The request comes from the viewport's transform and padding for display use.
      var pr = img.DataSet.BuildRequest(info.Transform(), info.Padding(), RequestType.Display);
      img.DataSet.Pixels.DecodeFrame(info.Padding(), img.DataSet, pr, true);
    }));
  }

  public IDrawingSurface CreateGraphicsFor(DicomViewer dv)
  {
    // Outside a paint event, a new Graphics is created for the viewer control and wrapped the same
    // way as in WrapPaintGraphics.
    return new GraphicsContext(dv.CreateGraphics());
  }

  private class RenderScope : IDisposable
  {
    public void Dispose()
    {
    }
  }
}
