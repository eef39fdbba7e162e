using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WelroVo.Enums;
using System.Windows.Media.Media3D;

namespace WelroVo {
  public partial class DicomLabel {
    public int FontIndex {
      get {
        return m_FontIndex;
      }
      set {
        m_FontIndex = value;
      }
    }

    /// <summary>
    /// Region to repaint when the label changes, in label coordinates. Polygons and polylines use
    /// the bounding box of their points (points (2,5) and (8,1) give X 2, Y 1, width 6, height 4),
    /// or an empty rectangle with no points. Annotated auto-sized labels get a fixed 10000 by 10000
    /// square from the origin. Other labels use the normalized Area.
    /// </summary>
    internal RectangleF UpdateArea {
      get {
        RectangleF area;
        if (LabelType == LabelType.Polygon || LabelType == LabelType.PolyLine) {
          if (m_Points == null || m_Points.Length == 0) {
            area = RectangleF.Empty;
          }
          else {
            float top = m_Points[0].Y;
            float bottom = top;
            float left = m_Points[0].X;
            float right = left;
            PointF[] points = m_Points;
            for (int i = 0; i < points.Length; i++) {
              PointF point = points[i];
              left = Math.Min(left, point.X);
              right = Math.Max(right, point.X);
              top = Math.Min(top, point.Y);
              bottom = Math.Max(bottom, point.Y);
            }
            area = new RectangleF(left, top, right - left, bottom - top);
          }
        }
        else if (IsAnnotated() && AutoSize) {
          area = new RectangleF(0, 0, 10000, 10000);
        }
        else {
          area = DicomUtilities.Normalize(Area);
        }
        // Arrows grow on every side by their arrow size, computed with an identity matrix.
        if (LabelType == LabelType.Arrow) {
          float newRadius = (float)GetArrowSize(Area, new Matrix());
          area.Inflate(newRadius, newRadius);
        }
        // Any select mode adds 7 units on each side.
        if (SelectMode != SelectMode.None) {
          area.Inflate(7, 7);
        }
        return area;
      }
    }

    /// <summary>
    /// Change listeners receive the normalized UpdateArea, so a change covers everything the label
    /// may occupy.
    /// </summary>
    public void Update() {
      RaiseChangeEvents(DicomUtilities.Normalize(UpdateArea));
    }

    /// <summary>
    /// Change events go out with an empty rectangle.
    /// </summary>
    internal void ResetArea() {
      RaiseChangeEvents(RectangleF.Empty);
    }

    internal void ApplyArea(RectangleF area) {
      RaiseChangeEvents(DicomUtilities.Normalize(area));
    }

    public bool isShutter {
      get {
        return m_shutter;
      }
      set {
        // Events are raised only on a real change, so assigning the current value repaints
        // nothing.
        if (value != m_shutter) {
          m_shutter = value;
          Update();
        }
      }
    }

    public bool RotateAlignmentWithImage {
      get {
        return m_RotateAlignmentWithImage;
      }
      set {
        if (value != m_RotateAlignmentWithImage) {
          m_RotateAlignmentWithImage = value;
          Update();
        }
      }
    }

    /// <summary>
    /// The diagonal from Area's top-left to its bottom-right corner is clipped against the
    /// rectangle. Area is then rebuilt from the two returned integer points, so the new Area has
    /// whole-number coordinates.
    /// </summary>
    public void ClipTo(RectangleF Rectangle)

    {
      Point[] intersect = ClipLine(Area.Location, new PointF(Area.Right, Area.Bottom), Rectangle);
      Area = new RectangleF(intersect[0].X, intersect[0].Y, intersect[1].X - intersect[0].X, intersect[1].Y - intersect[0].Y);
    }

    public bool isInterpolated {
      get {
        return m_interpolated;
      }
      set {
        if (value != m_interpolated) {
          m_interpolated = value;
          Update();
        }
      }
    }

    private void DrawGuideLine(PointF start, PointF end, RectangleF bounds) {
      Point[] intersect = ClipLine(start, end, bounds);
      // A line clipped down to a single point is not drawn. ControlPaint draws a reversible line,
      // so drawing the same line again restores the screen.
      if (intersect[0] != intersect[1]) {
        ControlPaint.DrawReversibleLine(intersect[0], intersect[1], Pen.Color);
      }
    }

    private PointF[] GetAreaPoints() {
      return GetShapePoints(Area);
    }

    private PointF[] GetShapePoints(RectangleF area) {
      switch (LabelType) {
        case LabelType.Ellipse:
          return DicomUtilities.GetEllipsePoints(area);
        case LabelType.Rectangle: {
            PointF[] result = new PointF[5];
            // Bit 0 of each corner code selects the right edge and bit 1 the bottom edge. For area
            // (10,20,30,40) the order 0,1,3,2 gives (10,20), (40,20), (40,60), (10,60), which
            // traces the outline.
            int[] corners = new int[] { 0, 1, 3, 2, 0 };
            for (int vertex = 0; vertex < 4; vertex++) {
              int corner = corners[vertex];
              result[vertex] = new PointF(area.X + area.Width * (corner & 1), area.Y + area.Height * (corner & 2) / 2f);
            }
            // The first corner is repeated to close the outline, so the fifth corner code is never
            // read.
            result[4] = result[0];
            return result;
          }
        case LabelType.Line: {
            PointF[] result = new PointF[2];
            result[0] = area.Location;
            result[1] = new PointF(area.Right, area.Bottom);
            return result;
          }
        case LabelType.PolyLine:
          return Points;
        case LabelType.Polygon: {
            // Polygons are closed by appending their first point. Polylines are returned as
            // stored.
            PointF[] result = new PointF[Points.Length + 1];
            Array.Copy(Points, result, Points.Length);
            result[Points.Length] = result[0];
            return result;
          }
        case LabelType.Arrow:
          return CreateArrowHeadPoints(area, new Matrix());
        default:
          // Other types yield one point at the origin.
          return new PointF[1];
      }
    }

    internal string GetDisplayText(DicomImage image, Matrix transform, Size size) {
      LabelType labelType = LabelType;
      // Special labels are resolved by the image from its annotation data. Formatted labels have
      // their tokens expanded. All others show their text as is.
      if (labelType == LabelType.Special) {
        return image.GetAnnotationText(NonNullText, ScaleMode, transform, size);
      }
      if (labelType == LabelType.Formatted) {
        return image.ExpandLabelTokens(NonNullText, transform);
      }
      return NonNullText;
    }

    internal Rectangle GetBounds3(Matrix[] transforms, RectangleF area) {
      BoundsCalculation calculation = new BoundsCalculation();
      // The transform is chosen by using ScaleMode as an index into transforms. The transformed
      // area is rounded outward to whole pixels.
      calculation.Bounds = Rectangle.Ceiling(MatrixExtensions.TransformRectangleF(transforms[(int)ScaleMode], area));
      // RenderLabel runs with calculation.Include in place of a drawing callback, and the returned
      // Bounds is whatever that leaves.
      RenderLabel(calculation.Include, transforms, true);
      return calculation.Bounds;
    }

    internal void Draw(Graphics g, Matrix[] transforms, Rectangle bounds, DicomImage image) {
      DrawingContext context = new DrawingContext();
      context.Graphics = g;
      context.Bounds = bounds;
      context.Image = image;
      if (!Visible) {
        return;
      }
      if (context.Image != null && !context.Image.IsLabelValid(this)) {
        return;
      }
      // Labels not in Image3D mode render through RenderLabel with the context's DrawPart.
      if (ScaleMode != ScaleMode.Image3D) {
        RenderLabel(context.DrawPart, transforms, false);
        return;
      }
      DicomImage3D dicomImage = context.Image as DicomImage3D;
      if (dicomImage == null) {
        return;
      }
      Plane3D? plane = dicomImage.ImagePlane();
      if (!plane.HasValue) {
        return;
      }
      List<PointF> list = new List<PointF>();
      foreach (Point3D point in Points3D) {
        // If any 3D point is more than 0.1 from the current image plane, nothing is drawn at all.
        if (Math.Abs(plane.Value.GetDistance(point)) > 0.1) {
          return;
        }
        // Each point is mapped into image space for the bounds size, then offset by the bounds
        // location.
        list.Add(PointF.Add(dicomImage.WorldToImage(point, context.Bounds.Size), (Size)context.Bounds.Location));
      }
      context.Graphics.DrawLines(Pen, list.ToArray());
    }

    private ScaleMode GetEffectiveScaleMode() {
      // Reference lines always use doLabelScaleOutput, whatever their ScaleMode.
      if (LabelType == LabelType.ReferenceLine) {
        return ScaleMode.doLabelScaleOutput;
      }
      return ScaleMode;
    }
  }
}
