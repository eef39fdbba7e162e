/*
 * Computes pixel statistics, classifies label types and hit-tests a point against a label. ROIMin
 * and ROIMax return 0 for linear and text labels, and otherwise take the minimum or maximum of the
 * values that SampleRegionPixels collects. DragPoint handles labels that are not linear, plus
 * rulers, with a region test. Before that test, the point is pulled toward the shape's centre by
 * the viewer's hit margin. Other linear labels are hit-tested by their distance to each outline
 * segment. The type predicates choose these branches, and a type can match more than one of them;
 * Arc, for example, is both enclosed and linear.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Drawing2D;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomLabel
    {
        /// <summary>
        /// Returns 0 for linear or text labels and when sampling yields nothing, so a 0 result
        /// cannot be told apart from a real minimum of 0.
        /// </summary>
        public double ROIMin(DicomImage Image, bool Scale)
        {
            List<float> DVList;
            int pixelcount;
            float pixarea;
            List<PointF> listpoints;
            this.ValidateScaleMode();
            // pixarea must be assigned because it is passed by ref; its returned value is not used
            // here.
            pixarea = 1f;
            if (this.IsLinear())
                return 0;
            if (this.HasText())
                return 0;
            SampleRegionPixels(out DVList, out pixelcount, true, Scale, out listpoints, false, Image, ref pixarea);
            // This guard matters because Min throws on an empty sequence.
            if (DVList.Count == 0)
                return 0;

            return DVList.Min();
        }

        /// <summary>
        /// Follows the same path as ROIMin but takes the largest sampled value.
        /// </summary>
        public double ROIMax(DicomImage Image, bool Scale)
        {
            List<float> DVList;
            int pixelcount;
            float pixarea;
            List<PointF> listpoints;
            this.ValidateScaleMode();
            pixarea = 1f;
            if (this.IsLinear())
                return 0;
            if (this.HasText())
                return 0;
            SampleRegionPixels(out DVList, out pixelcount, true, Scale, out listpoints, false, Image, ref pixarea);
            if (DVList.Count == 0)
                return 0;

            return DVList.Max();
        }

        /// <summary>
        /// Formatted, Text and Special labels count as text, which ROIMin, ROIMax and DragPoint
        /// handle separately.
        /// </summary>
        internal bool HasText()
        {

            if (this.LabelType == LabelType.Formatted)
                return true;
            if (this.LabelType == LabelType.Text) return true;
            return this.LabelType == LabelType.Special;
        }

        private bool IsEnclosed()
        {
            if (this.LabelType == LabelType.Ellipse) return true;
            if (this.LabelType == LabelType.Rectangle) return true;
            if (this.LabelType == LabelType.Arc) return true;
            if (this.HasText()) return true;
            return false;
        }

        private bool IsPolyShape()
        {
            if (LabelType == LabelType.PolyLine) return true;
            if (LabelType == LabelType.Polygon) return true;
            return false;
        }

        /// <summary>
        /// A polyline or polygon uses its point extent only when GetRegWord returns 0 for
        /// "PolygonBoundingBoxIsArea".
        /// </summary>
        private bool UsesPolygonArea()
        {
            if (this.IsPolyShape())
                if (DicomGlobal.GetRegWord("PolygonBoundingBoxIsArea", 0) == 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the given box unless UsesPolygonArea is true. In that case the box spans the
        /// points, so (2,5) and (8,1) give left 2, top 1, right 8, bottom 5. Null or empty points
        /// give RectangleF.Empty.
        /// </summary>
        private RectangleF GetBoundingBox(RectangleF BoundingBox, PointF[] Points)
        {
            if (!this.UsesPolygonArea())
                return BoundingBox;
            if (Points == null)
                return RectangleF.Empty;
            if (!Points.Any())
                return RectangleF.Empty;

            // All four edges come from the Points parameter.
            return RectangleF.FromLTRB(Points.Min(o => o.X),
                Points.Min(o => o.Y),
                Points.Max(o => o.X),
                Points.Max(o => o.Y));

        }

        /// <summary>
        /// Ruler is linear here, but DragPoint still sends it through the region test.
        /// </summary>
        private bool IsLinear()
        {
            if (this.LabelType == LabelType.Line) return true;
            if (this.LabelType == LabelType.Arrow) return true;
            if (this.LabelType == LabelType.Ruler) return true;
            if (this.LabelType == LabelType.PolyLine) return true;
            if (this.LabelType == LabelType.Arc) return true;
            return this.LabelType == LabelType.ReferenceLine;
        }

        /// <summary>
        /// Draws a white cross 12 pixels across at each target point; a point at (10,10) gives
        /// lines from (4,10) to (16,10) and from (10,4) to (10,16).
        /// </summary>
        private void DrawHandles(IGraphicsContext DC, IRenderTarget target)
        {
            Pen selectedpen;

            PointF[] points;

            selectedpen = Pens.White;

            points = target.GetPoints();
            for (int i = 0; i < points.Length; i++)
            {
                PointF p = points[i];
                DC.DrawLine(selectedpen, p.X - 6, p.Y, p.X + 6, p.Y);
                DC.DrawLine(selectedpen, p.X, p.Y - 6, p.X, p.Y + 6);
            }
        }

        internal bool DragPoint(PointF Point, DicomImage Image, DicomViewer Viewer, Matrix[] transforms, TransformedBounds transformedBounds, Rectangle Bounds)
        {

            int margin;

            RectangleF OffsetBoundingBox;
            RectangleF RotatedBoundingBox;
            PointF[] bbpoints;
            Region ItemRegion;
            float angle;


            PointF corner;
            PointF before;
            PointF after;
            Matrix matrix;



            bool isinside;

            // If the layout cannot be computed, the point does not hit the label.
            if (!this.TryGetLayout(Image, Bounds.Size, out OffsetBoundingBox, out bbpoints, out angle))
            {
                return false;

            }
            isinside = false;

            margin = Viewer.HitMargin;

            // Picks the transform for the label's effective scale mode, using the enum value as
            // the array index.
            matrix = MatrixExtensions.CopyMatrix(transforms[(int)this.GetEffectiveScaleMode()], true);

            if (!this.IsLinear() || this.LabelType == LabelType.Ruler)
            {
                // Text labels use the precomputed transformed bounds, so an identity matrix and a
                // zero angle keep them from being transformed again.
                if (this.HasText())
                {
                    RotatedBoundingBox = transformedBounds.GetTransformedBounds();
                    angle = 0;
                    matrix = new Matrix();
                    ItemRegion = new Region(RotatedBoundingBox);
                }
                else
                {
                    this.BuildRegion(out ItemRegion, out RotatedBoundingBox, OffsetBoundingBox, bbpoints);
                }

                ItemRegion.Transform(matrix);
                RotatedBoundingBox = MatrixExtensions.TransformRectangleF(matrix, RotatedBoundingBox, true);

                corner = DicomHelpers.GetCenter(RotatedBoundingBox);

                // Each axis moves toward the centre by up to margin without crossing it. With
                // centre (50,50), point (60,45) and margin 4, the point becomes (56,49), so clicks
                // just outside an edge still register.
                if (!this.IsPolyShape())
                {
                    if (Point.X > corner.X)
                        Point.X = Math.Max(corner.X, Point.X - margin);
                    if (Point.X < corner.X)
                        Point.X = Math.Min(corner.X, Point.X + margin);
                    if (Point.Y > corner.Y)
                        Point.Y = Math.Max(corner.Y, Point.Y - margin);
                    if (Point.Y < corner.Y)
                        Point.Y = Math.Min(corner.Y, Point.Y + margin);
                }

                isinside = this.ContainsRotatedPoint(ItemRegion, Point, corner, Math.Cos(DicomHelpers.DegreesToRadians(angle)), Math.Sin(DicomHelpers.DegreesToRadians(angle)));

            }
            else
            {
                // The matrix is rotated about the box centre so the outline points end up in the
                // same rotated frame as the point.
                matrix.RotateAt(angle, DicomHelpers.GetCenter(OffsetBoundingBox));
                PointF[] points;
                Size cellSize = Image != null ? Image.CellSize(Viewer) : Viewer.Size;

                int count = this.BuildOutlinePoints(OffsetBoundingBox, out points, Image, null, null, cellSize, bbpoints, 1.0f);
                DicomHelpers.TransformPoints(matrix, points);


                //code to make lines selectable without clicking exactly on the line.
                int i = 0;
                // The loop stops at the first segment that counts as a hit.
                while (i < count - 1 && !isinside)
                {
                    before = points[i];
                    after = points[i + 1];

                    // Skipping zero-length segments avoids a zero denominator in par.
                    if (before != after)
                    {
                        // par projects the point onto the line through the segment, and (px,py) is
                        // the foot of that projection. With before (0,0), after (10,0) and point
                        // (5,3), par is 0.5, the foot is (5,0) and D2 is 9; a margin of 4 accepts
                        // it because 9 <= 16.
                        float par = ((Point.X - before.X) * (after.X - before.X) + (Point.Y - before.Y) * (after.Y - before.Y)) /
                            ((after.X - before.X) * (after.X - before.X) + (after.Y - before.Y) * (after.Y - before.Y));
                        float px = before.X + par * (after.X - before.X);
                        float py = before.Y + par * (after.Y - before.Y);
                        float D2 = (px - Point.X) * (px - Point.X) + (py - Point.Y) * (py - Point.Y);

                        if (D2 <= margin * margin)
                        {
                            // par is not clamped, so the line test alone would accept points along
                            // the extended line; this box check, grown by margin, limits hits to
                            // near the segment itself.
                            isinside = (Point.X > Math.Min(before.X, after.X) - margin)
                                && (Point.Y > Math.Min(before.Y, after.Y) - margin)
                                && (Point.X < Math.Max(before.X, after.X) + margin)
                                && (Point.Y < Math.Max(before.Y, after.Y) + margin);
                        }
                    }
                    i++;
                }
            }

            return isinside;
        }

        /// <summary>
        /// Adds two nested squares around the point; at (10,10) they span 7 to 13 and 8 to 12.
        /// </summary>
        private void AddHandleRect(GraphicsPath path, float x, float y)
        {
            int size = 3;
            path.AddRectangle(RectangleF.FromLTRB(x - size, y - size, x + size, y + size));
            path.AddRectangle(RectangleF.FromLTRB(x - size + 1, y - size + 1, x + size - 1, y + size - 1));
        }
    }
}
