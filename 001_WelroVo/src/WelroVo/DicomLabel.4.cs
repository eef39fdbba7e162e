/*
 * Builds GraphicsPath outlines for a label from its LabelType, works out arrow-head geometry,
 * moves a label between scale modes by composing scaling matrices, and gathers ROI pixel values,
 * spacing and lengths. The Rescale overloads collect scaling arrays from a viewer or image and
 * pass them to ApplyScale. ApplyScale either turns a line into two 3D points on a DicomImage3D, or
 * maps Area and Points with one matrix. In both cases it then records the new ScaleMode, which
 * later calls use as their source mode. ROIValues works only when the label is in
 * doLabelScaleImage mode, and other modes need a viewer to find cell bounds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using WelroVo.Enums;

using System.Linq;
using System.Windows.Media.Media3D;



namespace WelroVo
{
	#region Label
	public partial class DicomLabel
	{
		#region Poperties /members
		/// <summary>
		/// Used in GetArrowSize as the upper bound on a quarter of the arrow length.
		/// </summary>
		public int MinArrowSize
		{
			get { return m_MinArrowSize; }
			set { m_MinArrowSize = value; }
		}
		#endregion

		#region Special Things of interest
		#region ROILength
		/// <summary>
		/// Takes its rectangle from Area. Only non-linear shapes are normalized, because for lines
		/// and arrows the direction from Left/Top to Right/Bottom holds the two endpoints.
		/// </summary>
		internal GraphicsPath BuildPath(DicomImage Image, Matrix PreScaling, Matrix PostScaling, Size ImageSize)
		{
			GraphicsPath returnPath = new GraphicsPath();
            RectangleF area = this.Area;
            PointF location = new PointF(area.Left, area.Top);
            area = this.Area;
            SizeF size = new SizeF(area.Width, area.Height);
            RectangleF image_rectangle = new RectangleF(location.X, location.Y, size.Width, size.Height);

			DicomUtilities.Center(image_rectangle);
			this.IsBoundedShape();
			if (!this.IsLinearShape())
			{
				image_rectangle = DicomUtilities.Normalize(image_rectangle);
			}

			switch (LabelType)
			{
				case LabelType.Rectangle:
                        returnPath.AddRectangle(image_rectangle);

						break;
				case LabelType.PolyLine:
				case LabelType.Polygon:
					{
						if (this.Points == null || this.Points.Length == 0)
						{
							break;
						}
						PointF[] linePoints = this.Points;
						// A polygon whose last point repeats its first drops that point, so the
						// closed curve or closed figure gets no duplicate vertex.
						if (LabelType == LabelType.Polygon && this.Points.Length > 1 && this.Points[0] == this.Points[this.Points.Length - 1])
						{
							linePoints = new PointF[this.Points.Length - 1];
							Array.Copy(this.Points, linePoints, this.Points.Length - 1);
						}
						if (isInterpolated)
						{
							if (LabelType == LabelType.Polygon)
							{
								// The tension of 0.25 keeps the smoothed curve close to the
								// straight segments between points.
								returnPath.AddClosedCurve(linePoints, 0.25f);
							}
							else
							{
								returnPath.AddCurve(linePoints, 0.25f);
							}
						}
						else
						{
							returnPath.AddLines(linePoints);
							if (LabelType == LabelType.Polygon)
							{
								returnPath.CloseFigure();
							}
						}
					}
					break;

				case LabelType.Bitmap:
					{
						// The matrix is cloned before Invert, because Invert changes the matrix in
						// place. Inverse pre-scaling followed by post-scaling maps a one-unit
						// pixel square into the output space.
						Matrix invertedPre = MatrixExtensions.CloneMatrix(PreScaling, true);
						invertedPre.Invert();
						invertedPre.Multiply(PostScaling);
						// Each bitmap point becomes its own closed rectangle of that transformed
						// unit size.
						foreach (PointF p in Points)
						{
							PointF point = p;
							SizeF size2 = MatrixExtensions.TransformSize(invertedPre, new SizeF(1, 1));
							returnPath.AddRectangle(DicomUtilities.CreateRectangle(point, size2));
							returnPath.CloseFigure();
						}
					}
					break;
				case LabelType.Line:
                    returnPath.AddLine(image_rectangle.Left, image_rectangle.Top, image_rectangle.Right, image_rectangle.Bottom);
					break;
				case LabelType.Ellipse:
                    returnPath.AddEllipse(image_rectangle);
					break;
				case LabelType.Arrow:
                    PointF[] points = this.CreateArrowHeadPoints(image_rectangle, PreScaling);
					// CreateArrowHeadPoints returns an empty array for a zero-length area, so only
					// a complete five-point arrow is added.
					if (points.Length == 5)
					{
						returnPath.AddLines(points);
					}
					break;
				case LabelType.Formatted:
				case LabelType.Special:
				case LabelType.Text:
					// The text goes into the area shrunk by Margin on every side, and the font
					// size is passed as the em size.
					string s = this.GetDisplayText(Image, PostScaling, ImageSize);
					var textArea = image_rectangle;
					DicomUtilities.Inflate(ref textArea, (float)(-Margin), (float)(-Margin));
					returnPath.AddString(s,
											Font.FontFamily, (int)Font.Style, Font.Size,
											Rectangle.Round(textArea),
											StringFormat);
					break;
				case LabelType.Ruler:
				case LabelType.ReferenceLine:
				{
						PointF[] points3;
						// Ruler writes its polyline into points3, and null means there is nothing
						// to draw.
						this.Ruler( image_rectangle, 
									out points3, 
									Image, 
									PreScaling, PostScaling, 
									false, ImageSize, 
									1F);
						if (points3 != null)
						{
							returnPath.AddLines(points3);
						}
				}
					break;
				default:
					break;
			}
			return returnPath;
		}
		#endregion
		#region ArrowPoints
		/// <summary>
		/// Point order is tail (bottom-right), tip (top-left), barb, barb, tip, so AddLines draws
		/// the shaft and a closed head. Each barb is the tip minus the tail-to-tip direction
		/// rotated by ±0.5 rad and scaled to ArrowSize. For a tip at (0,0), a tail at (100,0) and
		/// size s, the barbs sit near (0.878s, ±0.479s).
		/// </summary>
		private PointF[] CreateArrowHeadPoints(RectangleF Area, Matrix PreScaling)
		{
			PointF[] points;
			points = new PointF[5];
			points[0] = new PointF(Area.Right, Area.Bottom);
			points[1] = DicomUtilities.TopLeftF(Area);
			double Angle = 0.5; // Radian
			float ax, ay, bx, by;
			ax = Area.Left;
			ay = Area.Top;
			bx = Area.Right;
			by = Area.Bottom;

			double norm = Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by)); // Norm(A-B)
			
			// The norm is the divisor below, so a degenerate area returns no points instead of
			// dividing by zero.
			if (norm == 0)
			{
				return new PointF[0];
			}
			
			double ArrowSize = GetArrowSize(Area, PreScaling);


            float x = (float)(Area.Left - ((ax - bx) * Math.Cos(Angle) - (ay - by) * Math.Sin(Angle)) * ArrowSize / norm);
            float y = (float)(Area.Top  - ((ay - by) * Math.Cos(Angle) + (ax - bx) * Math.Sin(Angle)) * ArrowSize / norm);
			points[2] = new PointF(x, y);
			
			x = (float)(Area.Left -((ax - bx) * Math.Cos(-Angle) - (ay - by) * Math.Sin(-Angle)) * ArrowSize / norm);
			y = (float)(Area.Top  -((ay - by) * Math.Cos(-Angle) + (ax - bx) * Math.Sin(-Angle)) * ArrowSize / norm);
			points[3] = new PointF(x, y);
			points[4] = points[1];
			return points;
		}

		private double GetArrowSize(RectangleF Area, Matrix PreScaling)
		{
			float ax, ay, bx, by;
			ax = Area.Left;
			ay = Area.Top;
			bx = Area.Right;
			by = Area.Bottom;

			double length = Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));
			// Size is max(4 × pen width, min(MinArrowSize, length/4)) divided by the zoom. For pen
			// width 2, MinArrowSize 20, length 100 and zoom 2, this gives max(8, min(20, 25)) / 2
			// = 10.
			return Math.Max(DicomUtilities.PenWidth(Pen) * 4d, Math.Min((double)MinArrowSize, length / 4d)) / DicomGlobal.Zoom(PreScaling);
		}

		#endregion
		#region AddPoint
		/// <summary>
		/// A null Points is treated as empty. Each call allocates a new array one longer and copies
		/// the old points into it.
		/// </summary>
		public void AddPoint(float X, float Y)
		{
			PointF[] points;
			if (Points == null)
			{
				Points = new PointF[0];
			}

			points = new PointF[Points.Length + 1];
			Points.CopyTo(points, 0);
			points[points.Length - 1] = new PointF(X, Y);
			Points = points;
		}
		#endregion
		#endregion

		#region Transformations
		#region Rescale
		/// <summary>
		/// Passes true when the image's Labels does not contain this label, which selects the
		/// viewer's screen scaling as post-scaling.
		/// </summary>
		public void Rescale(DicomViewer Viewer, int Index, ScaleMode NewScaleMode)
		{
			Rescale(Viewer, Index, !Viewer.Images[Index].Labels.Contains(this), NewScaleMode);
		}

        /// <summary>
        /// Without a viewer, the same scaling array built for a rectangle at the origin serves as
        /// both pre- and post-scaling.
        /// </summary>
        public void Rescale(DicomImage Image, Size Size, ScaleMode NewScaleMode)
        {
            Rectangle imageRectangle = new Rectangle(Point.Empty, Size);
            Matrix[] currentScalings = Image.CurrentScalings(imageRectangle, Image.Matrix(Size), Point.Empty);

            this.ApplyScale(Image, NewScaleMode, imageRectangle, currentScalings, currentScalings);
        }

		public void Rescale(DicomViewer Viewer, int Index, bool IsInViewer, ScaleMode NewScaleMode)
		{
			Matrix[] matrixArray;
			DicomImage image = Viewer.Images[Index];
			Rectangle cellArea = Viewer.CellArea(Index);
			Matrix[] current = image.CurrentScalings(cellArea, Viewer.Matrix(Index), Viewer.ScreenOffset);
			if (IsInViewer)
			{
				matrixArray = Viewer.ScreenScaling();
			}
			else
			{
				matrixArray = current;
			}
			this.ApplyScale(image, NewScaleMode, cellArea, matrixArray, current);
		}

		/// <summary>
		/// Post-scaling is indexed by the current ScaleMode and pre-scaling by the new mode.
		/// Appending the inverse of the new mode's matrix maps label coordinates from the old mode
		/// into the new one.
		/// </summary>
		private void ApplyScale(DicomImage Image, ScaleMode NewScaleMode, Rectangle Area, Matrix[] CurrentPostScaling, Matrix[] CurrentPreScaling)
		{
            if (Image is DicomImage3D)
			{
				// 3D images accept only lines converted to Image3D mode, and anything else throws
				// error 999.
				if (LabelType != LabelType.Line || NewScaleMode != ScaleMode.Image3D)
				{
					throw new DicomException(999, "Only Lines with target mode Image3D supported for 3D images");
				}
				DicomImage3D image3D = Image as DicomImage3D;
				// Area is shifted by the cell's location so its corners are relative to the cell
				// before they become global 3D positions. The two points are appended to Points3D.
				m_Area.Location = PointF.Subtract(this.Area.Location, (Size)Area.Location);
                Point3D p1 = image3D.CalculatePixelPositionGlobal(this.Area.Location, Area.Size);
                Point3D p2 = image3D.CalculatePixelPositionGlobal(this.Area.Location + this.Area.Size, Area.Size);

                Points3D.Add(p1);
                Points3D.Add(p2);
            }
			else
			{
				Matrix matrix = CurrentPostScaling[(int)ScaleMode];
                Matrix matrix2 = CurrentPreScaling[(int)NewScaleMode];
				matrix.Multiply(MatrixExtensions.InvertedCopy(matrix2), MatrixOrder.Append);
				Transform(matrix);
				// Annotated labels have Area normalized again after the transform.
				if (this.IsAnnotated())
				{
					this.Area = DicomUtilities.Normalize(this.Area);
				}
			}
			ScaleMode = NewScaleMode;
		}
		#endregion
		#region Transform
		/// <summary>
		/// Area is replaced with its transformed rectangle, while Points are transformed in place
		/// in the existing array.
		/// </summary>
		public void Transform(Matrix Matrix)
        {
            this.Area = MatrixExtensions.TransformRectangleFInternal(Matrix, this.Area, false);
			if (Points != null)
			{
                Matrix.TransformPoints(Points);
			}
		}
		#endregion
		#endregion

		#region ROI
		#region Values
		/// <summary>
		/// CollectPixels fills a value buffer and reports how many entries are valid, and the array
		/// is trimmed to that count.
		/// </summary>
		public double[] ROIValues(DicomImage Image, bool Scale)
		{
			int ilenght;
			double[] values;
			PointF[] temp;

			this.ValidateScaleMode();

			this.CollectPixels(out values, out ilenght, true, Scale, out temp, false, Image);

			Array.Resize(ref values, ilenght);
			return values;
		}
		private void ValidateScaleMode()
		{
			if (m_ScaleMode != WelroVo.Enums.ScaleMode.doLabelScaleImage)
			{
				throw new DicomException((DicomCodec)null, 479);
			}
		}
		#endregion
		#region Length
		#region ROILength
		/// <summary>
		/// In doLabelScaleImage mode Area is already in image coordinates. Other modes need the
		/// viewer's inverted matrix to map Area back, and without a viewer they throw error 479.
		/// </summary>
		private Rectangle GetCellBounds(DicomViewer Viewer, int Index)
		{
			Rectangle result = Rectangle.Truncate(Area);
			if (ScaleMode == ScaleMode.doLabelScaleImage)
			{
				return result;
			}
			if (Viewer == null)
			{
				throw new DicomException((DicomCodec)null, 479);
			}
			result = Rectangle.Truncate(MatrixExtensions.TransformRectangleF(
					MatrixExtensions.InvertedCopy(Viewer.Matrix(Index)),
					Area)
				);
			return result;
		}

		/// <summary>
		/// A null viewer reaches the direct image spacing only in doLabelScaleImage mode, since
		/// GetCellBounds throws otherwise. With a viewer, spacing is converted through the viewer
		/// and then through the current mode's scaling matrix.
		/// </summary>
		private SizeF GetSpacing(DicomImage Image, DicomViewer Viewer, int Index)
		{
			SizeF result;
			Rectangle cellBounds = GetCellBounds(Viewer, Index);
			if (Viewer == null)
			{
				result = Image.SpacingInViewer(
						cellBounds,
						Viewer
					);
				return result;
			}
			result = GetSpacingInViewer(
					Viewer,
					Image,
					cellBounds
				);
			result = MatrixExtensions.TransformAbsoluteSize(
					Image.CurrentScalings(Viewer.CellArea(Index, Image), Image.Matrix(Viewer), Viewer.ScreenOffset)[(int)ScaleMode],
					result
				);
			return result;
		}

		/// <summary>
		/// Spacing from the image is mapped through the inverse of the image's viewer matrix, and
		/// it is returned unchanged when there is no viewer.
		/// </summary>
		internal static SizeF GetSpacingInViewer(DicomViewer Viewer, DicomImage Image, Rectangle Area)
		{
			SizeF returnValue = Image.SpacingInViewer(Area, Viewer);
			if (Viewer == null)
			{
				return returnValue;
			}
			returnValue = MatrixExtensions.TransformAbsoluteSize(
					MatrixExtensions.InvertedCopy(Image.Matrix(Viewer)),
					returnValue
				);
			return returnValue;
		}
		/// <summary>
		/// Measures with no viewer and index 0, so it depends on image-space coordinates.
		/// </summary>
		public float ROILength(DicomImage Image)
		{
			return MeasureLength(Image, null, 0);
		}
		public float ROILength(DicomViewer Viewer, int Index)
		{
			return MeasureLength(Viewer.Images[Index], Viewer, Index);
		}
		#endregion
		#endregion
		#endregion

	}
	#endregion
}
