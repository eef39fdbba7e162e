/*
 * Clips a segment to a rectangle, maps direction codes to neighbour offsets, carries pens, brushes
 * and string format across serialization, and moves the label's points between scale modes. The
 * Rescale overloads build arrays of old and new transforms indexed by the integer value of a
 * ScaleMode and hand them to ApplyScale. ApplyScale converts every point and then stores the new
 * mode. SaveSerializationState fills the serializable holder fields before writing, and
 * RestoreSerializationState reads them back after reading, so the two must list the same members.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;
using WelroVo.Enums;
namespace WelroVo
{
	public partial class DicomLabel
	{
		private bool IsCellScale()
		{
			return ScaleMode == ScaleMode.doLabelScaleCell || ScaleMode == ScaleMode.doLabelScaleCell1000;
		}

		/// <summary>
		/// Cohen–Sutherland clipping. For example, start (-10,5) and end (10,5) against the area
		/// 0..20 gives a left outcode for the start; it is moved to (0,5), and the result is
		/// (0,5),(10,5). Coordinates are truncated toward zero by the int casts.
		/// </summary>
		private Point[] ClipLineToArea(PointF start, PointF end, RectangleF area)
		{
			float x1 = start.X;
			float y1 = start.Y;
			float x2 = end.X;
			float y2 = end.Y;
			EdgeFlags code1 = 0;
			EdgeFlags code2 = 0;
			float x = 0f;
			float y = 0f;
			bool accept = false;
			bool done = false;
			ComputeOutCode(x1, y1, ref code1, area);
			ComputeOutCode(x2, y2, ref code2, area);
			while (!done)
			{
				if (code1 == 0 && code2 == 0)
				{
					accept = true;
					done = true;
				}
				else if ((code1 & code2) != 0)
				{
					done = true;
				}
				else
				{
					// The divisions below cannot hit zero. The endpoint carries a flag the other
					// endpoint lacks, so they differ on that axis.
					EdgeFlags outside = code1 != 0 ? code1 : code2;
					if ((outside & EdgeFlags.FlagDelta) != 0)
					{
						x = x1 + (x2 - x1) * (area.Bottom - y1) / (y2 - y1);
						y = area.Bottom;
					}
					else if ((outside & EdgeFlags.FlagGamma) != 0)
					{
						x = x1 + (x2 - x1) * (area.Top - y1) / (y2 - y1);
						y = area.Top;
					}
					else if ((outside & EdgeFlags.FlagBeta) != 0)
					{
						y = y1 + (y2 - y1) * (area.Right - x1) / (x2 - x1);
						x = area.Right;
					}
					else if ((outside & EdgeFlags.FlagAlpha) != 0)
					{
						y = y1 + (y2 - y1) * (area.Left - x1) / (x2 - x1);
						x = area.Left;
					}
					// The intersection replaces whichever endpoint was outside and its outcode is
					// recomputed. The exact point lies on the edge, so the outcode changes each
					// time and the loop always ends.
					if (outside == code1)
					{
						x1 = x;
						y1 = y;
						ComputeOutCode(x1, y1, ref code1, area);
					}
					else
					{
						x2 = x;
						y2 = y;
						ComputeOutCode(x2, y2, ref code2, area);
					}
				}
			}
			// A rejected segment comes back as two equal points, at the first endpoint as it stood
			// when rejection happened.
			Point[] clipped = new Point[2];
			clipped[0] = new Point((int)x1, (int)y1);
			if (accept)
			{
				clipped[1] = new Point((int)x2, (int)y2);
			}
			else
			{
				clipped[1] = clipped[0];
			}
			return clipped;
		}

		/// <summary>
		/// The comparisons are strict, so a point lying on an edge counts as inside. At most one
		/// vertical flag and one horizontal flag are set.
		/// </summary>
		private void ComputeOutCode(float x, float y, ref EdgeFlags code, RectangleF area)
		{
			code = 0;
			if (y > area.Bottom)
			{
				code = EdgeFlags.FlagDelta;
			}
			else if (y < area.Top)
			{
				code = EdgeFlags.FlagGamma;
			}
			if (x > area.Right)
			{
				code = code | EdgeFlags.FlagBeta;
			}
			else if (x < area.Left)
			{
				code = code | EdgeFlags.FlagAlpha;
			}
		}

		/// <summary>
		/// Codes 0 to 7 run clockwise from the upper-left neighbour: 0 (-1,-1), 1 (0,-1), 2 (1,-1),
		/// 3 (1,0) and on to 7 (-1,0). Any other value leaves both offsets at 0.
		/// </summary>
		private void GetDirectionOffset(int direction, out int dx, out int dy)
		{
			dy = (dx = 0);
			switch (direction)
			{
			case 4:
				dx = 1;
				dy = 1;
				break;
			case 3:
				dx = 1;
				dy = 0;
				break;
			case 0:
				dx = -1;
				dy = -1;
				break;
			case 6:
				dx = -1;
				dy = 1;
				break;
			case 5:
				dx = 0;
				dy = 1;
				break;
			case 2:
				dx = 1;
				dy = -1;
				break;
			case 1:
				dx = 0;
				dy = -1;
				break;
			case 7:
				dx = -1;
				dy = 0;
				break;
			}
		}

		private void HandleImageChanged(object sender, DicomImage image)
		{
			Update();
		}

		/// <summary>
		/// Pen, brush and StringFormat objects are wrapped in holder objects here so they can be
		/// written.
		/// </summary>
		[OnSerializing]
		internal void SaveSerializationState(StreamingContext context)
		{
			m_Pen_s = new PenSerialization(Pen);
			m_SelectPen_s = new PenSerialization(SelectPen);
			m_Brush_s = new BrushSerialization(Brush);
			m_TextBrush_s = new BrushSerialization(TextBrush);
			m_StringFormat_s = new StringFormatSerialization(StringFormat);
		}

		/// <summary>
		/// Restores the drawing objects from the holders filled by SaveSerializationState.
		/// </summary>
		[OnDeserialized]
		private void RestoreSerializationState(StreamingContext context)
		{
			Pen = m_Pen_s.Pen;
			SelectPen = m_SelectPen_s.Pen;
			Brush = m_Brush_s.Brush;
			TextBrush = m_TextBrush_s.Brush;
			StringFormat = m_StringFormat_s.StringFormat;
		}

		/// <summary>
		/// A negative index uses the viewer-wide matrices; otherwise the transforms are built for
		/// that image's cell. The entry at the current ScaleMode's integer value is returned.
		/// </summary>
		public System.Drawing.Drawing2D.Matrix Matrix(DicomViewer viewer, int index)
		{
			System.Drawing.Drawing2D.Matrix[] transforms;
			if (index < 0)
			{
				transforms = viewer.GetImageMatrices();
			}
			else
			{
				DicomImage dicomImage = viewer.Images[index];
				System.Drawing.Drawing2D.Matrix imageMatrix = dicomImage.Matrix(viewer);
				Rectangle cellArea = viewer.GetCellRectangle(index, dicomImage);
				transforms = dicomImage.CreateTransforms(cellArea, imageMatrix);
			}
			return transforms[(int)ScaleMode];
		}

		/// <summary>
		/// The outline is built with null transforms and a factor of 1, then shifted by the cell's
		/// location. Only its first two points are returned.
		/// </summary>
		internal PointF[] GetPointsInCell(DicomImage image, DicomViewer viewer)
		{
			PointF[] outline;
			RectangleF area = Area;
			System.Drawing.Drawing2D.Matrix transform = null;
			System.Drawing.Drawing2D.Matrix inverse = null;
			Size size;
			if (image == null)
			{
				size = viewer.Size;
			}
			else
			{
				size = image.CellSize(viewer);
			}
			BuildOutlinePoints(area, out outline, image, transform, inverse, size, Points, 1f);
			// Without an image the points are already in viewer coordinates.
			SizeF offset = image == null ? SizeF.Empty : new SizeF((PointF)image.CellLocation(viewer));
			return new PointF[2]
			{
				outline[0] + offset,
				outline[1] + offset
			};
		}

		public void Rescale(DicomViewer Viewer, int Index, ScaleMode NewScaleMode)
		{
			// The label is treated as belonging to the viewer when the image's own Labels
			// collection does not hold it.
			bool isInViewer = !Viewer.Images[Index].Labels.Contains(this);
			Rescale(Viewer, Index, isInViewer, NewScaleMode);
		}

		public void Rescale(DicomImage Image, System.Drawing.Size Size, ScaleMode NewScaleMode)
		{
			// The cell is placed at the origin, and the same matrices serve as both old and new
			// transforms.
			Rectangle cellArea = new Rectangle(Point.Empty, Size);
			System.Drawing.Drawing2D.Matrix[] matrices = Image.CreateTransforms(cellArea, Image.Matrix((SizeF)Size));
			ApplyScale(Image, NewScaleMode, cellArea, matrices, matrices);
		}

		public void Rescale(DicomViewer Viewer, int Index, bool IsInViewer, ScaleMode NewScaleMode)
		{
			System.Drawing.Drawing2D.Matrix[] oldMatrices;
			DicomImage dicomImage = Viewer.Images[Index];
			Rectangle cellArea = Viewer.CellArea(Index);
			System.Drawing.Drawing2D.Matrix[] newMatrices = dicomImage.CreateTransforms(cellArea, Viewer.Matrix(Index));
			// Viewer-level labels were placed with the viewer's matrices, so those are the source;
			// image labels use the image's own transforms on both sides.
			if (IsInViewer)
			{
				oldMatrices = Viewer.GetImageMatrices();
			}
			else
			{
				oldMatrices = newMatrices;
			}
			ApplyScale(dicomImage, NewScaleMode, cellArea, oldMatrices, newMatrices);
		}

		private bool IsRescaleNeeded()
		{
			return IsEnclosed();
		}

		/// <summary>
		/// Returns at once if the mode is unchanged. A fusion image is unwrapped to its first child
		/// until a plain image remains. 2D images reject Image3D by falling back to
		/// doLabelScaleImage, and 3D images treat doLabelScaleImage as Image3D.
		/// </summary>
		private void ApplyScale(DicomImage image, ScaleMode newScaleMode, Rectangle cellArea, System.Drawing.Drawing2D.Matrix[] oldMatrices, System.Drawing.Drawing2D.Matrix[] newMatrices)
		{
			BoundsHolder holder = new BoundsHolder();
			holder.Owner = this;
			holder.Bounds = cellArea;
			if (ScaleMode == newScaleMode)
			{
				return;
			}
			while (image is DicomImageFusion)
			{
				image = (image as DicomImageFusion).ImageCollection[0];
			}
			Update();
			if (!(image is DicomImage3D))
			{
				InverseMatrixMapper mapper = new InverseMatrixMapper();
				if (newScaleMode == ScaleMode.Image3D)
				{
					newScaleMode = ScaleMode.doLabelScaleImage;
				}
				// The clone stops Multiply from altering the matrix held in the shared old array.
				// The result is the old transform followed by the inverse of the new one.
				mapper.Transform2 = oldMatrices[(int)ScaleMode].Clone();
				System.Drawing.Drawing2D.Matrix newMatrix = newMatrices[(int)newScaleMode];
				mapper.Transform2.Multiply(global::MatrixExtensions.GetInverse(newMatrix), System.Drawing.Drawing2D.MatrixOrder.Append);
				TransformPoints(new Func<PointF, PointF>(mapper.ApplyInverseMatrix));
			}
			else
			{
				Image3DBinding binding = new Image3DBinding();
				binding.Bounds = holder;
				if (newScaleMode == ScaleMode.doLabelScaleImage)
				{
					newScaleMode = ScaleMode.Image3D;
				}
				binding.Image2 = image as DicomImage3D;
				// When entering Image3D, the points are first taken to doLabelScaleOutput if the
				// current mode is nonzero. This step goes through a plain DicomImage, which takes
				// the matrix branch. The points are then projected with ScreenToPlane.
				if (newScaleMode == ScaleMode.Image3D && ScaleMode != ScaleMode.doLabelScaleImage)
				{
					Plane3D? plane = binding.Image2.ImagePlane(1);
					Plane = plane.Value;
					if (ScaleMode != 0)
					{
						ApplyScale(new DicomImage(), ScaleMode.doLabelScaleOutput, binding.Bounds.Bounds, oldMatrices, newMatrices);
					}
					TransformPoints(new Func<PointF, PointF>(binding.ScreenToPlane));
				}
				else
				{
					// Leaving the 3D plane is allowed only from Image3D; any other case raises
					// DicomException 562.
					if (newScaleMode == ScaleMode.doLabelScaleImage || ScaleMode != ScaleMode.Image3D)
					{
						throw new DicomException(562);
					}
					Plane3D? plane = binding.Image2.ImagePlane(1);
					Plane = plane.Value;
					TransformPoints(new Func<PointF, PointF>(binding.PlaneToScreen));
					if (newScaleMode != 0)
					{
						ApplyScale(new DicomImage(), newScaleMode, binding.Bounds.Bounds, oldMatrices, newMatrices);
					}
				}
			}
			// The recursive calls set the mode on their own way through, and this final assignment
			// overwrites it with the requested mode.
			m_ScaleMode = newScaleMode;
			Update();
		}

		/// <summary>
		/// Image and Image3D modes use the truncated bounding box of the points. Other modes need a
		/// viewer to map Area back through the inverse viewer matrix, and throw DicomException 479
		/// without one.
		/// </summary>
		private Rectangle GetCellBounds(DicomViewer viewer, int index)
		{
			Rectangle bounds = Rectangle.Truncate(GetBoundingBox(Area, Points));
			if (ScaleMode == ScaleMode.doLabelScaleImage || ScaleMode == ScaleMode.Image3D)
			{
				return bounds;
			}
			if (viewer == null)
			{
				throw new DicomException(null, 479);
			}
			return Rectangle.Truncate(global::MatrixExtensions.TransformRectangleF(global::MatrixExtensions.GetInverse(viewer.Matrix(index)), Area, true));
		}

		/// <summary>
		/// Image3D reports unit spacing. Without a viewer, the image's own spacing for the bounds
		/// is used. With a viewer, the spacing is passed through the transform for the current
		/// ScaleMode, using absolute values.
		/// </summary>
		private SizeF GetSpacingInViewer(DicomImage image, DicomViewer viewer, int index)
		{
			if (ScaleMode == ScaleMode.Image3D)
			{
				return new SizeF(1f, 1f);
			}
			Rectangle bounds = GetCellBounds(viewer, index);
			if (viewer == null)
			{
				return image.SpacingInViewer(bounds, viewer);
			}
			SizeF result = ComputeSpacing(viewer, image, bounds);
			result = global::MatrixExtensions.AbsoluteTransformSize(image.CreateTransforms(viewer.GetCellRectangle(index, image), image.Matrix(viewer))[(int)ScaleMode], result);
			return result;
		}

		internal static SizeF ComputeSpacing(DicomViewer viewer, DicomImage image, Rectangle bounds)
		{
			// With a viewer, the spacing is mapped back through the inverse image matrix, so it is
			// expressed before the viewer's display transform.
			SizeF spacing = image.SpacingInViewer(bounds, viewer);
			if (viewer != null)
			{
				spacing = global::MatrixExtensions.AbsoluteTransformSize(global::MatrixExtensions.GetInverse(image.Matrix(viewer)), spacing);
			}
			return spacing;
		}

		public float ROILength(DicomImage Image)
		{
			// With no viewer, MeasureLength receives null and index 0.
			return MeasureLength(Image, null, 0);
		}

		public float ROILength(DicomViewer Viewer, int Index)
		{
			return MeasureLength(Viewer.Images[Index], Viewer, Index);
		}
	}
}
