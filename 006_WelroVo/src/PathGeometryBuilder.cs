/*
 * Collects drawing calls into a single Direct2D path geometry. The constructor opens a sink on a
 * new path, and each shape method except DrawText appends figures to that sink while also
 * recording key points in a list. Reset closes the sink, which Direct2D requires before the path
 * is measured or drawn. MultiplyTransform and GroupWithBounds replace the held geometry with one
 * that wraps the previous one, so GetGeometry returns the outermost wrapper. The sink keeps
 * writing into the original path, and the point list is transformed alongside the geometry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

using d2 = SharpDX.Direct2D1;

internal class PathGeometryBuilder : IRenderTarget, IDisposable {
    internal PathGeometryBuilder(DeviceScope scope) {
        factory = scope.c;
        d2.PathGeometry path = new d2.PathGeometry(factory);
        geometry = path;
        // The sink is opened once and kept for the object's lifetime, so every later figure lands
        // in this same path.
        sink = path.Open();
    }

    /// <see cref="IRenderTarget.Reset"/>
    public void Reset() {
        sink.Close();
    }

    /// <see cref="IRenderTarget.FillRectangle(RectangleF)"/>
    public void FillRectangle(RectangleF rect) {
        SharpDX.Vector2[] corners = ToVector2Array(ImageUtilities.i(rect));
        // The figure starts at the first corner returned by ImageUtilities.i, and AddLines then
        // walks through all of those corners before the figure is closed.
        sink.BeginFigure(corners[0], SharpDX.Direct2D1.FigureBegin.Filled);
        sink.AddLines(corners);
        sink.EndFigure(SharpDX.Direct2D1.FigureEnd.Closed);
        // These points are recorded in the order top-left, bottom-left, bottom-right, top-right,
        // independent of the corner order used for the figure.
        points.Add(rect.Location);
        points.Add(new PointF(rect.Left, rect.Bottom));
        points.Add(new PointF(rect.Right, rect.Bottom));
        points.Add(new PointF(rect.Right, rect.Top));
    }
    /// <see cref="IRenderTarget.DrawPolygon(PointF[], float)"/>
    public void DrawPolygon(PointF[] polygon, float tension) {
        // This needs at least one point. There is one cubic segment per point, and index j ends at
        // polygon[(j+1)%n], so the last segment returns to polygon[0]. For example, with three
        // points the segments end at p1, p2 and then p0.
        sink.BeginFigure(GraphicsExtensions.ToVector2(polygon[0]), SharpDX.Direct2D1.FigureBegin.Filled);
        int j = 0;
        for (; j < polygon.Length; ++j) {
            sink.AddBezier(CreateBezier(
                polygon[(j + polygon.Length - 1) % polygon.Length],
                polygon[j],
                polygon[(j + 1) % polygon.Length],
                polygon[(j + 2) % polygon.Length],
                tension));
        }
        sink.EndFigure(SharpDX.Direct2D1.FigureEnd.Closed);
        points.AddRange(polygon);
    }
    /// <see cref="IRenderTarget.DrawLines(PointF[], float)"/>
    public void DrawLines(PointF[] line, float tension) {
        sink.BeginFigure(GraphicsExtensions.ToVector2(line[0]), SharpDX.Direct2D1.FigureBegin.Filled);
        // The first segment uses line[0] as its own predecessor and needs at least two points.
        // With exactly two points, Math.Min picks line[1] as the successor.
        sink.AddBezier(CreateBezier(line[0], line[0], line[1], line[Math.Min(2, line.Length - 1)], tension));
        int j = 1;
        // Inner segments end at line[j+1], which is at most line[n-2]. Because j+2 never reaches n
        // here, the modulo never wraps. With four points, this loop runs once and ends at line[2].
        for (; j < line.Length - 2; ++j) {
            sink.AddBezier(CreateBezier(
                line[(j + line.Length - 1) % line.Length],
                line[j],
                line[(j + 1) % line.Length],
                line[(j + 2) % line.Length],
                tension));
        }
        // The last segment repeats the final point as its successor; a two-point line is already
        // covered by the first segment, so it is skipped there.
        if (line.Length > 2) {
            sink.AddBezier(CreateBezier(
                line[Math.Max(0, line.Length - 3)],
                line[line.Length - 2],
                line[line.Length - 1],
                line[line.Length - 1],
                tension));
        }
        sink.EndFigure(SharpDX.Direct2D1.FigureEnd.Open);
        points.AddRange(line);
    }
    /// <see cref="IRenderTarget.DrawClosedCurve"/>
    public void DrawClosedCurve(PointF[] curve, bool closed) {
        SharpDX.Vector2[] vectors = ToVector2Array(curve);
        sink.BeginFigure(vectors[0], SharpDX.Direct2D1.FigureBegin.Filled);
        sink.AddLines(vectors);
        // The figure is always marked Filled, and the closed flag only decides whether the outline
        // is joined back to the start.
        sink.EndFigure(closed ? SharpDX.Direct2D1.FigureEnd.Closed : SharpDX.Direct2D1.FigureEnd.Open);
        points.AddRange(curve);
    }
    /// <see cref="IRenderTarget.GetClipBounds"/>
    public RectangleF GetClipBounds() {
        // This reports the bounds of whatever geometry is currently held, not the stored clip
        // rectangle.
        SharpDX.RectangleF bounds = geometry.GetBounds();
        return new RectangleF(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
    }
    /// <see cref="IRenderTarget.DrawText"/>
    public void DrawText(System.String text, System.Drawing.FontFamily family, System.Int32 style, System.Single emSize, System.Drawing.Rectangle layout, System.Drawing.StringFormat format) {
    }
    /// <see cref="IRenderTarget.GetPoints"/>
    public PointF[] GetPoints() {
        return points.ToArray();
    }
    /// <see cref="IRenderTarget.SetClip"/>
    public void SetClip(RectangleF rect) {
        clip = rect;
    }
    /// <see cref="IRenderTarget.IntersectClip"/>
    public void IntersectClip(RectangleF rect) {
        // The ellipse is centred on the point that ImageUtilities.d derives from rect, with radii
        // of half the width and half the height.
        d2.Ellipse ellipse = new d2.Ellipse(GraphicsExtensions.ToVector2(ImageUtilities.d(rect)), rect.Width / 2, rect.Height / 2);
        using (d2.EllipseGeometry ellipseGeometry = new d2.EllipseGeometry(factory, ellipse)) {
            // Simplify writes the ellipse as cubics and lines into the shared sink, so it becomes
            // part of the path. The temporary ellipse geometry can then be disposed.
            ellipseGeometry.Simplify(d2.GeometrySimplificationOption.CubicsAndLines, sink);
            // The four recorded points are the top, bottom, left and right extremes of the rect.
            points.Add(new PointF((rect.Left + rect.Right) / 2, rect.Top));
            points.Add(new PointF((rect.Left + rect.Right) / 2, rect.Bottom));
            points.Add(new PointF(rect.Left, (rect.Bottom + rect.Top) / 2));
            points.Add(new PointF(rect.Right, (rect.Bottom + rect.Top) / 2));
        }
    }

    /// <see cref="IRenderTarget.DrawEllipse"/>
    public void DrawEllipse(RectangleF rect, float theta, float sweep) {
        PointF center = ImageUtilities.d(rect);
        // The endpoints are parametric in radians. For a 20×10 rect with theta 0 and sweep π/2, p0
        // is offset (10, 0) and p1 is offset about (0, 5).
        PointF p0 = new PointF(
            (float)(center.X + rect.Width/2 * Math.Cos(theta)),
            (float)(center.Y + rect.Height/2 * Math.Sin(theta)));
        PointF p1 = new PointF(
            (float)(center.X + rect.Width/2 * Math.Cos(theta + sweep)),
            (float)(center.Y + rect.Height/2 * Math.Sin(theta + sweep)));
        d2.ArcSegment a = new d2.ArcSegment() {
            Point = GraphicsExtensions.ToVector2(p1),
            Size = new SharpDX.Size2F(rect.Width/2, rect.Height/2),
            ArcSize = (sweep > Math.PI) ? SharpDX.Direct2D1.ArcSize.Large : SharpDX.Direct2D1.ArcSize.Small,
            SweepDirection = d2.SweepDirection.Clockwise,
            RotationAngle = 0,
        };

        // The figure is Hollow and left open, so the arc adds an outline but no fill area.
        sink.BeginFigure(GraphicsExtensions.ToVector2(p0), SharpDX.Direct2D1.FigureBegin.Hollow);
        sink.AddArc(a);
        sink.EndFigure(SharpDX.Direct2D1.FigureEnd.Open);

        points.Add(p0);
        points.Add(p1);
    }

    public void Dispose() {
        if (sink != null) {
            sink.Dispose();
        }
        if (geometry != null) {
            geometry.Dispose();
        }
    }

    /// <see cref="IRenderTarget.MultiplyTransform"/>
    public void MultiplyTransform(Matrix matrix) {
        d2.Geometry old = geometry;
        // Matrix.Elements supplies the six affine values in the order Matrix3x2 takes them. The
        // new geometry is built over the old one before the old wrapper is released.
        geometry = new d2.TransformedGeometry(factory, geometry, new SharpDX.Matrix3x2(matrix.Elements));
        old.Dispose();
        var transformed = points.ToArray();
        // The points are passed to ImageUtilities.b as an array, and the list is then rebuilt from
        // that same array.
        ImageUtilities.b(matrix, transformed);
        points = transformed.ToList();
    }

    internal void GroupWithBounds() {
        if (clip != null) {
            using (d2.RectangleGeometry bounds = new d2.RectangleGeometry(factory, GraphicsExtensions.ToRectangleF(clip.Value))) {
                // With Alternate (even-odd) filling, areas covered by both the clip rectangle and
                // the shapes cancel out. A shape lying inside the rectangle therefore becomes a
                // hole.
                d2.GeometryGroup group = new d2.GeometryGroup(factory, d2.FillMode.Alternate, new d2.Geometry[] { bounds, geometry });
                geometry.Dispose();
                geometry = group;
            }
        }
    }

    internal static SharpDX.Vector2[] ToVector2Array(PointF[] source) {
        SharpDX.Vector2[] r = new SharpDX.Vector2[source.Length];
        int i = 0;
        for (; i < source.Length; ++i) {
            r[i] = new SharpDX.Vector2(source[i].X, source[i].Y);
        }
        return r;
    }

    internal SharpDX.Direct2D1.Geometry GetGeometry() {
        return geometry;
    }

    private SharpDX.Direct2D1.BezierSegment CreateBezier(PointF p0, PointF p1, PointF p2, PointF p3, float tension) {
        // Each control point is the chord between the neighbours, halved, scaled by tension and
        // added to the nearby endpoint. With p0=(0,0), p1=(10,0), p2=(20,10), p3=(30,10) and
        // tension 1, this gives Point1 (20,5), Point2 (10,5) and an end at (20,10). The segment
        // starts from the sink's current point, which should be p1.
        return new SharpDX.Direct2D1.BezierSegment() {
            Point1 = (GraphicsExtensions.ToVector2(p2) - GraphicsExtensions.ToVector2(p0)) / 2 * tension + GraphicsExtensions.ToVector2(p1),
            Point2 = (GraphicsExtensions.ToVector2(p1) - GraphicsExtensions.ToVector2(p3)) / 2 * tension + GraphicsExtensions.ToVector2(p2),
            Point3 = GraphicsExtensions.ToVector2(p2),
        };
    }

    /// <summary>
    /// This starts as the path geometry and is replaced by wrapping geometries. It is the value
    /// that GetGeometry returns.
    /// </summary>
    private SharpDX.Direct2D1.Geometry geometry;
    private readonly SharpDX.Direct2D1.Factory factory;
    /// <summary>
    /// Key points are kept parallel to the figures so that callers can read them back through
    /// GetPoints.
    /// </summary>
    private List<PointF> points = new List<PointF>();
    /// <summary>
    /// A null value means SetClip was never called, in which case GroupWithBounds leaves the
    /// geometry unchanged.
    /// </summary>
    private RectangleF? clip;
    private readonly SharpDX.Direct2D1.GeometrySink sink;
}
