namespace WelroVo {
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using WelroVo.Enums;

	public partial class DicomLabel {
		/// <summary>
		/// Change the geometrical points and areas so that the label will appear same on the mixed image than on the separate images.
		/// </summary>
		/// <param name="Image">The image on which the label will be scaled</param>
		/// <param name="Size">The size of the final image</param>
		/// <param name="NewScaleMode">The new label scale mode.</param>
		public void Rescale(DicomImage Image, Size Size, ScaleMode NewScaleMode) {
			Rectangle bounds = new Rectangle(Point.Empty, Size);
			Matrix[] transforms = Image.CreateTransforms(bounds, Image.Matrix((SizeF)Size));
			ApplyRescale(Image, NewScaleMode, bounds, transforms, transforms);
		}

		/// <summary>
		/// Change the geometrical points and areas so that the label will appear same on the mixed image than on the separate images.
		/// </summary>
		/// <param name="Viewer">The viewer.</param>
		/// <param name="Index">The index of the image on which the label will be scaled in the viewer.</param>
		/// <param name="IsInViewer">If true, the scaling will be done assuming the label is to be placed in a viewer; otherwise it will be done on an image.</param>
		/// <param name="NewScaleMode">The new label scale mode.</param>
		public void Rescale(DicomViewer Viewer, int Index, bool IsInViewer, ScaleMode NewScaleMode) {
			Matrix[] sourceTransforms;
			Rectangle cellBounds;
			Matrix[] imageTransforms;

			var image = Viewer.Images[Index];
			cellBounds = Viewer.CellArea(Index);
			imageTransforms = image.CreateTransforms(cellBounds, Viewer.Matrix(Index));
			if(IsInViewer) {
				sourceTransforms = Viewer.m();
			}
			else {
				sourceTransforms = imageTransforms;
			}
			ApplyRescale(image, NewScaleMode, cellBounds, sourceTransforms, imageTransforms);
		}

		bool ShouldRescale() {
			return IsRegionShape();
		}

		void ApplyRescale(DicomImage image, ScaleMode newScaleMode, Rectangle bounds, Matrix[] sourceTransforms, Matrix[] targetTransforms) {
			PlaneScreenMapper mapper = new PlaneScreenMapper();
			mapper.bounds = bounds;
			mapper.owner = this;
			// Returns before Update or any transform, so rescaling to the current mode leaves the
			// points unchanged.
			if(ScaleMode == newScaleMode) {
				return;
			}
			// Fusion images are unwrapped to their first member, because only that image decides
			// whether volume or matrix handling applies.
			while(image is DicomImageFusion) {
				image = (image as DicomImageFusion).ImageCollection[0];
			}
			Update();
			if(image is DicomImage3D) {
				if(newScaleMode == ScaleMode.doLabelScaleImage) {
					// On a volume, image scaling means volume coordinates, so the request is
					// mapped to Image3D.
					newScaleMode = ScaleMode.Image3D;
				}
				mapper.volume = image as DicomImage3D;
				// Going into 3D from any mode except image: points are first brought to cell
				// coordinates (through output when the current mode is not the cell one), then
				// projected onto the volume's image plane.
				if(newScaleMode == ScaleMode.Image3D && ScaleMode != ScaleMode.doLabelScaleImage) {
					Plane3D? plane = mapper.volume.ImagePlane(1);
					Plane = plane.Value;
					if(ScaleMode != ScaleMode.doLabelScaleCell) {
						// Recursion with a fresh non-3D image takes the non-volume branch, so it
						// ends after a single matrix step.
						ApplyRescale(new DicomImage(), ScaleMode.doLabelScaleOutput, mapper.bounds, sourceTransforms, targetTransforms);
					}
					ApplyTransform(new Func<PointF, PointF>(mapper.ToPlane));
				}
				else {
					// Leaving 3D is allowed only when the label is currently Image3D and the
					// target is not image coordinates.
					if(newScaleMode == ScaleMode.doLabelScaleImage || ScaleMode != ScaleMode.Image3D) {
						throw new DicomException(562);
					}
					Plane3D? plane = mapper.volume.ImagePlane(1);
					Plane = plane.Value;
					ApplyTransform(new Func<PointF, PointF>(mapper.ToScreen));
					// Points are now in cell coordinates; a second matrix step is needed only when
					// the target is some other mode.
					if(newScaleMode != ScaleMode.doLabelScaleCell) {
						ApplyRescale(new DicomImage(), newScaleMode, mapper.bounds, sourceTransforms, targetTransforms);
					}
				}
			}
			else {
				MatrixHolder holder = new MatrixHolder();
				if(newScaleMode == ScaleMode.Image3D) {
					// A plain image has no volume, so a 3D scale request falls back to image
					// coordinates.
					newScaleMode = ScaleMode.doLabelScaleImage;
				}
				// Undo the label's current scale mode by mapping its points back to the shared
				// frame, then append the inverse of the target mode's matrix so the points land in
				// the new mode's coordinates. ScaleMode indexes the transform arrays, so it must
				// stay within their length.
				holder.matrix = sourceTransforms[(int)ScaleMode].Clone();
				Matrix target = targetTransforms[(int)newScaleMode];
				holder.matrix.Multiply(MatrixExtensions.GetInverse(target), MatrixOrder.Append);
				ApplyTransform(new Func<PointF, PointF>(holder.Transform3));
				if(LabelType == LabelType.Text) {
					// The text zoom is the larger of the image-to-bounds ratios, e.g. a 512x512
					// image in 256x128 bounds gives max(4, 2) = 4.
					float heightRatio = (float)image.Size.Height / mapper.bounds.Size.Height;
					float widthRatio = (float)image.Size.Width / mapper.bounds.Size.Width;
					_rescaleTextZoom = Math.Max(heightRatio, widthRatio);
				}
			}
			// The mode is stored only after the points are transformed, so the transforms above
			// still read the old mode.
			m_ScaleMode = newScaleMode;
			Update();
		}

		Rectangle GetCellBounds(DicomViewer viewer, int index) {
			Rectangle bounds = Rectangle.Truncate(GetBounds(Area, Points));
			// In image or volume modes the stored geometry is already in image space; other modes
			// are mapped back through the inverse viewer matrix, which needs a viewer.
			if(ScaleMode == ScaleMode.doLabelScaleImage || ScaleMode == ScaleMode.Image3D) {
				return bounds;
			}
			if(viewer == null) {
				throw new DicomException((DataElementCodec)null, 479);
			}
			bounds = Rectangle.Truncate(MatrixExtensions.TransformRectangleF(MatrixExtensions.GetInverse(viewer.Matrix(index)), Area, true));
			return bounds;
		}

		SizeF GetPixelSpacing(DicomImage image, DicomViewer viewer, int index) {
			// Volume coordinates are already in millimetres, so no pixel scaling is applied.
			if(ScaleMode == ScaleMode.Image3D) {
				return new SizeF(1f, 1f);
			}
			Rectangle bounds = GetCellBounds(viewer, index);
			SizeF result;
			if(viewer != null) {
				result = ComputeSpacing(viewer, image, bounds);
				result = MatrixExtensions.AbsoluteTransformSize(image.CreateTransforms(viewer.b(index, image), image.Matrix(viewer))[(int)ScaleMode], result);
			}
			else {
				result = image.SpacingInViewer(bounds, viewer);
			}
			return result;
		}

		internal static SizeF ComputeSpacing(DicomViewer viewer, DicomImage image, Rectangle bounds) {
			SizeF result = image.SpacingInViewer(bounds, viewer);
			if(viewer != null) {
				result = MatrixExtensions.AbsoluteTransformSize(MatrixExtensions.GetInverse(image.Matrix(viewer)), result);
			}
			return result;
		}

		/// <summary>
		/// Calculates the lentgh of a line, lines ...
		/// </summary>
		/// <param name="Image"></param>
		public float ROILength(DicomImage Image) {
			return MeasureLength(Image, null, 0);
		}

		/// <summary>
		/// Calculates the lentgh of a line, lines ...
		/// </summary>
		/// <param name="Viewer"></param>
		/// <param name="Index"></param>
		public float ROILength(DicomViewer Viewer, int Index) {
			return MeasureLength(Viewer.Images[Index], Viewer, Index);
		}

		float MeasureLength(DicomImage image, DicomViewer viewer, int index) {
			SizeF spacing = GetPixelSpacing(image, viewer, index);
			float width = Math.Abs(spacing.Width * Area.Width);
			float height = Math.Abs(spacing.Height * Area.Height);
			switch(LabelType) {
			case LabelType.Line:
			case LabelType.Arrow:
				return (float)Math.Sqrt((double)(width * width + height * height));
			case LabelType.Rectangle:
				return (width + height) * 2f;
			case LabelType.Ellipse: {
				// A flat ellipse is measured as twice its remaining axis, which also keeps the
				// ratio away from 0/0.
				if(width == 0f) {
					return height * 2f;
				}
				if(height == 0f) {
					return width * 2f;
				}
				// Series perimeter of an ellipse, with width and height as the full axes: h =
				// ((a-b)/(a+b))^2, and the perimeter is pi(a+b)/2 times (1 + h/4 + h^2/64 + ...).
				// This loop uses the geometric terms r^2, r^4 and so on with r = (a-b)/(2(a+b)).
				// For a circle r = 0, so the result is pi times the diameter.
				float ratio = (width - height) / (width + height) / 2f;
				float factor = 1f;
				float term = 1f;
				while(term > 1e-08) {
					term *= ratio * ratio;
					factor += term;
				}
				return (float)(Math.PI * (width + height) / 2d * factor);
			}
			case LabelType.Ruler: {
				// A ruler needs a viewer; the image-only overload passes null here.
				if(viewer == null) {
					throw new DicomException((DataElementCodec)null, 479);
				}
				int cellIndex = viewer.Images.IndexOf(image);
				Matrix viewerMatrix = image.Matrix(viewer);
				Rectangle cell = viewer.b(cellIndex, image);
				Matrix labelMatrix = image.CreateTransforms(cell, viewerMatrix)[(int)ResolveScaleMode()];
				string units;
				return ComputeTickSize(ChildLabelState.Done, image, labelMatrix, viewerMatrix, cell.Size, out units);
			}
			case LabelType.Text:
			case LabelType.Bitmap:
				return 0f;
			case LabelType.PolyLine:
			case LabelType.Polygon: {
				float scaleX = spacing.Width;
				float scaleY = spacing.Height;
				long count = Points.Length;
				float length = 0f;
				int start;
				PointF previous;
				// A polyline starts from its first point. A polygon starts from its last point, so
				// the closing edge is counted too. Both read Points[0] or Points[count-1], so an
				// empty point array is not allowed.
				if(LabelType != LabelType.Polygon) {
					start = 1;
					previous = Points[0];
				}
				else {
					start = 0;
					previous = Points[count - 1L];
				}
				for(int i = start; i < count; i++) {
					PointF point = Points[i];
					// Each axis difference is scaled separately, so anisotropic pixel spacing
					// gives real distances.
					length += (float)Math.Sqrt((double)((point.X - previous.X) * (point.X - previous.X) * scaleX * scaleX + (point.Y - previous.Y) * (point.Y - previous.Y) * scaleY * scaleY));
					previous = point;
				}
				return length;
			}
			case LabelType.Special:
			case LabelType.Arc:
			default:
				return 0f;
			}
		}

		/// <summary>
		/// Calculates the area of a ellipse, polygon or circle.
		/// </summary>
		/// <param name="Viewer"></param>
		/// <param name="Index"></param>
		public float ROIArea(DicomViewer Viewer, int Index) {
			return MeasureArea(Viewer.Images[Index], Viewer, Index);
		}

		/// <summary>
		/// Calculates the area of a ellipse, polygon or circle.
		/// </summary>
		/// <param name="Image"></param>
		public float ROIArea(DicomImage Image) {
			return MeasureArea(Image, null, 0);
		}

		float MeasureArea(DicomImage image, DicomViewer viewer, int index) {
			SizeF spacing = GetPixelSpacing(image, viewer, index);
			if(image == null) {
				image = viewer.Images[index];
			}
			float pixelArea = spacing.Width * spacing.Height;
			switch(LabelType) {
			case LabelType.Text:
			case LabelType.Line:
			case LabelType.PolyLine:
			case LabelType.Arrow:
				return 0f;
			case LabelType.Ellipse:
				// The area uses the full axes, so pi*w*h/4 equals pi times the two semi-axes.
				return Math.Abs(3.1415927f * pixelArea * Area.Width * Area.Height / 4f);
			case LabelType.Rectangle:
				return Math.Abs(pixelArea * Area.Width * Area.Height);
			case LabelType.Polygon:
			case LabelType.Bitmap:
			case LabelType.Special:
			case LabelType.Arc:
			default: {
				List<float> values;
				int pixelCount;
				List<PointF> regionPoints;
				// Other shapes are measured by counting the pixels inside the region and
				// multiplying by the area of one pixel.
				CollectRegionPixels(out values, out pixelCount, false, false, out regionPoints, false, image, ref pixelArea);
				return pixelCount * pixelArea;
			}
			}
		}

		/// <summary>
		/// Calculates the lentgh units of a line, lines ...
		/// </summary>
		/// <param name="Image"></param>
		public string ROIDistanceUnits(DicomImage Image) {
			return GetDistanceUnits(Image, null, 0);
		}

		/// <summary>
		/// Calculates the lentgh units of a line, lines ...
		/// </summary>
		/// <param name="Viewer"></param>
		/// <param name="Index"></param>
		public string ROIDistanceUnits(DicomViewer Viewer, int Index) {
			return GetDistanceUnits(Viewer.Images[Index], Viewer, Index);
		}

		string GetDistanceUnits(DicomImage image, DicomViewer viewer, int index) {
			// Volume coordinates are always in millimetres.
			if(ScaleMode == ScaleMode.Image3D) {
				return "mm";
			}
			Rectangle bounds = GetCellBounds(viewer, index);
			if(image == null) {
				image = viewer.Images[index];
			}
			float spacingX;
			float spacingY;
			string units;
			// The units come from the dataset's spacing lookup for the label's bounds on the
			// current frame.
			image.DataSet.a(out spacingX, out spacingY, out units, (RectangleF)bounds, image.Frame);
			return units;
		}
	}
}
