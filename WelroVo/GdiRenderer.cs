/*
 * Implements IGraphicsContext over one GDI+ Graphics passed in, forwarding each drawing call and
 * keeping only a stack of saved states. Save and Restore must be paired, because Restore pops the
 * state that the latest Save pushed. Path targets come from CreateTarget as GraphicsPathWrapper
 * objects, and FillWith and DrawWith unwrap them to their GraphicsPath. Disposing the renderer
 * disposes the Graphics, so the renderer owns it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

internal class GdiRenderer : IGraphicsContext, IDisposable
{
    private readonly Graphics graphics;

    private readonly Stack<GraphicsState> states = new Stack<GraphicsState>();

    internal GdiRenderer(Graphics graphics)
    {
        this.graphics = graphics;
    }

    /// <summary>
    /// GDI+ draws straight into the Graphics, so a draw needs no opening or closing.
    /// </summary>
    public void BeginDraw()
    {
    }

    public void EndDraw()
    {
    }

    public void Clear(Color color)
    {
        graphics.Clear(color);
    }

    public void Save()
    {
        // A Restore with no matching Save pops an empty stack and throws.
        this.states.Push(graphics.Save());
    }

    public void Restore()
    {
        graphics.Restore(this.states.Pop());
    }

    public void Dispose()
    {
        graphics.Dispose();
    }

    public void DrawString(string text, Font font, Brush brush, RectangleF layout, StringFormat format)
    {
        graphics.DrawString(text, font, brush, layout, format);
    }

    public void DrawRectangle(Pen pen, RectangleF rect)
    {
        graphics.DrawRectangle(pen, rect.Left, rect.Top, rect.Width, rect.Height);
    }

    public void DrawLine(Pen pen, float x1, float y1, float x2, float y2)
    {
        graphics.DrawLine(pen, x1, y1, x2, y2);
    }

    public void DrawPolyline(Pen pen, List<PointF> points)
    {
        graphics.DrawLines(pen, points.ToArray());
    }

    public RectangleF GetRegionBounds(Region region)
    {
        return region.GetBounds(graphics);
    }

    public void DrawSegment(Pen pen, PointF start, PointF end)
    {
        graphics.DrawLine(pen, start, end);
    }

    public void RotateAbout(float angle, PointF center)
    {
        // Graphics.Transform returns a copy, so the rotated matrix must be assigned back. Append
        // applies the rotation after the existing transform.
        var transform = graphics.Transform;

        transform.RotateAt(angle, center, MatrixOrder.Append);

        graphics.Transform = transform;
    }

    public RectangleF GetVisibleClipBounds()
    {
        return graphics.VisibleClipBounds;
    }

    public void ConcatenateTransform(Matrix matrix)
    {
        graphics.MultiplyTransform(matrix);
    }

    public void SetTransform(Matrix matrix)
    {
        // Unlike ConcatenateTransform, which prepends, this appends the matrix after the current
        // transform and does not replace it.
        graphics.MultiplyTransform(matrix, MatrixOrder.Append);
    }

    public RectangleF MeasureString(string text, Font font, RectangleF layout, StringFormat format)
    {
        IEnumerable<RectangleF> scans;

        // Index 0 needs the format to define at least one character range. Its scans are joined
        // into one box, so scans (0,0)-(10,12) and (10,12)-(20,24) give FromLTRB(0,0,20,24), and
        // no scans give an empty rectangle.
        scans = graphics.MeasureCharacterRanges(text, font, layout, format)[0].GetRegionScans(new Matrix());

        if (!scans.Any())
        {
            return default;
        }

        return RectangleF.FromLTRB(scans.Min(r => r.Left), scans.Min(r => r.Top), scans.Max(r => r.Right), scans.Max(r => r.Bottom));
    }

    public void FillRegion(Brush brush, RectangleF rect)
    {
        graphics.FillRectangle(brush, rect);
    }

    public void FillWith(Brush brush, IRenderTarget target)
    {
        graphics.FillPath(brush, GetPath(target));
    }

    public void DrawWith(Pen pen, IRenderTarget target)
    {
        graphics.DrawPath(pen, GetPath(target));
    }

    public void BufferFactory(System.Drawing.Rectangle clip)
    {
        using (Region region = new Region(clip))
        {
            graphics.Clip = region;
        }
    }

    public void SetCompositingMode(CompositingMode mode)
    {
        graphics.CompositingMode = mode;
    }

    public void DrawImage(Image image, PointF location, PointF sourceOffset)
    {
        // The source is the full image size moved by sourceOffset, so a 100x50 image with offset
        // (5,3) reads from (5,3) with size 100x50.
        RectangleF source = new RectangleF(PointF.Empty, image.Size);

        source.Offset(sourceOffset);

        graphics.DrawImage(image, location.X, location.Y, source, GraphicsUnit.Pixel);
    }

    public void DrawImageRect(Image image, RectangleF rect)
    {
        graphics.DrawImage(image, rect);
    }

    public IRenderTarget CreateTarget()
    {
        return new GraphicsPathWrapper();
    }

    public void ResetClip()
    {

    }

    public Matrix GetTransform()
    {
        return graphics.Transform;
    }

    private GraphicsPath GetPath(IRenderTarget target)
    {
        // Targets must come from CreateTarget, because only a GraphicsPathWrapper yields a path
        // here.
        return (target as GraphicsPathWrapper).Path;
    }
}
