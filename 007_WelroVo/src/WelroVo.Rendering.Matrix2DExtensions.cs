/*
 * Extension helpers for GDI+ affine matrices and SharpDX matrices: they transform points, vectors,
 * sizes and rectangles, invert matrices, classify orientation and build a frame matrix. Several
 * helpers build on each other. TransformAbsoluteSize calls TransformSize, which calls
 * TransformVector, so sizes never pick up translation. GetGdiInverse clones the matrix, inverts
 * the clone, then snaps near-zero elements through Duplicate.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

internal static class MatrixExtensions {
	internal static Matrix Duplicate(
		this Matrix matrix
	) {
		// Elements are ordered m11, m12, m21, m22, dx, dy. Values within 0.001 of zero become
		// exactly zero, so the copy is rounded rather than exact; for example, 1e-7 left over from
		// a rotation becomes 0.
		var elements = matrix.Elements
			.Select(
				element => Math.Abs(element) < 0.001f ? 0f : element
			)
			.ToArray();
		return new Matrix(
			elements[0], elements[1],
			elements[2], elements[3],
			elements[4], elements[5]
		);
	}

	/// <summary>
	/// True when |m12| is larger than |m11|; for example, a 90-degree rotation has m11=0 and m12=1.
	/// </summary>
	public static bool IsVerticalDominant(this Matrix matrix) => Math.Abs(matrix.Elements[1]) > Math.Abs(
		matrix.Elements[0]
	);

	public static Matrix CloneMatrix(this Matrix m, bool unused) => m.Clone();

	public static SizeF TransformAbsoluteSize(this Matrix matrix, SizeF input) {
		var output = TransformSize(matrix, input);
		return new SizeF(
			Math.Abs(output.Width),
			Math.Abs(output.Height)
		);
	}

	public static Rectangle TransformRectangle(
		this Matrix matrix,
		Rectangle input,
		bool normalize
	) {
		// Only the top-left and bottom-right corners are mapped, so under rotation the result
		// spans just those two points rather than the full rotated box.
		var points = new[] {input.Location, DicomUtilities.GetBottomRight(input)};
		matrix.TransformPoints(points);
		var output = Rectangle.FromLTRB(
			points[0].X,
			points[0].Y,
			points[1].X,
			points[1].Y
		);

		if (normalize) {
			output = DicomUtilities.Normalize(output);
		}

		return output;
	}

	public static RectangleF TransformRectangleF(
		this Matrix matrix,
		RectangleF input,
		bool normalize
	) {
		var points = new[] {input.Location, DicomUtilities.GetBottomRightF(input)};
		DicomUtilities.a(matrix, points);
		var output = RectangleF.FromLTRB(
			points[0].X,
			points[0].Y,
			points[1].X,
			points[1].Y
		);

		if (normalize) {
			output = DicomUtilities.Normalize(output);
		}

		return output;
	}

	public static Matrix GetGdiInverse(this Matrix matrix) {
		// Inverting a clone leaves the caller's matrix unchanged.
		var clone = CloneMatrix(matrix, true);
		clone.Invert();
		return Duplicate(clone);
	}

	public static SharpDX.Matrix GetInverse(this SharpDX.Matrix matrix) {
		// SharpDX.Matrix is a struct, so m is a copy and Invert does not touch the argument.
		var m = matrix;
		m.Invert();
		return m;
	}

	public static SharpDX.Matrix CreateFrameMatrix(
		SharpDX.Vector3 eyePosition,
		SharpDX.Vector3 targetPosition,
		SharpDX.Vector3 upVector,
		float scale
	) {
		// The target is used directly as a direction; the eye position only enters through the
		// translation terms below.
		var forward = SharpDX.Vector3.Normalize(targetPosition);
		var right = SharpDX.Vector3.Normalize(SharpDX.Vector3.Cross(upVector, targetPosition));
		var up = SharpDX.Vector3.Cross(forward, right);

		// Each column holds one basis axis, and its fourth component is the negated projection of
		// the eye onto that axis.
		var R = new SharpDX.Matrix {
			Column1 = new SharpDX.Vector4(right, -SharpDX.Vector3.Dot(right, eyePosition)),
			Column2 = new SharpDX.Vector4(up, -SharpDX.Vector3.Dot(up, eyePosition)),
			Column3 = new SharpDX.Vector4(forward, -SharpDX.Vector3.Dot(forward, eyePosition)),
			Column4 = new SharpDX.Vector4(0, 0, 0, 1),
		};

		// The scaling is multiplied on the right, so with row vectors it applies after the frame
		// transform.
		R *= SharpDX.Matrix.Scaling(scale);

		return R;
	}

	public static PointF TransformPoint(this Matrix matrix, PointF input) {
		var points = new PointF[1];
		points[0] = input;
		DicomUtilities.a(matrix, points);
		return points[0];
	}

	public static SizeF TransformSize(
		this Matrix matrix,
		SizeF input
	) => new SizeF(
		TransformVector(
			matrix,
			(PointF)input
		)
	);

	public static PointF TransformVector(
		this Matrix matrix,
		PointF input
	) {
		var points = new[] {input};
		// TransformVectors ignores dx and dy, so only the linear part of the matrix applies.
		matrix.TransformVectors(points);
		return points[0];
	}

	public static bool IsAxisAligned(this Matrix matrix) {
		// A matrix counts as aligned when m12 and m21 are near zero, or otherwise when m11 and m22
		// are near zero, as in a 90-degree swap.
		if (Math.Abs(matrix.Elements[1]) < 0.001 && Math.Abs(matrix.Elements[2]) < 0.001) {
			return true;
		}

		if (!(Math.Abs(matrix.Elements[0]) < 0.001)) {
			return false;
		}

		return Math.Abs(matrix.Elements[3]) < 0.001;
	}

	/// <summary>
	/// A negative determinant means orientation is flipped; for example, scale(-1, 1) gives -1.
	/// </summary>
	public static bool IsMirrored(this Matrix matrix) => (matrix.Elements[0] * matrix.Elements[3])
		- (matrix.Elements[1] * matrix.Elements[2]) < 0;

	public static void ScaleAround(
		this Matrix m,
		float sx,
		float sy,
		PointF axis
	) {
		// The translation keeps the axis fixed: with sx=2 and axis.X=10, the result is 2*10 +
		// (10-20) = 10. Multiply uses GDI+'s default Prepend order.
		m.Multiply(
			new Matrix(
				sx, 0, 0, sy,
				axis.X - sx * axis.X,
				axis.Y - sy * axis.Y
			)
		);
	}
}
