/*
 * Builds Direct2D drawing resources from a GDI+ pen: a solid brush on the given render target, and
 * a stroke style made from the factory of the DirectXRenderer singleton. The constructor maps each
 * pen setting to its Direct2D counterpart. Dispose is implemented explicitly, so callers must go
 * through IDisposable, for example with using, to release both objects.
 */
using SharpDX;
using SharpDX.Direct2D1;
using System;

internal class PenResources : IDisposable
{
    internal PenResources(System.Drawing.Pen pen, RenderTarget renderTarget)
    {
        Color4 colour = VectorConverter.b(pen.Color);
        this.Brush = new SolidColorBrush(renderTarget, colour);
        StrokeStyleProperties strokeStyleProperties = default(StrokeStyleProperties);
        // Any other dash cap leaves the default zero value, which is CapStyle.Flat.
        switch (pen.DashCap)
        {
            case System.Drawing.Drawing2D.DashCap.Flat:
                strokeStyleProperties.DashCap = CapStyle.Flat;
                break;
            case System.Drawing.Drawing2D.DashCap.Round:
                strokeStyleProperties.DashCap = CapStyle.Round;
                break;
            case System.Drawing.Drawing2D.DashCap.Triangle:
                strokeStyleProperties.DashCap = CapStyle.Triangle;
                break;
        }
        strokeStyleProperties.DashOffset = pen.DashOffset;
        strokeStyleProperties.DashStyle = (DashStyle)pen.DashStyle;
        // Masking with 3 folds GDI+ anchor caps onto the four basic caps; for example, RoundAnchor
        // (18) & 3 gives 2, which is Round.
        strokeStyleProperties.EndCap = (CapStyle)((int)pen.EndCap & 3);
        // GDI+ Miter becomes MiterOrBevel, and other joins are cast by value.
        int lineJoin = ((pen.LineJoin == System.Drawing.Drawing2D.LineJoin.Miter) ? (int)LineJoin.MiterOrBevel : (int)pen.LineJoin);
        strokeStyleProperties.LineJoin = (LineJoin)lineJoin;
        strokeStyleProperties.MiterLimit = pen.MiterLimit;
        strokeStyleProperties.StartCap = (CapStyle)((int)pen.StartCap & 3);
        // Only a custom dash style passes the pen's DashPattern to the stroke style.
        if (strokeStyleProperties.DashStyle == DashStyle.Custom)
        {
            this.Stroke = new StrokeStyle(DirectXRenderer.GetInstance().D2DFactory, strokeStyleProperties, pen.DashPattern);
        }
        else
        {
            this.Stroke = new StrokeStyle(DirectXRenderer.GetInstance().D2DFactory, strokeStyleProperties);
        }
    }

    void IDisposable.Dispose()
    {
        if (Stroke != null)
        {
            Stroke.Dispose();
        }
        if (Brush != null)
        {
            Brush.Dispose();
        }
    }

    internal SolidColorBrush Brush;

    internal StrokeStyle Stroke;
}
