/*
 * Builds a Direct2D path geometry from System.Drawing-style shape calls, so callers working in
 * GDI+ types can describe outlines that are drawn through SharpDX. Each Add method writes one or
 * more figures into a single GeometrySink, opened on a PathGeometry at construction, and also
 * records a few points per shape in a separate list. CloseSink has to run before the geometry is
 * measured, transformed or grouped, because Direct2D does not allow a path to be used while its
 * sink is open. Transform and ApplyClip then replace the held geometry with a wrapper and dispose
 * the previous one, and Dispose releases the sink and whichever geometry is current.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using SharpDX.Direct2D1;
using Ellipse = SharpDX.Direct2D1.Ellipse;
using FontStyle = System.Drawing.FontStyle;
using Matrix3x2 = SharpDX.Matrix3x2;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using RectangleF = System.Drawing.RectangleF;
using StringFormat = System.Drawing.StringFormat;

internal class PathGeometryBuilder : GraphicsPath2, IDisposable
{
    private Geometry geometry;

    private readonly Factory factory;

    private Nullable<RectangleF> clipRect;

    /// <summary>
    /// Holds a few key points per shape rather than the full outline, such as corners, ellipse
    /// extremes, arc endpoints or curve inputs; Transform maps them with the same matrix as the
    /// geometry.
    /// </summary>
    private List<PointF> points = new List<PointF>();

    private readonly GeometrySink sink;

    internal PathGeometryBuilder(OverlayPainter painter)
    {
        this.factory = painter.Factory;
        PathGeometry pathGeometry = new PathGeometry(this.factory);
        geometry = pathGeometry;
        // The sink stays open across every Add call, so all figures end up in one path.
        this.sink = pathGeometry.Open();
    }

    public void CloseSink()
    {
        ((SimplifiedGeometrySink)this.sink).Close ();
    }

    public void AddRectangle(RectangleF rect)
    {
        // vectors[0] is both the figure start and the first entry passed to AddLines, so the first
        // line segment has zero length, and the closed end leads back to the start.
        SharpDX.Vector2[] vectors = ToVectors(ArrayFactory.GetCorners(rect));
        ((SimplifiedGeometrySink)this.sink).BeginFigure(vectors[0], FigureBegin.Filled);
        ((SimplifiedGeometrySink)this.sink).AddLines(vectors);
        ((SimplifiedGeometrySink)this.sink).EndFigure(FigureEnd.Closed);
        // The points are recorded as top-left, bottom-left, bottom-right, top-right, separately
        // from the corner order used for the figure.
        this.points.Add(rect.Location);
        this.points.Add(new PointF (rect.Left, rect.Bottom));
        this.points.Add(new PointF (rect.Right, rect.Bottom));
        this.points.Add(new PointF (rect.Right, rect.Top));
    }

    public void AddClosedCurve(PointF[] curvePoints, float tension)
    {
        ((SimplifiedGeometrySink)this.sink).BeginFigure(DrawingExtensions.ToVector2(curvePoints[0]), FigureBegin.Filled);
        // Each pass draws the segment from point i to point i+1, with control points taken from
        // the neighbours i-1 and i+2, wrapping so the last segment returns to point 0. With 4
        // points, index 3 uses previous 2, start 3, end 0 and next 1. Adding Length-1 before the
        // modulo keeps the index from going negative at index 0.
        for (int index = 0; index < curvePoints.Length; index++)
        {
            this.sink.AddBezier(this.CreateBezier(curvePoints[(index + curvePoints.Length - 1) % curvePoints.Length], curvePoints[index], curvePoints[(index + 1) % curvePoints.Length], curvePoints[(index + 2) % curvePoints.Length], tension));
        }

        ((SimplifiedGeometrySink)this.sink).EndFigure(FigureEnd.Closed);
        points.AddRange(curvePoints);
    }

    public void AddOpenCurve(PointF[] curvePoints, float tension)
    {
        ((SimplifiedGeometrySink)this.sink).BeginFigure(DrawingExtensions.ToVector2(curvePoints[0]), FigureBegin.Filled);
        // Point 0 is passed as its own previous point, so the starting tangent depends only on the
        // direction toward point 2. Math.Min keeps the next index inside the array when there are
        // only two points.
        this.sink.AddBezier(this.CreateBezier(curvePoints[0], curvePoints[0], curvePoints[1], curvePoints[Math.Min(2, curvePoints.Length - 1)], tension));
        // The loop covers the middle segments, 1→2 up to (n-3)→(n-2), and never wraps. With 4
        // points it draws only 1→2, between the first segment 0→1 and the last segment 2→3.
        for (int index = 1; index < curvePoints.Length - 2; index++)
        {
            this.sink.AddBezier(this.CreateBezier(curvePoints[(index + curvePoints.Length - 1) % curvePoints.Length], curvePoints[index], curvePoints[(index + 1) % curvePoints.Length], curvePoints[(index + 2) % curvePoints.Length], tension));
        }

        this.sink.AddBezier(this.CreateBezier(curvePoints[Math.Max (0, curvePoints.Length - 3)], curvePoints[curvePoints.Length - 2], curvePoints[curvePoints.Length - 1], curvePoints[curvePoints.Length - 1], tension));
        ((SimplifiedGeometrySink)this.sink).EndFigure(FigureEnd.Open);
        points.AddRange(curvePoints);
    }

    /// <summary>
    /// The figure is always filled. closed only decides whether Direct2D joins the last point back
    /// to the first.
    /// </summary>
    public void AddPolygon(PointF[] polygonPoints, bool closed)
    {
        SharpDX.Vector2[] vectors = ToVectors(polygonPoints);
        ((SimplifiedGeometrySink)this.sink).BeginFigure(vectors[0], FigureBegin.Filled);
        ((SimplifiedGeometrySink)this.sink).AddLines(vectors);
        ((SimplifiedGeometrySink)this.sink).EndFigure (closed ? FigureEnd.Closed : FigureEnd.Open);
        points.AddRange(polygonPoints);
    }

    public RectangleF GetBounds()
    {
        // The bounds come from the current geometry, so they include any Transform or ApplyClip
        // already applied.
        SharpDX.RectangleF bounds = geometry.GetBounds();
        return new RectangleF(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
    }

    public void AddText(string text, FontFamily family, int style, float emSize, Rectangle layoutRect, StringFormat format)
    {
    }

    public PointF[] GetPoints()
    {
        return points.ToArray();
    }

    /// <summary>
    /// The rectangle is only stored here. It has no effect until ApplyClip runs.
    /// </summary>
    public void SetClipRect(RectangleF rect)
    {
        clipRect = rect;
    }

    public void AddEllipse(RectangleF rect)
    {
        // A rect of (0,0,100,50) gives the centre (50,25) with radii 50 and 25.
        Ellipse ellipse = new Ellipse(DrawingExtensions.ToVector2(ArrayFactory.GetCenter(rect)), rect.Width / 2f, rect.Height / 2f);
        EllipseGeometry ellipseGeometry = new EllipseGeometry(this.factory, ellipse);
        try
        {
            ((Geometry)ellipseGeometry).Simplify(GeometrySimplificationOption.CubicsAndLines, this.sink);
            // The points recorded are the top, bottom, left and right extremes of the ellipse.
            points.Add(new PointF ((rect.Left + rect.Right) / 2f, rect.Top));
            points.Add(new PointF ((rect.Left + rect.Right) / 2f, rect.Bottom));
            points.Add(new PointF (rect.Left, (rect.Bottom + rect.Top) / 2f));
            points.Add(new PointF (rect.Right, (rect.Bottom + rect.Top) / 2f));
        }
        finally
        {
            if (ellipseGeometry != null)
            {
                ((IDisposable)ellipseGeometry).Dispose();
            }
        }
    }

    public void AddArc(RectangleF rect, float startAngle, float sweepAngle)
    {
        PointF center = ArrayFactory.GetCenter(rect);
        // The angles go straight to Math.Cos and Math.Sin, so they are in radians. A rect of
        // (0,0,100,100) with start 0 and sweep π/2 gives the start point (100,50) and the end
        // point (50,100).
        PointF startPoint = new PointF ((float)((double)center.X + (double)(rect.Width / 2f) * Math.Cos(startAngle)), (float)((double)center.Y + (double)(rect.Height / 2f) * Math.Sin(startAngle)));
        PointF endPoint = new PointF ((float)((double)center.X + (double)(rect.Width / 2f) * Math.Cos(startAngle + sweepAngle)), (float)((double)center.Y + (double)(rect.Height / 2f) * Math.Sin(startAngle + sweepAngle)));
        ArcSegment arcSegment = default;
        arcSegment.Point = DrawingExtensions.ToVector2(endPoint);
        arcSegment.Size = new SharpDX.Size2F(rect.Width / 2f, rect.Height / 2f);
        // Direct2D needs the large-arc flag to choose between the two possible arcs through the
        // endpoints, so sweeps over π use the large one.
        arcSegment.ArcSize = sweepAngle > Math.PI ? ArcSize.Large : ArcSize.Small;
        arcSegment.SweepDirection = SweepDirection.Clockwise;
        arcSegment.RotationAngle = 0f;
        ArcSegment segment = arcSegment;
        ((SimplifiedGeometrySink)this.sink).BeginFigure(DrawingExtensions.ToVector2(startPoint), FigureBegin.Hollow);
        this.sink.AddArc(segment);
        ((SimplifiedGeometrySink)this.sink).EndFigure(FigureEnd.Open);
        points.Add(startPoint);
        points.Add(endPoint);
    }

    public void Dispose()
    {
        if (this.sink != null)
        {
            ((IDisposable)this.sink).Dispose();
        }

        if (geometry != null)
        {
            geometry.Dispose();
        }
    }

    public void Transform(Matrix matrix)
    {
        Geometry oldGeometry = geometry;
        // Matrix.Elements gives six values, m11, m12, m21, m22, dx and dy, which match the order
        // of Matrix3x2.
        geometry = new TransformedGeometry(this.factory, geometry, new Matrix3x2(matrix.Elements));
        oldGeometry.Dispose();
        // The recorded points are mapped by the same matrix, so GetPoints stays consistent with
        // the transformed geometry.
        PointF[] array = points.ToArray();
        ArrayFactory.TransformPoints(matrix, array);
        points = array.ToList();
    }

    internal void ApplyClip()
    {
        if (!clipRect.HasValue)
        {
            return;
        }

        RectangleGeometry rectangleGeometry = new RectangleGeometry(this.factory, DrawingExtensions.ToRectangleF(clipRect.Value));
        try
        {
            // Alternate fill mode fills the regions covered an odd number of times. Wherever the
            // path's filled area overlaps the rectangle, it is left unfilled, and the rest of the
            // rectangle is filled.
            GeometryGroup group = new GeometryGroup(this.factory, SharpDX.Direct2D1.FillMode.Alternate, new Geometry[]
            {
                rectangleGeometry,
                geometry
            });
            geometry.Dispose();
            geometry = group;
        }
        finally
        {
            if (rectangleGeometry != null)
            {
                ((IDisposable)rectangleGeometry).Dispose();
            }
        }
    }

    /// <summary>
    /// This is an element-wise copy. An empty array gives an empty result.
    /// </summary>
    internal static SharpDX.Vector2[] ToVectors(PointF[] source)
    {
        SharpDX.Vector2[] vectors = new SharpDX.Vector2[source.Length];
        for (int index = 0; index < source.Length; index++)
        {
            vectors[index] = new SharpDX.Vector2 (source[index].X, source[index].Y);
        }

        return vectors;
    }

    internal Geometry GetGeometry()
    {
        return geometry;
    }

    /// <summary>
    /// Converts a cardinal-spline segment from start to end into a cubic Bézier. For example,
    /// previous (0,0), start (10,0), end (20,0), next (30,0) and tension 1 give Point1 (20,0),
    /// Point2 (10,0) and Point3 (20,0).
    /// </summary>
    private BezierSegment CreateBezier(PointF previous, PointF start, PointF end, PointF next, float tension)
    {
        return new BezierSegment
        {
            Point1 = (DrawingExtensions.ToVector2(end) - DrawingExtensions.ToVector2(previous)) / 2f * tension + DrawingExtensions.ToVector2(start),
            Point2 = (DrawingExtensions.ToVector2(start) - DrawingExtensions.ToVector2(next)) / 2f * tension + DrawingExtensions.ToVector2(end),
            Point3 = DrawingExtensions.ToVector2(end)
        };
    }
}
