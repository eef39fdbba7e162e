/*
 * Extension helpers for GDI+ 2D affine matrices and SharpDX 4x4 matrices: mapping points, vectors,
 * sizes and rectangles, testing orientation, inverting, scaling about a point and building a basis
 * matrix. GDI+ Elements come in the order m11, m12, m21, m22, dx, dy. InvertMatrix snaps near-zero
 * entries of its result to zero through RoundSmallElements.
 */
using System;
using System.Linq;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using d2d=SharpDX.Direct2D1;
using d3d=SharpDX.Direct3D;

static class MatrixExtensions {
	internal static System.Drawing.Drawing2D.Matrix RoundSmallElements(this System.Drawing.Drawing2D.Matrix matrix) {
		// Each of the six elements, offsets included, whose magnitude is under 0.001 becomes
		// exactly 0, e.g. -4.37e-8 becomes 0 while 0.5 is kept.
		var elements=matrix.Elements.Select(value => System.Math.Abs(value) < 0.001f ? 0f : value).ToArray();
		return new System.Drawing.Drawing2D.Matrix(elements[0], elements[1], elements[2], elements[3], elements[4], elements[5]);
	}

	public static bool IsMostlyVertical(this System.Drawing.Drawing2D.Matrix matrix) {
		// True when the mapped x axis has more y than x, e.g. a 90° rotation gives m11 = 0 and m12
		// = 1.
		return System.Math.Abs(matrix.Elements[1]) > System.Math.Abs(matrix.Elements[0]);
	}

	public static System.Drawing.Drawing2D.Matrix CloneMatrix(this System.Drawing.Drawing2D.Matrix matrix, bool copy) {return matrix.Clone();}

	public static System.Drawing.SizeF TransformSizeAbs(this System.Drawing.Drawing2D.Matrix matrix, System.Drawing.SizeF size) {
		// The size is mapped as a vector, so translation is ignored; rotating (4,2) by 90° gives
		// (-2,4), which is returned as (2,4).
		var transformed=TransformSize(matrix, size);
		return new System.Drawing.SizeF(Math.Abs(transformed.Width), Math.Abs(transformed.Height));
	}

	public static System.Drawing.Rectangle TransformRectangle(this System.Drawing.Drawing2D.Matrix matrix, System.Drawing.Rectangle rectangle, bool normalize) {
		// Only the top-left and bottom-right corners are mapped, so under rotation the result
		// spans those two points and not all four corners; under a mirror, right can end up left
		// of left, and FromLTRB then gives a negative width unless normalize is set.
		var points=new[]{rectangle.Location, ImageUtilities.BottomRight(rectangle)};
		matrix.TransformPoints(points);
		var result=System.Drawing.Rectangle.FromLTRB(points[0].X, points[0].Y, points[1].X, points[1].Y);
		if (normalize) result=ImageUtilities.NormalizeRectangle(result);
		return result;
	}

	public static System.Drawing.RectangleF TransformRectangleF(this System.Drawing.Drawing2D.Matrix matrix, System.Drawing.RectangleF rectangle, bool normalize) {
		var points=new[]{rectangle.Location, ImageUtilities.BottomRightF(rectangle)};
		ImageUtilities.TransformPoints(matrix, points);
		var result=System.Drawing.RectangleF.FromLTRB(points[0].X, points[0].Y, points[1].X, points[1].Y);
		if (normalize) result=ImageUtilities.NormalizeRectangleF(result);
		return result;
	}

	public static System.Drawing.Drawing2D.Matrix InvertMatrix(this System.Drawing.Drawing2D.Matrix matrix) {
		// Invert changes the matrix in place, so working on the clone leaves the caller's matrix
		// as it was.
		var inverse=CloneMatrix(matrix, true);
		inverse.Invert();
		return RoundSmallElements(inverse);
	}

	public static SharpDX.Matrix InvertInPlace(this SharpDX.Matrix matrix) {
		// SharpDX.Matrix is a value type, so the copy is inverted and returned while the argument
		// is untouched.
		var inverse=matrix;
		inverse.Invert();
		return inverse;
	}

	public static SharpDX.Matrix CreateBasisMatrix(SharpDX.Vector3 origin, SharpDX.Vector3 direction, SharpDX.Vector3 up, float scale) {
		var forward=SharpDX.Vector3.Normalize(direction);
		// Up must not be parallel to direction, or this cross product is zero; upward needs no
		// normalizing because forward and right are orthogonal unit vectors.
		var right=SharpDX.Vector3.Normalize(SharpDX.Vector3.Cross(up, direction));
		var upward=SharpDX.Vector3.Cross(forward, right);
		var result=new SharpDX.Matrix();
		// Each column holds one axis with minus its projection of origin, so a row vector (p,1)
		// times column i gives axis·(p - origin), which is p in the local frame; the scaling then
		// multiplies all three local coordinates.
		result.Column1=new SharpDX.Vector4(right, -SharpDX.Vector3.Dot(right, origin));
		result.Column2=new SharpDX.Vector4(upward, -SharpDX.Vector3.Dot(upward, origin));
		result.Column3=new SharpDX.Vector4(forward, -SharpDX.Vector3.Dot(forward, origin));
		result.Column4=new SharpDX.Vector4(0, 0, 0, 1);
		result*=SharpDX.Matrix.Scaling(scale);
		return result;
	}

	public static System.Drawing.PointF TransformPoint(this System.Drawing.Drawing2D.Matrix matrix, System.Drawing.PointF point) {
		var points=new System.Drawing.PointF[1] {point};
		ImageUtilities.TransformPoints(matrix, points);
		return points[0];
	}

	public static System.Drawing.SizeF TransformSize(this System.Drawing.Drawing2D.Matrix matrix, System.Drawing.SizeF size) {return new System.Drawing.SizeF(matrix.TransformVector((System.Drawing.PointF)size));}

	public static System.Drawing.PointF TransformVector(this System.Drawing.Drawing2D.Matrix matrix, System.Drawing.PointF vector) {
		var vectors=new[] {vector};
		matrix.TransformVectors(vectors);
		return vectors[0];
	}

	public static bool IsAxisAligned(this System.Drawing.Drawing2D.Matrix matrix) {
		// Scales and mirrors pass the first test, where both off-diagonal terms are near 0; the
		// second test accepts axis swaps such as a 90° rotation, where m11 and m22 are both near
		// 0.
		if (System.Math.Abs(matrix.Elements[1]) < 0.001 && System.Math.Abs(matrix.Elements[2]) < 0.001) return true;
		if (System.Math.Abs(matrix.Elements[0]) < 0.001) return System.Math.Abs(matrix.Elements[3]) < 0.001;
		return false;
	}

	/// <summary>
	/// A negative determinant means one axis is flipped, e.g. Scale(-1,1) gives -1*1 - 0 = -1.
	/// </summary>
	public static bool IsMirrored(this System.Drawing.Drawing2D.Matrix matrix) {return (matrix.Elements[0]*matrix.Elements[3] - matrix.Elements[1]*matrix.Elements[2] < 0);}

	public static void ScaleAround(this System.Drawing.Drawing2D.Matrix matrix, float scaleX, float scaleY, System.Drawing.PointF centre) {
		// The offset centre - scale*centre keeps centre fixed: scaling by 2 around (10,10) maps 10
		// to 2*10 - 10 = 10. GDI+ Multiply prepends by default, so this scale acts before the
		// transform already in the matrix.
		matrix.Multiply(new System.Drawing.Drawing2D.Matrix(scaleX, 0f, 0f, scaleY, centre.X - scaleX*centre.X, centre.Y - scaleY*centre.Y));
	}
}
