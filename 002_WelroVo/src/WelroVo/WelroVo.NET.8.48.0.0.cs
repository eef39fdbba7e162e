/*
 * Maps a label's geometry through a point function and measures pixel data inside the label.
 * TransformGeometry computes a transformed area, point list and angle without changing the label,
 * and ApplyTransform stores that result in the label's own fields. The ROI methods first check the
 * scale mode, then call CollectRegionPixels and return its values, their mean, its points or their
 * sample standard deviation. All ROI methods except ROIValues return zero or an empty array for
 * line-type and formatted labels. BuildRegion builds a GDI+ region for the label type, and
 * IsPointInRegion hit-tests points against it, rotating them about a pivot when a rotation is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace WelroVo
{
    public partial class DicomLabel
	{
        /// <summary>
        /// When ShouldRescale is true, the area is mapped as oriented bounds and the angle loses
        /// the rotation measured from F, unless the label is formatted with a nonzero rotation
        /// mode. Otherwise only the area's corners are mapped and the angle is kept.
        /// </summary>
        internal void TransformGeometry(Func<PointF, PointF> F, out RectangleF Area, out PointF[] Points, out float Angle)
        {
            Angle = this.Angle;
            if (this.ShouldRescale())
            {
                Area = DicomHelpers.TransformOrientedBounds(this.Area, F);
                if (!this.IsFormatted() || this.GetEffectiveRotationMode() == 0)
                    Angle = Angle - DicomHelpers.MeasureRotationAngle(F);
            }
            else
            {
                Area = DicomHelpers.TransformCorners(this.Area, F);
            }

            // A null point list stays null. Otherwise each point is mapped into a new array, so
            // the label's own points are never modified here.
            if (this.Points == null)
                Points = null;
            else
            {
                var transformed = new PointF[this.Points.Count()];

                for (int i = 0; i < this.Points.Count(); i++)
                    transformed[i] = F(this.Points[i]);

                Points = transformed;
            }
        }
        
        internal void ApplyTransform(Func<PointF, PointF> F)
        {
            // The out parameters bind directly to the backing fields, so the label is updated in
            // place.
            this.TransformGeometry(F, out m_Area, out m_Points, out m_Angle);
        }

        /// <summary>
        /// Returns an array of float values assocated with all pixels in the label
        /// </summary>
        public float[] ROIValues(DicomImage Image, bool Scale)
		{
            // Throws DicomException 479 unless the scale mode is Image3D or doLabelScaleImage.
            this.ValidateScaleMode();            
            
            var fScale = 1.0f;
            // Only the collected values are returned; Slot, Points and fScale are discarded.
            this.CollectRegionPixels(out List<float> Values, out int Slot, true, Scale, out List<System.Drawing.PointF> Points, false, Image, ref fScale);
            return Values.ToArray();
		}

        private void ValidateScaleMode()
        {
            if (m_ScaleMode != WelroVo.Enums.ScaleMode.Image3D && m_ScaleMode != WelroVo.Enums.ScaleMode.doLabelScaleImage)
                throw new DicomException((DataElementCodec)null, 479);
        }

        /// <summary>
        /// Returns the mean of all values inside the label
        /// </summary>
        public double ROIMean(DicomImage Image, bool Scale)
		{            
            this.ValidateScaleMode();
            var fScale = 1.0f;
            if (this.IsLineType())
                return 0;
            if (this.IsFormatted())
                return 0;

            this.CollectRegionPixels(out List<float> Values, out int Slot, true, Scale, out List<System.Drawing.PointF> Points, false, Image, ref fScale);

            // Null or empty values give a mean of zero instead of letting Average throw.
            if (Values == null)
                return 0;
            if (Values.Count <= 0)
                return 0;
            return Values.Average();
        }

        /// <summary>
        /// Returns a PointF[] with discrete points in ROI shape
        /// </summary>
        public PointF[] ROIPoints(DicomImage Image)
		{
            this.ValidateScaleMode();
            
            var fScale= 1.0f;
            if (this.IsLineType())
                return new PointF[0];
            if (this.IsFormatted())
                return new PointF[0];

            // The booleans are the reverse of the value-collecting calls: the one before Scale and
            // Scale itself are false, and the one after Points is true. Only the points are
            // returned.
            this.CollectRegionPixels(out List<float> Values, out int Slot, false, false, out List<System.Drawing.PointF> Points, true, Image, ref fScale);
            return Points.ToArray();
		}

        /// <summary>
        /// Returns the standard deviation of all values inside label
        /// </summary>
        public double ROIStandardDeviation(DicomImage Image, bool Scale)
		{
            this.ValidateScaleMode();
            
            var dblMean = 0.0d;
            var dblSigmaSquare = 0.0d;
            var fScale = 1.0f;
            if (this.IsLineType())
                return 0;
            if (this.IsFormatted())
                return 0;

            this.CollectRegionPixels(out List<float> Values, out int Slot, true, Scale, out List<System.Drawing.PointF> Points, false, Image, ref fScale);

            // Slot is treated as the value count. Fewer than two values return 0, because the n -
            // 1 divisor would be zero.
            if (Slot <= 1)
                return 0;

            for (var IndexA = 0; IndexA < Slot; IndexA = IndexA + 1)
            {
                dblMean = dblMean + Values[IndexA];
                dblSigmaSquare = dblSigmaSquare + Values[IndexA] * Values[IndexA];
            }

            // dblMean actually holds the running sum. For the values 2, 4 and 6: the sum is 12 and
            // the sum of squares is 56, so (56 - 144/3) / 2 = 4 and the deviation is 2.
            var dblVariance = (dblSigmaSquare - dblMean * dblMean / Slot) / (Slot - 1);
            // Rounding in the sum-of-squares formula can push a near-zero variance slightly
            // negative, so it is clamped to 0.
            if (dblVariance < 0)
                return 0;

            return Math.Sqrt(dblVariance);
		}


		private bool IsPointInRegion(Region RegionA, PointF PointA, PointF PointB, double Cos, double Sine)
		{
            PointF computedPoint = new PointF();

            // Rotates PointA about PointB using the given Cos and Sine, with the Y difference
            // negated. For example, Cos 0, Sine 1, PointA (1,0) and PointB (0,0) give (0,1).
            if (Sine != 0.0 || Cos != 1.0)
            {
                computedPoint.X = (float)((PointA.X - PointB.X) * Cos + (PointA.Y - PointB.Y) * Sine + PointB.X);
                computedPoint.Y= (float)((PointA.X - PointB.X) * Sine - (PointA.Y - PointB.Y) * Cos + PointB.Y);
                return RegionA.IsVisible(computedPoint);
            }
            
            return RegionA.IsVisible(PointA);
		}

		/// <summary>
		/// AreaA comes from GetBounds and is normalized last. The line-style types keep the
		/// empty-constructed Region created first.
		/// </summary>
		private void BuildRegion(out Region RegionA, out RectangleF AreaA, RectangleF AreaB, PointF[] PointsA)
		{
            int IndexA;

            RegionA = new Region();
			AreaA = this.GetBounds(AreaB, PointsA);

			switch (this.LabelType)
			{
				case WelroVo.Enums.LabelType.Text:
				case WelroVo.Enums.LabelType.Special:
				case WelroVo.Enums.LabelType.Formatted:
				case WelroVo.Enums.LabelType.CustomFormatted:
				case WelroVo.Enums.LabelType.Rectangle:
				case WelroVo.Enums.LabelType.Image:
                { 
					RegionA = new Region(DicomHelpers.RoundRectangle(DicomHelpers.Normalize(AreaB)));
					break;
				}
				case WelroVo.Enums.LabelType.Ellipse:
				{
                    var fPath=new GraphicsPath();
                    fPath.AddEllipse(AreaB);
					RegionA = new Region(fPath);
					break;
				}
				case WelroVo.Enums.LabelType.Polygon:
				{
                    var fPath=new GraphicsPath();
                    // AddLines joins the points in order, and the region fill closes the figure.
                    fPath.AddLines(PointsA);					
					RegionA = new Region(fPath);
					break;
				}
				case WelroVo.Enums.LabelType.Bitmap:
				{
                    // Each point adds a 1×1 cell to the union, so at least one point is required.
                    var fRec=new RectangleF(PointsA[0].X, PointsA[0].Y, 1, 1);
					RegionA = new Region(fRec);
					for (IndexA = 1; IndexA < PointsA.Length; IndexA++)
					{                        
                        var R=new Region(new RectangleF(PointsA[IndexA].X, PointsA[IndexA].Y, 1, 1));
						RegionA.Union(R);
					}
					break;
				}
				case WelroVo.Enums.LabelType.Line:
				case WelroVo.Enums.LabelType.PolyLine:
				case WelroVo.Enums.LabelType.Arc:
				case WelroVo.Enums.LabelType.Arrow:
				case WelroVo.Enums.LabelType.Ruler:
					break;
			}
			AreaA = DicomHelpers.Normalize(AreaA);
		}
	}
}
