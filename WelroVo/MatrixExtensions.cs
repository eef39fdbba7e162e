using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;

/// <summary>
/// Extension helpers over GDI+ 2D affine matrices and SharpDX 4x4 matrices; GDI+ Elements are
/// ordered m11, m12, m21, m22, dx, dy.
/// </summary>
internal static class MatrixExtensions
{
	internal static Matrix CleanMatrix(this Matrix matrix)
	{
		float[] elements;
		// Snaps near-zero entries to exactly zero so that later tests such as IsAxisAligned are
		// not upset by rounding; for example 1e-7 after inverting a 90-degree rotation becomes 0.
		// Translation is snapped as well, so a dx of 0.0005 also becomes 0.
		elements = matrix.Elements.Select(x => Math.Abs(x) < 0.001f ? 0 : x).ToArray();
		return new System.Drawing.Drawing2D.Matrix(elements[0], elements[1], elements[2], elements[3], elements[4], elements[5]);
	}

	#region Transformation methods

	/// <summary>
	/// Returns a value indicating whether the second element of the specified transformation matrix outweighs the first one.
	/// </summary>
	/// <param name="matrix">The transfomation matrix to examine.</param>
	/// <returns>True if the absolute value of the second element is greater than that of the first.</returns>
	public static bool IsDominantY(this Matrix matrix)
	{
		// Elements allocates a new array on each access, so this reads it twice; it is true when
		// m12 outweighs m11, which holds for rotations nearer 90 than 0 degrees.
		return Math.Abs(matrix.Elements[1]) > Math.Abs(matrix.Elements[0]);
	}

	/// <summary>
	/// Creates a clone of the specified transformation matrix.
	/// </summary>
	/// <param name="matrix">The transfomation matrix to examine.</param>
	/// <param name="invert">Not used.</param>
	/// <returns>Matrix for the same transformation.</returns>
	public static Matrix CopyMatrix(this Matrix matrix, bool invert)
	{
		return matrix.Clone();
	}

	/// <summary>
	/// Transforms the specified dimensions by the specified transformation matrix.
	/// </summary>
	/// <param name="matrix">The transfomation matrix to examine.</param>
	/// <param name="size">The size to transform.</param>
	/// <returns>Transformed size.</returns>
	public static SizeF AbsoluteTransformSize(this Matrix matrix, SizeF size)
	{
		SizeF transformed;
		transformed = TransformSize(matrix, size);
		return new SizeF(Math.Abs(transformed.Width), Math.Abs(transformed.Height));
	}

	/// <summary>
	/// Transforms the specified rectangle by the specified transformation matrix.
	/// </summary>
	/// <param name="matrix">The transfomation matrix to examine.</param>
	/// <param name="rect">The rectangle to transform.</param>
	/// <param name="normalize">Whether to normalize the transformed rectangle.</param>
	/// <returns>Transformed rectangle.</returns>
	public static Rectangle TransformRectangle(this Matrix matrix, Rectangle rect, bool normalize)
	{
		Rectangle result;
		// Only two opposite corners are mapped, so under rotation the result is the box between
		// them, not the bounding box of all four corners; for a 90-degree turn it can come out
		// with negative width or height.
		var corners = new Point[] { rect.Location, DicomHelpers.BottomRight(rect) };
		matrix.TransformPoints(corners);
		result = Rectangle.FromLTRB(corners[0].X, corners[0].Y, corners[1].X, corners[1].Y);
		// Normalizing is left to the caller because a flipped or rotated rectangle can have its
		// right edge before its left edge.
		if (normalize)
			result = DicomHelpers.Normalize(result);
		return result;
	}

	public static RectangleF TransformRectangleF(this Matrix matrix, RectangleF rect, bool normalize)
	{
		RectangleF result;
		var corners = new PointF[] { rect.Location, DicomHelpers.BottomRightF(rect) };
		DicomHelpers.TransformPoints(matrix, corners);
		result = RectangleF.FromLTRB(corners[0].X, corners[0].Y, corners[1].X, corners[1].Y);
		if (normalize)
			result = DicomHelpers.Normalize(result);
		return result;
	}

	/// <summary>
	/// Transforms the specified point by the specified transformation matrix.
	/// </summary>
	/// <param name="matrix">The transfomation matrix to examine.</param>
	/// <param name="point">The point to transform.</param>
	/// <returns>Transformed point.</returns>
	public static PointF TransformPoint(this Matrix matrix, PointF point)
	{
		PointF[] points;
		points = new PointF[] { point };
		DicomHelpers.TransformPoints(matrix, points);
		return points[0];
	}

	/// <summary>
	/// Transforms the specified size as a vector by the specified transformation matrix.
	/// </summary>
	/// <param name="matrix">The transfomation matrix to examine.</param>
	/// <param name="size">The size to transform.</param>
	/// <returns>Transformed size.</returns>
	public static SizeF TransformSize(this Matrix matrix, SizeF size)
	{
		// Goes through TransformVectors, so translation is ignored and the result can be negative;
		// for example, a 90-degree rotation maps (10, 4) to (-4, 10).
		return new SizeF(TransformVector(matrix, (PointF)size));
	}

	/// <summary>
	/// Transforms the specified vector by the specified transformation matrix, ignoring translation.
	/// </summary>
	/// <param name="matrix">The transfomation matrix to examine.</param>
	/// <param name="vector">The vector to transform.</param>
	/// <returns>Transformed vector.</returns>
	public static PointF TransformVector(this Matrix matrix, PointF vector)
	{
		PointF[] vectors;
		vectors = new PointF[] { vector };
		matrix.TransformVectors(vectors);
		return vectors[0];
	}

	#endregion

	#region Matrix methods

	/// <summary>
	/// Returns the inverse of the specified transformation matrix, or a copy of it if it cannot be inverted.
	/// </summary>
	/// <param name="matrix">The transfomation matrix to examine.</param>
	/// <returns>Inverted matrix.</returns>
	public static Matrix GetInverse(this Matrix matrix)
	{
		Matrix inverse;
		// Works on a copy because Invert changes the matrix in place. A singular matrix, such as a
		// zero scale, is returned un-inverted rather than throwing.
		inverse = CopyMatrix(matrix, true);
		if (inverse.IsInvertible)
			inverse.Invert();
		// Cleaned because inverting rotations leaves tiny residues where zeros are expected.
		return CleanMatrix(inverse);
	}

	/// <summary>
	/// Returns the inverse of the specified matrix.
	/// </summary>
	/// <param name="matrix">The matrix to invert.</param>
	/// <returns>Inverted matrix.</returns>
	public static SharpDX.Matrix Inverted(this SharpDX.Matrix matrix)
	{
		SharpDX.Matrix inverse;
		inverse = matrix;
		// The struct copy is inverted, so the caller's matrix stays unchanged.
		inverse.Invert();
		return inverse;
	}

	/// <summary>
	/// Creates a scaled view matrix from a position, a direction and an up vector.
	/// </summary>
	/// <param name="position">The origin of the view.</param>
	/// <param name="direction">The viewing direction.</param>
	/// <param name="up">The up vector.</param>
	/// <param name="scale">The scale factor.</param>
	/// <returns>The resulting matrix.</returns>
	public static SharpDX.Matrix CreateBasisMatrix(SharpDX.Vector3 position, SharpDX.Vector3 direction, SharpDX.Vector3 up, float scale)
	{
		SharpDX.Vector3 zAxis, xAxis, yAxis;
		SharpDX.Matrix result;
		// The rows of the 3x3 part are the orthonormal basis; the last column holds the
		// translation, which is the negated projection of position onto each axis, so position
		// maps to the origin.
		zAxis = SharpDX.Vector3.Normalize(direction);
		// Up must not be parallel to direction, because then the cross product is zero and
		// normalizing it gives no usable axis.
		xAxis = SharpDX.Vector3.Normalize(SharpDX.Vector3.Cross(up, direction));
		// zAxis and xAxis are unit length and perpendicular, so this is already unit length.
		yAxis = SharpDX.Vector3.Cross(zAxis, xAxis);
		result = default(SharpDX.Matrix);
		result.Column1 = new SharpDX.Vector4(xAxis, -SharpDX.Vector3.Dot(xAxis, position));
		result.Column2 = new SharpDX.Vector4(yAxis, -SharpDX.Vector3.Dot(yAxis, position));
		result.Column3 = new SharpDX.Vector4(zAxis, -SharpDX.Vector3.Dot(zAxis, position));
		result.Column4 = new SharpDX.Vector4(0f, 0f, 0f, 1f);
		// Scaling is applied after the basis change, so it scales view-space coordinates,
		// translation included.
		result *= SharpDX.Matrix.Scaling(scale);
		return result;
	}

	/// <summary>
	/// Returns a value indicating whether the specified transformation matrix maps the axes onto the axes, either directly or swapped.
	/// </summary>
	/// <param name="matrix">The transfomation matrix to examine.</param>
	/// <returns>True if is axis aligned.</returns>
	public static bool IsAxisAligned(this Matrix matrix)
	{
		// True for a pure scale or flip, with both off-diagonal terms near zero, or for a pure
		// axis swap, with both diagonal terms near zero.
		if (Math.Abs(matrix.Elements[1]) < 0.001 && Math.Abs(matrix.Elements[2]) < 0.001)
			return true;
		if (!(Math.Abs(matrix.Elements[0]) < 0.001))
			return false;
		return Math.Abs(matrix.Elements[3]) < 0.001;
	}

	/// <summary>
	/// Returns a value indicating whether the specified transformation matrix is a reflection (mirroring) by having an odd number of negative scale values (inverted).
	/// </summary>
	/// <param name="matrix">The transfomation matrix to examine.</param>
	/// <returns>True if so.</returns>
	public static bool Inverted(this Matrix matrix)
	{
		// A negative determinant means the mapping flips orientation; a zero determinant, as for a
		// singular matrix, returns false.
		return matrix.Elements[0] * matrix.Elements[3] - matrix.Elements[1] * matrix.Elements[2] < 0f;
	}

	#endregion

	#region Internal methods

	public static void ScaleAroundPoint(this Matrix matrix, float scaleX, float scaleY, PointF center)
	{
		// Prepends a scale whose offset keeps center fixed; for example, with scale 2 and center
		// (10, 5) the offset is (-10, -5).
		matrix.Multiply(new Matrix(scaleX, 0, 0, scaleY, center.X - scaleX * center.X, center.Y - scaleY * center.Y));
	}
	#endregion
}
