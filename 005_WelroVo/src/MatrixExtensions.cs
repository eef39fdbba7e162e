/*
 * Extension helpers for GDI+ 2D affine matrices and SharpDX 4x4 matrices. They map points, sizes,
 * vectors and rectangles, classify a matrix (rectilinear, flipped, steep), invert it, and build a
 * camera view frame. GetInverse inverts a copy and then passes it through Duplicate, which snaps
 * tiny elements to zero so later classification checks compare cleanly. GDI+ Elements are ordered
 * m11, m12, m21, m22, dx, dy.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;

internal static class MatrixExtensions
{
    internal static Matrix Duplicate(this Matrix matrix)
    {
        // Elements under 0.001 in magnitude become exactly 0, so the 1e-7 left by a 90° rotation
        // no longer counts as shear.
        var elements = matrix.Elements.Select(e => { return Math.Abs(e) < 0.001f ? 0 : e; }).ToArray();
        return new Matrix(elements[0], elements[1], elements[2], elements[3], elements[4], elements[5]);
    }
    public static bool HasSteepSlope(this Matrix matrix)
    {
        // Compares m12 with m11: a 60° rotation has m11 0.5 and m12 0.866, which gives true.
        return Math.Abs(matrix.Elements[1]) > Math.Abs(matrix.Elements[0]);
    }
    public static Matrix CloneMatrix(this Matrix matrix, bool declone)
    {
        return matrix.Clone();
    }
    public static SizeF GetAbsoluteSize(this Matrix matrix, SizeF size)
    {
        // Sizes map as vectors, so translation is ignored; a 90° rotation turns (10,20) into
        // (-20,10), which is reported as (20,10).
        var temp = matrix.TransformSize(size);
        return new SizeF(Math.Abs(temp.Width), Math.Abs(temp.Height));
    }
    public static Rectangle TransformRectangle(this Matrix matrix, Rectangle rect, bool flip)
    {
        // Only two corners are mapped, so for rotations that are not multiples of 90° the result
        // spans just the mapped diagonal.
        Point[] pts = new Point[] { rect.Location, ArrayFactory.GetEndPoint(rect) };
        matrix.TransformPoints(pts);
        var result = Rectangle.FromLTRB(pts[0].X, pts[0].Y, pts[1].X, pts[1].Y);
        if (flip)
            result = ArrayFactory.Normalize(result);
        return result;
    }
    public static RectangleF TransformRectangleF(this Matrix matrix, RectangleF rect, bool flip)
    {
        PointF[] pts = new PointF[] { rect.Location, ArrayFactory.GetEndPoint(rect) };
        ArrayFactory.TransformPoints(matrix, pts);
        var result = RectangleF.FromLTRB(pts[0].X, pts[0].Y, pts[1].X, pts[1].Y);
        if (flip)
            result = ArrayFactory.Normalize(result);
        return result;
    }
    public static Matrix GetInverse(this Matrix matrix)
    {
        // Works on a copy so the caller's matrix is not inverted in place.
        var temp = matrix.CloneMatrix(true);
        temp.Invert();
        return temp.Duplicate();
    }
    public static SharpDX.Matrix InvertMatrix(this SharpDX.Matrix matrix)
    {
        // SharpDX.Matrix is a struct, so Invert changes only this local copy.
        var tmatrix = matrix;
        tmatrix.Invert();
        return tmatrix;
    }
    public static SharpDX.Matrix CreateFrame(SharpDX.Vector3 position, SharpDX.Vector3 direction, SharpDX.Vector3 up, float Zoom)
    {
        // d is the forward axis, r = up × d is the right axis, and u = d × r is a recomputed up,
        // which makes the three axes orthogonal; if up is parallel to direction, the cross product
        // is zero and there is no right axis.
        var d = SharpDX.Vector3.Normalize(direction);

        var r = SharpDX.Vector3.Normalize(SharpDX.Vector3.Cross(up, direction));

        var u = SharpDX.Vector3.Cross(d, r);

        SharpDX.Matrix m = new SharpDX.Matrix();
        // Each column carries one axis plus its negative dot with position, so row four holds the
        // translation that moves position to the origin, as in a left-handed look-at view matrix.
        m.Column1 = new SharpDX.Vector4(r, -SharpDX.Vector3.Dot(r, position));
        m.Column2 = new SharpDX.Vector4(u, -SharpDX.Vector3.Dot(u, position));
        m.Column3 = new SharpDX.Vector4(d, -SharpDX.Vector3.Dot(d, position));
        m.Column4 = new SharpDX.Vector4(0.0f, 0.0f, 0.0f, 1.0f);
        // Scaling is applied after the view transform, so with Zoom 2 every view-space distance,
        // translation included, doubles.
        m *= SharpDX.Matrix.Scaling(Zoom);
        return m;
    }
    public static PointF TransformPoint(this Matrix matrix, PointF point)
    {
        PointF[] pts = new PointF[1];
        pts[0] = point;
        ArrayFactory.TransformPoints(matrix, pts);
        return pts[0];
    }
    public static SizeF TransformSize(this Matrix matrix, SizeF size)
    {
        // The size is cast to a point and mapped as a vector, so translation has no effect.
        return new SizeF(matrix.TransformVector((PointF)size));
    }
    public static PointF TransformVector(this Matrix matrix, PointF vector)
    {
        PointF[] pts = new PointF[] { vector };
        matrix.TransformVectors(pts);
        return pts[0];
    }
    public static bool IsRectilinear(this Matrix matrix)
    {
        // True when m12 and m21 are near zero (axis-aligned scale) or when m11 and m22 are near
        // zero, as in a 90° rotation.
        if (Math.Abs(matrix.Elements[1]) < 0.001 && Math.Abs(matrix.Elements[2]) < 0.001)
            return true;
        if (Math.Abs(matrix.Elements[0]) < 0.001)
            return Math.Abs(matrix.Elements[3]) < 0.001;
        return false;
    }
    public static bool IsFlipped(this Matrix matrix)
    {
        // A negative determinant means a mirror; Scale(-1,1) gives -1.
        return matrix.Elements[0] * matrix.Elements[3] - matrix.Elements[1] * matrix.Elements[2] < 0;
    }
    public static void ScaleAround(this Matrix matrix, float scaleX, float scaleY, PointF centerPoint)
    {
        // The offset keeps centerPoint fixed: scaling by 2 around (10,10) leaves (10,10) in place
        // and sends (20,10) to (30,10). Multiply prepends by default, so this scale acts before
        // the existing transform.
        matrix.Multiply(new Matrix(scaleX, 0, 0, scaleY, centerPoint.X - scaleX * centerPoint.X, centerPoint.Y - scaleY * centerPoint.Y));
    }

}
