/*
 * Gathers the pixel values and coordinates that fall inside a label's region on a DicomImage, then
 * uses them to threshold the label or to find its minimum and maximum. CollectLabelValues does the
 * shared work, and the path it takes depends on the flags it gets. With neither values nor points
 * requested, it only measures the region's area. In 3D scale mode it samples a rendered mask.
 * Otherwise it reads raw 1, 2 or 4 byte pixels and converts them. Threshold, ROIMin and ROIMax
 * call it and then reduce its lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing;
using System.Linq;
using WelroVo.Internal;

namespace WelroVo
{
	#region DicomLabel

	public partial class DicomLabel
	{
		/// <summary>
		/// The values and points lists are filled in the same order, so index i of each refers to
		/// the same pixel. Only the 3D path writes pixelArea.
		/// </summary>
		private void CollectLabelValues(out List<float> values, out int count, bool includeValues, bool scale, out List<PointF> points, bool includePoints, DicomImage image, ref float pixelArea)
		{
			// Pixel values are only read from MONOCHROME1 or MONOCHROME2 images. Any other
			// photometric interpretation raises error 412.
			if (includeValues &&
				image.DataSet.EffectivePhotometricInterpretation != "MONOCHROME1" &&
				image.DataSet.EffectivePhotometricInterpretation != "MONOCHROME2")
				throw new DicomException((ErrorCode)null, 412);
			count = 0;
			values = includeValues ? new List<float>() : null;
			List<int> intList = new List<int>();
			points = includePoints ? new List<PointF>() : null;
			if (IsLinear() || IsTextLabel())
			{
				if (includeValues)
				{
					intList.Add(0);
					count = intList.Count;
				}
				if (includePoints)
					points.Add(PointF.Empty);
				return;
			}
			int bytes = image.Bytes;
			int width = image.Size.Width;
			Region region;
			RectangleF regionBounds;
			BuildLabelRegion(out region, out regionBounds, Area, Points);
			// Counts the area only: the region scans are summed and truncated, so scans totalling
			// 12.7 give a count of 12.
			if (!includeValues && !includePoints)
			{
				float area = 0f;
				foreach (RectangleF scan in region.GetRegionScans(new Matrix()))
					area += scan.Width * scan.Height;
				count = (int)area;
				return;
			}
			// Rounds the region's bounds outward, so Left 2.3 and Right 5.6 give a Left of 2, a
			// Right of 6 and a Width of 4.
			Rectangle bounds = Rectangle.FromLTRB((int)regionBounds.Left, (int)regionBounds.Top, (int)(regionBounds.Right + 1f), (int)(regionBounds.Bottom + 1f));
			// The centre uses integer halves, so a width of 5 adds 2. It is taken before clipping,
			// so rotation pivots on the label's full bounds.
			PointF centre = new PointF(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
			// Clipping keeps the 2D loops inside the image's pixel array.
			if (ScaleMode != Enums.ScaleMode.Image3D)
				bounds.Intersect(new Rectangle(0, 0, image.Size.Width, image.Size.Height));
			double cos = 1.0;
			double sin = 0.0;
			// Only shapes are rotated by Angle. Other labels keep cos 1 and sin 0, which means no
			// rotation.
			if (IsShape())
			{
				cos = Math.Cos(DicomUtilities.DegreesToRadians(Angle));
				sin = Math.Sin(DicomUtilities.DegreesToRadians(Angle));
			}
			if (ScaleMode == Enums.ScaleMode.Image3D)
			{
				DicomImage3D image3D = image as DicomImage3D;
				if (image3D == null)
					throw new DicomException((ErrorCode)null, 717);
				float sampleCount = 1000f;
				// Aims at roughly 1000 samples: 100x40 bounds give sqrt(4) = 2, so a MinVoxelSize
				// of 1 gives a step of min(0.5, 2) = 0.5.
				float step = Math.Min(image3D.Volume.MinVoxelSize / 2f, (float)Math.Sqrt(regionBounds.Height * regionBounds.Width / sampleCount));
				RectangleF maskBounds;
				float[] mask;
				// The mask is rendered at a scale of 1/step, so mask indices are multiplied by
				// step before the region test.
				image3D.RenderLabelMask(this, out maskBounds, out mask, 1f / step);
				pixelArea = step * step;
				if (mask.Length == 0)
					return;
				Rectangle maskRect = Rectangle.Truncate(maskBounds);
				// Rows are indexed by the mask's own width from here on.
				width = maskRect.Width;
				for (int y = maskRect.Top; y < maskRect.Bottom; y++)
				{
					for (int x = maskRect.Left; x < maskRect.Right; x++)
					{
						if (LabelType != Enums.LabelType.Rectangle && !IsPointVisibleInRegion(region, new PointF(x * step, y * step), centre, cos, sin))
							continue;
						float value = mask[(y - maskRect.Top) * width + (x - maskRect.Left)];
						// NaN mask entries are treated as outside the label and skipped.
						if (float.IsNaN(value))
							continue;
						if (includeValues)
							values.Add(value);
						if (includePoints)
							points.Add(new PointF(x, y));
						count = count + 1;
					}
				}
				return;
			}
			PixelRequest request = new PixelRequest(DicomUtilities.NormalizeRectangle(bounds, image.Size), 1f, Enums.RequestType.Synchronous, image.Frame, 1);
			switch (bytes)
			{
				case 1:
					byte[] bytePixels = image.GetBytePixels(-1, request);
					for (int y = bounds.Top; y < bounds.Bottom; y++)
					{
						for (int x = bounds.Left; x < bounds.Right; x++)
						{
							if (!IsPointVisibleInRegion(region, new PointF(x, y), centre, cos, sin))
								continue;
							// Pixels are indexed with absolute coordinates and the full image
							// width.
							intList.Add(bytePixels[y * width + x]);
							if (includePoints)
								points.Add(new PointF(x, y));
						}
					}
					break;
				case 2:
					ushort[] ushortPixels = image.GetUShortPixels(-1, request);
					for (int y = bounds.Top; y < bounds.Bottom; y++)
					{
						for (int x = bounds.Left; x < bounds.Right; x++)
						{
							if (!IsPointVisibleInRegion(region, new PointF(x, y), centre, cos, sin))
								continue;
							intList.Add(ushortPixels[y * width + x]);
							if (includePoints)
								points.Add(new PointF(x, y));
						}
					}
					break;
				case 4:
					uint[] uintPixels = image.GetUIntPixels(-1, request);
					for (int y = bounds.Top; y < bounds.Bottom; y++)
					{
						for (int x = bounds.Left; x < bounds.Right; x++)
						{
							if (!IsPointVisibleInRegion(region, new PointF(x, y), centre, cos, sin))
								continue;
							intList.Add((int)uintPixels[y * width + x]);
							if (includePoints)
								points.Add(new PointF(x, y));
						}
					}
					break;
			}
			// Converts the collected raw pixels to floats, applying scaling when scale is true.
			values = image.ConvertPixelValues(intList.ToArray(), image.Frame, scale).ToList();
			count = values.Count();
		}

		public DicomLabel Threshold(float Min, float Max, DicomImage Image, bool Scale)
		{
			if (IsLinear() || IsTextLabel())
				throw new DicomException((ErrorCode)null, 417);
			// The clone becomes a Bitmap label whose Points are the pixels that pass the
			// threshold.
			DicomLabel dicomLabel = Clone();
			dicomLabel.LabelType = Enums.LabelType.Bitmap;
			float pixelArea = 1f;
			List<float> values;
			int count;
			List<PointF> points;
			CollectLabelValues(out values, out count, true, Scale, out points, true, Image, ref pixelArea);
			PointF[] pointFArray = new PointF[count];
			int kept = 0;
			for (int i = 0; i < count; ++i)
			{
				// Both bounds are inclusive: with Min 10 and Max 20, values of 10 and 20 are both
				// kept.
				if (values[i] >= Min && values[i] <= Max)
					pointFArray[kept++] = points[i];
			}
			dicomLabel.Points = new PointF[kept];
			Array.Copy(pointFArray, dicomLabel.Points, kept);
			return dicomLabel;
		}

		public double ROIMin(DicomImage Image, bool Scale)
		{
			// Returns 0 for linear and text labels and for regions that contain no pixels.
			ValidateScaleMode();
			float pixelArea = 1f;
			if (IsLinear() || IsTextLabel())
				return 0.0;
			List<float> values;
			int count;
			List<PointF> points;
			CollectLabelValues(out values, out count, true, Scale, out points, false, Image, ref pixelArea);
			if (values.Count != 0)
				return values.Min();
			return 0.0;
		}

		public double ROIMax(DicomImage Image, bool Scale)
		{
			// Follows ROIMin, returning the largest collected value instead.
			ValidateScaleMode();
			float pixelArea = 1f;
			if (IsLinear() || IsTextLabel())
				return 0.0;
			List<float> values;
			int count;
			List<PointF> points;
			CollectLabelValues(out values, out count, true, Scale, out points, false, Image, ref pixelArea);
			if (values.Count != 0)
				return (double)values.Max();
			return 0.0;
		}
	}
	#endregion

}
