/*
 * Gives a label independent copies of its drawing resources, and uses lock-free compare-and-swap
 * accessors for its instance and static events. It raises LabelChanged and then Invalidate through
 * RaiseLabelChanged, which Update, gated by DoUpdates, and ApplyUpdate call. The rest turns the
 * label's Area, Points and LabelType into outline points, display text, pixel bounds, a
 * visible-only drawing pass and a 3D transform, much of it through helpers defined elsewhere in
 * the class.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.EventArguments;

namespace WelroVo
{
    public partial class DicomLabel
    {
        private DicomLabel DeepClone(bool cloneChildren)
        {
            // MemberwiseClone copies fields shallowly, so the clone would share every brush, pen,
            // font, format and point array with this label; the lines below replace each non-null
            // one with its own copy, so disposing or changing one label's resources leaves the
            // other intact.
            var clone = MemberwiseClone() as DicomLabel;
            if (fillBrush != null) clone.fillBrush = fillBrush.Clone() as Brush;
            if (m_Font != null) clone.m_Font = m_Font.Clone() as Font;
            if (borderPen != null) clone.borderPen = borderPen.Clone() as Pen;
            // Array Clone is shallow, but PointF is a struct, so the clone gets separate point
            // values.
            if (m_Points != null) clone.m_Points = m_Points.Clone() as PointF[];
            if (fillPen != null) clone.fillPen = fillPen.Clone() as Pen;
            if (textFormat != null) clone.textFormat = textFormat.Clone() as StringFormat;
            if (textBrush != null) clone.textBrush = textBrush.Clone() as Brush;
            clone.ChildLabels = ChildLabels.Clone(true) as DicomLabelCollection;
            return clone;
        }

        /// <summary>
        /// Virtual, so derived labels can supply their own temporary copy.
        /// </summary>
        internal virtual DicomLabel TempClone() { return DeepClone(false); }

        internal event LabelChangedHandler Invalidate
        {
            // Delegates are immutable, so Combine builds a new list; CompareExchange stores it
            // only if the field still holds the list read earlier, and otherwise the loop retries
            // with the value another thread stored, so no subscription is lost without a lock.
            add
            {
                var original = invalidateHandler;
                LabelChangedHandler assumed;
                do
                {
                    assumed = original;
                    var result = (LabelChangedHandler)Delegate.Combine(assumed, value);
                    original = Interlocked.CompareExchange(ref invalidateHandler, result, assumed);
                } while (original != assumed);
            }
            // Same retry loop as add; once the last handler is removed, Remove yields null and the
            // field becomes null.
            remove
            {
                var original = invalidateHandler;
                LabelChangedHandler assumed;
                do
                {
                    assumed = original;
                    var result = (LabelChangedHandler)Delegate.Remove(assumed, value);
                    original = Interlocked.CompareExchange(ref invalidateHandler, result, assumed);
                } while (original != assumed);
            }
        }

        /// <summary>
        /// Occurs when the label has changed.
        /// </summary>
        public event LabelChangedHandler LabelChanged
        {
            add
            {
                var original = labelChangedHandler;
                LabelChangedHandler assumed;
                do
                {
                    assumed = original;
                    var result = (LabelChangedHandler)Delegate.Combine(assumed, value);
                    original = Interlocked.CompareExchange(ref labelChangedHandler, result, assumed);
                } while (original != assumed);
            }
            remove
            {
                var original = labelChangedHandler;
                // The initial default is overwritten on the first pass, so this loop behaves like
                // the one in add.
                var assumed = default(LabelChangedHandler);
                do
                {
                    assumed = original;
                    var result = (LabelChangedHandler)Delegate.Remove(assumed, value);
                    original = Interlocked.CompareExchange(ref labelChangedHandler, result, assumed);
                } while (original != assumed);
            }
        }

        #region PSLabelCreated
        /// <summary>
        /// Occurs upon creation from ImageBoxPresentationState object (annotation).
        /// </summary>
        /// <remarks><para>This event will not be fired in case of labels created from Structured Report objects, in which case use the <see cref="E:WelroVo.DicomDataSet.PSLabelCreated" /> event.</para>
        ///         <para>Should be fired before all other label events (including <see cref="P:WelroVo.DicomLabel.LabelChanged" />).</para></remarks>
        public static event PSLabelCreatedHandler PSLabelCreated
        {
            // The event and its backing field are static, so one subscription receives creations
            // from every label.
            add
            {
                var original = presentationStateLabelCreated;
                PSLabelCreatedHandler assumed;
                do
                {
                    assumed = original;
                    var result = (PSLabelCreatedHandler)Delegate.Combine(assumed, value);
                    original = Interlocked.CompareExchange(ref presentationStateLabelCreated, result, assumed);
                } while (original != assumed);
            }
            remove
            {
                var original = presentationStateLabelCreated;
                PSLabelCreatedHandler assumed;
                do
                {
                    assumed = original;
                    var result = (PSLabelCreatedHandler)Delegate.Remove(assumed, value);
                    original = Interlocked.CompareExchange(ref presentationStateLabelCreated, result, assumed);
                } while (original != assumed);
            }
        }
        internal void RaisePSLabelCreated(object sender, DicomDataSet pst, DicomDataSet psti)
        {
            // The arguments are built even when nobody is subscribed; the handler receives the
            // label together with the two data sets it came from.
            var args = new PSLabelCreatedArgs { Label = this, PresentationState = pst, PresentationStateItem = psti };
            if (presentationStateLabelCreated != null)
                presentationStateLabelCreated(args);
        }
        #endregion PSLabelCreated

        internal void RaiseLabelChanged()
        {
            // Each handler list is copied to a local before the null check, so a concurrent
            // removal cannot empty it between the check and the call. LabelChanged subscribers
            // always run before Invalidate subscribers, and each receives this label as both
            // arguments.
            var changed = labelChangedHandler;
            if (changed != null)
                changed(this, this);
            var invalidate = invalidateHandler;
            if (invalidate != null)
                invalidate(this, this);
        }

        /// <summary>
        /// Forces a LabelChanged event to be raised.
        /// </summary>
        public void Update()
        {
            // With DoUpdates false no event is raised, so callers can batch changes and call
            // Update afterwards.
            if (DoUpdates) RaiseLabelChanged();
        }

        /// <summary>
        /// Notifies before and after running the action, so Invalidate subscribers see the label
        /// once in its old state and once in its new one; both calls are skipped when DoUpdates is
        /// false.
        /// </summary>
        internal void ApplyUpdate(System.Action t)
        {
            Update();
            t();
            Update();
        }

        /// <summary>
        /// Clip the labels area to a rectangle, e.g. the image bounds.
        /// </summary>
        /// <param name="Rectangle">The rectangle to clip to.</param>
        public void ClipTo(RectangleF Rectangle)
        {
            // Clips the diagonal from the top-left to the bottom-right corner of Area, then
            // rebuilds Area from the two clipped endpoints, taking width and height as their
            // differences.
            var p = ClipLineToArea(Area.Location, new PointF(Area.Right, Area.Bottom), Rectangle);
            Area = new RectangleF(p[0].X, p[0].Y, p[1].X - p[0].X, p[1].Y - p[0].Y);
        }

        private void DrawGuideLine(PointF A, PointF B, RectangleF R)
        {
            var c = ClipLineToArea(A, B, R);
            // Draws nothing when clipping collapses the line to one point; DrawReversibleLine
            // works in screen coordinates, and drawing the same line again erases it.
            if (c[0] != c[1])
                ControlPaint.DrawReversibleLine(c[0], c[1], GraphicsExtensions.PenColor(Pen));
        }

        private PointF[] GetAreaPoints()
        {
            return ComputePoints(Area);
        }

        private PointF[] ComputePoints(RectangleF n)
        {
            var solution = default(PointF[]);
            switch (LabelType)
            {
                case LabelType.Ellipse:
                    solution = DicomHelpers.GetEllipsePoints(n);
                    break;
                case LabelType.Rectangle:
                    solution = new PointF[5];
                    for (var i = 0; i < 4; i++)
                    {
                        // Bit 0 of a selects the right edge and bit 1 the bottom edge, so 0,1,3,2
                        // walks top-left, top-right, bottom-right, bottom-left. For n =
                        // (10,20,30,40) this gives (10,20), (40,20), (40,60), (10,60), and then
                        // (10,20) again. Only the first four table entries are read.
                        int a = new[] { 0, 1, 3, 2, 0 }[i];
                        solution[i] = new PointF(n.X + n.Width * (a & 1), n.Y + n.Height * (a & 2) / 2f);
                    }
                    solution[4] = solution[0];
                    break;
                case LabelType.Line:
                    solution = new PointF[2];
                    solution[0] = n.Location;
                    solution[1] = new PointF(n.Right, n.Bottom);
                    break;
                case LabelType.Arrow:
                    solution = ComputeArrowPoints(n, new Matrix());
                    break;
                case LabelType.Polygon:
                    // The outline is closed by repeating the first point at the end.
                    solution = new PointF[Points.Length + 1];
                    Array.Copy(Points, solution, Points.Length);
                    solution[Points.Length] = solution[0];
                    break;
                case LabelType.PolyLine:
                    // A polyline stays open, so the Points value is returned as it is, with no
                    // closing point.
                    solution = Points;
                    break;
                case LabelType.Special:
                case LabelType.Arc:
                case LabelType.Bitmap:
                case LabelType.ReferenceLine:
                // Types without a computed outline get a single default point at the origin.
                default:
                    solution = new PointF[1];
                    break;
            }
            return solution;
        }

        /// <summary>
        /// Formatted and Special labels get their text from the image, so i must be non-null for
        /// them; other types show NonNullText unchanged.
        /// </summary>
        internal string GetDisplayText(DicomImage i, Matrix m, Size s, DicomLabel l)
        {
            var solution = default(string);
            switch (LabelType)
            {
                case LabelType.Formatted:
                    solution = i.FormatText(NonNullText, m, s, l);
                    break;
                case LabelType.Special:
                    solution = i.BuildOrientationLabel(NonNullText, ScaleMode, m, s);
                    break;
                default:
                    solution = NonNullText;
                    break;
            }
            return solution;
        }

        internal Rectangle GetBounds(Matrix[] o, Rectangle c, DicomImage i, IGraphicsContext g)
        {
            var context = new BoundsContext { settings = g, bounds = c, image = i };
            // Image3D labels skip the tree walk and report a fixed rectangle from -10000 to 10000
            // on both axes.
            if (ScaleMode == ScaleMode.Image3D)
                return Rectangle.FromLTRB(-10000, -10000, 10000, 10000);
            var bounds = RectangleF.Empty;
            // Render grows bounds as it visits each label in the tree; Ceiling then rounds the
            // result outward to whole pixels.
            VisitLabelTree(context.Render, o, null, ref bounds);
            return Rectangle.Ceiling(bounds);
        }

        internal void ProcessLabels(IGraphicsContext g, Matrix[] o, Rectangle r, DicomImage i)
        {
            var context = new LayoutContext { settings = g, bounds = r, image = i };
            // Labels are drawn when there is no image, or when the image accepts this label.
            if (i == null || i.IsLabelValid(this))
            {
                var bounds = default(RectangleF);
                VisitLabelTree(context.RenderVisible, o, null, ref bounds);
            }
        }

        internal void Reset()
        {
        }

        internal ScaleMode GetEffectiveScaleMode()
        {
            // Image3D and ReferenceLine labels are always treated as doLabelScaleOutput, whatever
            // ScaleMode is stored.
            if (ScaleMode == ScaleMode.Image3D || LabelType == LabelType.ReferenceLine) return ScaleMode.doLabelScaleOutput;
            return ScaleMode;
        }

        internal SharpDX.Matrix GetTransform(out RectangleF r, float w)
        {
            // The box covers both Area and Points, and its center, mapped into 3D by Plane,
            // becomes the origin of the basis.
            var area = GetBoundingBox(Area, Points);
            var points = DicomHelpers.Corners(area);
            var anchor = DicomHelpers.GetCenter(area);
            var origin = GraphicsExtensions.ToVector3(Plane.To3D(anchor));
            var normal = GraphicsExtensions.ToVector3(Plane.Normal);
            // The basis is built from the plane's normal and 2D vertical and scaled by w; a Z
            // rotation by minus Angle, converted to radians, is multiplied on after it.
            var backingMatrix = MatrixExtensions.CreateBasisMatrix(origin, normal, GraphicsExtensions.ToVector3(Plane.Vertical2D()), w) * SharpDX.Matrix.RotationZ(-DicomHelpers.DegreesToRadians(Angle));
            // r is the axis-aligned box around the corners, with each coordinate scaled by the
            // same w.
            var a = RectangleF.FromLTRB(points.Min(p => p.X) * w, points.Min(p => p.Y) * w, points.Max(p => p.X) * w, points.Max(p => p.Y) * w);
            r = a;
            return backingMatrix;
        }
    }
}
