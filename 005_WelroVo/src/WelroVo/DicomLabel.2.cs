/*
 * Gives a label copy, thread-safe event subscription, change notification, outline geometry,
 * display text, extent measurement and drawing, and a 3D placement transform. Drawing and bound
 * calculation both walk the label tree through Traverse with a request or state object whose
 * callback does the work. Change notification goes to subscribers of LabelChanged first and then
 * to those of Invalidate. The three events share one lock-free add/remove pattern over their
 * backing fields.
 */
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.EventArguments;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Media.Media3D;
using Matrix = System.Drawing.Drawing2D.Matrix;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using SizeF = System.Drawing.SizeF;

namespace WelroVo
{
  public partial class DicomLabel
  { 
    #region Methods
    /// <summary>
    /// MemberwiseClone shares every reference field, so each non-null font, pen, brush, string
    /// format and point array is replaced by its own copy; disposing or editing those on the copy
    /// then leaves the source untouched. Child labels are copied through the collection's
    /// Clone(true).
    /// </summary>
    private DicomLabel CloneLabel(bool deep) 
    {
      DicomLabel result = MemberwiseClone() as DicomLabel;
      if (m_Font != null)
        result.m_Font = m_Font.Clone() as Font;
      if (this.pen != null)
        result.pen = this.pen.Clone() as Pen;
      if (this.selectPen != null)
        result.selectPen = this.selectPen.Clone() as Pen;
      if (this.fillBrush != null)
        result.fillBrush = this.fillBrush.Clone() as Brush;
      if (this.textBrush != null)
        result.textBrush = this.textBrush.Clone() as Brush;
      if (this.TextFormat != null)
        result.TextFormat = this.TextFormat.Clone() as StringFormat;
      if (m_Points != null)
        result.m_Points = m_Points.Clone() as PointF[];
      result.ChildLabels = ChildLabels.Clone(true) as DicomLabelCollection;
      return result;
    }

    /// <summary>
    /// Virtual so derived label types can supply their own temporary copy; the base version returns
    /// a CloneLabel copy.
    /// </summary>
    internal virtual DicomLabel TempClone()
    {
      return CloneLabel(false);
    }
    #endregion

    /// <summary>
    /// Each accessor reads the current delegate, builds the combined or reduced list, and publishes
    /// it only if the field still holds what was read; otherwise it loops, so concurrent add and
    /// remove calls can't lose a subscription. Handlers are stored in LabelChanged2.
    /// </summary>
    public event LabelChangedHandler LabelChanged 
    {
      add 
      {
        LabelChangedHandler oldVal;
        LabelChangedHandler newVal;
        do 
        {
          oldVal = LabelChanged2;
          newVal = (LabelChangedHandler) Delegate.Combine(oldVal, value);
        } 
        while (System.Threading.Interlocked.CompareExchange(ref LabelChanged2, newVal, oldVal) != oldVal);
      }
      remove 
      {
        LabelChangedHandler oldVal;
        LabelChangedHandler newVal;
        do 
        {
          oldVal = LabelChanged2;
          newVal = (LabelChangedHandler) Delegate.Remove(oldVal, value);
        } 
        while (System.Threading.Interlocked.CompareExchange(ref LabelChanged2, newVal, oldVal) != oldVal);
      }
    }

    /// <summary>
    /// Same lock-free pattern as LabelChanged, but stored in LabelChanging; RaiseLabelChanged fires
    /// these after the public handlers.
    /// </summary>
    internal event LabelChangedHandler Invalidate 
    {
      add 
      {
        LabelChangedHandler oldVal;
        LabelChangedHandler newVal;
        do 
        {
          oldVal = LabelChanging;
          newVal = (LabelChangedHandler) Delegate.Combine(oldVal, value);
        } 
        while (System.Threading.Interlocked.CompareExchange(ref LabelChanging, newVal, oldVal) != oldVal);
      }
      remove 
      {
        LabelChangedHandler oldVal;
        LabelChangedHandler newVal;
        do 
        {
          oldVal = LabelChanging;
          newVal = (LabelChangedHandler) Delegate.Remove(oldVal, value);
        } 
        while (System.Threading.Interlocked.CompareExchange(ref LabelChanging, newVal, oldVal) != oldVal);
      }
    }

    /// <summary>
    /// Static, so one subscriber list serves every label in the process.
    /// </summary>
    public static event PSLabelCreatedHandler PSLabelCreated 
    {
      add 
      {
        PSLabelCreatedHandler oldVal;
        PSLabelCreatedHandler newVal;
        do 
        {
          oldVal = PsLabelCreated;
          newVal = (PSLabelCreatedHandler) Delegate.Combine(oldVal, value);
        } 
        while (System.Threading.Interlocked.CompareExchange(ref PsLabelCreated, newVal, oldVal) != oldVal);
      }
      remove 
      {
        PSLabelCreatedHandler oldVal;
        PSLabelCreatedHandler newVal;
        do 
        {
          oldVal = PsLabelCreated;
          newVal = (PSLabelCreatedHandler) Delegate.Remove(oldVal, value);
        } 
        while (System.Threading.Interlocked.CompareExchange(ref PsLabelCreated, newVal, oldVal) != oldVal);
      }
    }
    
    /// <summary>
    /// The null-conditional call skips the event when nobody has subscribed.
    /// </summary>
    internal void RaisePsLabelCreated(object sender, DicomDataSet presentationState, DicomDataSet presentationStateItem) 
    {
      PSLabelCreatedArgs args = new PSLabelCreatedArgs {
        Label = this,
        PresentationState = presentationState,
        PresentationStateItem = presentationStateItem
      };
      PsLabelCreated?.Invoke(args);
    }

    internal void RaiseLabelChanged()
    {
      // The field is copied to a local before the null check, so a concurrent unsubscribe between
      // check and call can't leave a null delegate to invoke. The label is passed as both
      // arguments.
      LabelChangedHandler pc = LabelChanged2;
      if (pc != null) pc(this, this);
      pc = LabelChanging;
      if (pc != null) pc(this, this);
    }

    public void Update() 
    {
      // When DoUpdates is false, no handler of either event is called.
      if (DoUpdates) 
      {
        RaiseLabelChanged();
      }
    }

    /// <summary>
    /// Handlers are notified once while the label is still in its old state and once after the
    /// action, so they see both the before and after values.
    /// </summary>
    internal void ChangeWithUpdate(Action action)
    {
      this.Update();
      action();
      this.Update();
    }

    /// <summary>
    /// Area is treated as the segment from its top-left to its bottom-right corner and rebuilt from
    /// the clipped endpoints. Those come back as integer Points, so any fractional position or size
    /// is lost.
    /// </summary>
    public void ClipTo(RectangleF Rectangle) 
    {
      PointF location;
      location = Area.Location;
      Point[] clipped = ClipSegmentToArea(location, new PointF(Area.Right, Area.Bottom), Rectangle);
      Area = new RectangleF(clipped[0].X, clipped[0].Y, clipped[1].X - clipped[0].X, clipped[1].Y - clipped[0].Y);
    }

    private void DrawReversibleSegment(PointF start, PointF end, RectangleF clipArea) 
    {
      Point[] segment = ClipSegmentToArea(start, end, clipArea);

      // Nothing is drawn when clipping collapses the segment to one point.
      if (segment[0] != segment[1]) 
      {
        ControlPaint.DrawReversibleLine(segment[0], segment[1], DrawingExtensions.GetPenColor(Pen));
      }
    }

    private PointF[] GetOutlinePoints()
    {
      return GetOutlinePoints(Area);
    }

    /// <summary>
    /// Closed shapes repeat their first point at the end so the sequence can be drawn as a closed
    /// outline.
    /// </summary>
    private PointF[] GetOutlinePoints(RectangleF area) 
    {
      PointF[] points = null;

      switch (LabelType) 
      {
        case LabelType.Ellipse:
          points = ArrayFactory.GetEllipsePoints(area);
          break;

        case LabelType.Line:
          points = new[] { area.Location, new PointF(area.Right, area.Bottom) };
          break;

        case LabelType.Arrow:
          points = CreateArrowPoints(area, new Matrix());
          break;

        case LabelType.Polygon:
          points = new PointF[Points.Length + 1];
          Array.Copy(Points, points, Points.Length);
          points[Points.Length] = points[0];
          break;

        case LabelType.PolyLine:
          // The array from Points is returned as is, not copied.
          points = Points;
          break;
        
        case LabelType.Rectangle:
          {
            // Bit 0 of a corner code picks the right edge and bit 1 the bottom edge, so codes 0,
            // 1, 3, 2 give top-left, top-right, bottom-right, bottom-left. For area (10, 20, 30,
            // 40), code 3 gives (10 + 30, 20 + 40 * 2 / 2) = (40, 60).
            int[] corners = new int[] { 0, 1, 3, 2, 0 };

            points = new PointF[5];

            for (int index = 0; index < 4; index++) {
              int corner = corners[index];
              points[index] = new PointF(
                area.X + area.Width * (corner & 1),
                area.Y + area.Height * (corner & 2) / 2f
              );
            }

            // complete polygon
            points[4] = points[0];
          }
          break;

        case LabelType.Bitmap:
        case LabelType.Special:
        case LabelType.Arc:
        default:
          // Types without an outline get one point at the default (0, 0).
          points = new PointF[1];
          break;
      }

      return points;
    }


    
    #region Draw
    /// <summary>
    /// Formatted and Special labels need a non-null image, which builds their text from the label
    /// text; every other type shows NonNullText unchanged.
    /// </summary>
    internal string GetDisplayText(DicomImage image, Matrix transform, Size size, DicomLabel root) 
    {
      string res = null;

      if (LabelType == LabelType.Formatted) {
        res = image.FormatText(NonNullText, transform, size, root);
      } else if (LabelType == LabelType.Special) {
        res = image.GetAnnotation(NonNullText, ScaleMode, transform, size);
      } else {
        res = NonNullText;
      }

      return res;
    }

    /// <summary>
    /// Image3D labels skip the traversal and get a fixed rectangle from -10000 to 10000 on both
    /// axes. Others accumulate their extent through Traverse with the state's RenderHidden
    /// callback. Rectangle.Ceiling rounds location and size up to whole numbers.
    /// </summary>
    internal Rectangle GetBoundingRectangle(Matrix[] matrices, Rectangle bounds, DicomImage image, IDrawingSurface surface) 
    {
      BoundsState state = new BoundsState();
      state.Context = surface;
      state.Bounds = bounds;
      state.Image4 = image;
      if (this.ScaleMode == ScaleMode.Image3D) {

        return Rectangle.FromLTRB(-10000, -10000, 10000, 10000);
      }

      RectangleF extent = RectangleF.Empty;
      this.Traverse(state.RenderHidden, matrices, null, ref extent);
      return Rectangle.Ceiling(extent);
    }

    internal void Draw(IDrawingSurface surface, Matrix[] matrices, Rectangle bounds, DicomImage image) 
    {
      BoundsRequest request = new BoundsRequest();
      request.Context = surface;
      request.Bounds = bounds;
      request.Image5 = image;

      // A null image does not block drawing; only an image that rejects the label stops it.
      if (request.Image5 != null && !request.Image5.IsLabelValid(this))
        return;

      RectangleF extent = new RectangleF();
      // The extent is only needed for the Traverse signature and is dropped afterwards.
      this.Traverse(request.RenderVisible, matrices, null, ref extent);
    }

    /// <summary>
    /// Reference lines and Image3D labels both use doLabelScaleOutput; every other label keeps its
    /// own ScaleMode.
    /// </summary>
    internal ScaleMode GetEffectiveScaleMode()
    {
      switch (LabelType)
      {
        case LabelType.ReferenceLine:
          return ScaleMode.doLabelScaleOutput;
      }
      if (ScaleMode == ScaleMode.Image3D) return ScaleMode.doLabelScaleOutput;
      return ScaleMode;
    }
    #endregion

    #region 3D
    /// <summary>
    /// The frame is placed at the label centre mapped onto Plane in 3D, oriented by the plane
    /// normal and vertical direction, scaled, and combined with a Z rotation by the negated Angle
    /// in radians. The out bounds come from the corners after they are shifted so the label centre
    /// sits at the origin, then multiplied by scale.
    /// </summary>
    internal SharpDX.Matrix Get3DTransform(out RectangleF bounds, float scale) {
      RectangleF labelBounds;
      PointF[] corners;
      Plane3D plane;
      {
        Point3DProjector projector = new Point3DProjector();
        projector.Owner = this;

        labelBounds = GetBounds(Area, Points);
        corners = ArrayFactory.GetCorners(labelBounds);
        projector.Origin = ArrayFactory.GetCenter(labelBounds);
         
        Array.ConvertAll<PointF, Point3D>(corners, projector.ProjectTo3D);
        corners = Array.ConvertAll<PointF, PointF>(corners, c => new PointF(c.X - projector.Origin.X, c.Y - projector.Origin.Y));

        plane = Plane;

        SharpDX.Matrix transform = (
          MatrixExtensions.CreateFrame(
            DrawingExtensions.ToVector3(plane.To3D(projector.Origin)), 
            DrawingExtensions.ToVector3(Plane.Normal),
            DrawingExtensions.ToVector3(plane.Vertical2D()), 
            scale
          ) * SharpDX.Matrix.RotationZ(-ArrayFactory.ToRadians(Angle))
        );

        RectangleF scaledBounds = RectangleF.FromLTRB(
          corners.Min(DelegateCache.Instance.GetFirstX) * scale,
          corners.Min(DelegateCache.Instance.GetFirstY) * scale,
          corners.Max(DelegateCache.Instance.GetSecondX) * scale, 
          corners.Max(DelegateCache.Instance.GetSecondY) * scale
        );

        bounds = scaledBounds;

        return transform;
      }
    }
    #endregion
  }
}
