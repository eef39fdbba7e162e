/*
 * Converts a GDI+ Pen into what Direct2D needs to draw with it: a solid brush bound to the given
 * render target and a stroke style built from the shared factory. Dispose releases both.
 */
using System;
using System.Drawing;
using SharpDX.Direct2D1;

internal class D2DPen : IDisposable
{
    internal SolidColorBrush Fill;
    internal StrokeStyle Stroke;

    internal D2DPen(Pen pen, RenderTarget target)
    {
        SharpDX.Color4 color = DrawingExtensions.ToColor4(pen.Color);
        this.Fill = new SolidColorBrush(target, color);
        StrokeStyleProperties properties = default(StrokeStyleProperties);
        properties.DashOffset = pen.DashOffset;
        properties.DashStyle = (DashStyle)pen.DashStyle;
        // Masking keeps the low two bits, which matches the Direct2D cap numbering, so an anchor
        // cap such as RoundAnchor (0x12) becomes 2, which is Round.
        properties.EndCap = (CapStyle)((int)pen.EndCap & 3);
        // GDI+ Miter maps to MiterOrBevel, and other joins are cast by their number.
        properties.LineJoin = pen.LineJoin == System.Drawing.Drawing2D.LineJoin.Miter
            ? LineJoin.MiterOrBevel
            : (LineJoin)pen.LineJoin;
        properties.MiterLimit = pen.MiterLimit;
        properties.StartCap = (CapStyle)((int)pen.StartCap & 3);
        // A dash cap not matched here keeps the zeroed default, which is Flat.
        switch (pen.DashCap)
        {
            case System.Drawing.Drawing2D.DashCap.Flat:
                properties.DashCap = CapStyle.Flat;
                break;
            case System.Drawing.Drawing2D.DashCap.Round:
                properties.DashCap = CapStyle.Round;
                break;
            case System.Drawing.Drawing2D.DashCap.Triangle:
                properties.DashCap = CapStyle.Triangle;
                break;
        }

        // Only a custom dash style passes the pen's dash pattern.
        if (properties.DashStyle != DashStyle.Custom)
        {
            this.Stroke = new StrokeStyle(DirectXContext.GetInstance().D2DFactory, properties);
        }
        else
        {
            this.Stroke = new StrokeStyle(DirectXContext.GetInstance().D2DFactory, properties, pen.DashPattern);
        }
    }

    void IDisposable.Dispose()
    {
        if (this.Stroke != null)
        {
            this.Stroke.Dispose();
        }

        if (this.Fill != null)
        {
            this.Fill.Dispose();
        }
    }
}
