/*
 * Converts a label's geometry between coordinate scale modes, clips segments to a rectangle, maps
 * direction indices to unit steps, and carries pens, brushes and string format through
 * serialization. ClipSegmentToArea follows the Cohen–Sutherland scheme, using ComputeOutCode to
 * give each endpoint one flag per side of the area it lies beyond. Rescale overloads gather
 * per-mode matrix arrays and pass them to ApplyScale, which maps every point of the label from the
 * current mode into the new one and then stores that mode. Spacing and length helpers pick viewer
 * or image coordinates from the current ScaleMode.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Serialization;
using WelroVo.Enums;
using WelroVo;

namespace WelroVo
{
    /// <summary>
    /// Class DicomLabel
    /// </summary>
    public partial class DicomLabel
    {
        /// <summary>
        /// True for both cell modes, doLabelScaleCell and doLabelScaleCell1000, and false for every
        /// other mode.
        /// </summary>
        private bool IsCellScaleMode()
        {
            if (ScaleMode != ScaleMode.doLabelScaleCell)
            {
                return ScaleMode == ScaleMode.doLabelScaleCell1000;
            }
            return true;
        }

        /// <summary>
        /// Returns two points: the clipped segment when any part lies inside the area, otherwise
        /// the start point twice. Example with area (0,0,10,10): (5,5)-&gt;(15,5) has endCode
        /// Secondary, so the end moves to x = 10, y = 5 + 0 = 5, its code becomes 0, and the result
        /// is (5,5),(10,5).
        /// </summary>
        private Point[] ClipSegmentToArea(PointF start, PointF end, RectangleF area)
        {
            Point[] array;
            float x1 = start.X;
            float y1 = start.Y;
            float x2 = end.X;
            float y2 = end.Y;
            LabelOptionFlags startCode = 0;
            LabelOptionFlags endCode = 0;
            LabelOptionFlags outsideCode = 0;
            float x = 0f;
            float y = 0f;
            bool accepted = false;
            bool done = false;
            ComputeOutCode(x1, y1, ref startCode, area);
            ComputeOutCode(x2, y2, ref endCode, area);
            while (!done)
            {
                // Both endpoints are inside, so the remaining segment is accepted as it is.
                if (startCode == 0 && endCode == 0)
                {
                    accepted = true;
                    done = true;
                }
                else if ((startCode & endCode) != 0)
                {
                    done = true;
                }
                else
                {
                    // Clipping moves the start point first when it is outside; otherwise it moves
                    // the end point.
                    outsideCode = startCode != 0 ? startCode : endCode;
                    // Each branch moves the point onto one edge along the segment's line. A point
                    // beyond two sides can need a second pass through the loop, which then handles
                    // the other side.
                    if ((outsideCode & LabelOptionFlags.Quaternary) != 0)
                    {
                        x = x1 + (x2 - x1) * (area.Bottom - y1) / (y2 - y1);
                        y = area.Bottom;
                    }
                    else if ((outsideCode & LabelOptionFlags.Tertiary) != 0)
                    {
                        x = x1 + (x2 - x1) * (area.Top - y1) / (y2 - y1);
                        y = area.Top;
                    }
                    else if ((outsideCode & LabelOptionFlags.Secondary) != 0)
                    {
                        y = y1 + (y2 - y1) * (area.Right - x1) / (x2 - x1);
                        x = area.Right;
                    }
                    else if ((outsideCode & LabelOptionFlags.Primary) != 0)
                    {
                        y = y1 + (y2 - y1) * (area.Left - x1) / (x2 - x1);
                        x = area.Left;
                    }
                    if (outsideCode == startCode)
                    {
                        // The exact intersection is kept while its code is recomputed. The point
                        // is truncated to int only when the result is built.
                        x1 = x;
                        y1 = y;
                        ComputeOutCode(x1, y1, ref startCode, area);
                    }
                    else
                    {
                        x2 = x;
                        y2 = y;
                        ComputeOutCode(x2, y2, ref endCode, area);
                    }
                }
            }
            // The casts truncate toward zero, so an intersection at 9.7 becomes 9.
            array = new Point[2];
            array[0] = new Point((int)x1, (int)y1);
            if (accepted)
            {
                array[1] = new Point((int)x2, (int)y2);
            }
            else
            {
                // On rejection, both entries are the start point as it stood after the last clip.
                array[1] = array[0];
            }
            return array;
        }

        /// <summary>
        /// Quaternary means below Bottom, Tertiary above Top, Secondary right of Right and Primary
        /// left of Left. A point exactly on an edge counts as inside, and a vertical flag can
        /// combine with a horizontal one.
        /// </summary>
        private void ComputeOutCode(float x, float y, ref LabelOptionFlags code, RectangleF area)
        {
            code = 0;
            if (y > area.Bottom)
            {
                code = LabelOptionFlags.Quaternary;
            }
            else if (y < area.Top)
            {
                code = LabelOptionFlags.Tertiary;
            }
            if (x > area.Right)
            {
                code |= LabelOptionFlags.Secondary;
            }
            else if (x < area.Left)
            {
                code |= LabelOptionFlags.Primary;
            }
        }

        /// <summary>
        /// Maps 0 to 7 to the eight neighbour steps, going clockwise from the upper-left step
        /// (-1,-1) with y growing downward. Any other value leaves both deltas at 0.
        /// </summary>
        private void GetDirectionDeltas(int direction, out int deltaX, out int deltaY)
        {
            deltaX = 0;
            deltaY = 0;
            switch (direction)
            {
                case 0:
                    deltaX = -1;
                    deltaY = -1;
                    break;
                case 1:
                    deltaX = 0;
                    deltaY = -1;
                    break;
                case 2:
                    deltaX = 1;
                    deltaY = -1;
                    break;
                case 3:
                    deltaX = 1;
                    deltaY = 0;
                    break;
                case 4:
                    deltaX = 1;
                    deltaY = 1;
                    break;
                case 5:
                    deltaX = 0;
                    deltaY = 1;
                    break;
                case 6:
                    deltaX = -1;
                    deltaY = 1;
                    break;
                case 7:
                    deltaX = -1;
                    deltaY = 0;
                    break;
            }
        }

        /// <summary>
        /// Any change to the image triggers an Update of the label, whatever the image passed in.
        /// </summary>
        private void OnImageChanged(object sender, DicomImage image)
        {
            Update();
        }

        /// <summary>
        /// Runs before serialization and copies the pens, brushes and string format into the m_*_s
        /// wrapper fields, which are what gets serialized.
        /// </summary>
        [OnSerializing]
        internal void PrepareSerialization(StreamingContext context)
        {
            m_Pen_s = new PenSerialization(this.Pen);
            m_SelectPen_s = new PenSerialization(this.SelectPen);
            m_Brush_s = new BrushSerialization(this.Brush);
            m_TextBrush_s = new BrushSerialization(this.TextBrush);
            m_StringFormat_s = new StringFormatSerialization(this.StringFormat);
        }

        /// <summary>
        /// Runs after deserialization and rebuilds the drawing objects from the wrappers that
        /// PrepareSerialization filled.
        /// </summary>
        [OnDeserialized()]
        private void RestoreAfterDeserialization(StreamingContext context)
        {
            this.Pen = this.m_Pen_s.Pen;
            this.SelectPen = this.m_SelectPen_s.Pen;
            this.Brush = this.m_Brush_s.Brush;
            this.TextBrush = this.m_TextBrush_s.Brush;
            this.StringFormat = this.m_StringFormat_s.StringFormat;
        }

        /// <summary>
        /// A non-negative index builds the matrix array from that image's cell; a negative index
        /// uses the viewer's own array. Either way the entry is picked by the numeric value of
        /// ScaleMode, so the array needs an entry at that position.
        /// </summary>
        public Matrix Matrix(DicomViewer viewer, int index)
        {
            Matrix[] array;
            if (index >= 0)
            {
                DicomImage image = viewer.Images[index];
                Matrix imageMatrix = image.Matrix(viewer);
                Rectangle area = viewer.b(index, image);
                array = image.a(area, imageMatrix);
            }
            else
            {
                array = viewer.m();
            }
            return array[(int)this.ScaleMode];
        }

        internal PointF[] GetPointsInViewer(DicomImage image, DicomViewer viewer)
        {
            RectangleF area = this.Area;
            Size size;
            if (image != null)
            {
                // An image uses its cell size, while a missing image falls back to the whole
                // viewer size.
                size = image.CellSize(viewer);
            }
            else
            {
                size = viewer.Size;
            }
            PointF[] points;
            // Only the first two points of the built geometry are used below.
            this.BuildGeometry(area, out points, image, null, null, size, this.Points, 1f);
            // This adds the cell origin so the points become viewer coordinates. When image is
            // null, the case in which the viewer size was used above, no offset is added.
            SizeF sizeF = image != null ? new SizeF((PointF)image.CellLocation(viewer)) : SizeF.Empty;
            return new PointF[]
            {
                points[0] + sizeF,
                points[1] + sizeF
            };
        }

        /// <summary>
        /// IsInViewer is passed as true when the image's Labels collection does not contain this
        /// label, so the viewer's matrices serve as the source.
        /// </summary>
        public void Rescale(DicomViewer Viewer, int Index, ScaleMode NewScaleMode)
        {
            this.Rescale(Viewer, Index, !Viewer.Images[Index].Labels.Contains(this), NewScaleMode);
        }

        public void Rescale(DicomImage Image, Size Size, ScaleMode NewScaleMode)
        {
            // The cell rectangle starts at the origin with the given size. The same matrix array
            // serves as both source and target.
            Rectangle rectangle = new Rectangle(Point.Empty, Size);
            Matrix[] matrices = Image.a(rectangle, Image.Matrix(new SizeF(Size)));
            this.ApplyScale(Image, NewScaleMode, rectangle, matrices, matrices);
        }

        public void Rescale(DicomViewer Viewer, int Index, bool IsInViewer, ScaleMode NewScaleMode)
        {
            DicomImage dicomImage = Viewer.Images[Index];
            Rectangle area = Viewer.CellArea(Index);
            Matrix[] imageMatrices = dicomImage.a(area, Viewer.Matrix(Index));
            Matrix[] array;
            // The source array depends on where the label lives, but the target is always the
            // image's array, so the label ends up in image-cell terms.
            if (IsInViewer)
            {
                array = Viewer.m();
            }
            else
            {
                array = imageMatrices;
            }
            this.ApplyScale(dicomImage, NewScaleMode, area, array, imageMatrices);
        }

        private bool HasValidScale()
        {
            return this.IsBoxShape();
        }

        /// <summary>
        /// sourceMatrices is indexed by the current mode and targetMatrices by the new mode. Asking
        /// for the current mode does nothing, and the check is made before Image3D and
        /// doLabelScaleImage are swapped below.
        /// </summary>
        private void ApplyScale(DicomImage image, ScaleMode newScaleMode, Rectangle bounds, Matrix[] sourceMatrices, Matrix[] targetMatrices)
        {
            LabelBounds labelBounds = new LabelBounds();
            labelBounds.Owner = this;
            labelBounds.Bounds = bounds;
            if (this.ScaleMode == newScaleMode)
            {
                return;
            }
            // A fusion is unwrapped to its first image, repeatedly, so nested fusions reach a
            // non-fusion image.
            while (image is DicomImageFusion)
            {
                image = (image as DicomImageFusion).ImageCollection[0];
            }
            this.Update();
            if (image is DicomImage3D)
            {
                LabelScaleState state = new LabelScaleState();
                state.Bounds = labelBounds;
                if (newScaleMode == ScaleMode.doLabelScaleImage)
                {
                    newScaleMode = ScaleMode.Image3D;
                }
                state.Image2 = image as DicomImage3D;
                // Entering Image3D first sets the plane, then brings the points to
                // doLabelScaleOutput unless they are already there, and finally maps them from the
                // screen onto the plane.
                if (newScaleMode == ScaleMode.Image3D && this.ScaleMode != ScaleMode.doLabelScaleImage)
                {
                    this.Plane = state.Image2.ImagePlane(1).Value;
                    if (this.ScaleMode != ScaleMode.doLabelScaleOutput)
                    {
                        this.ApplyScale(new DicomImage(), ScaleMode.doLabelScaleOutput, state.Bounds.Bounds, sourceMatrices, targetMatrices);
                    }
                    this.TransformGeometry(new Func<PointF, PointF>(state.ScreenToPlane));
                }
                else
                {
                    // Leaving Image3D is allowed only when the label is in Image3D and the target
                    // is not doLabelScaleImage; any other case throws error 562.
                    if (newScaleMode == ScaleMode.doLabelScaleImage || this.ScaleMode != ScaleMode.Image3D)
                    {
                        throw new DicomException(562);
                    }
                    this.Plane = state.Image2.ImagePlane(1).Value;
                    // The points come back to output coordinates first, and the recursive call
                    // then carries them on from output to the requested mode.
                    this.TransformGeometry(new Func<PointF, PointF>(state.PlaneToScreen));
                    if (newScaleMode != ScaleMode.doLabelScaleOutput)
                    {
                        this.ApplyScale(new DicomImage(), newScaleMode, state.Bounds.Bounds, sourceMatrices, targetMatrices);
                    }
                }
            }
            else
            {
                MatrixMapper mapper = new MatrixMapper();
                if (newScaleMode == ScaleMode.Image3D)
                {
                    newScaleMode = ScaleMode.doLabelScaleImage;
                }
                // The cloned matrix is the current mode's matrix followed by the inverse of the
                // new mode's matrix. The clone keeps Multiply from changing the shared array. With
                // scales 2 and 4, a point (10,10) goes to (20,20) and then to (5,5).
                mapper.Transform2 = sourceMatrices[(int)this.ScaleMode].Clone();
                Matrix targetMatrix = targetMatrices[(int)newScaleMode];
                mapper.Transform2.Multiply(MatrixExtensions.GetInverse(targetMatrix), MatrixOrder.Append);
                this.TransformGeometry(new Func<PointF, PointF>(mapper.MapPoint));
            }
            // The field is written directly after the points have moved, and Update then refreshes
            // the label.
            m_ScaleMode = newScaleMode;
            this.Update();
        }

        private Rectangle GetAreaInViewer(DicomViewer viewer, int index)
        {
            // In image modes the bounds of Area and Points are returned as they are.
            Rectangle rectangle = Rectangle.Truncate(this.GetBounds(this.Area, this.Points));
            if (this.ScaleMode == ScaleMode.doLabelScaleImage || this.ScaleMode == ScaleMode.Image3D)
            {
                return rectangle;
            }
            if (viewer == null)
            {
                throw new DicomException((DicomErrorSource)null, 479);
            }
            // Other modes need a viewer; without one, error 479 is thrown. The result maps only
            // Area through the inverse of the viewer matrix and drops the bounds computed above.
            rectangle = Rectangle.Truncate(MatrixExtensions.TransformRectangleF(MatrixExtensions.GetInverse(viewer.Matrix(index)), this.Area, true));
            return rectangle;
        }

        private SizeF GetSpacing(DicomImage image, DicomViewer viewer, int index)
        {
            // Image3D uses a fixed unit spacing of (1,1).
            if (this.ScaleMode == ScaleMode.Image3D)
            {
                return new SizeF(1f, 1f);
            }
            Rectangle rectangle = this.GetAreaInViewer(viewer, index);
            SizeF result;
            if (viewer != null)
            {
                // With a viewer, the spacing is worked out in viewer terms and then scaled by the
                // image matrix for the current mode.
                result = GetSpacingForImage(viewer, image, rectangle);
                result = MatrixExtensions.GetAbsoluteSize(image.a(viewer.b(index, image), image.Matrix(viewer))[(int)this.ScaleMode], result);
            }
            else
            {
                // This path has no viewer, which GetAreaInViewer allows only in the image modes.
                result = image.SpacingInViewer(rectangle, viewer);
            }
            return result;
        }

        internal static SizeF GetSpacingForImage(DicomViewer viewer, DicomImage image, Rectangle area)
        {
            // With a viewer, the spacing is then scaled by the inverse of the image's viewer
            // matrix.
            SizeF result = image.SpacingInViewer(area, viewer);
            if (viewer != null)
            {
                result = MatrixExtensions.GetAbsoluteSize(MatrixExtensions.GetInverse(image.Matrix(viewer)), result);
            }
            return result;
        }

        public float ROILength(DicomImage Image)
        {
            // Measures the length against the image alone, with no viewer and index 0.
            return this.MeasureLength(Image, (DicomViewer)null, 0);
        }

        public float ROILength(DicomViewer Viewer, int Index)
        {
            return this.MeasureLength(Viewer.Images[Index], Viewer, Index);
        }
    }
}
