/*
 * Measures a label's length or perimeter and area, computes the mean, standard deviation and pixel
 * coordinates inside its region of interest, and builds hit-test regions. Length and area scale
 * the label's extents by the per-axis pixel spacing from GetSpacing, so results come out in
 * physical units rather than pixels. The statistics and coordinate methods first call
 * ValidateScaleMode and return 0 or null for linear or annotated labels. Only then do they ask
 * CollectPixels for values or points, so that step runs only for shapes that enclose pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Enums;

#region DicomLabel

namespace WelroVo
{
    public partial class DicomLabel
    {
      #region Internals
          /// <summary>
          /// In Image3D mode the length is the sum of the segment lengths along Points3D. Otherwise
          /// each shape type gets its own length formula from the spacing-scaled Area or Points.
          /// </summary>
          private float MeasureLength(DicomImage image, DicomViewer viewer, int index)
          { if (ScaleMode == ScaleMode.Image3D)
            { double total = 0;
              int step = 0;
              while (step < Points3D.Count - 1)
              { total += (Points3D[step + 1] - Points3D[step]).Length;
                step++;
              }
              return (float)total;
            }

            SizeF spacing = GetSpacing(image, viewer, index);
            float width = Math.Abs(spacing.Width * Area.Width);
            float height = Math.Abs(spacing.Height * Area.Height);

            switch (LabelType)
            { case LabelType.Text:
              case LabelType.Bitmap:
                return 0;

              case LabelType.Ellipse:
                // A flat ellipse is traced out and back, so its length is twice the non-zero
                // extent.
                if (width == 0)
                  return height * 2;
                if (height == 0)
                  return width * 2;
                // Area holds full axes, so π(w+h)/2 equals π(a+b) with semi-axes a and b. The
                // correction factor is 1 + r² + r⁴ + ... with |r| ≤ 1/2, so each term shrinks at
                // least fourfold. For w = h = 10, r is 0, the factor stays 1, and the result is
                // about 31.4, the circumference of a circle of diameter 10.
                float ratio = (width - height) / (width + height) / 2;
                float factor = 1;
                float term = 1;
                while (term > 1e-08)
                { term *= ratio * ratio;
                  factor += term;
                }
                return (float)(Math.PI * (width + height) / 2 * factor);

              case LabelType.Rectangle:
                return (width + height) * 2;

              case LabelType.Line:
              case LabelType.Arrow:
                // A line or arrow spans Area diagonally, so its length is the hypotenuse of the
                // scaled width and height.
                return (float)Math.Sqrt(width * width + height * height);

              case LabelType.PolyLine:
              case LabelType.Polygon:
                float xScale = spacing.Width;
                float yScale = spacing.Height;
                int count = Points.Length;
                float length = 0;
                int start;
                PointF previous;
                // A polygon starts from its last point, so the closing edge back to Points[0] is
                // counted; a polyline stays open.
                if (LabelType != LabelType.Polygon)
                { start = 1;
                  previous = Points[0];
                }
                else
                { start = 0;
                  previous = Points[count - 1];
                }
                for (int n = start; n < count; n++)
                { PointF point = Points[n];
                  // Each axis difference is scaled by its own spacing before the distance is
                  // taken, so anisotropic pixels measure correctly.
                  length += (float)Math.Sqrt((point.X - previous.X) * (point.X - previous.X) * xScale * xScale + (point.Y - previous.Y) * (point.Y - previous.Y) * yScale * yScale);
                  previous = point;
                }
                return length;

              default:
                return 0;
            }
          }

          private bool IsPointInRotatedRegion(Region region, PointF point, PointF center, double cos, double sin)
          { if (cos == 1 && sin == 0)
            return region.IsVisible(point);


            // The point is mapped back into the region's unrotated frame about center, so the
            // unrotated region can be tested directly.
            float xNew = (float)((point.X - center.X) * cos + (point.Y - center.Y) * sin + center.X);
            // The inverse rotation keeps the axis orientation, matching the unrotated case.
            float yNew = (float)(-(point.X - center.X) * sin + (point.Y - center.Y) * cos + center.Y);


            return region.IsVisible(xNew,yNew);


          }
          private void CreateHitRegion(out Region region, out RectangleF roi)
          {
              GraphicsPath path;
              // Label types not listed in the switch, such as Line, Arrow and PolyLine, keep this
              // empty region and never register a hit.
              region = new Region();
              roi = GetBounds2();
              switch (LabelType)
              {
                  case LabelType.Text:
                  case LabelType.Rectangle:
                  case LabelType.Special:
                  case LabelType.Image:
                  case LabelType.Formatted:
                      region = new Region(DicomUtilities.Normalize(Area));
                      break;

                  case LabelType.Polygon:
                      path = new GraphicsPath();
                      path.AddLines(Points);
                      region = new Region(path);
                      break;

                  case LabelType.Ellipse:
                      path = new GraphicsPath();
                      path.AddEllipse(Area);
                      region = new Region(path);
                      break;

                  case LabelType.Bitmap:
                      // A bitmap label's region is the union of 1×1 cells, one placed at each of
                      // its points.
                      region = new Region(new RectangleF(Points[0].X, Points[0].Y, 1f, 1f));
                      int num = 1;
                      while (num<Points.Length)
                      {
                          Region region1 = new Region(new RectangleF(Points[num].X, Points[num].Y, 1f, 1f));
                          region.Union(region1);
                          num++;
                      }
                      break;
              }
              roi = DicomUtilities.Normalize(roi);
          }
    #endregion
      public float ROIArea(DicomViewer Viewer, int Index)
      {
          // Both overloads end in CalculateArea. This one takes the image from the viewer at
          // Index; the other passes a null viewer and index 0.
          return this.CalculateArea(Viewer.Images[Index], Viewer, Index);
      }

      public float ROIArea(DicomImage Image)
      {
       return this.CalculateArea(Image, null, 0);
      }

      public double ROIMean(DicomImage Image, bool Scale)
      { double[] pixels;
        double vr = 0;
        int count;
        PointF[] points;

        ValidateScaleMode();
        if (IsLinearShape())
        { return 0;
        }
        if (IsAnnotated())
        { return 0;
        }
        // The value array may be longer than count, so only the first count entries are summed.
        CollectPixels(out pixels, out count, true, Scale, out points, false, Image);
        int i = 0;
        while (i < count)
        { vr += pixels[i];
          i++;
        }
        if (count == 0)
        { return 0;
        }
        return vr/count;
      }

      private  float CalculateArea(DicomImage image, DicomViewer viewer, int index)
      { 
          float add;
        int geu;
        double[] lvx;
          PointF[] points;
          SizeF spacing = GetSpacing(image, viewer, index);
          // GetSpacing is called before this fallback, so it must cope with a null image when a
          // viewer is given.
          if (image == null)
          {
              image = viewer.Images[index];
          }
          // The physical area of a single pixel; for example, 0.5 × 0.5 spacing gives 0.25.
          add = spacing.Width * spacing.Height;
          switch (LabelType)
          {
              case LabelType.Line:
              case LabelType.PolyLine:
              case LabelType.Arrow:
              case LabelType.Text:
                  return 0;
              case LabelType.Rectangle:
                  // Abs handles an Area dragged backwards, whose width or height is negative.
                  return Math.Abs(add * Area.Width * Area.Height);
              case LabelType.Ellipse:
                  // π·w·h/4 equals π·a·b. For example, 10×20 at 0.25 per pixel gives about 39.27.
                  return Math.Abs((float)Math.PI * add * Area.Width * Area.Height / 4);
              default:

                    lvx= null;
                    // Other shapes are measured by counting the enclosed pixels and multiplying
                    // the count by the pixel area.
                    CollectPixels(out lvx, out geu, false, false, out points, false, image);
                    return geu * add;
          }
          }
    public double ROIStandardDeviation(DicomImage Image,bool Scale)
       { int
         count;
         int i;
         double[]
         pixels;
         double
         variance;
         double
         peak = 0;
         double valley = 0;
        PointF[] points;

         ValidateScaleMode();
         if (IsLinearShape())
         { return 0;
         }
         if (IsAnnotated())
         { return 0;
         }
         CollectPixels(out pixels, out count, true, Scale, out points, false, Image);
         i = 0;
    
          // A single pass gathers the sum and the sum of squares.
          while(i<count )
          { peak += pixels[i];
            valley += pixels[i]*pixels[i];
            i++;
          }
          
          if (count<=1)
          { return 0;
          }
          // Sample variance with n − 1. For pixels 2 and 4, (20 − 36/2)/1 = 2, so the result is
          // about 1.414. Rounding can make it slightly negative, which is clamped to 0.
          variance = (valley - peak*peak/count)/(count-1);
          if (variance<0)
          { return 0;
          }
          return Math.Sqrt(variance);               
       }

      public PointF[] ROIPoints(DicomImage Image)
      { int count;
        double[] pixels;
        PointF[] points;

        ValidateScaleMode();
        if (IsLinearShape())
        { return null;
        }
        if (IsAnnotated())
        { return null;
        }
        CollectPixels(out pixels, out count, false, false, out points, true, Image);
        // CollectPixels may return a larger buffer, so it is trimmed to the count actually found.
        Array.Resize(ref points,count);
        return points;
      }
    }
}


#endregion
