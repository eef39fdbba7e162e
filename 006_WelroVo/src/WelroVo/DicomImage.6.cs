/*
 * Builds overlay labels for a DICOM image and draws them, and sets up interpolation weights and a
 * smoothing event. ReferenceLine shows another slice on this image as a line or polygon; both
 * slices must share a frame of reference. It either intersects the two planes or projects the
 * other slice's corners onto this plane. BuildShutterLabels turns a frame's presentation-state
 * shutters into filled labels, and Render draws them, then the presentation-state labels, then the
 * image's own Labels, under one shared render lock. ComputeFilterWeights fills the weights of one
 * interpolation kernel, and UserSmoothing changes its handler field without a lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Media.Media3D;
using WelroVo.Delegates;
using WelroVo.Enums;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Creates a new instance of the <see cref="DicomLabel"/> representing the reference line of this image
        /// </summary>
        /// <param name="Image">The displayed reference <see cref="DicomImage"/></param>
        /// <param name="Intersection">Uses the line of intersection of the two slices when set to true, othewise uses the projection of the second image</param>
        /// <returns>The <see cref="DicomLabel"/> representing the reference line.</returns>
        public DicomLabel ReferenceLine(DicomImage Image, bool Intersection)
        {
            SizeF ImageSize = Image.Size;
            // Positions in two slices can only be compared within the same frame of reference, so
            // differing UIDs end with an exception.
            if (DataSet[Keyword.FrameOfReferenceUID].String != Image[Keyword.FrameOfReferenceUID].String)
            {
                throw new DicomException((ErrorContext)null, 0x1c1);
            }

            ImageGeometry Me = ResolvePositionInfo(Size.Empty, this.Frame);
            ImageGeometry Ref = Image.ResolvePositionInfo(Size.Empty, Image.Frame);
            if (!Me.IsVisible || !Ref.IsVisible)
            {
                throw new DicomException((ErrorContext)null, 0x1c2);
            }

            // w and h are the reference slice's extent along its Axis and Direction and are used
            // to reach its far edges.
            double w = Ref.Size3.Width, h = Ref.Size3.Height;
            Vector3D n = Me.ComputeNormal();
            double me = -Vector3D.DotProduct(n, (Vector3D)Me.Origin);
            PointF[] v = new PointF[4];
            DicomLabel Label = new DicomLabel();
            Label.ScaleMode = ScaleMode.doLabelScaleImage;

            if (Intersection)
            {
                double f;
                Vector3D w1;
                Vector3D w0 = Ref.Origin - Me.Origin;
                Vector3D[] W = new Vector3D[2];
                // n0 and n1 measure how much the reference Axis and Direction run across this
                // plane's normal; when both are below 0.01 the planes are treated as parallel and
                // a text label is returned instead of a line.
                double n0 = Vector3D.DotProduct(n, Ref.Axis);
                double n1 = Vector3D.DotProduct(n, Ref.Direction);
                if (Math.Abs(n0) < 0.01 && Math.Abs(n1) < 0.01)
                {
                    Label.LabelType = LabelType.Text;
                    Label.Text = "Images are parallel";
                    Label.Left = 0f;
                    Label.Top = 0f;
                    return Label;
                }
                // The larger of n0 and n1 is the divisor, so the division avoids a near-zero
                // denominator. f solves n·(w0 + Axis*f) = 0; for example n·w0 = 5 and n·Axis = 0.5
                // give f = -10. The second point repeats this from the opposite edge, shifted by h
                // or w.
                if (Math.Abs(n0) > Math.Abs(n1))
                {
                    f = -Vector3D.DotProduct(n, w0) / Vector3D.DotProduct(n, Ref.Axis);
                    W[0] = Ref.Axis * f + w0;
                    w1 = w0 + Ref.Direction * h;
                    f = -Vector3D.DotProduct(n, w1) / Vector3D.DotProduct(n, Ref.Axis);
                    W[1] = Ref.Axis * f + w1;
                }
                else
                {
                    f = -Vector3D.DotProduct(n, w0) / Vector3D.DotProduct(n, Ref.Direction);
                    W[0] = Ref.Direction * f + w0;
                    w1 = w0 + Ref.Axis * w;
                    f = -Vector3D.DotProduct(n, w1) / Vector3D.DotProduct(n, Ref.Direction);
                    W[1] = Ref.Direction * f + w1;
                }
                // W[0] and W[1] are relative to this slice's origin, because w0 = Ref.Origin -
                // Me.Origin. Projecting them on Axis and Direction and dividing by Spacing2 and
                // Thickness turns them into this image's label coordinates.
                for (int i = 0; i < 2; i++)
                {
                    double BA = Vector3D.DotProduct(W[i], Me.Axis);
                    double BB = Vector3D.DotProduct(W[i], Me.Direction);
                    v[i] = new PointF((float)(BA / Me.Spacing2), (float)(BB / Me.Thickness));
                }
                Label.LabelType = LabelType.Line;
                // The endpoints go in as left-top and right-bottom, so Area can have a negative
                // width or height when the line runs up or left.
                Label.Area = RectangleF.FromLTRB(v[0].X, v[0].Y, v[1].X, v[1].Y);
                return Label;
            }

            // c%2 picks the Axis edge and c/2 the Direction edge, giving corners (0,0), (w,0),
            // (0,h) and (w,h) for c = 0..3. Each corner is moved onto this plane along n and
            // converted to whole-pixel coordinates through Point.
            for (int c = 0; c < 4; c++)
            {
                Vector3D p = (Vector3D)(Ref.Origin + Ref.Axis * (double)(c % 2) * w + Ref.Direction * (double)(c / 2) * h);
                double D = me + Vector3D.DotProduct(n, p);
                Vector3D WW = p - n * D - (Vector3D)Me.Origin;
                double BA = Vector3D.DotProduct(WW, Me.Axis);
                double BB = Vector3D.DotProduct(WW, Me.Direction);
                v[c] = new Point((int)(BA / Me.Spacing2), (int)(BB / Me.Thickness));
            }

            // Matching neighbouring corners mean the reference slice collapses edge-on, so it is
            // drawn as one line from corner 0 to corner 3, with each value cast to short.
            if (v[0] == v[1] || v[0] == v[2])
            {
                Label.LabelType = LabelType.Line;
                Label.Left = (short)v[0].X;
                Label.Top = (short)v[0].Y;
                Label.Width = (short)(v[3].X - v[0].X);
                Label.Height = (short)(v[3].Y - v[0].Y);
            }
            else
            {
                Label.LabelType = LabelType.Polygon;
                // k runs 0, 1, 3, 2, which walks the corners around the rectangle instead of
                // crossing its diagonal.
                for (int i = 0; i < 4; i++)
                {
                    int k;
                    if (i < 2)
                        k = i;
                    else
                        k = 5 - i;
                    Label.AddPoint(new PointF(v[k].X, v[k].Y));
                }
            }
            return Label;
        }

        /// <summary>
        /// Returns an empty collection when ShowShutter is off or no shape is listed. Each listed
        /// shape adds its own label, all filled with the same brush, so circular, rectangular and
        /// polygonal shutters combine.
        /// </summary>
        private DicomLabelCollection BuildShutterLabels(int Frame)
        {
            DicomLabelCollection Labels = new DicomLabelCollection();
            if (ShowShutter)
            {
                DicomDataSet ps = ApplyPresentationState(GetPresentationStateFor(Frame), PresentationStateFeatures.Shutters);
                string[] shapes = ps.GetAttributeByKeyword(Keyword.ShutterShape).Value as string[];
                List<string> shapeList = shapes != null ? new List<string>(shapes) : new List<string>();
                if (shapeList.Count != 0)
                {
                    // The high byte of the presentation value becomes the grey level, so a 16-bit
                    // value of 0x8000 gives grey 128; a missing value defaults to 0, which is
                    // black.
                    byte grey = (byte)(ps.GetIntValue(Keyword.ShutterPresentationValue, 0) >> 8);
                    Brush brush = new SolidBrush(Color.FromArgb(255, grey, grey, grey));
                    if (shapeList.Contains("CIRCULAR"))
                    {
                        DicomAttribute centre = ps.GetAttributeByKeyword(Keyword.CenterOfCircularShutter);
                        DicomAttribute radius = ps.GetAttributeByKeyword(Keyword.RadiusOfCircularShutter);
                        if (centre.ExistsWithValue && radius.ExistsWithValue)
                        {
                            DicomLabel label = AddLabel(Labels, brush);
                            label.LabelType = LabelType.Ellipse;
                            float aspect = GetPixelAspectRatio(true, false, Frame);
                            // The vertical radius is divided by the pixel aspect ratio. The corner
                            // is the centre minus the extent, and the size is twice the extent.
                            // Value 2 of the centre is the column and value 1 the row, following
                            // DICOM's row-first order.
                            SizeF extent = new SizeF((float)radius.GetIntValueAt(1), radius.GetIntValueAt(1) / aspect);
                            PointF corner = new PointF(ComputeOffset(centre, 2, Alignment2.Medium), ComputeOffset(centre, 1, Alignment2.Medium)) - extent;
                            label.Area = new RectangleF(corner, extent + extent);
                        }
                    }
                    if (shapeList.Contains("RECTANGULAR"))
                    {
                        DicomAttribute left = ps.GetAttributeByKeyword(Keyword.ShutterLeftVerticalEdge);
                        DicomAttribute right = ps.GetAttributeByKeyword(Keyword.ShutterRightVerticalEdge);
                        DicomAttribute upper = ps.GetAttributeByKeyword(Keyword.ShutterUpperHorizontalEdge);
                        DicomAttribute lower = ps.GetAttributeByKeyword(Keyword.ShutterLowerHorizontalEdge);
                        if (left.ExistsWithValue && right.ExistsWithValue && upper.ExistsWithValue && lower.ExistsWithValue)
                        {
                            // Left and upper edges are offset with High alignment and right and
                            // lower edges with Low alignment before they form the rectangle.
                            RectangleF rf = RectangleF.FromLTRB(ComputeOffset(left, 1, Alignment2.High), ComputeOffset(upper, 1, Alignment2.High), ComputeOffset(right, 1, Alignment2.Low), ComputeOffset(lower, 1, Alignment2.Low));
                            DicomLabel label = AddLabel(Labels, brush);
                            label.Area = rf;
                            label.LabelType = LabelType.Rectangle;
                        }
                    }
                    if (shapeList.Contains("POLYGONAL"))
                    {
                        DicomAttribute vertices = ps.GetAttributeByKeyword(Keyword.VerticesOfThePolygonalShutter);
                        if (vertices.ExistsWithValue)
                        {
                            // Vertices are row/column pairs, so vertex i reads value 2i+2 as x and
                            // 2i+1 as y; an odd value count drops the trailing value.
                            int count = vertices.GetValueCount() / 2, index;
                            DicomLabel label = AddLabel(Labels, brush);
                            label.Points = new PointF[count];
                            label.LabelType = LabelType.Polygon;
                            for (index = 0; index < count; index++)
                            {
                                label.Points[index] = new PointF(ComputeOffset(vertices, index * 2 + 2, Alignment2.Medium), ComputeOffset(vertices, index * 2 + 1, Alignment2.Medium));
                            }
                        }
                    }
                }
            }
            return Labels;
        }

        private void Render(RenderTarget2 Canvas, Rectangle ClientArea, Matrix WorldTransform, int Frame)
        {
            // A Frame of -1 means the currently selected frame.
            if (Frame == -1)
                Frame = this.Frame;
            // The transforms are built once and shared by all three label sets, which are rendered
            // in a fixed order under the same lock.
            Matrix[] II = BuildTransforms(ClientArea, WorldTransform);
            lock (GraphicsHelper.GetRenderLock())
            {
                BuildShutterLabels(Frame).RenderLabels(Canvas, II, ClientArea, this);
                BuildLabels(true, PresentationStateFeaturesUsed).RenderLabels(Canvas, II, ClientArea, this);
                Labels.RenderLabels(Canvas, II, ClientArea, this);
            }
        }

        /// <summary>
        /// Writes the kernel weights for the fractional position Index into Filter from Offset: 2
        /// taps for BiLinear, 4 for the spline modes and Count for MovingAverage. Any other mode
        /// leaves Filter unchanged.
        /// </summary>
        private void ComputeFilterWeights(double Index, float[] Filter, int Offset, int Count, FilterMode FilterType, float MA)
        {
            int index;
            float r = 1f, m0, m1, m2;
            double d3, d2;
            switch (FilterType)
            {
                // Index 0.25 gives weights 0.75 and 0.25.
                case FilterMode.BiLinear:
                    Filter[Offset + 1] = (float)Index;
                    Filter[Offset] = (float)(1d - Index);
                    break;
                case FilterMode.BSpline:
                    Filter[Offset + 3] = (float)(GraphicsHelper.Cube(Index) / 6d);
                    Filter[Offset + 2] = (float)(GraphicsHelper.Cube(Index + 1d) / 6d - GraphicsHelper.Cube(Index) * 2d / 3d);
                    Filter[Offset + 1] = (float)(GraphicsHelper.Cube(Index - 1d) * 2d / 3d + GraphicsHelper.Cube(2d - Index) / 6d);
                    // The first tap takes whatever remains, so the four weights always sum to 1
                    // despite float rounding.
                    Filter[Offset] = 1f - Filter[Offset + 3] - Filter[Offset + 2] - Filter[Offset + 1];
                    break;
                case FilterMode.CubicSpline:
                    d3 = Index * Index * Index;
                    d2 = Index * Index;
                    // MA sets the kernel shape; at Index 0 the weights are 0, 1, 0, 0, so tap 1
                    // passes through unchanged.
                    Filter[Offset + 3] = (float)(-MA * d3 + MA * d2);
                    Filter[Offset + 2] = (float)((-MA - 2f) * d3 + (2f * MA + 3f) * d2 - MA * Index);
                    Filter[Offset + 1] = (float)((MA + 2f) * d3 - (MA + 3f) * d2 + 1d);
                    Filter[Offset] = 1f - Filter[Offset + 3] - Filter[Offset + 2] - Filter[Offset + 1];
                    break;
                case FilterMode.BSpline2:
                    m0 = (float)Index;
                    m1 = m0 * m0;
                    m2 = m1 * m0;
                    // At Index 0 this gives 0, 1, 0, 0, and at Index 1 it gives 0, 0, 1, 0.
                    Filter[Offset] = (-m2 + 2f * m1 - m0) / 2f;
                    Filter[Offset + 1] = (3f * m2 - 5f * m1 + 2f) / 2f;
                    Filter[Offset + 2] = (-3f * m2 + 4f * m1 + m0) / 2f;
                    Filter[Offset + 3] = (m2 - m1) / 2f;
                    break;
                case FilterMode.MovingAverage:
                    // Count = 4 and Index = 0.4 give a first tap of 0.2, two middle taps of 1/3,
                    // and a last tap with the remainder of about 0.133, so the sum is 1.
                    Filter[Offset] = (1f - (float)Index) / (Count - 1);
                    r = 1f - Filter[Offset];
                    for (index = 1; index < Count - 1; index++)
                    {
                        float csfg = 1f / (Count - 1);
                        Filter[Offset + index] = csfg;
                        r -= csfg;
                    }
                    Filter[Offset + Count - 1] = r;
                    break;
            }
        }

        internal bool HasUnsharpMask()
        {
            // Both a non-zero enhancement and a positive length are needed; either one alone
            // reports no mask.
            if (UnsharpEnhancement != 0.0)
            {
                if (UnsharpLength > 0)
                    return true;
            }
            return false;
        }

        public event UserSmoothingHandler UserSmoothing
        {
            add
            {
                // The combined delegate is swapped in only if the field still holds the value
                // read; if another thread changed it in between, the loop retries with the newer
                // value, so no handler is lost.
                UserSmoothingHandler current = smoothingHandler, previous;
                do
                {
                    previous = current;
                    UserSmoothingHandler combined = (UserSmoothingHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref smoothingHandler, combined, previous);
                }
                while ((object)current != (object)previous);
            }
            remove
            {
                UserSmoothingHandler current = smoothingHandler, previous;
                do
                {
                    previous = current;
                    // Delegate.Remove returns the list unchanged when value is not subscribed, so
                    // the swap then succeeds without any effect.
                    UserSmoothingHandler reduced = (UserSmoothingHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref smoothingHandler, reduced, previous);
                }
                while ((object)current != (object)previous);
            }
        }
    }
}
