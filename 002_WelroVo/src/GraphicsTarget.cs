/*
 * Adapts a System.Drawing Graphics to the IGraphicsContext drawing interface, forwarding most
 * calls directly to the wrapped surface. Save and Restore keep a stack of GraphicsState tokens, so
 * they must be called in matched pairs. Shapes are built through CreateTarget, which hands out
 * PathBuilder objects whose current path FillShape and DrawShape later render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;

internal class GraphicsTarget : IGraphicsContext, IDisposable
{
	private readonly Graphics graphics;

	/// <summary>
	/// Tokens from Graphics.Save, popped by Restore; a Restore with no matching Save makes Pop
	/// throw InvalidOperationException.
	/// </summary>
	private readonly Stack<GraphicsState> states = new Stack<GraphicsState>();

	internal GraphicsTarget(Graphics graphics)
	{
		this.graphics = graphics;
		// Anti-aliasing is switched on once here and applies to every later line and shape drawn
		// through this target.
		this.graphics.SmoothingMode = SmoothingMode.AntiAlias;
	}

	public void Save()
	{
		this.states.Push(this.graphics.Save());
	}

	public void Restore()
	{
		this.graphics.Restore(this.states.Pop());
	}

	/// <summary>
	/// The target owns the Graphics handed to its constructor and disposes it here.
	/// </summary>
	public void Dispose()
	{
		this.graphics.Dispose();
	}

	public void DrawString(string text, Font font, Brush brush, RectangleF layout, StringFormat format, TextRenderingHint hint)
	{
		// The hint stays set on the Graphics after this call, so later text keeps it unless
		// wrapped in Save and Restore.
		this.graphics.TextRenderingHint = hint;
		this.graphics.DrawString(text, font, brush, layout, format);
	}

	public void DrawRectangle(Pen pen, RectangleF rect)
	{
		this.graphics.DrawRectangle(pen, rect.Left, rect.Top, rect.Width, rect.Height);
	}

	public void DrawPoints(Pen pen, List<PointF> points)
	{
		this.graphics.DrawLines(pen, points.ToArray());
	}

	public RectangleF GetRegionBounds(Region region)
	{
		return region.GetBounds(this.graphics);
	}

	public void DrawLine(Pen pen, float x1, float y1, float x2, float y2)
	{
		this.graphics.DrawLine(pen, x1, y1, x2, y2);
	}

	public void DrawLineSegment(Pen pen, PointF start, PointF end)
	{
		this.graphics.DrawLine(pen, start, end);
	}

	public void RotateAt(float angle, PointF point)
	{
		// The matrix is read, rotated and assigned back, because changing it alone does not update
		// the Graphics; Append applies the rotation after the existing transform.
		Matrix transform = this.graphics.Transform;
		transform.RotateAt(angle, point, MatrixOrder.Append);
		this.graphics.Transform = transform;
	}

	public RectangleF GetClipBounds()
	{
		return graphics.VisibleClipBounds;
	}

	public void MultiplyTransform(Matrix matrix)
	{
		this.graphics.MultiplyTransform(matrix);
	}

	public void SetTransform(Matrix matrix)
	{
		this.graphics.Transform = matrix;
	}

	public RectangleF MeasureString(string text, Font font, RectangleF layout, StringFormat format)
	{
		// Only the first character range of the format is measured, so the format must define at
		// least one; its region scans are read with an identity matrix.
		var regionScans = graphics.MeasureCharacterRanges(text, font, layout, format)[0]
			.GetRegionScans(new System.Drawing.Drawing2D.Matrix());
		// The result is the bounding box around all scan rectangles, or an all-zero rectangle when
		// the measured range yields none.
		return regionScans.Any()
			? System.Drawing.RectangleF.FromLTRB(
				regionScans.Min(r => r.Left),
				regionScans.Min(r => r.Top),
				regionScans.Max(r => r.Right),
				regionScans.Max(r => r.Bottom))
			: default;
	}

	public void FillRectangle(Brush brush, RectangleF rect)
	{
		this.graphics.FillRectangle(brush, rect);
	}

	public void FillShape(Brush brush, IGraphicsTarget shape)
	{
		this.graphics.FillPath(brush, this.GetPath(shape));
	}

	public void DrawShape(Pen pen, IGraphicsTarget shape)
	{
		this.graphics.DrawPath(pen, this.GetPath(shape));
	}

	public void IntersectClip(Rectangle rect)
	{
		using (Region region = new Region(rect))
		{
			this.graphics.IntersectClip(region);
		}
	}

	public void SetCompositing(CompositingMode mode)
	{
		this.graphics.CompositingMode = mode;
	}

	public void DrawImageSkewed(Image image, PointF destination, PointF sourceOffset)
	{
		Size size = image.Size;
		// The source rectangle has the image's full size, shifted by sourceOffset: a 100x50 image
		// with offset (10,5) reads from (10,5,100,50) and draws it unscaled at destination.
		System.Drawing.RectangleF rectangleF = new System.Drawing.RectangleF(System.Drawing.PointF.Empty, size);
		rectangleF.Offset(sourceOffset);
		this.graphics.DrawImage(image, destination.X, destination.Y, rectangleF, GraphicsUnit.Pixel);
	}

	public void DrawImage(Image image, RectangleF rect)
	{
		this.graphics.DrawImage(image, rect);
	}

	public IGraphicsTarget CreateTarget()
	{
		return new PathBuilder();
	}

	public void Clear(Color color)
	{
		this.graphics.Clear(color);
	}

	public void ResetClip()
	{
	}

	public Matrix GetTransform()
	{
		return this.graphics.Transform;
	}

	private GraphicsPath GetPath(IGraphicsTarget shape)
	{
		// Shapes must be PathBuilder instances as returned by CreateTarget; any other
		// IGraphicsTarget gives a null path.
		return (shape as PathBuilder).CurrentPath();
	}
}
