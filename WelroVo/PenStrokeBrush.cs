/*
 * Converts a System.Drawing pen into a Direct2D solid brush of its colour, created on the given
 * render target, and a stroke style built on the shared device factory from its dash, cap, join
 * and miter settings; Dispose frees both.
 */
using System;
using System.Drawing.Drawing2D;
using SharpDX;
using SharpDX.Direct2D1;

internal class PenStrokeBrush : IDisposable
{
	internal PenStrokeBrush(System.Drawing.Pen pen, RenderTarget renderTarget)
	{
		Color4 color4 = GraphicsExtensions.ToColor4(pen.Color);
		Brush = new SolidColorBrush(renderTarget, color4);
		StrokeStyleProperties strokeStyleProperties = default(StrokeStyleProperties);
		strokeStyleProperties.DashOffset = pen.DashOffset;
		strokeStyleProperties.DashStyle = (SharpDX.Direct2D1.DashStyle)pen.DashStyle;
		// Masking to the low two bits carries Flat, Square, Round and Triangle across by value;
		// anchor caps fold onto one of these by their low bits.
		strokeStyleProperties.EndCap = (CapStyle)((int)pen.EndCap & 3);
		// Miter maps to MiterOrBevel; other joins are cast by value, which also turns MiterClipped
		// into MiterOrBevel.
		strokeStyleProperties.LineJoin = ((pen.LineJoin == System.Drawing.Drawing2D.LineJoin.Miter) ? SharpDX.Direct2D1.LineJoin.MiterOrBevel : ((SharpDX.Direct2D1.LineJoin)pen.LineJoin));
		strokeStyleProperties.MiterLimit = pen.MiterLimit;
		strokeStyleProperties.StartCap = (CapStyle)((int)pen.StartCap & 3);
		StrokeStyleProperties strokeStyleProperties2 = strokeStyleProperties;
		DashCap dashCap = pen.DashCap;
		if (dashCap != DashCap.Flat)
		{
			if (dashCap != DashCap.Round)
			{
				if (dashCap == DashCap.Triangle)
				{
					strokeStyleProperties2.DashCap = CapStyle.Triangle;
				}
			}
			else
			{
				strokeStyleProperties2.DashCap = CapStyle.Round;
			}
		}
		else
		{
			strokeStyleProperties2.DashCap = CapStyle.Flat;
		}
		// Only a custom dash style passes the pen's DashPattern to the stroke style.
		if (strokeStyleProperties2.DashStyle == SharpDX.Direct2D1.DashStyle.Custom)
		{
			this.Stroke = new StrokeStyle(GraphicsDevice.Instance().D2dFactory, strokeStyleProperties2, pen.DashPattern);
			return;
		}
		this.Stroke = new StrokeStyle(GraphicsDevice.Instance().D2dFactory, strokeStyleProperties2);
	}

	void IDisposable.Dispose()
	{
		if (this.Stroke != null)
		{
			this.Stroke.Dispose();
		}
		if (this.Brush != null)
		{
			this.Brush.Dispose();
		}
	}

	internal SolidColorBrush Brush;

	internal StrokeStyle Stroke;
}
