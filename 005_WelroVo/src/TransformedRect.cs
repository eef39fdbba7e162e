/*
 * Accumulates a bounding rectangle in transformed space. The constructor copies the matrix and
 * starts from the initial rectangle's bounds, and Include and IncludePoint union more regions into
 * it, each mapped through that stored matrix. GetBounds returns the accumulated total, while
 * GetLayoutRect and GetAlignedPoint look only at the initial rectangle.
 */
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;

internal class TransformedRect
{
    RectangleF totalRect;
    readonly Matrix totalMatrix;
    RectangleF initialRect;

    public TransformedRect(Matrix initialMatrix, RectangleF initialRect)
    {
        // Cloned so that later changes to the caller's matrix do not move this accumulation.
        totalMatrix = initialMatrix.Clone();
        this.initialRect = initialRect;
        this.totalRect = ArrayFactory.GetBounds(this.totalMatrix, this.initialRect);
    }

    public void Include(Matrix matrix, RectangleF baseRect)
    {
        this.totalRect = ArrayFactory.Union(this.totalRect, ArrayFactory.GetBounds(this.totalMatrix, baseRect));
    }
    public void IncludePoint(Matrix matrix, PointF point)
    {
        // The mapped point becomes a 1×1 rectangle so the union grows to cover it.
        this.totalRect = ArrayFactory.Union(this.totalRect, new RectangleF(this.totalMatrix.TransformPoint(point), new SizeF(1, 1)));
    }

    internal PointF GetAlignedPoint(ContentAlignment baseAlignment)
    {
        var rect = ArrayFactory.Position(this.initialRect, baseAlignment);
        return this.totalMatrix.TransformPoint(rect);
    }

    internal RectangleF GetLayoutRect()
    {
        return this.totalMatrix.TransformRectangleF(this.initialRect, true);
    }

    internal RectangleF GetBounds()
    {
        return this.totalRect;
    }
}
