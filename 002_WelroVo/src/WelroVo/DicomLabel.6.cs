/*
 * Decides whether a screen point hits a label, and classifies label types for that test and for
 * drawing. HitTest gets the label's layout, picks a scaling matrix by scale mode, and then takes
 * one of two paths. Line-type labels other than Ruler are tested segment by segment against the
 * hit margin. All other labels build a region that is transformed to the screen, and the point is
 * tested against that region. GetBounds and DrawHandles serve the same label geometry.
 */
using WelroVo.Enums;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace WelroVo
{
    public partial class DicomLabel
    {
        #region ## Functions (8) 
        internal bool HitTest(PointF point, DicomImage dicomImage, DicomViewer dicomViewer, Matrix[] scalingMatrix, DrawResult drawResult, Rectangle viewerRect)
        {
            RectangleF boundingRect;
            // With no layout there is nothing to hit, so the test fails at once.
            if (!TryGetLayout(dicomImage, viewerRect.Size, out boundingRect, out PointF[] labelPoints,
                out float rotationAngle))
                return false;

            var hit = false;
            var margin = dicomViewer.HitMargin;
            // The scale mode indexes the array of scaling matrices, so each mode maps to its own
            // matrix.
            var matrix = MatrixExtensions.CopyMatrix(scalingMatrix[(int)ResolveScaleMode()], true);

            // Rulers skip the segment test and fall through to the region test below.
            if (IsLineType() && LabelType != LabelType.Ruler)
            {
                // The matrix rotates about the centre of the bounding rectangle, so the built
                // points are rotated and scaled together.
                matrix.RotateAt(rotationAngle, DicomHelpers.GetCenter(boundingRect));
                var size = dicomImage != null ? dicomImage.CellSize(dicomViewer) : dicomViewer.Size;
                var count = BuildLabelPoints(boundingRect, out PointF[] screenPoints, dicomImage, null, null, size, labelPoints, 1f);
                DicomHelpers.TransformPoints(matrix, screenPoints);

                for (int i = 0; i < count - 1 && !hit; i++)
                {
                    var p1 = screenPoints[i];
                    var p2 = screenPoints[i + 1];
                    // A zero-length segment would make the projection denominator zero, so it is
                    // skipped.
                    if (p1 == p2)
                        continue;
                    // t projects the point onto the infinite line. Example: p1=(0,0), p2=(10,0),
                    // point=(5,3) gives t=0.5, foot (5,0), and r2=9.
                    var t = ((point.X - p1.X) * (p2.X - p1.X) + (point.Y - p1.Y) * (p2.Y - p1.Y)) / ((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y));
                    var x = p1.X + t * (p2.X - p1.X);
                    var y = p1.Y + t * (p2.Y - p1.Y);
                    var r2 = (x - point.X) * (x - point.X) + (y - point.Y) * (y - point.Y);
                    // The distance check alone accepts points far along the line, so the segment's
                    // box widened by the margin is also required. With margin 4, the example above
                    // hits because 9<=16 and 3<0+4.
                    hit |= r2 <= margin * margin
                        && point.X > Math.Min(p1.X, p2.X) - margin
                        && point.Y > Math.Min(p1.Y, p2.Y) - margin
                        && point.X < Math.Max(p1.X, p2.X) + margin
                        && point.Y < Math.Max(p1.Y, p2.Y) + margin;
                }
                return hit;
            }

            Region region;
            RectangleF rectangle;
            if (IsFormatted())
            {
                // Formatted labels use the drawn bounds with an identity matrix and zero angle, so
                // the region test sees cos 1 and sin 0.
                rectangle = drawResult.GetBounds();
                rotationAngle = 0f;
                matrix = new Matrix();
                region = new Region(DicomHelpers.Normalize(rectangle));
            }
            else
            {
                BuildRegion(out region, out rectangle, boundingRect, labelPoints);
            }

            region.Transform(matrix);
            rectangle = MatrixExtensions.TransformRectangleF(matrix, rectangle, true);
            var center = DicomHelpers.GetCenter(rectangle);

            // Each coordinate moves by at most the margin and never past the centre. With centre
            // (50,50), point (60,45) and margin 4, the point becomes (56,49).
            if (LabelType != LabelType.PolyLine && LabelType != LabelType.Polygon)
            {
                // Move the point towards the centre by the hit margin so that near misses count
                if (point.X > center.X)
                    point.X = Math.Max(center.X, point.X - margin);
                if (point.X < center.X)
                    point.X = Math.Min(center.X, point.X + margin);
                if (point.Y > center.Y)
                    point.Y = Math.Max(center.Y, point.Y - margin);
                if (point.Y < center.Y)
                    point.Y = Math.Min(center.Y, point.Y + margin);
            }

            hit = IsPointInRegion(region, point, center, Math.Cos(DicomHelpers.DegreesToRadians(rotationAngle)), Math.Sin(DicomHelpers.DegreesToRadians(rotationAngle)));
            return hit;
        }
        internal bool IsFormatted()
        {
            switch (LabelType)
            {
                case LabelType.Formatted:
                case LabelType.Text:
                case LabelType.Special:
                case LabelType.CustomFormatted:
                    return true;

                default:
                    return false;
            }
        }
        /// <summary>
        /// Draws a 12-pixel white cross at every point of the target as an edit handle.
        /// </summary>
        private void DrawHandles(IGraphicsContext graphics, IGraphicsTarget label)
        {
            const float endPointMargin = 6f;
            var pen = Pens.White;

            var points = label.GetPoints();
            var i = 0;
            while (i < points.Length)
            {
                var p = points[i];
                graphics.DrawLine(pen, p.X - endPointMargin, p.Y, p.X + endPointMargin, p.Y);
                graphics.DrawLine(pen, p.X, p.Y - endPointMargin, p.X, p.Y + endPointMargin);
                i++;
            }
        }
        /// <summary>
        /// Formatted types, plus ellipse, arc and rectangle, count as area shapes.
        /// </summary>
        private bool IsRegionShape()
        {
            if (IsFormatted())
                return true;
            switch (LabelType)
            {
                case LabelType.Ellipse:
                case LabelType.Arc:
                case LabelType.Rectangle:
                    return true;

                default:
                    return false;
            }
        }
        private bool IsPolygonal()
        {
            switch (LabelType)
            {
                case LabelType.Polygon:
                case LabelType.PolyLine:
                    return true;

                default:
                    return false;
            }
        }
        private bool IsBoundingBoxArea()
        {
            // Polygons and polylines use their point extent only when the PolygonBoundingBoxIsArea
            // setting reads 0.
            return IsPolygonal() && DicomGlobal.GetRegWord("PolygonBoundingBoxIsArea", 0) == 0;
        }
        /// <summary>
        /// Returns the given rectangle unless bounding-box mode applies. In that mode, null or
        /// empty points give Empty, and points (1,5),(4,2) give left 1, top 2, right 4, bottom 5.
        /// </summary>
        private RectangleF GetBounds(RectangleF a, PointF[] points)
        {
            if (!IsBoundingBoxArea())
                return a;
            if (points == null || !points.Any())
                return RectangleF.Empty;
            return
                RectangleF.FromLTRB(
                    points.Min(p => p.X),
                    points.Min(p => p.Y),
                    points.Max(p => p.X),
                    points.Max(p => p.Y)
                );
        }
        /// <summary>
        /// Arc appears here and in IsRegionShape, so HitTest tests arcs by segments.
        /// </summary>
        private bool IsLineType()
        {
            switch (LabelType)
            {
                case LabelType.Line:
                case LabelType.Arrow:
                case LabelType.Ruler:
                case LabelType.PolyLine:
                case LabelType.Arc:
                case LabelType.ReferenceLine:
                    return true;

                default:
                    return false;
            }
        }
        #endregion
    }
}
