/*
 * Keeps its own copy of a transform and one base rectangle, and grows a union of transformed
 * rectangles and points that starts from the transformed base rectangle. Aligned points are picked
 * on the untransformed rectangle and then mapped.
 */
using System.Linq;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using d2d=SharpDX.Direct2D1;
using d3d=SharpDX.Direct3D;

class TransformedBounds {
	System.Drawing.RectangleF accumulatedBounds;
	readonly System.Drawing.Drawing2D.Matrix transform;
	System.Drawing.RectangleF bounds;

	public TransformedBounds(System.Drawing.Drawing2D.Matrix matrix, System.Drawing.RectangleF rectangle) {
		// Cloned, so later changes to the caller's matrix do not shift these bounds.
		transform = matrix.Clone();
		bounds = rectangle;
		accumulatedBounds = ImageUtilities.TransformRectangleF(transform, bounds);
	}

	public void ExpandBounds(System.Drawing.Drawing2D.Matrix matrix, System.Drawing.RectangleF rectangle) {
		accumulatedBounds = ImageUtilities.Union(accumulatedBounds, ImageUtilities.TransformRectangleF(transform, rectangle));
	}

	public void ExpandBounds(System.Drawing.Drawing2D.Matrix matrix, System.Drawing.PointF point) {
		// A point adds a 1×1 rectangle at its transformed position, so the union gains area even
		// for a single point.
		accumulatedBounds = ImageUtilities.Union(accumulatedBounds, new System.Drawing.RectangleF(MatrixExtensions.TransformPoint(transform, point), new System.Drawing.SizeF(1, 1)));
	}

	internal System.Drawing.PointF GetAlignedPoint(System.Drawing.ContentAlignment alignment) {
		var point=ImageUtilities.GetAlignmentPoint(bounds, alignment);
		return MatrixExtensions.TransformPoint(transform, point);
	}

	internal System.Drawing.RectangleF GetTransformedBounds() {return MatrixExtensions.TransformRectangleF(transform, bounds, true);}
	internal System.Drawing.RectangleF GetAccumulatedBounds() {return accumulatedBounds;}
}
