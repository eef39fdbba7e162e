using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Xml.Serialization;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomLabel
	{
		public float[] ROIValues(
			DicomImage Image,				// In-memory image
			bool Scale)						// Scale output
		{

            List<float> Values;
			int ValuesLength;
			List<PointF> Points;
			// The ref value is passed in as 1 and is not read afterwards.
			float Alpha = 1.0F;					// Needed for ref parameter

			ValidateScaleMode();

			// Calculate values
			CollectLabelValues(
				out Values,						// Statistics
				out ValuesLength,				// Number of pixels 
				true,							// Get values
				Scale,							// Convert to output scale
				out Points,						// Calculate points
				false,							// Don't get Points
				Image,
				ref Alpha);

			// Return
			return Values.ToArray();
		}
		
		// Only the label and 3D image scale modes can be measured
		private void ValidateScaleMode()
		{
			// Every public measurement calls this first, so an unsupported scale mode throws error
			// 479 before any pixels are read.
			if (m_ScaleMode != ScaleMode.doLabelScaleImage && m_ScaleMode != ScaleMode.Image3D)
				throw new DicomException((ErrorCode)null, 479);
		}

		public double ROIMean(
            DicomImage Image,					// In-memory image
			bool Scale							// Scale output
			)
		{
            List<float> Values = null;				// Pixel values
			int ValuesLength = default(int);		// Number of pixels 
			List<PointF> Points;					// Pixel position
			float Alpha = 1.0F;						// Original alpha

			// Check the scale mode
			ValidateScaleMode();

			// Linear labels cannot measure ROI values
			if (IsLinear())
				return 0.0;

			// Text labels cannot measure ROI values
			if (IsTextLabel())
				return 0.0;

			// Calculate values
			CollectLabelValues(
				out Values,							// Image values
				out ValuesLength,					// Count
				true,								// Get image values
				Scale,								// Convert to output scale
				out Points,							// Don't calculate points
				false,
				Image,
				ref Alpha);

			// Make sure we have some values
			if (Values == null)
				return 0.0;
			// An empty list is checked here because Average throws on an empty sequence.
			if (Values.Count <= 0)
				return 0.0;

			// Return Image slice mean
			return Values.Average();
		}

		public PointF[] ROIPoints(DicomImage Image)
		{
			List<float> Values;
			int ValuesLength;
			List<PointF> Points;
			float Alpha = 1.0F;					// Needed for ref parameter

			// Check the scale mode
			ValidateScaleMode();

			if (IsLinear())
				return null;

			if (IsTextLabel())
				return null;

			// Calculate values
			CollectLabelValues(
				out Values,							// Image values
				out ValuesLength,					// Count
				false,								// Don't get image values
				false,
				out Points,							// Calculate points
				true,								// We want points
				Image,
				ref Alpha);

			// Return
			return Points.ToArray();
		}

		public double ROIStandardDeviation(
            DicomImage Image,					// Image
			bool Scale							// Scale output
			)
		{
			int I=0;						// Counter
            List<float> Values = null;			// Values
			double Sum = 0.0;					// Sum of values
			double SumSquared = 0.0;			// Sum squared of values
            int ValueLength = 0;
			double Variance;
			List<PointF> Points;				// Not used
			float Alpha = 1.0F;					// Needed for ref parameter

			// Check the scale mode
			ValidateScaleMode();

			// Linear labels cannot measure ROI values
			if (IsLinear())
				return 0.0;

			// Text labels cannot measure ROI values
			if (IsTextLabel())
				return 0.0;

			// Caculate values
			CollectLabelValues(
				out Values,						// Image values
				out ValueLength,				// How many values
				true,							// Get image values
				Scale,							// Output scaling
				out Points,						// Don't get points
				false,
				Image,
				ref Alpha);

			// Compute sum
			for (I = 0; I < ValueLength; I++)
			{
				// Both sums are accumulated in double, so the squares of large float pixel values
				// do not lose precision before the variance step.
				Sum += Values[I];
				SumSquared += Values[I] * Values[I];
			}

			// Check for divide by zero
			if (ValueLength <= 1)
				return 0.0;

			// Calculate variance
			Variance = (SumSquared - ((Sum * Sum) / ValueLength)) / (ValueLength-1);

			// Just in case of roundoff errors
			if (Variance < 0.0)
				return 0.0;

			// Return Standard Deviation
			return Math.Sqrt(Variance);
		}

		// Objects hit test
		private bool IsPointVisibleInRegion(
			Region Region,
			PointF Point,						// Point to test
			PointF CenterPoint,					// Object's center point
			double cosRotAngle,					// rotation variables
			double sinRotAngle)
		{
			float X, Y;							// Rotation result

			// Don't rotate is unsqewed
			if (cosRotAngle == 1.0 && sinRotAngle == 0.0)
				return Region.IsVisible(Point);

			// The point needs to be rotated
			X = (float)((Point.X - CenterPoint.X) * cosRotAngle +
						(Point.Y - CenterPoint.Y) * sinRotAngle +
						CenterPoint.X);

			// The Y term subtracts the cosine product, so Y is mirrored about the centre as well
			// as rotated; this sign must match how the region was built.
			Y = (float)((Point.X - CenterPoint.X) * sinRotAngle -
						(Point.Y - CenterPoint.Y) * cosRotAngle +
						CenterPoint.Y);

			return Region.IsVisible(X, Y);
		}

		// Creates object's Region and Rectangle
		private void BuildLabelRegion(
			out Region Region, 
			out RectangleF Rectangle,
			RectangleF LabelRectangle,
			PointF[] LabelPoints)
		{
			int I;

			Region = new Region();
			Rectangle = GetBounds(LabelRectangle, LabelPoints);

			switch (LabelType)
			{
				case LabelType.Text:
				case LabelType.Rectangle:
				case LabelType.Special:
				case LabelType.Image:
				case LabelType.Formatted:
					// Normalising first keeps the region from being built from a rectangle with
					// negative width or height.
					Region = new Region(GeometryHelper.Normalize(LabelRectangle));
					break;

				case LabelType.Ellipse:
					GraphicsPath OEllipse;
					OEllipse = new GraphicsPath();
					OEllipse.AddEllipse(LabelRectangle);
					Region = new Region(OEllipse);
					break;

				case LabelType.Polygon:
					GraphicsPath OPolygon;
					OPolygon = new GraphicsPath();
					// AddLines leaves the figure open; the filled Region closes it from the last
					// point back to the first.
					OPolygon.AddLines(LabelPoints);
					Region = new Region(OPolygon);
					break;

				case LabelType.Bitmap:
					RectangleF R;
					R = new RectangleF(
						LabelPoints[0].X,
						LabelPoints[0].Y,
						1, 1);
					Region = new Region(R);
					// Each point adds a 1x1 pixel cell, so the region is the union of the covered
					// pixels; LabelPoints must hold at least one entry, or index 0 throws.
					for (I = 1; I < LabelPoints.Length; I++)
						Region.Union
							(new RectangleF(
								LabelPoints[I].X,
								LabelPoints[I].Y,
								1, 1));
					break;
			}

			// The bounds are normalised after the switch so that a rectangle dragged right-to-left
			// or bottom-to-top still has a positive width and height.
			Rectangle = GeometryHelper.Normalize(Rectangle);
		}
    
    }
}
