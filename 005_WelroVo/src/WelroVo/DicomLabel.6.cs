using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// Represents a ROI label
	/// </summary>
	public partial class DicomLabel
	{
    /// <summary>
    /// Returns an array of the pixel positions within the label.
    /// </summary>    
    /// <param name="Image">An instance of the image this DicomLabel belongs to.</param>
    public PointF[] ROIPoints (DicomImage Image)
    {     
      List<float> Values;
      List<PointF> ROIPositions;
      int Count;

      CheckScaleMode();
      float Scale = 1;

      if (IsLinear()) return null;
      if (IsFormatted()) return null;
      
      SampleRegionPixels(out Values, out Count, false, false, out ROIPositions, true, Image, ref Scale);
       
      return ROIPositions.ToArray();       
    }

    /// <summary>
    /// Returns the standard deviation of the pixel values within the label. If Scale is true, the pixel values are corrected by rescale slope and rescale intercept.
    /// </summary>    
    /// <param name="Image">An instance of the image this DicomLabel belongs to.</param> 
    /// <param name="Scale">Whether to adjust the pixel values with Rescale Slope/Intercept.</param>    
    public double ROIStandardDeviation(DicomImage Image, bool Scale)
    { 
        double sum = 0;
        double sum2 = 0;
        double variance = 0;
        List<float> Values;
        List<PointF> ROIPositions;
        int Count;
        float Scale2=1;
        int idx;

        CheckScaleMode();

        if (IsLinear()) return 0;
        if (IsFormatted()) return 0;
       
        SampleRegionPixels(out Values, out Count, true, Scale, out ROIPositions, false, Image, ref Scale2);
 
        for (idx = 0; idx < Count; idx++)
        {
          sum += Values[idx];
          sum2 += Values[idx] * Values[idx];
        }

        // One or no samples give no spread, and Count - 1 would be zero in the divisor.
        if (Count <= 1) return 0;

				// Sample variance with an n-1 divisor, from the running sums. Example: values 2,
				// 4, 6 give sum 12, sum2 56, so (56 - 144/3) / 2 = 4 and the result is 2.
				variance = (sum2 - sum * sum / Count) / (Count - 1);

        // Rounding in sum2 - sum*sum/Count can leave a tiny negative when all values are equal; it
        // is clamped so Math.Sqrt never sees a negative number.
        if (variance < 0) return 0;
		
        return Math.Sqrt(variance); // standard deviation
    }
		
		/// <summary>
		/// Determines whether testPoint, rotated about rotationPoint, lies within the region.
		/// </summary>
		private bool IsPointInRegion(Region tmpRegion, PointF testPoint, PointF rotationPoint, double cosOmega, double sinOmega)
		{
			// An angle of zero skips the trigonometry and tests the point directly.
			if (sinOmega != 0 || cosOmega != 1)
			{
				// Rotates the test point about rotationPoint by the label angle, so the unrotated
				// region can be tested instead of a rotated one.
				float x = (float) ((testPoint.X - rotationPoint.X)*cosOmega + (testPoint.Y - rotationPoint.Y)*sinOmega + rotationPoint.X);
				float y = (float) ((testPoint.X - rotationPoint.X)*sinOmega - (testPoint.Y - rotationPoint.Y)*cosOmega + rotationPoint.Y);
				
				return tmpRegion.IsVisible(x,y);
			}
			else return  tmpRegion.IsVisible(testPoint);
		}
		
    private void BuildRegion(out Region tmpRegion, out RectangleF rectangle, RectangleF area, PointF[] poly)
    {
      GraphicsPath tmpPath;
			int i=0;
			
			tmpRegion = new Region();
			rectangle = GetBounds(area, poly);

			switch (LabelType)
			{
			case LabelType.Text:
			case LabelType.Rectangle:
			case LabelType.Special:
			case LabelType.Image:
			case LabelType.Formatted:
				tmpRegion = new Region(BufferAllocator.NormalizeRect(area));
				break;
			case LabelType.Ellipse:
				tmpPath = new GraphicsPath();
				tmpPath.AddEllipse(area);
				tmpRegion = new Region(tmpPath);
				break;
			case LabelType.Polygon:
				tmpPath = new GraphicsPath();
				tmpPath.AddLines(poly);
				tmpRegion = new Region(tmpPath);
				break;
			case LabelType.Bitmap:
				// A bitmap label is a set of single pixels; each point adds a 1x1 cell to the
				// region. With no points the region is empty.
				if (poly.Length == 0) { tmpRegion.MakeEmpty(); break; }
				tmpRegion = new Region(new RectangleF(poly[0].X, poly[0].Y, 1, 1));
				i=1;
        while (i < poly.Length)
        {
					Region tmpReg = new Region(new RectangleF(poly[i].X, poly[i].Y, 1, 1));
					tmpRegion.Union(tmpReg);
          i++;
        }
				break;
			}
      
			rectangle = BufferAllocator.NormalizeRect(rectangle);
    }

    /// <summary>
    /// Walks every pixel of the label bounds that falls inside the region. Mean collects values,
    /// retpts collects positions. With neither, only the pixel count comes back, from the region
    /// scans. Scale2 receives the area of one sample in 3D mode.
    /// </summary>
    private void SampleRegionPixels(out List<float> Values, out int Count, bool Mean, bool Scale, out List<PointF> ROIPositions, bool retpts, DicomImage image, ref float Scale2)
    {
			int bytes;
			int imagewidth;
			int x, y;
      int w;
      Rectangle r2;
			PointF centre;
			List<int> rawValues;

			Region tmpRegion;

			RectangleF rectangle, fRect;

			double cosOMEGA, sinOMEGA;

			// Value statistics are only defined here for single-channel greyscale data.
			if (Mean)
			{
				if (image.DataSet.EffectivePhotometricInterpretation != "MONOCHROME1" && 
				    image.DataSet.EffectivePhotometricInterpretation != "MONOCHROME2" )
				{
				  throw new DicomException(null,412);
				}
			}
			Count = 0;
      Values = Mean? new List<float>() : null;
			rawValues = new List<int>();
			ROIPositions = retpts? new List<PointF>() : null;

			if (IsLinear() || IsFormatted())
			{
				if (Mean)
				{
					// Lines and formatted labels cover no area; a single zero value stands in so
					// callers still get one sample.
					rawValues.Add(0);
					Count = rawValues.Count();
				}

				if (retpts) ROIPositions.Add(PointF.Empty); 
				return;
			}

			bytes = image.Bytes;
			imagewidth = image.Size.Width;
			
			BuildRegion(out tmpRegion, out rectangle, Area, Points);

      if (!Mean && !retpts)
			{
				RectangleF[] rects = tmpRegion.GetRegionScans(new Matrix());
				float nPixels=0f;
				foreach (RectangleF rect in rects)
				{
					nPixels += rect.Width*rect.Height;
				}
				Count = (int)nPixels;
				return;
			}

			// The +1 makes the right and bottom edges inclusive once the float bounds are
			// truncated to whole pixels.
			r2 = Rectangle.FromLTRB((int)rectangle.Left, (int)rectangle.Top, (int)(rectangle.Right + 1), (int)(rectangle.Bottom + 1));
			centre = new PointF((float)(r2.Left+r2.Width/2),(float)(r2.Top+r2.Height/2));

			if (ScaleMode != ScaleMode.Image3D)
			{
				// Clipping keeps every y*imagewidth+x index inside the pixel buffer. 3D volumes
				// are sampled from the crop array and are not clipped.
				r2.Intersect(new Rectangle(0, 0, image.Size.Width, image.Size.Height));
			}

			cosOMEGA = 1;
			sinOMEGA = 0;

			if (IsBoxShape())
			{
				cosOMEGA = (double)System.Math.Cos(BufferAllocator.MeasurementToDeviceAngle(Angle));
				sinOMEGA = (double)System.Math.Sin(BufferAllocator.MeasurementToDeviceAngle(Angle));
			}

			if (ScaleMode == ScaleMode.Image3D)
			{
        DicomImage3D Image3D = image as DicomImage3D;
        if(!(image is DicomImage3D)) throw new DicomException(null,717);
				float LineAccuracy = 1000;
				float PixelSpacing = Image3D.Volume.MinVoxelSize/2;
				// Sample spacing is half the smallest voxel, refined so that about 1000 samples
				// cover the label area. Example: a 100x100 area gives sqrt(10000/1000) ≈ 3.16 as
				// the upper bound.
				PixelSpacing = Math.Min(PixelSpacing, (float)Math.Sqrt(rectangle.Height*rectangle.Width/LineAccuracy)) ;
				float[] cropValues;
				Image3D.GetCropArray(this, out fRect, out cropValues, 1.0F/PixelSpacing);
				// Each sample stands for PixelSpacing squared of area.
				Scale2 = PixelSpacing*PixelSpacing;

				if (cropValues.Length == 0) return;

				Rectangle cropRect = Rectangle.Truncate(fRect);
				w = cropRect.Width;
				y = cropRect.Top;

				while (y < cropRect.Bottom)
				{
					x = cropRect.Left;
					while (x < cropRect.Right)
					{
						// A rectangle fills its whole crop area, so the region test is skipped for
						// it.
						if (LabelType == LabelType.Rectangle || IsPointInRegion(tmpRegion, new PointF (x*PixelSpacing, y*PixelSpacing), centre, cosOMEGA, sinOMEGA))
						{
							{
								float value = cropValues[(y - cropRect.Top)*w + (x - cropRect.Left)];
								// NaN marks crop samples outside the volume; they are neither
								// counted nor returned.
								if (!float.IsNaN(value))
								{
									if (Mean) Values.Add(value);
									if (retpts) ROIPositions.Add(new PointF(x,y));
									Count = Count + 1;
								}
							}
						}
						x++;
					} // end of while x
					y++;
				}// end of while y
				return;
			}

			// Requests the bounding area only; the buffer is still indexed with the full image
			// width.
			PixelRequest PixelRequest = new PixelRequest(BufferAllocator.GetScaledArea(r2, image.Size), 1, RequestType.Synchronous, image.Frame, 1);

			switch (bytes)
			{
			case 1:
				byte[] outbuf1 = image.GetPixelData8(-1, PixelRequest);
				y = r2.Top;
				while (y < r2.Bottom)
				{
					x=r2.Left;
					while (x < r2.Right)
					{
						if(IsPointInRegion(tmpRegion, new PointF (x, y), centre, cosOMEGA, sinOMEGA))
						{
							if (Mean) rawValues.Add(outbuf1[y*imagewidth+x]);
							if (retpts) ROIPositions.Add(new PointF(x,y));
						}
						x++;
					} // end of while x
					y++;
				}
				break;
			case 2:
				ushort[] outbuf2 = image.GetPixelData16(-1, PixelRequest);
				y = r2.Top;
				while (y < r2.Bottom)
				{
					x=r2.Left;
					while (x < r2.Right)
					{
						if(IsPointInRegion(tmpRegion, new PointF (x, y), centre, cosOMEGA, sinOMEGA))
						{
							if (Mean) rawValues.Add(outbuf2[y*imagewidth+x]);
							if (retpts) ROIPositions.Add(new PointF(x,y));
						}
						x++;
					} // end of while x
					y++;
				}
				break;
			case 4:
				uint[] outbuf4 = image.GetPixelData32(-1, PixelRequest);
				y = r2.Top;
				while (y < r2.Bottom)
				{
					x=r2.Left;
					while (x < r2.Right)
					{
						if(IsPointInRegion(tmpRegion, new PointF (x, y), centre, cosOMEGA, sinOMEGA))
						{
							if (Mean) rawValues.Add((int)outbuf4[y*imagewidth+x]);
							if (retpts) ROIPositions.Add(new PointF(x,y));
						}
						x++;
					} // end of while x
					y++;
				}
				break;
			}

			if (Mean)
			{
				// Raw stored values become output values, with Rescale Slope/Intercept applied
				// when Scale is true.
				Values = image.ConvertPixelValues(rawValues.ToArray(), image.Frame, Scale).ToList<float>();
				Count = Values.Count();
			}
    }

    /// <summary>
    /// Thresholds the image through the mask defined by the DicomLabel, retaining only those pixels that fall within the interval [Min, Max]. If Scale is true, then pixel values are corrected by rescale slope and intercept. 
    /// </summary>  
    /// <param name="Min">Minimum Pixel Value</param>
    /// <param name="Max">Maximum Pixel Value</param>
    /// <param name="Scale">Whether to adjust with Rescale Slope/Intercept.</param>
    /// <param name="Image">An instance of the image this ROI will be thresholded against.</param>     
    public DicomLabel Threshold (float Min, float Max, DicomImage Image, bool Scale)
    {
        List<float> Values;
        List<PointF> ROIPositions;
        DicomLabel NewLabel;
        PointF[] points;
        int i, j=0;
        int Count;
        float Scale2;

        if (IsLinear() || IsFormatted())
        {
          throw new DicomException(null,417);
        }

        // The new label keeps this label's properties but becomes a bitmap of the kept pixels.
        NewLabel = this.Clone();
        NewLabel.LabelType = LabelType.Bitmap;
        Scale2 = 1;
       
        // Values and ROIPositions are filled in the same order, so index i pairs a value with its
        // position.
        SampleRegionPixels(out Values, out Count, true, Scale, out ROIPositions, true, Image, ref Scale2);

        points = new PointF[Count];
        
        for (i = 0; i < Count; i++)
        {
          // Both bounds are inclusive. If Min > Max, the result has no points.
          if ((Values[i] >= Min)&&(Values[i] <= Max)) 
          {
            points[j++] = ROIPositions[i];
          }
        }
        // Trims the scratch array down to the j pixels that passed.
        NewLabel.Points = new PointF[j];
        Array.Copy(points, NewLabel.Points, j);
        return NewLabel;
    }

  }
}
