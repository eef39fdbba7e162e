/*
 * Walks a label and its child labels to build shapes and gather their padded bounds, and also
 * handles copying, change notification and picking the label text. GetBounds and Layout each pass
 * a layout callback into Traverse, which calls it once per label and uses the returned shape to
 * place each child. Change notices go out through RaiseLabelChanged, which Update calls only while
 * DoUpdates is set; a child change goes back through Update. Clone and TempClone both return the
 * same deep copy.
 */
using System;
using WelroVo.Enums;
using System.Drawing;
using WelroVo.Delegates;
using WelroVo.EventArguments;
using System.Drawing.Drawing2D;

namespace WelroVo
{
    public partial class DicomLabel
    {
        #region Internal Methods
        /// <summary>
        /// Recursive, depth-first walk. The callback gets the parent (null at the root), this label
        /// and the current matrices. The running bounds are passed by reference, so the caller gets
        /// the padded extent of the whole tree.
        /// </summary>
        internal void Traverse(Func<DicomLabel, DicomLabel, Matrix[], DrawResult> createShape, Matrix[] matrices, DicomLabel parent, ref RectangleF bounds)
        {
            DrawResult shape = createShape(parent, this, matrices);

            // A null shape ends this branch, so the children of a label that produced no shape are
            // never visited.
            if (shape == null)
            {
                return;
            }

            var shapeBounds = shape.GetBounds();

            // Padding is the pen join extent plus 2, or plus 6 when the label is selectable. For
            // example, a join extent of 1 with SelectMode not None gives 7, so a 10x10 shape grows
            // to 24x24.
            var margin = DicomHelpers.GetPenJoinExtent(Pen) + ((SelectMode == SelectMode.None) ? 2.0f : 6.0f);

            shapeBounds.Inflate(margin, margin);
            bounds = DicomHelpers.UnionNonEmpty(bounds, shapeBounds);

            // The collection stays locked while its children are visited. Each nested call then
            // locks that child's own ChildLabels.
            lock (ChildLabels)
            {
                foreach (var child in ChildLabels)
                {
                    // A child is placed by offsetting the parent's matrices to the point on the
                    // parent's shape chosen by the child's ChildAlignment.
                    var childMatrices = DicomHelpers.OffsetMatrices(matrices, shape.GetAlignmentPoint(child.ChildAlignment));
                    child.Traverse(createShape, childMatrices, this, ref bounds);
                }
            }
        }

        internal void Reset()
        {
        }
        #endregion

        #region Private Methods
        private void HandleChildChanged(object sender, DicomLabel label)
        {
            Update();
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Sets the scale-mode field directly to Image3D. GetBounds gives such labels a fixed large
        /// rectangle and skips the traversal.
        /// </summary>
        public static DicomLabel Create3DLabel(RectangleF Area, Plane3D Plane)
        {
            DicomLabel label = default;

            label = new DicomLabel
            {
                m_ScaleMode = ScaleMode.Image3D,
                m_Area = Area,
                Plane = Plane
            };

            return label;
        }
        #endregion

        #region Public Methods
        public virtual DicomLabel Clone()
        {
            return DeepCopy();
        }
        #endregion

        #region Private Methods
        private DicomLabel DeepCopy()
        {
            DicomLabel copy = default;

            // MemberwiseClone shares every reference field. The steps below replace each non-null
            // array, font, brush, pen and string format with its own clone, so the copy can change
            // or dispose them without touching the original.
            copy = (DicomLabel)MemberwiseClone();

            if (m_Points != null)
            {
                copy.m_Points = (PointF[])m_Points.Clone();
            }

            if (m_Font != null)
            {
                copy.m_Font = (Font)m_Font.Clone();
            }

            if (brush != null)
            {
                copy.brush = (Brush)brush.Clone();
            }

            if (textBrush != null)
            {
                copy.textBrush = (Brush)textBrush.Clone();
            }

            if (pen != null)
            {
                copy.pen = (Pen)pen.Clone();
            }

            if (selectPen != null)
            {
                copy.selectPen = (Pen)selectPen.Clone();
            }

            if (stringFormat != null)
            {
                copy.stringFormat = (StringFormat)stringFormat.Clone();
            }

            // The copy gets the result of ChildLabels.Clone(true) instead of the original
            // collection object.
            copy.ChildLabels = (DicomLabelCollection)ChildLabels.Clone(true);
            return copy;
        }
        #endregion

        #region Internal Methods
        internal virtual DicomLabel TempClone()
        {
            return DeepCopy();
        }
        #endregion

        #region Events
        internal event LabelChangedHandler Invalidate
        {
            add { invalidateHandler += value; }
            remove { invalidateHandler -= value; }
        }

        public event LabelChangedHandler LabelChanged
        {
            add { labelChangedHandler += value; }
            remove { labelChangedHandler -= value; }
        }

        public static event PSLabelCreatedHandler PSLabelCreated
        {
            add { psLabelCreatedHandler += value; }
            remove { psLabelCreatedHandler -= value; }
        }
        #endregion

        #region Event Handlers
        internal void RaisePSLabelCreated(object sender, DicomDataSet presentationState, DicomDataSet presentationStateItem)
        {
            WelroVo.EventArguments.PSLabelCreatedArgs args = default;

            // The flag is set even when no handler is subscribed to the static event.
            m_fromPS = true;
            args = new WelroVo.EventArguments.PSLabelCreatedArgs
            {
                Label = this,
                PresentationState = presentationState,
                PresentationStateItem = presentationStateItem
            };
            psLabelCreatedHandler?.Invoke(args);
        }
        #endregion

        internal void RaiseLabelChanged()
        {
            // Each handler list is read once into a local, so the null check and the call use the
            // same delegate. LabelChanged subscribers run before Invalidate subscribers, and both
            // get this label as sender and argument.
            var changed = labelChangedHandler;
            if (changed != null)
            {
                changed(this, this);
            }

            var invalidate = invalidateHandler;
            if (invalidate != null)
            {
                invalidate(this, this);
            }
        }

        public void Update()
        {
            if (DoUpdates)
            {
                RaiseLabelChanged();
            }
        }

        /// <summary>
        /// Raises a change before and after the action. If the action throws, the second notice is
        /// skipped.
        /// </summary>
        internal void UpdateWith(Action action)
        {
            Update();
            action();
            Update();
        }

        public void ClipTo(RectangleF Rectangle)
        {
            Point[] points = default;

            // ClipLine returns integer Points, so clipping also drops any fractional part of the
            // area's corners. The first point is used as the new location and the second as the
            // far corner.
            points = ClipLine(Area.Location, new PointF(Area.Right, Area.Bottom), Rectangle);

            Area = new RectangleF(points[0].X, points[0].Y, points[1].X - points[0].X, points[1].Y - points[0].Y);
        }

        internal string GetLabelText(DicomImage image, Matrix matrix, Size size, DicomLabel label)
        {
            string text = default;

            switch (LabelType)
            {
                case LabelType.Special:
                    text = image.BuildOrientationLabel(NonNullText, ScaleMode, matrix, size);
                    break;
                case LabelType.Formatted:
                    text = image.FormatText(NonNullText, matrix, size, label);
                    break;
                // The arguments start with an empty string, so the text stays empty unless a
                // handler sets CustomLabelText.
                case LabelType.CustomFormatted:
                    {
                        var args = new WelroVo.Delegates.CustomFormatLabelTextEventArgs
                        {
                            Image = image,
                            CustomLabelText = string.Empty
                        };
                        image.RaiseCustomFormatLabelText(args);

                        text = args.CustomLabelText;
                        break;
                    }
                default:
                    text = NonNullText;
                    break;
            }
            return text;
        }

        internal Rectangle GetBounds(Matrix[] matrices, Rectangle bounds, DicomImage image, IGraphicsContext graphics, bool enabled = true)
        {
            var request = new LayoutRequest
            {
                source = graphics,
                bounds = bounds,
                image = image,
                enabled = enabled
            };

            // For 3D labels a fixed 20000-wide square centred on the origin is returned, and the
            // request built above goes unused.
            if (ScaleMode == ScaleMode.Image3D)
            {
                return Rectangle.FromLTRB(-10000, -10000, 10000, 10000);
            }

            RectangleF area = RectangleF.Empty;

            Traverse(request.CreateLayout, matrices, null, ref area);
            // Rectangle.Ceiling rounds each value up separately. For example, (1.2, 2.5, 3.1, 4.0)
            // becomes (2, 3, 4, 4).
            return Rectangle.Ceiling(area);
        }

        internal void Layout(IGraphicsContext graphics, Matrix[] matrices, Rectangle bounds, DicomImage image, bool enabled)
        {
            var args = new LayoutArgs
            {
                source = graphics,
                bounds = bounds,
                image = image,
                enabled = enabled
            };

            // With a null image the check is skipped and layout goes ahead.
            if (args.image != null && !args.image.IsLabelValid(this))
            {
                return;
            }

            RectangleF area = default;

            // Only the calls to the callback matter here, because the gathered area is never read
            // afterwards.
            Traverse(args.CreateVisibleLayout, matrices, null, ref area);
        }
    }
}
