/*
 * Geometry helpers for DICOM display code, plus a lookup from transfer syntax UID string to a MIME
 * type. FindCircumcenter finds the circle through three points by intersecting two perpendicular
 * bisectors with IntersectLines. GetEllipsePoints takes the centre of a bounding rectangle from
 * GetCenter and passes it to CreateEllipsePoints, which builds a closed polygon. The rectangle
 * helpers normalize, inflate, round or map rectangles through a caller-supplied point transform.
 * The helpers keep no shared state.
 */
using System;
using System.Drawing;

internal static partial class DicomHelpers
{
    internal static string GetMimeType(string transferSyntax)
    {
        // Exact string match only. Any unlisted UID, and null, falls through to the generic binary
        // type.
        switch (transferSyntax)
        {
            case "1.2.840.10008.1.2.4.50":
            case "1.2.840.10008.1.2.4.51":
            case "1.2.840.10008.1.2.4.57":
            case "1.2.840.10008.1.2.4.70":
                return "image/jpeg";
            case "1.2.840.10008.1.2.4.80":
            case "1.2.840.10008.1.2.4.81":
                return "image/jls";
            case "1.2.840.10008.1.2.4.90":
            case "1.2.840.10008.1.2.4.91":
                return "image/jp2";
            case "1.2.840.10008.1.2.4.92":
            case "1.2.840.10008.1.2.4.93":
                return "image/jpx";
            case "1.2.840.10008.1.2.4.100":
            case "1.2.840.10008.1.2.4.101":
                return "video/mpeg2";
            case "1.2.840.10008.1.2.4.102":
            case "1.2.840.10008.1.2.4.103":
            case "1.2.840.10008.1.2.4.104":
            case "1.2.840.10008.1.2.4.105":
            case "1.2.840.10008.1.2.4.106":
                return "video/mp4";
            case "1.2.840.10008.1.2.5":
                return "image/dicom-rle";
            default:
                return "application/octet-stream";
        }
    }

    /// <summary>
    /// Each bisector is drawn through the midpoint of an edge, in the direction (-dy, dx), which is
    /// the edge turned 90 degrees. Collinear points give parallel bisectors, and the method then
    /// reports centre (0,0) and radius 0.
    /// </summary>
    internal static void FindCircumcenter(PointF first, PointF second, PointF third, out PointF center, out float radius)
    {
        float midX1 = (second.X + first.X) / 2f;
        float midY1 = (second.Y + first.Y) / 2f;
        float dx1 = second.X - first.X;
        float negDy1 = -(second.Y - first.Y);
        float midX2 = (third.X + second.X) / 2f;
        float midY2 = (third.Y + second.Y) / 2f;
        float dx2 = third.X - second.X;
        float negDy2 = -(third.Y - second.Y);
        bool linesIntersect;
        PointF intersection;
        bool segmentsIntersect;
        PointF closest1, closest2;
        IntersectLines(new PointF(midX1, midY1), new PointF(midX1 + negDy1, midY1 + dx1), new PointF(midX2, midY2), new PointF(midX2 + negDy2, midY2 + dx2), out linesIntersect, out segmentsIntersect, out intersection, out closest1, out closest2);
        float offsetX, offsetY;
        if (!linesIntersect)
        {
            center = new PointF(0f, 0f);
            radius = 0f;
            return;
        }

        center = intersection;
        offsetX = center.X - first.X;
        offsetY = center.Y - first.Y;
        // The radius is measured to the first point. In exact arithmetic the centre is the same
        // distance from all three points.
        radius = (float)Math.Sqrt((double)(offsetX * offsetX + offsetY * offsetY));
    }

    /// <summary>
    /// Each line is treated parametrically as start + t * (end - start). For example, (0,0)-(2,0)
    /// against (1,-1)-(1,1) gives denominator -4, t1 = 0.5, t2 = 0.5 and intersection (1,0).
    /// </summary>
    private static void IntersectLines(PointF start1, PointF end1, PointF start2, PointF end2, out bool linesIntersect, out bool segmentsIntersect, out PointF intersection, out PointF closest1, out PointF closest2)
    {
        float dx1 = end1.X - start1.X;
        float dy1 = end1.Y - start1.Y;
        float dx2 = end2.X - start2.X;
        float dy2 = end2.Y - start2.Y;
        // This is the cross product of the two direction vectors. It is zero for parallel lines,
        // which makes t1 infinite below.
        float denominator = dy1 * dx2 - dx1 * dy2;
        float t1 = ((start1.X - start2.X) * dy2 + (start2.Y - start1.Y) * dx2) / denominator;
        if (float.IsInfinity(t1))
        {
            linesIntersect = false;
            segmentsIntersect = false;
            intersection = new PointF(float.NaN, float.NaN);
            closest1 = new PointF(float.NaN, float.NaN);
            closest2 = new PointF(float.NaN, float.NaN);
            return;
        }

        linesIntersect = true;
        // Dividing by the negated denominator makes t2 the position along the second line, in the
        // same way t1 is along the first.
        float t2 = ((start2.X - start1.X) * dy1 + (start1.Y - start2.Y) * dx1) / -denominator;
        intersection = new PointF(start1.X + dx1 * t1, start1.Y + dy1 * t1);
        segmentsIntersect = t1 >= 0f && t1 <= 1f && t2 >= 0f && t2 <= 1f;

        // The parameters are clamped to [0,1], so closest1 and closest2 always lie on their
        // segments even when the lines cross outside them.
        if (t1 < 0f)
        {
            t1 = 0f;
        }
        else if (t1 > 1f)
        {
            t1 = 1f;
        }

        if (t2 < 0f)
        {
            t2 = 0f;
        }
        else if (t2 > 1f)
        {
            t2 = 1f;
        }

        closest1 = new PointF(start1.X + dx1 * t1, start1.Y + dy1 * t1);
        closest2 = new PointF(start2.X + dx2 * t2, start2.Y + dy2 * t2);
    }

    internal static PointF[] GetEllipsePoints(RectangleF bounds)
    {
        return CreateEllipsePoints(GetCenter(bounds), bounds.Size);
    }

    internal static PointF[] CreateEllipsePoints(PointF center, SizeF size)
    {
        float radiusX = Math.Abs(size.Width / 2f);
        float radiusY = Math.Abs(size.Height / 2f);
        // The point count per quarter is the code's perimeter estimate divided by 40, rounded. For
        // radii 10 and 10 the estimate is 40π - 40, about 85.7, so quarter = 2: nine points at
        // 45-degree steps, with the last one repeating the first.
        int quarter = (int)Math.Round((double)((float)(Math.PI * (3f * radiusX + radiusY) - Math.Sqrt((double)((3f * radiusX + radiusY) * (radiusX + 3f * radiusY)))) / 40f));
        // When quarter rounds to 0, the array holds a single point at angle 0 and the mirroring
        // loops do not run.
        int half = quarter * 2;
        int full = quarter * 4;
        PointF[] points = new PointF[full + 1];
        float step = full == 0 ? 0f : (float)(2 * Math.PI / full);

        // Only the first quadrant, angles 0 to π/2, is computed with trigonometry. The other
        // quadrants are produced by mirroring.
        for (int i = 0; i <= quarter; i++)
        {
            float angle = i * step;
            points[i].X = radiusX * (float)Math.Cos((double)angle);
            points[i].Y = radiusY * (float)Math.Sin((double)angle);
        }

        // Reflects the first quadrant across the Y axis into the second quadrant, in reverse order
        // so the angle keeps increasing. Index quarter itself is already set.
        for (int i = 1; i < quarter; i++)
        {
            points[i + quarter].X = -points[quarter - i].X;
            points[i + quarter].Y = points[quarter - i].Y;
        }

        // The point at index i + half is at angle i*step + π, so negating both coordinates of the
        // first half fills in the second half.
        for (int i = 0; i < half; i++)
        {
            points[i + half].X = -points[i].X;
            points[i + half].Y = -points[i].Y;
        }

        for (int i = 0; i <= full; i++)
        {
            points[i].X += center.X;
            points[i].Y += center.Y;
        }

        // This closes the polygon. The centre offset added to points[full] in the loop above is
        // overwritten here.
        points[full] = points[0];
        return points;
    }

    public static PointF Add(PointF point, SizeF size)
    {
        return new PointF(point.X + size.Width, point.Y + size.Height);
    }

    public static PointF Add(PointF first, PointF second)
    {
        return new PointF(first.X + second.X, first.Y + second.Y);
    }

    public static PointF Subtract(PointF first, PointF second)
    {
        return new PointF(first.X - second.X, first.Y - second.Y);
    }

    public static PointF Subtract(PointF point, SizeF size)
    {
        return new PointF(point.X - size.Width, point.Y - size.Height);
    }

    public static PointF GetCenter(this RectangleF rect)
    {
        return new PointF((rect.Left + rect.Right) / 2f, (rect.Top + rect.Bottom) / 2f);
    }

    /// <summary>
    /// Turns negative widths and heights into positive ones without moving the covered area. For
    /// example, X=10, Width=-4 becomes X=6, Width=4.
    /// </summary>
    public static RectangleF Normalize(RectangleF rect)
    {
        float top;
        float left = Math.Min(rect.Left, rect.Right);
        top = Math.Min(rect.Top, rect.Bottom);
        return new RectangleF(left, top, Math.Abs(rect.Width), Math.Abs(rect.Height));
    }

    public static Rectangle Normalize(Rectangle rect)
    {
        int top;
        int left = Math.Min(rect.Left, rect.Right);
        top = Math.Min(rect.Top, rect.Bottom);
        return new Rectangle(left, top, Math.Abs(rect.Width), Math.Abs(rect.Height));
    }

    /// <summary>
    /// Grows the rectangle by x on the left and on the right, and by y on the top and on the
    /// bottom. Negative values shrink it.
    /// </summary>
    public static void Inflate(ref RectangleF rect, float x, float y)
    {
        rect.X -= x;
        rect.Width += x * 2f;
        rect.Y -= y;
        rect.Height += y * 2f;
    }

    /// <summary>
    /// The result is axis-aligned. Its side lengths come from the transformed edges
    /// corners[0]→corners[1] and corners[1]→corners[2], and its centre is the midpoint of
    /// corners[0] and corners[2]. Any rotation is dropped.
    /// </summary>
    internal static RectangleF TransformOrientedBounds(this RectangleF rect, Func<PointF, PointF> transform)
    {
        PointF[] corners;
        SizeF widthVector;
        float width, height;
        PointF center;
        corners = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(Corners(rect), p => transform(p)));
        widthVector = SizeF.Subtract(new SizeF(corners[1]), new SizeF(corners[0]));
        SizeF heightVector = SizeF.Subtract(new SizeF(corners[2]), new SizeF(corners[1]));
        // Multiplying by the sign of the source width and height carries a flipped (negative)
        // orientation over to the result.
        width = Diagonal(widthVector) * Math.Sign(rect.Width);
        height = Diagonal(heightVector) * Math.Sign(rect.Height);
        center = new PointF((corners[0].X + corners[2].X) / 2f, (corners[0].Y + corners[2].Y) / 2f);
        return new RectangleF(center.X - width / 2f, center.Y - height / 2f, width, height);
    }

    /// <summary>
    /// Only the location and the bottom-right point are mapped. If the transform flips an axis, the
    /// result can have a negative width or height; pass it to Normalize if needed.
    /// </summary>
    internal static RectangleF TransformCorners(this RectangleF rect, Func<PointF, PointF> transform)
    {
        PointF topLeft, bottomRight;
        topLeft = transform(rect.Location);
        bottomRight = transform(BottomRightF(rect));
        return RectangleF.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
    }

    internal static RectangleF RoundRectangle(this RectangleF rect)
    {
        // Each field is rounded on its own with Math.Round's default to-even rule, so X=0.5
        // becomes 0 and Width=2.5 becomes 2. The right edge can differ from the rounded original
        // right edge.
        return new RectangleF((float)Math.Round((double)rect.X), (float)Math.Round((double)rect.Y), (float)Math.Round((double)rect.Width), (float)Math.Round((double)rect.Height));
    }

    /// <summary>
    /// The argument order is x1, x2, y1, y2, not point by point.
    /// </summary>
    public static float Distance(float x1, float x2, float y1, float y2)
    {
        return (float)Math.Sqrt((double)((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2)));
    }

    public static float Distance(PointF first, PointF second)
    {
        return Distance(first.X, second.X, first.Y, second.Y);
    }
}
