/*
 * Converts a label's coordinates between scale modes (image, output and 3D volume) and derives
 * physical lengths and areas from pixel spacing. The Rescale overloads build arrays of current and
 * target transforms, indexed by scale mode, and pass them to ApplyScale. ApplyScale moves the
 * points and then records the new mode in m_ScaleMode. For 3D images it goes through the output
 * mode using recursive calls. ROILength and ROIArea route to ComputeLength and ComputeArea, which
 * get spacing from GetSpacing and then switch on the label type; ScaleMode, Area and Points are
 * the shared state all of these read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WelroVo
{
   public partial class DicomLabel
   {
      /// <summary>
      /// Builds the graphic points with null matrices and a scale of 1, using the image cell size,
      /// or the whole viewer size when there is no image. It then offsets only the first two points
      /// by the cell location, so BuildGraphicPoints must produce at least two points.
      /// </summary>
      internal PointF[] GetDisplayPoints(DicomImage image, DicomViewer viewer)
      {
         PointF[] pF;
         SizeF sF;
         RectangleF area = Area;
         Matrix matrix = null;
         Matrix matrix1 = null;
         Size size = (image != null ? image.CellSize(viewer) : viewer.Size);
         BuildGraphicPoints(area, out pF, image, matrix, matrix1, size, Points, 1f);
         sF = (image != null ? new SizeF(image.CellLocation(viewer)) : SizeF.Empty);
         return new PointF[] { pF[0] + sF, pF[1] + sF };
      }
      
      /// <summary>
      /// Rescales the current label, or an identical labels in another viewer, according to the specified scale mode
      /// </summary>
      public void Rescale(DicomViewer Viewer, int Index, WelroVo.Enums.ScaleMode NewScaleMode)
      {
         // IsInViewer is true exactly when this label is not in the image's own Labels collection,
         // so such labels are rescaled against the viewer's matrices.
         Rescale(Viewer, Index, !Viewer.Images[Index].Labels.Contains(this), NewScaleMode);
      }

      /// <summary>
      /// Rescales the current label, or an identical labels in another viewer, according to the specified scale mode
      /// </summary>
      public void Rescale(DicomImage Image, Size Size, WelroVo.Enums.ScaleMode NewScaleMode)
      {
         Rectangle rectangle = new Rectangle(Point.Empty, Size);
         // The same array serves as both current and target transforms, so the conversion happens
         // entirely within this image's frame, anchored at the origin.
         Matrix[] matrices = Image.CreateTransforms(rectangle, Image.Matrix(Size));
         ApplyScale(Image, NewScaleMode, rectangle, matrices, matrices);
      }

      /// <summary>
      /// Rescales the current label, or an identical labels in another viewer, according to the specified scale mode
      /// </summary>
      public void Rescale(DicomViewer Viewer, int Index, bool IsInViewer, WelroVo.Enums.ScaleMode NewScaleMode)
      {
         DicomImage image = Viewer.Images[Index];
         Rectangle cellArea = Viewer.CellArea(Index);
         Matrix[] targetTransforms = image.CreateTransforms(cellArea, Viewer.Matrix(Index));
         Matrix[] currentTransforms;
         if (IsInViewer)
         {
            // A viewer-level label starts from the viewer's matrices; an image label starts from
            // the image's own transforms, so only the scale-mode index differs.
            currentTransforms = Viewer.GetMatrices();
         }
         else
         {
            currentTransforms = targetTransforms;
         }
         ApplyScale(image, NewScaleMode, cellArea, currentTransforms, targetTransforms);
      }

      private bool CanRescale()
      {
         return IsShape();
      }

      private void ApplyScale(DicomImage image, WelroVo.Enums.ScaleMode newScaleMode, Rectangle bounds, Matrix[] currentTransforms, Matrix[] targetTransforms)
      {
         ScaleClosure closure = new ScaleClosure();
         closure.Owner = this;
         closure.Bounds = bounds;
         // An unchanged mode returns before any Update call, so the label is not refreshed.
         if (ScaleMode == newScaleMode)
         {
            return;
         }
         // Fused images are unwrapped to their first component repeatedly until a non-fusion image
         // remains.
         while (image is DicomImageFusion)
         {
            image = (image as DicomImageFusion).ImageCollection[0];
         }
         Update();
         if (image is DicomImage3D)
         {
            if (newScaleMode == WelroVo.Enums.ScaleMode.doLabelScaleImage)
            {
               newScaleMode = WelroVo.Enums.ScaleMode.Image3D;
            }
            closure.Volume = image as DicomImage3D;
            // Entering 3D from any mode other than image first brings the points to output mode
            // through a recursive call with a plain DicomImage, which takes the 2D branch; the
            // points are then mapped from output into volume coordinates.
            if (newScaleMode == WelroVo.Enums.ScaleMode.Image3D && ScaleMode != WelroVo.Enums.ScaleMode.doLabelScaleImage)
            {
               Plane = closure.Volume.ImagePlane(1).Value;
               if (ScaleMode != WelroVo.Enums.ScaleMode.doLabelScaleOutput)
               {
                  ApplyScale(new DicomImage(), WelroVo.Enums.ScaleMode.doLabelScaleOutput, closure.Bounds, currentTransforms, targetTransforms);
               }
               ApplyTransform(new Func<PointF, PointF>(closure.OutputToVolume));
            }
            else
            {
               // This branch is also reached when going from image mode to Image3D, so that
               // request throws error 562, as does any non-3D target whose current mode is not
               // Image3D.
               if (ScaleMode != WelroVo.Enums.ScaleMode.Image3D)
               {
                  throw new DicomException(562);
               }
               Plane = closure.Volume.ImagePlane(1).Value;
               // Volume points are mapped back to output coordinates first; if the target is not
               // output mode, a recursive 2D call continues from there.
               ApplyTransform(new Func<PointF, PointF>(closure.VolumeToOutput));
               if (newScaleMode != WelroVo.Enums.ScaleMode.doLabelScaleOutput)
               {
                  ApplyScale(new DicomImage(), newScaleMode, closure.Bounds, currentTransforms, targetTransforms);
               }
            }
         }
         else
         {
            MatrixClosure matrixClosure = new MatrixClosure();
            if (newScaleMode == WelroVo.Enums.ScaleMode.Image3D)
            {
               newScaleMode = WelroVo.Enums.ScaleMode.doLabelScaleImage;
            }
            // Each point is mapped through the current mode's transform and then through the
            // inverse of the target mode's transform. For example, with an identity output
            // transform and an image transform that scales by 2, the point (100,50) becomes
            // (50,25).
            matrixClosure.Transform = currentTransforms[(int)ScaleMode].Clone();
            Matrix target = targetTransforms[(int)newScaleMode];
            matrixClosure.Transform.Multiply(MatrixExtensions.GetGdiInverse(target), MatrixOrder.Append);
            ApplyTransform(new Func<PointF, PointF>(matrixClosure.TransformPoint));
         }
         // Set only after the points have moved; when a recursive call has already set it, this
         // outer call overwrites it with its own final mode.
         m_ScaleMode = newScaleMode;
         Update();
      }

      private Rectangle GetAreaRectangle(DicomViewer viewer, int index)
      {
         // In image and 3D modes the bounds are already in image coordinates; other modes map Area
         // through the inverse viewer matrix and need a viewer, otherwise error 479 is thrown.
         Rectangle rectangle = Rectangle.Truncate(GetBounds(Area, Points));
         if (ScaleMode == WelroVo.Enums.ScaleMode.doLabelScaleImage || ScaleMode == WelroVo.Enums.ScaleMode.Image3D)
         {
            return rectangle;
         }
         if (viewer == null)
         {
            throw new DicomException((ErrorCode)null, 479);
         }
         return Rectangle.Truncate(MatrixExtensions.TransformRectangleF(MatrixExtensions.GetGdiInverse(viewer.Matrix(index)), Area, true));
      }

      private SizeF GetSpacing(DicomImage image, DicomViewer viewer, int index)
      {
         // Image3D measurements use the label's coordinates unscaled.
         if (ScaleMode == WelroVo.Enums.ScaleMode.Image3D)
         {
            return new SizeF(1f, 1f);
         }
         Rectangle area = GetAreaRectangle(viewer, index);
         // With no viewer, GetAreaRectangle would already have thrown unless the mode is
         // image-based, so this path serves image-scaled labels only.
         if (viewer == null)
         {
            return image.SpacingInViewer(area, viewer);
         }
         SizeF spacing = GetSpacingInRect(viewer, image, area);
         // Spacing per displayed unit is carried through the transform for the label's current
         // mode, so it applies to the label's own units.
         return MatrixExtensions.TransformAbsoluteSize(image.CreateTransforms(viewer.CellArea(index, image), image.Matrix(viewer))[(int)ScaleMode], spacing);
      }

      internal static SizeF GetSpacingInRect(DicomViewer viewer, DicomImage image, Rectangle area)
      {
         SizeF spacing = image.SpacingInViewer(area, viewer);
         if (viewer != null)
         {
            // The inverse image matrix converts per-pixel spacing into spacing per display unit.
            spacing = MatrixExtensions.TransformAbsoluteSize(MatrixExtensions.GetGdiInverse(image.Matrix(viewer)), spacing);
         }
         return spacing;
      }

      /// <summary>
      /// Returns the scaled length of the label or roi
      /// </summary>
      public float ROILength(DicomImage Image)
      {
         return ComputeLength(Image, null, 0);
      }

      /// <summary>
      /// Returns the scaled length of the label or roi
      /// </summary>
      public float ROILength(DicomViewer Viewer, int Index)
      {
         return ComputeLength(Viewer.Images[Index], Viewer, Index);
      }

      private float ComputeLength(DicomImage image, DicomViewer viewer, int index)
      {
         SizeF spacing = GetSpacing(image, viewer, index);
         // Absolute values are taken because Area can have a negative width or height when it is
         // drawn backwards.
         float width = Math.Abs(spacing.Width * Area.Width);
         float height = Math.Abs(spacing.Height * Area.Height);
         switch (LabelType)
         {
            case Enums.LabelType.Line:
            case Enums.LabelType.Arrow:
            {
               // Hypotenuse of the scaled extents; for example, a width of 3 and a height of 4
               // give 5.
               return (float)Math.Sqrt((double)(width * width + height * height));
            }
            case Enums.LabelType.Rectangle:
            {
               return (width + height) * 2f;
            }
            case Enums.LabelType.Ellipse:
            {
               // A degenerate ellipse collapses into a line that is traversed twice.
               if (width == 0f)
               {
                  return height * 2f;
               }
               if (height == 0f)
               {
                  return width * 2f;
               }
               // The ratio is below 0.5 in magnitude, so the squared terms shrink and the loop
               // ends. For a width of 4 and a height of 2, the ratio is 1/6 and the sum is about
               // 36/35, giving π·6/2·1.0286, which is about 9.69. Equal axes give a ratio of 0 and
               // a result of π·width.
               float ratio = (width - height) / (width + height) / 2f;
               float sum = 1f;
               float term = 1f;
               while (term > 1e-08)
               {
                  term *= ratio * ratio;
                  sum += term;
               }
               return (float)(Math.PI * (width + height) / 2d * sum);
            }
            case Enums.LabelType.Ruler:
            {
               // A ruler's length is its diagonal tick measure, taken from the transform for the
               // effective scale mode; the units output is discarded.
               if (viewer == null)
               {
                  throw new DicomException((ErrorCode)null, 479);
               }
               int cellIndex = viewer.Images.IndexOf(image);
               Matrix matrix = image.Matrix(viewer);
               Rectangle cellArea = viewer.CellArea(cellIndex, image);
               Matrix transform = image.CreateTransforms(cellArea, matrix)[(int)GetEffectiveScaleMode()];
               string units;
               return CalculateTickSpacing(LengthUnits.Diagonal, image, transform, matrix, cellArea.Size, out units);
            }
            case Enums.LabelType.Text:
            case Enums.LabelType.Bitmap:
            {
               return 0f;
            }
            case Enums.LabelType.PolyLine:
            case Enums.LabelType.Polygon:
            {
               float spacingX = spacing.Width;
               float spacingY = spacing.Height;
               int count = Points.Length;
               float length = 0f;
               int start;
               PointF previous;
               // A polyline starts from its first point, while a polygon starts from its last
               // point so that the closing edge is counted. Each axis is scaled by its own spacing
               // before the square root.
               if (LabelType != Enums.LabelType.Polygon)
               {
                  start = 1;
                  previous = Points[0];
               }
               else
               {
                  start = 0;
                  previous = Points[count - 1];
               }
               for (int i = start; i < count; i++)
               {
                  PointF current = Points[i];
                  length += (float)Math.Sqrt((double)((current.X - previous.X) * (current.X - previous.X) * spacingX * spacingX + (current.Y - previous.Y) * (current.Y - previous.Y) * spacingY * spacingY));
                  previous = current;
               }
               return length;
            }
            default:
            {
               return 0f;
            }
         }
      }

      /// <summary>
      /// Returns the scaled area of the label or roi
      /// </summary>
      public float ROIArea(DicomViewer Viewer, int Index)
      {
         return ComputeArea(Viewer.Images[Index], Viewer, Index);
      }

      /// <summary>
      /// Returns the scaled area of the label or roi
      /// </summary>
      public float ROIArea(DicomImage Image)
      {
         return ComputeArea(Image, null, 0);
      }

      private float ComputeArea(DicomImage image, DicomViewer viewer, int index)
      {
         SizeF spacing = GetSpacing(image, viewer, index);
         // Falls back to the viewer's image before the pixels are collected.
         if (image == null)
         {
            image = viewer.Images[index];
         }
         float pixelArea = spacing.Width * spacing.Height;
         switch (LabelType)
         {
            case Enums.LabelType.Ellipse:
            {
               // Uses full axes, hence the division by 4; for example, a width of 4, a height of 2
               // and a pixel area of 1 give 2π, about 6.28.
               return Math.Abs((float)Math.PI * pixelArea * Area.Width * Area.Height / 4f);
            }
            case Enums.LabelType.Rectangle:
            {
               return Math.Abs(pixelArea * Area.Width * Area.Height);
            }
            case Enums.LabelType.Text:
            case Enums.LabelType.Line:
            case Enums.LabelType.PolyLine:
            case Enums.LabelType.Arrow:
            {
               return 0f;
            }
            default:
            {
               List<float> values;
               int pixelCount;
               List<PointF> pixelPoints;
               // Other shapes, such as polygons, count their enclosed pixels. pixelArea is passed
               // by reference, so this call may change it before the multiplication.
               CollectLabelValues(out values, out pixelCount, false, false, out pixelPoints, false, image, ref pixelArea);
               return pixelCount * pixelArea;
            }
         }
      }

      /// <summary>
      /// Returns the distance units for the label or roi
      /// </summary>
      public string ROIDistanceUnits(DicomImage Image)
      {
         // Units are resolved without a viewer, using index 0.
         return ResolveUnits(Image, null, 0);
      }

      /// <summary>
      /// Returns the distance units for the label or roi
      /// </summary>
      public string ROIDistanceUnits(DicomViewer Viewer, int Index)
      {
         return ResolveUnits(Viewer.Images[Index], Viewer, Index);
      }
   }
}
