/*
 * Records drawing calls as Direct2D figures in one path geometry, fed through a geometry sink that
 * the constructor opens. Each drawing method also appends a few key points to a list, and
 * MultiplyTransform applies the same matrix to both, so the geometry and the points stay in one
 * coordinate space. Reset closes the sink, which Direct2D requires before the path geometry is
 * used. BuildGeometry then groups a stored clip rectangle with the geometry, and GetGeometry hands
 * out whichever geometry is current.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using SharpDX;
using SharpDX.Direct2D1;
using PointF = System.Drawing.PointF;
using RectangleF = System.Drawing.RectangleF;
using Rectangle = System.Drawing.Rectangle;
using Matrix = System.Drawing.Drawing2D.Matrix;
using SharpDX.Mathematics.Interop;
using WelroVo;


internal class GeometryPathBuilder : IRenderTarget,  System.IDisposable
{
	/// <summary>
	/// Starts as the path geometry being filled, and is replaced by a transformed or grouped
	/// geometry wrapping it.
	/// </summary>
	private SharpDX.Direct2D1.Geometry geometry;

	private readonly SharpDX.Direct2D1.Factory factory;

	private RectangleF? clipBounds;

	private readonly SharpDX.Direct2D1.GeometrySink sink;

	/// <summary>
	/// Key points of each figure: corners, curve points, ellipse extremes or arc ends, in the order
	/// they were drawn.
	/// </summary>
	private List<PointF> points = new List<PointF>();

	internal GeometryPathBuilder(DeviceRenderContext context)
	{
		this.factory = context.D2DFactory;
		SharpDX.Direct2D1.PathGeometry pathGeometry = new SharpDX.Direct2D1.PathGeometry(this.factory);
		this.geometry = pathGeometry;
		this.sink = pathGeometry.Open();
	}

	public void Reset()
	{
		this.sink.Close();
	}

	public void FillRectangle(RectangleF rectangle)
	{
		RawVector2[] corners = GeometryPathBuilder.ToRawVectors(DicomHelpers.Corners(rectangle));
		this.sink.BeginFigure(corners[0], FigureBegin.Filled);
		this.sink.AddLines(corners);
		this.sink.EndFigure(FigureEnd.Closed);
		// Adds the corners in the order top-left, bottom-left, bottom-right, top-right.
		this.points.Add(rectangle.Location);
		this.points.Add(new PointF(rectangle.Left, rectangle.Bottom));
		this.points.Add(new PointF(rectangle.Right, rectangle.Bottom));
		this.points.Add(new PointF(rectangle.Right, rectangle.Top));
	}

	/// <summary>
	/// Closed cardinal spline: indices wrap modulo the length, so with four points the span for i =
	/// 0 uses point 3 as its predecessor. The span for the last point ends at point 0 and closes
	/// the loop.
	/// </summary>
	public void DrawPolygon(PointF[] curvePoints, float tension)
	{
		this.sink.BeginFigure((RawVector2)GraphicsExtensions.ToVector2(curvePoints[0]), FigureBegin.Filled);
		for (int i = 0; i < curvePoints.Length; i++)
		{
			this.sink.AddBezier(this.CreateBezierSegment(curvePoints[(i + curvePoints.Length - 1) % curvePoints.Length], curvePoints[i], curvePoints[(i + 1) % curvePoints.Length], curvePoints[(i + 2) % curvePoints.Length], tension));
		}
		this.sink.EndFigure(FigureEnd.Closed);
		this.points.AddRange(curvePoints);
	}

	/// <summary>
	/// Open cardinal spline that expects at least two points, because it reads index 1. The first
	/// span reuses point 0 as its own predecessor. Math.Min lets a two-point curve use point 1 as
	/// the successor.
	/// </summary>
	public void DrawLines(PointF[] curvePoints, float tension)
	{
		this.sink.BeginFigure((RawVector2)GraphicsExtensions.ToVector2(curvePoints[0]), FigureBegin.Filled);
		this.sink.AddBezier(this.CreateBezierSegment(curvePoints[0], curvePoints[0], curvePoints[1], curvePoints[Math.Min(2, curvePoints.Length - 1)], tension));
		// The loop covers the inner spans 1 through Length - 3, so the first and last spans are
		// handled separately.
		for (int i = 1; i < curvePoints.Length - 2; i++)
		{
			this.sink.AddBezier(this.CreateBezierSegment(curvePoints[(i + curvePoints.Length - 1) % curvePoints.Length], curvePoints[i], curvePoints[(i + 1) % curvePoints.Length], curvePoints[(i + 2) % curvePoints.Length], tension));
		}
		// Mirrors the first span: the last point stands in for its missing successor. With only
		// two points the first span already covers the whole curve, so this span is skipped.
		if (curvePoints.Length > 2)
		{
			this.sink.AddBezier(this.CreateBezierSegment(curvePoints[Math.Max(0, curvePoints.Length - 3)], curvePoints[curvePoints.Length - 2], curvePoints[curvePoints.Length - 1], curvePoints[curvePoints.Length - 1], tension));
		}
		this.sink.EndFigure(FigureEnd.Open);
		this.points.AddRange(curvePoints);
	}

	/// <summary>
	/// Straight segments only; the flag decides whether Direct2D joins the last point back to the
	/// first.
	/// </summary>
	public void DrawClosedCurve(PointF[] linePoints, bool closed)
	{
		RawVector2[] vectors = GeometryPathBuilder.ToRawVectors(linePoints);
		this.sink.BeginFigure(vectors[0], FigureBegin.Filled);
		this.sink.AddLines(vectors);
		this.sink.EndFigure((!closed) ? FigureEnd.Open : FigureEnd.Closed);
		this.points.AddRange(linePoints);
	}

	public RectangleF GetClipBounds()
	{
		// Reports the extent of the current geometry, not the stored clip, converting
		// left/top/right/bottom to a location and a size.
		RawRectangleF bounds = this.geometry.GetBounds();
		return new RectangleF(bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top);
	}

	public void DrawText(string text, FontFamily family, int style, float size, Rectangle layout, StringFormat format)
	{
	}

	public PointF[] GetPoints()
	{
		return this.points.ToArray();
	}

	/// <summary>
	/// Only stored here; it takes effect in BuildGeometry.
	/// </summary>
	public void SetClip(RectangleF bounds)
	{
		this.clipBounds = new RectangleF?(bounds);
	}

	/// <summary>
	/// Adds the ellipse inscribed in the rectangle to the sink, flattened to cubic Béziers and
	/// lines. It records the ellipse's top, bottom, left and right extremes as points.
	/// </summary>
	public void IntersectClip(RectangleF rectangle)
	{
		SharpDX.Direct2D1.Ellipse ellipse = new SharpDX.Direct2D1.Ellipse((RawVector2)GraphicsExtensions.ToVector2(DicomHelpers.GetCenter(rectangle)), rectangle.Width / 2f, rectangle.Height / 2f);
		using (SharpDX.Direct2D1.EllipseGeometry ellipseGeometry = new SharpDX.Direct2D1.EllipseGeometry(this.factory, ellipse))
		{
			ellipseGeometry.Simplify(SharpDX.Direct2D1.GeometrySimplificationOption.CubicsAndLines, this.sink);
			this.points.Add(new PointF((rectangle.Left + rectangle.Right) / 2f, rectangle.Top));
			this.points.Add(new PointF((rectangle.Left + rectangle.Right) / 2f, rectangle.Bottom));
			this.points.Add(new PointF(rectangle.Left, (rectangle.Bottom + rectangle.Top) / 2f));
			this.points.Add(new PointF(rectangle.Right, (rectangle.Bottom + rectangle.Top) / 2f));
		}
	}

	/// <summary>
	/// Angles are in radians. For a 4×2 rectangle at the origin with start 0 and sweep π/2, the
	/// start is (4,1) and the end is (2,2). A sweep above π needs the large-arc flag so Direct2D
	/// takes the longer way round.
	/// </summary>
	public void DrawEllipse(RectangleF rectangle, float startAngle, float sweepAngle)
	{
		PointF center = DicomHelpers.GetCenter(rectangle);
		PointF start = new PointF((float)((double)center.X + (double)(rectangle.Width / 2f) * Math.Cos((double)startAngle)), (float)((double)center.Y + (double)(rectangle.Height / 2f) * Math.Sin((double)startAngle)));
		PointF end = new PointF((float)((double)center.X + (double)(rectangle.Width / 2f) * Math.Cos((double)(startAngle + sweepAngle))), (float)((double)center.Y + (double)(rectangle.Height / 2f) * Math.Sin((double)(startAngle + sweepAngle))));
		SharpDX.Direct2D1.ArcSegment arc = new SharpDX.Direct2D1.ArcSegment
		{
			Point = (RawVector2)GraphicsExtensions.ToVector2(end),
			Size = new SharpDX.Size2F(rectangle.Width / 2f, rectangle.Height / 2f),
			ArcSize = ((sweepAngle > 3.1415926535897931) ? SharpDX.Direct2D1.ArcSize.Large : SharpDX.Direct2D1.ArcSize.Small),
			SweepDirection = SharpDX.Direct2D1.SweepDirection.Clockwise,
			RotationAngle = 0f
		};
		this.sink.BeginFigure((RawVector2)GraphicsExtensions.ToVector2(start), FigureBegin.Hollow);
		this.sink.AddArc(arc);
		this.sink.EndFigure(FigureEnd.Open);
		this.points.Add(start);
		this.points.Add(end);
	}

	public void Dispose()
	{
		if (this.sink != null)
		{
			this.sink.Dispose();
		}
		if (this.geometry != null)
		{
			this.geometry.Dispose();
		}
	}

	public void MultiplyTransform(Matrix matrix)
	{
		// The new transformed geometry wraps the previous one, and the points are transformed by
		// the same matrix so they match it.
		SharpDX.Direct2D1.Geometry previous = this.geometry;
		this.geometry = new SharpDX.Direct2D1.TransformedGeometry(this.factory, this.geometry, (RawMatrix3x2)new Matrix3x2(matrix.Elements));
		previous.Dispose();
		PointF[] transformed = this.points.ToArray();
		DicomHelpers.TransformPoints2(matrix, transformed);
		this.points = transformed.ToList<PointF>();
	}

	internal void BuildGeometry()
	{
		// Without a SetClip call the geometry stays as it is.
		if (!this.clipBounds.HasValue)
		{
			return;
		}
		SharpDX.Direct2D1.RectangleGeometry clipGeometry = new SharpDX.Direct2D1.RectangleGeometry(this.factory, GraphicsExtensions.ToRawRectangleF(this.clipBounds.Value));
		try
		{
			// Alternate fill means areas covered by both the clip rectangle and the drawn figures
			// count as outside.
			SharpDX.Direct2D1.GeometryGroup group = new SharpDX.Direct2D1.GeometryGroup(this.factory, SharpDX.Direct2D1.FillMode.Alternate, new SharpDX.Direct2D1.Geometry[]
			{
				clipGeometry,
				this.geometry
			});
			this.geometry.Dispose();
			this.geometry = group;
		}
		finally
		{
			if (clipGeometry != null)
			{
				clipGeometry.Dispose();
			}
		}
	}

	internal static RawVector2[] ToRawVectors(PointF[] source)
	{
		RawVector2[] vectors = new RawVector2[source.Length];
		for (int i = 0; i < source.Length; i++)
		{
			vectors[i] = new RawVector2(source[i].X, source[i].Y);
		}
		return vectors;
	}

	internal SharpDX.Direct2D1.Geometry GetGeometry()
	{
		return this.geometry;
	}

	/// <summary>
	/// Converts one cardinal-spline span to a cubic Bézier: each control point is offset from its
	/// endpoint by half the neighbouring chord times the tension. With previous (0,0), start (2,0),
	/// end (4,2), next (6,2) and tension 1, this gives Point1 (4,1), Point2 (2,1) and Point3 (4,2).
	/// </summary>
	private SharpDX.Direct2D1.BezierSegment CreateBezierSegment(PointF previous, PointF start, PointF end, PointF next, float tension)
	{
		SharpDX.Direct2D1.BezierSegment result = default(SharpDX.Direct2D1.BezierSegment);
		result.Point1 = (RawVector2)((GraphicsExtensions.ToVector2(end) - GraphicsExtensions.ToVector2(previous)) / 2f * tension + GraphicsExtensions.ToVector2(start));
		result.Point2 = (RawVector2)((GraphicsExtensions.ToVector2(start) - GraphicsExtensions.ToVector2(next)) / 2f * tension + GraphicsExtensions.ToVector2(end));
		result.Point3 = (RawVector2)GraphicsExtensions.ToVector2(end);
		return result;
	}
}
