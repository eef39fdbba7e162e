using WelroVo.Enums;
using System;
using System.Drawing;
using System.Linq;
using System.Drawing.Drawing2D;


namespace WelroVo
{
    /// <summary>
    /// Represents a graphical element added to a DICOM image or overlay.
    /// </summary>
    public partial class DicomLabel
    {
        /// <summary>
        /// This function returns the bounds used for the label, which cover an effectively unlimited area.
        /// </summary>
        /// <param name="surface"> Parameter that represents the render surface. </param>
        /// <param name="Image"> Parameter that represents the display image.</param>
        /// <param name="matrix"> Parameter that represents the transformation matrix.</param>
        /// <returns>the bounds used for the label.</returns>
        private static System.Drawing.RectangleF ComputeBounds(RenderSurface surface, DicomImage Image, System.Drawing.Drawing2D.Matrix matrix)
        {
            // Bounds of ±1,000,000 units on each axis make every label count as being on screen,
            // whatever the surface, image or matrix.
            return new System.Drawing.RectangleF(-1000000, -1000000, 2000000, 2000000);
        }

        /// <summary>
        /// This function converts the given point on the view plane to image coordinates.
        /// </summary>
        /// <param name="gpsPoint">Specifies the point on the view plane.</param>
        /// <param name="imageSize">Specifies the size of the display image.</param>
        /// <param name="Image">Specifies the DICOM image.</param>
        /// <param name="viewPlane">Specifies the view plane.</param>
        /// <returns> Returns the point in image coordinates.</returns>
        private System.Drawing.PointF ProjectToImage(System.Drawing.PointF gpsPoint, System.Drawing.Size imageSize, DicomImage Image, Plane3D viewPlane)
        {
            // The 2D view-plane point is lifted into 3D space first, then projected into the
            // image's pixel coordinates.
            System.Windows.Media.Media3D.Point3D pointfrom3d = viewPlane.To3D(gpsPoint);

            return Image.WorldToImage(pointfrom3d, imageSize, 0);
        }

        /// <summary>
        /// This function evaluates the proper value of the rotation mode;
        /// </summary>
        /// <returns> Returns the proper value of the rotation mode </returns>
        private RotationMode ResolveRotationMode()
        {
            // Default resolves to NoRotate for text labels, so text stays upright, and to
            // WithImage for every other label.
            if (this.RotationMode == WelroVo.Enums.RotationMode.Default)
            {
                if (this.IsTextLabel())
                {
                    return WelroVo.Enums.RotationMode.NoRotate;
                }

                return WelroVo.Enums.RotationMode.WithImage;
            }

            return this.RotationMode;
        }

        /// <summary>
        /// This function returns if the label is visible within the given rectangle.
        /// </summary>
        /// <param name="Bounds">Specifies the rectangle to check the intersection with.</param>
        /// <param name="area">Specifies the bounding rectangle of the label.</param>
        /// <returns> Returns true if the label is not a shutter or if it intersects the given rectangle. </returns>
        private bool IsVisible(Rectangle Bounds, System.Drawing.RectangleF area)
        {
            if (m_shutter == false)
            {
                return true;
            }

            // Shutter areas may have negative width or height, so they are normalized before the
            // intersection test.
            System.Drawing.RectangleF rectangle = DicomUtilities.Normalize(area);
            return rectangle.IntersectsWith(Bounds);
        }

        /// <summary>
        /// This function builds the drawing path of the label.
        /// </summary>
        /// <param name="surface">Specifies the render surface.</param>
        /// <param name="image">Specifies the displayed image.</param>
        /// <param name="checkPoint_Matrix">Specifies the transformation matrix of the displayed image.</param>
        /// <param name="all_matrix">Specifies the overall transformation matrix.</param>
        /// <param name="size">Specifies the display size.</param>
        /// <param name="labelArea">Specifies the bounding rectangle of the label.</param>
        /// <param name="label_points">Specifies the points of the label.</param>
        /// <returns> Returns the canvas holding the path of the label.</returns>
        internal IGraphicsCanvas CreatePath(RenderSurface surface, DicomImage image, Matrix checkPoint_Matrix, Matrix all_matrix, Size size, RectangleF labelArea, PointF[] label_points)
        {
            IGraphicsCanvas label = surface.CreateCanvas();

            PointF img_labelSizingPoint = new PointF(labelArea.Left, labelArea.Top);
            SizeF img_labelSize = new SizeF(labelArea.Width, labelArea.Height);
            RectangleF label_rect_info = new RectangleF(img_labelSizingPoint.X, img_labelSizingPoint.Y, img_labelSize.Width, img_labelSize.Height);
            DicomUtilities.GetCenter(label_rect_info);

            // Line-like labels keep their signed size because their start is Location and their
            // end is the bottom-right corner. Normalizing would swap the ends.
            if (!this.IsLinear())
            {
                label_rect_info = DicomUtilities.Normalize(label_rect_info);
            }

            switch (this.LabelType)
            {
                case LabelType.Ellipse:
                    label.DrawRectangle(label_rect_info);
                    break;
                case LabelType.Rectangle:
                case LabelType.Image:
                    label.AddRectangle(label_rect_info);
                    break;
                case LabelType.Line:
                    label.DrawPolyline(new PointF[] { label_rect_info.Location, DicomUtilities.GetBottomRightF(label_rect_info) }, false);
                    break;
                case LabelType.PolyLine:
                case LabelType.Polygon:
                    // An empty point list returns the canvas at once, without the Flush below.
                    if (label_points == null || label_points.Length == 0)
                    {
                        return label;
                    }
                    this.AppendPoints(label, label_points);
                    break;
                case LabelType.Bitmap:
                    // The inverse is taken on the result of CloneMatrix rather than on
                    // checkPoint_Matrix itself. Combined with all_matrix, it gives the drawn size
                    // of one pixel for each bitmap point's rectangle.
                    Matrix pixelMatrix = MatrixExtensions.CloneMatrix(checkPoint_Matrix, true);
                    pixelMatrix.Invert();
                    pixelMatrix.Multiply(all_matrix);
                    PointF[] bitmapPoints = Points;
                    for (int i = 0; i < bitmapPoints.Length; ++i)
                    {
                        PointF point = bitmapPoints[i];
                        SizeF rectSize = MatrixExtensions.TransformSize(pixelMatrix, new SizeF(1f, 1f));
                        label.AddRectangle(new RectangleF(point, rectSize));
                    }
                    break;
                case LabelType.Arc:
                    // An arc needs its start and end points. With fewer than two, nothing is
                    // drawn.
                    if (label_points != null && label_points.Length >= 2)
                    {
                        PointF center = DicomUtilities.GetCenter(label_rect_info);
                        float angle_10 = (float)Math.Atan2(label_points[0].Y - center.Y, label_points[0].X - center.X);
                        float angle_11 = (float)Math.Atan2(label_points[1].Y - center.Y, label_points[1].X - center.X);
                        // Adding 10π (31.4159…) before the modulo keeps the dividend positive,
                        // because C# % keeps the sign of the dividend. The sweep then lands in [0,
                        // 2π). For example, a start of 3.0 and an end of -3.0 give (-6.0 + 31.416)
                        // % 6.283 ≈ 0.283, a short forward sweep instead of a negative one.
                        angle_11 = (float)((angle_11 - angle_10 + 31.41592653589793) % 6.283185307179586);
                        label.DrawRoundedRect(label_rect_info, angle_10, angle_11);
                    }
                    break;
                case LabelType.Arrow:
                    PointF[] arrowPoints = this.CreateArrowPoints(label_rect_info, checkPoint_Matrix);
                    if (arrowPoints.Length > 1)
                    {
                        label.DrawPolyline(arrowPoints, false);
                    }
                    break;
                case LabelType.Ruler:
                case LabelType.ReferenceLine:
                    PointF[] linePoints;
                    this.BuildGraphicPoints(label_rect_info, out linePoints, image, checkPoint_Matrix, all_matrix, size, Points, 1F);
                    if (linePoints != null)
                    {
                        label.DrawPolyline(linePoints, false);
                    }
                    break;
            }
            label.Flush();
            return label;
        }

        /// <summary>
        /// This function adds the given set of points to the canvas as a polyline or polygon.
        /// </summary>
        /// <param name="label">Specifies the canvas.</param>
        /// <param name="label_points">Specifies the points to add.</param>
        private void AppendPoints(IGraphicsCanvas label, PointF[] label_points)
        {
            // A polygon whose last point repeats its first drops that duplicate, since the closed
            // drawing supplies the final edge itself.
            if (LabelType == WelroVo.Enums.LabelType.Polygon && label_points.Length > 1 &&
                label_points[0] == label_points[label_points.Length - 1])
            {
                Array.Resize(ref label_points, label_points.Length - 1);
            }

            // Interpolated labels are drawn as curves with a tension of 0.25. The others are drawn
            // as straight segments, closed only for polygons.
            if (!isInterpolated)
            {
                label.DrawPolyline(label_points, LabelType == WelroVo.Enums.LabelType.Polygon);
                return;
            }

            if (LabelType != WelroVo.Enums.LabelType.Polygon)
            {
                label.DrawPolygon(label_points, 0.25f);
            }
            else
            {
                label.FillPolygon(label_points, 0.25f);
            }
        }

        /// <summary>
        /// This function returns a list of points that represents the arrow depiction.
        /// </summary>
        /// <param name="rect">Specifies the bounding rectangle of the label.</param>
        /// <param name="matrix">Specifies the transformation matrix of the displayed image.</param>
        /// <returns> Returns a set of points that represents the arrow depiction. </returns>
        private System.Drawing.PointF[] CreateArrowPoints(System.Drawing.RectangleF rect, System.Drawing.Drawing2D.Matrix matrix)
        {
            System.Drawing.PointF[] pointFS = new System.Drawing.PointF[6]
            {
				new PointF(rect.Right, rect.Bottom), 
                new PointF(), 
                new PointF(), 
                new PointF(), 
                new PointF(), 
                new PointF()
            };

            float x_1 = rect.Left;
            float y_1 = rect.Top;
            float x_2 = rect.Right;
            float y_2 = rect.Bottom;
            float angle = 0.5f;

            float d = (float)Math.Sqrt(((x_1 - x_2) * (x_1 - x_2)) + ((y_1 - y_2) * (y_1 - y_2)));

            // A zero-length arrow has no direction. It returns an empty array, and the caller
            // draws nothing for it.
            if (d == 0)
            {
                return new System.Drawing.PointF[] { };
            }

            float labelResolution = (float)this.GetArrowHeadSize(rect, matrix);
            // The arrow tip sits at the rect's Left/Top corner, and the tail at Right/Bottom. The
            // head length is scaled along the shaft by labelResolution / d.
            pointFS[1] = new System.Drawing.PointF((x_1 - ((x_1 - x_2) * labelResolution / d)), (y_1 - ((y_1 - y_2) * labelResolution / d)));
            // The head wings are the shaft direction rotated by ±0.5 rad (about 28.6°) and cut to
            // the head length.
            float x = (float)(rect.Left - (((x_1 - x_2) * Math.Cos(angle)) - ((y_1 - y_2) * Math.Sin(angle))) * labelResolution / d);
            float y = (float)(rect.Top - (((y_1 - y_2) * Math.Cos(angle)) + ((x_1 - x_2) * Math.Sin(angle))) * labelResolution / d);
            pointFS[2] = new System.Drawing.PointF(x, y);
            pointFS[3] = new System.Drawing.PointF(x_1, y_1);
            x = (float)(rect.Left - (((x_1 - x_2) * Math.Cos(-angle)) - ((y_1 - y_2) * Math.Sin(-angle))) * labelResolution / d);
            y = (float)(rect.Top - (((y_1 - y_2) * Math.Cos(-angle)) + ((x_1 - x_2) * Math.Sin(-angle))) * labelResolution / d);
            pointFS[4] = new System.Drawing.PointF(x, y);
            // The shaft base is set to the midpoint between the wings. The last point repeats it,
            // so the single polyline runs tail, base, wing, tip, other wing, base.
            pointFS[1] = new System.Drawing.PointF((pointFS[2].X + pointFS[4].X) / 2, (pointFS[2].Y + pointFS[4].Y) / 2);
            pointFS[5] = pointFS[1];


            return pointFS;
        }

        /// <summary>
        /// This function returns the size of the arrow head.
        /// </summary>
        /// <param name="rect"> Specifies the bounding rectangle of the label.</param>
        /// <param name="matrix">Specifies the transformation matrix of the displayed image.</param>
        /// <returns> Returns the size of the arrow head.</returns>
        private double GetArrowHeadSize(System.Drawing.RectangleF rect, System.Drawing.Drawing2D.Matrix matrix)
        {
            float x_1 = rect.Left;
            float y_1 = rect.Top;
            float x_2 = rect.Right;
            float y_2 = rect.Bottom;

            double d = Math.Sqrt(((x_1 - x_2) * (x_1 - x_2)) + ((y_1 - y_2) * (y_1 - y_2)));
            // The head is at least four pen widths. Otherwise it is a quarter of the shaft length,
            // capped at MinArrowSize. For example, a pen width of 1, a length of 40 and a
            // MinArrowSize of 20 give max(4, min(20, 10)) = 10.
            return Math.Max(VectorConverter.GetPenWidth(Pen) * 4d, Math.Min((double)MinArrowSize, d / 4));
        }

        /// <summary>
        /// This function adds the given X,Y point to the current points of the label.
        /// </summary>
        /// <param name="X">Specifies the X coordinates of the point to add. </param>
        /// <param name="Y">Specifies the Y coordinates of the point to add. </param>
        public void AddPoint(float X, float Y)
        {
            AddPoint(new System.Drawing.PointF(X, Y));
        }
        /// <summary>
        /// This function adds the given point to the current points of the label.
        /// </summary>
        /// <param name="point">Specifies the point to add.</param>
        public void AddPoint(System.Drawing.PointF point)
        {
            System.Drawing.PointF[] newPoints;
            // A null point list is treated as empty. Each added point copies the whole array, so
            // adding n points one at a time costs O(n²).
            if (Points == null)
            {
                Points = new PointF[0];
            }
            newPoints = new PointF[Points.Length + 1];
            Points.CopyTo(newPoints, 0);
            newPoints[newPoints.Length - 1] = point;
            Points = newPoints;
        }

        /// <summary>
        /// This function returns the cosine of the given angle in degrees.
        /// </summary>
        /// <param name="degrees"> Specifies the angle in degrees. </param>
        /// <returns> Returns the cosine of the given angle. </returns>
        private static float CosDegrees(float degrees)
        {
            return (float)Math.Cos(DicomUtilities.DegreesToRadians(degrees));
        }

        /// <summary>
        /// This function returns the sine of the given angle in degrees.
        /// </summary>
        /// <param name="degrees"> Specifies the angle in degrees. </param>
        /// <returns> Returns the sine of the given angle. </returns>
        private static float SinDegrees(float degrees)
        {
            return (float)Math.Sin(DicomUtilities.DegreesToRadians(degrees));
        }

        /// <summary>
        ///  This function moves the label relative to the given alignment point by the given offset.
        /// </summary>
        /// <param name="Where">Specifies the alignment point of the label to adjust against.</param>
        /// <param name="Offset">Specifies the label offset from the pivoting point.</param>
        /// <param name="Viewer">Specifies the viewer that'll hold the label to adjust.</param>
        /// <param name="Index">Specifies the index of the included image to show the label on.</param>
        public void Adjust(System.Drawing.ContentAlignment Where, System.Drawing.SizeF Offset, DicomViewer Viewer, int Index)
        {
            WelroVo.Enums.ScaleMode ScaleMode_save = ScaleMode;
            System.Drawing.Drawing2D.Matrix matrix;
            System.Drawing.RectangleF area;
            System.Drawing.RectangleF rectangle;

            // Points are adjusted in label-output scale, and the caller's scale mode is put back
            // at the end.
            this.Rescale(Viewer, Index, WelroVo.Enums.ScaleMode.doLabelScaleOutput);

            matrix = new System.Drawing.Drawing2D.Matrix();
            if (this.UsesBoundingBoxArea())
            {
                area = this.GetBounds(Area, Points);
            }
            else
            {
                area = Area;
            }

            // A centred alignment needs no resizing, only a plain shift of the area and the points
            // by the offset.
            if (Where == System.Drawing.ContentAlignment.MiddleCenter)
            {
                matrix.Translate(Offset.Width, Offset.Height);
                m_Area.Offset(Offset.Width, Offset.Height);
            }
            else
            {
                System.Drawing.SizeF sizeF = DicomUtilities.GetAlignmentFactors(Where);
                // The offset is expressed in the label's rotated frame. The offset's own direction
                // is combined with the label angle so the shift follows the label's orientation.
                float angle = 90f - this.Angle + DicomUtilities.ToDegrees(Math.Atan2(Offset.Width, Offset.Height));
                float offsetX = DicomUtilities.GetDiagonal(Offset) * DicomLabel.CosDegrees(angle);
                float offsetY = DicomUtilities.GetDiagonal(Offset) * DicomLabel.SinDegrees(angle);
                rectangle = area;
                // The term (2 * factor - 1) turns a factor of 0, 0.5 or 1 into -1, 0 or 1. The
                // rectangle therefore grows toward the requested side and keeps its size along a
                // centred axis.
                rectangle.Width = rectangle.Width + (offsetX * ((2 * sizeF.Width) - 1));
                rectangle.Height = rectangle.Height + (offsetY * ((2 * sizeF.Height) - 1));
                // ContentAlignment values are powers of two from 1 to 1024, so 1 << (10 - log2)
                // picks the diagonally opposite alignment. TopLeft (1) becomes BottomRight (1024),
                // TopRight (4) becomes BottomLeft (256), and MiddleCenter (32) maps to itself. The
                // opposite point is the one held fixed while the rectangle grows.
                ContentAlignment where = (ContentAlignment)(1 << (10 - DicomUtilities.Log2Int((int)Where)));
                System.Drawing.PointF pointF1 = DicomUtilities.RotatePoint(DicomUtilities.GetAlignedPoint(area, where), DicomUtilities.GetCenter(area), -this.Angle);
                System.Drawing.PointF point = DicomUtilities.RotatePoint(DicomUtilities.GetAlignedPoint(rectangle, where), DicomUtilities.GetCenter(rectangle), -this.Angle);
                // Moves the grown rectangle so that its opposite alignment point, rotated with the
                // label, lands where the same point of the old area was.
                rectangle.Offset(System.Drawing.PointF.Subtract(pointF1, new System.Drawing.SizeF(point)));

                // A zero width or height would make the rectangle-to-parallelogram matrix below
                // singular, so both are kept at least 0.01.
                if (Math.Abs(rectangle.Width) < 0.01)
                {
                    rectangle.Width = 0.01F;
                }
                if (Math.Abs(rectangle.Height) < 0.01)
                {
                    rectangle.Height = 0.01F;
                }

                //Set matrix and Area
                matrix = new System.Drawing.Drawing2D.Matrix(area, new System.Drawing.PointF[] { rectangle.Location, new System.Drawing.PointF(rectangle.X + rectangle.Width, rectangle.Y), new System.Drawing.PointF(rectangle.X, rectangle.Y + rectangle.Height) });
                Area = rectangle;
            }

            if (this.m_Points != null)
            {
                matrix.TransformPoints(this.m_Points);
            }
            this.Rescale(Viewer, Index, ScaleMode_save);
        }

        /// <summary>
        /// This function transforms the properties of the label depending on the transformation matrix specified.
        /// </summary>
        /// <param name="Matrix">Specifies the transformation matrix.</param>
        public void Transform(System.Drawing.Drawing2D.Matrix Matrix)
        {
            // Wraps the matrix as a one-point function so that matrices and arbitrary point maps
            // share one transform path.
            ApplyTransform(p => {
                PointF[] result = new PointF[] { p };
                Matrix.TransformPoints(result);
                return result[0];
            });
        }

        /// <summary>
        /// This function calculates the area, points and angle of the label after applying the transformation function specified.
        /// </summary>
        /// <param name="p">Specifies the transformation function.</param>
        /// <param name="LabelArea_save">Receives the transformed area.</param>
        /// <param name="points">Receives the transformed points.</param>
        /// <param name="angle">Receives the transformed angle.</param>
        internal void ApplyTransformOut(System.Func<PointF, PointF> p, out RectangleF LabelArea_save , out PointF[] points,out float angle)
        {
            angle = this.Angle;
            // Rescalable labels have their bounds mapped by the transform. The transform's
            // rotation is taken off the angle, except for text labels that rotate with the image.
            if (this.CanRescale())
            {
                LabelArea_save = DicomUtilities.TransformBounds(Area, p);
                if (!this.IsTextLabel() || this.ResolveRotationMode() == WelroVo.Enums.RotationMode.NoRotate)
                {
                    angle = angle - DicomUtilities.GetTransformAngle(p);
                }
            }
            else
            {
                // Labels that cannot rescale map their edges instead of their bounds.
                LabelArea_save = DicomUtilities.TransformEdges(Area, p);
            }

            // A null point list stays null, not empty.
            if (Points != null)
            {
                points = new System.Drawing.PointF[Points.Count()];
                for (int hhk = 0; hhk < Points.Count(); ++hhk)
                {
                    points[hhk] = p(Points[hhk]);
                }
            }
            else
            {
                points = null;
            }
        }

        /// <summary>
        /// This function transforms the area, points and angle of the label using the transformation function specified.
        /// </summary>
        /// <param name="p">Specifies the transformation function.</param>
        internal void ApplyTransform(System.Func<PointF, PointF> p)
        {
            // The results are written straight into the fields, bypassing the Area, Points and
            // Angle property setters.
            this.ApplyTransformOut(p, out m_Area, out m_Points, out m_Angle);
        }

    }
}
