/*
 * Turns the shutter settings of a presentation state into fill labels and draws them with the
 * image's other label sets. It also performs a smoothed drawing path that resamples a region of
 * the image through a separable filter. TrySmoothDraw first renders the region unfiltered into a
 * padded intermediate buffer through RenderPixels and lets any UserSmoothing handler take over.
 * Otherwise it builds per-column and per-row weight tables with FillKernel, optionally folding in
 * an unsharp mask. The tables and buffers travel in one DrawState whose two Parallel.For passes do
 * the filtering, while SelectFilter and IsUnsharpActive decide whether this path is taken at all.
 */
using WelroVo.EventArguments;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelroVo.Enums;
using WelroVo.Exceptions;
using WelroVo.Graphics.GDI;
using WelroVo.Internal;
using WelroVo.Structures;
using WelroVo.Delegates;
using WelroVo.Processors;
using WelroVo.GPU;

namespace WelroVo
{
    /// <summary>
    ///     Represents an image stored in a dataset.
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Returns an empty collection when shutters are hidden, the presentation state has no
        /// shutter shape, or the shape list is empty. Otherwise it adds one label for each
        /// recognised shape that has all its geometry attributes, so a CIRCULAR and a RECTANGULAR
        /// shape listed together yield two labels sharing one brush.
        /// </summary>
        private DicomLabelCollection BuildLabels(int frame)
        {
            var labels = new DicomLabelCollection();
            if (!ShowShutter)
            {
                return labels;
            }

            var presentationState = GetPresentationState(GetPresentationStateFor(frame), PresentationStateFeatures.Shutters);
            var shapeValues = presentationState.GetAttributeByKeyword(Keyword.ShutterShape).Value as string[];
            if (shapeValues == null)
            {
                return labels;
            }

            var shapes = new List<string>(shapeValues);
            if (shapes.Count == 0)
            {
                return labels;
            }

            // The presentation value is shifted down by 8 bits, so 0xFFFF gives grey 255 (white)
            // and an absent value gives 0 (black); all three colour channels share it.
            var grey = (byte)(presentationState.GetAttributeValueOr(Keyword.ShutterPresentationValue, 0) >> 8);
            var brush = new SolidBrush(Color.FromArgb(255, grey, grey, grey));
            if (shapes.Contains("CIRCULAR"))
            {
                var centre = presentationState.GetAttributeByKeyword(Keyword.CenterOfCircularShutter);
                var radius = presentationState.GetAttributeByKeyword(Keyword.RadiusOfCircularShutter);
                if (centre.ExistsWithValue && radius.ExistsWithValue)
                {
                    var ellipse = AddShutterLabel(labels, brush);
                    ellipse.LabelType = LabelType.Ellipse;
                    // The vertical half-axis is the radius divided by the aspect ratio, so the
                    // circle becomes an ellipse in pixel space: radius 50 with aspect 2 gives a
                    // half-size of 50 by 25 and a 100 by 50 area.
                    var aspect = GetAspectRatio(true, false, frame);
                    var halfSize = new SizeF((float)radius.GetIntValue(1), radius.GetIntValue(1) / aspect);
                    // The centre's second value supplies x and its first value supplies y;
                    // subtracting the half-size moves from the centre to the top-left corner.
                    var topLeft = new PointF(CalculateLabelOffset(centre, 2, EdgeAxis.Minor), CalculateLabelOffset(centre, 1, EdgeAxis.Minor)) - halfSize;
                    ellipse.Area = new RectangleF(topLeft, halfSize + halfSize);
                }
            }

            if (shapes.Contains("RECTANGULAR"))
            {
                var left = presentationState.GetAttributeByKeyword(Keyword.ShutterLeftVerticalEdge);
                var right = presentationState.GetAttributeByKeyword(Keyword.ShutterRightVerticalEdge);
                var upper = presentationState.GetAttributeByKeyword(Keyword.ShutterUpperHorizontalEdge);
                var lower = presentationState.GetAttributeByKeyword(Keyword.ShutterLowerHorizontalEdge);
                if (left.ExistsWithValue && right.ExistsWithValue && upper.ExistsWithValue && lower.ExistsWithValue)
                {
                    // FromLTRB takes left, top, right and bottom, so the left and upper edges form
                    // the corner and the right and lower edges set the far sides.
                    var bounds = RectangleF.FromLTRB(CalculateLabelOffset(left, 1, EdgeAxis.Major), CalculateLabelOffset(upper, 1, EdgeAxis.Major), CalculateLabelOffset(right, 1, EdgeAxis.Unset), CalculateLabelOffset(lower, 1, EdgeAxis.Unset));
                    var rectangle = AddShutterLabel(labels, brush);
                    rectangle.Area = bounds;
                    rectangle.LabelType = LabelType.Rectangle;
                }
            }

            if (shapes.Contains("POLYGONAL"))
            {
                var vertices = presentationState.GetAttributeByKeyword(Keyword.VerticesOfThePolygonalShutter);
                if (vertices.ExistsWithValue)
                {
                    // Vertices come as pairs, so six values give three points; with an odd count
                    // the last value is dropped by integer division.
                    var pointCount = vertices.ValueCount() / 2;
                    var polygon = AddShutterLabel(labels, brush);
                    polygon.Points = new PointF[pointCount];
                    polygon.LabelType = LabelType.Polygon;
                    for (var index = 0; index < pointCount; index++)
                    {
                        // In each pair the second value becomes x and the first becomes y,
                        // matching the circle centre; the first pair passes positions 1 and 2, the
                        // next 3 and 4.
                        polygon.Points[index] = new PointF(CalculateLabelOffset(vertices, index * 2 + 2, EdgeAxis.Minor), CalculateLabelOffset(vertices, index * 2 + 1, EdgeAxis.Minor));
                    }
                }
            }

            return labels;
        }

        /// <summary>
        /// A frame of -1 stands for the current Frame. Drawing runs under the shared GDI lock, so
        /// it is serialised with other code holding that lock. The shutter labels go first, so the
        /// second label set and then the image's own Labels are painted over them.
        /// </summary>
        private void Render(RenderSurface surface, Rectangle area, Matrix matrix, int frame)
        {
            if (frame == -1)
            {
                frame = Frame;
            }
            var transforms = CreateTransforms(area, matrix);
            lock (DicomUtilities.GetGdiLock())
            {
                BuildLabels(frame).DrawLabels(surface, transforms, area, this);
                BuildLabels(true, PresentationStateFeaturesUsed).DrawLabels(surface, transforms, area, this);
                Labels.DrawLabels(surface, transforms, area, this);
            }
        }

        /// <summary>
        /// Writes the weights for one output sample into weights starting at offset, where position
        /// is the fraction past the tap start (0 to 1). BSpline, CubicSpline and BSpline2 fill four
        /// slots, and BiLinear fills two. For BSpline, CubicSpline and MovingAverage the first slot
        /// gets whatever makes the set sum to 1, so rounding error lands there. Unknown modes write
        /// nothing.
        /// </summary>
        private void FillKernel(double position, float[] weights, int offset, int taps, FilterMode mode, float cubicA)
        {
            float remaining = default(float);
            int index = 0;
            double cube, square;
            switch (mode)
            {
                case FilterMode.BSpline:
                    // At position 0, slots 3, 2, 1 and 0 get 0, 1/6, 2/3 and 1/6.
                    weights[offset + 3] = (float)(DicomUtilities.Cube(position) / 6d);
                    weights[offset + 2] = (float)(DicomUtilities.Cube(position + 1d) / 6d - DicomUtilities.Cube(position) * 2d / 3d);
                    weights[offset + 1] = (float)(DicomUtilities.Cube(position - 1d) * 2d / 3d + DicomUtilities.Cube(2d - position) / 6d);
                    weights[offset] = 1f - weights[offset + 3] - weights[offset + 2] - weights[offset + 1];
                    return;
                case FilterMode.CubicSpline:
                    // cubicA is the spline's free parameter; at position 0 slot 1 gets 1 and slots
                    // 2 and 3 get 0, so the sample passes through unchanged.
                    cube = position * position * position;
                    square = position * position;
                    weights[offset + 3] = (float)(-cubicA * cube + cubicA * square);
                    weights[offset + 2] = (float)((-cubicA - 2f) * cube + (2f * cubicA + 3f) * square - cubicA * position);
                    weights[offset + 1] = (float)((cubicA + 2f) * cube - (cubicA + 3f) * square + 1d);
                    weights[offset] = 1f - weights[offset + 3] - weights[offset + 2] - weights[offset + 1];
                    return;
                case FilterMode.MovingAverage:
                    // The first and last taps split one share according to position, and each
                    // inner tap gets 1/(taps-1): with 3 taps and position 0.25 the weights are
                    // 0.375, 0.5 and 0.125. With 2 taps the loop is skipped and the result reduces
                    // to linear weights.
                    weights[offset] = (1f - (float)position) / (taps - 1);
                    remaining = 1f - weights[offset];
                    index = 1;
                    while (index < taps - 1)
                    {
                        var weight = 1f / (taps - 1);
                        weights[offset + index] = weight;
                        remaining -= weight;
                        index++;
                    }
                    weights[offset + taps - 1] = remaining;
                    return;
                case FilterMode.BiLinear:
                    // Position 0.25 gives 0.75 on the near tap and 0.25 on the far one.
                    weights[offset + 1] = (float)position;
                    weights[offset] = (float)(1d - position);
                    return;
                case FilterMode.BSpline2:
                    var fraction = (float)position;
                    var fractionSquared = fraction * fraction;
                    var fractionCubed = fractionSquared * fraction;
                    // These four terms sum to 1 for any fraction; at 0 they are 0, 1, 0 and 0.
                    weights[offset] = (-fractionCubed + 2f * fractionSquared - fraction) / 2f;
                    weights[offset + 1] = (3f * fractionCubed - 5f * fractionSquared + 2f) / 2f;
                    weights[offset + 2] = (-3f * fractionCubed + 4f * fractionSquared + fraction) / 2f;
                    weights[offset + 3] = (fractionCubed - fractionSquared) / 2f;
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Both a non-zero strength and a positive length are needed. TrySmoothDraw checks this
        /// repeatedly to widen the kernel, pad the buffer and force smoothing even at scale 1.
        /// </summary>
        internal bool IsUnsharpActive()
        {
            return UnsharpEnhancement != 0 && UnsharpLength > 0;
        }

        #region event handlers
        /// <summary>Raised when a smoothing operation is being performed.</summary>
        /// <remarks>
        /// <para>You can perform your own smoothing operation to obtain non-standard smoothing. The event handler performs the smoothing and returns
        /// true when it completes. The WelroVo library will then complete the draw without performing any smoothing.</para>
        /// <para>On entry to this event handler, the source variable contains an image consisting of ushorts that has been resized using a Point filter.
        /// You must write your output to the destination array using the destinationSize.</para></remarks>
        public event UserSmoothingHandler UserSmoothing
        {
            // Adds the handler with a compare-and-swap loop instead of a lock. If another thread
            // changed userSmoothing between the read and the exchange, the combine is redone on
            // the new value, so neither update is lost.
            add
            {
                UserSmoothingHandler previous, combined;
                do
                {
                    previous = userSmoothing;
                    combined = (UserSmoothingHandler)Delegate.Combine(previous, value);
                } while (Interlocked.CompareExchange(ref userSmoothing, combined, previous) != previous);
            }

            // Mirrors add. Removing a handler that is not subscribed leaves the delegate
            // unchanged, and the loop still ends after one exchange.
            remove
            {
                UserSmoothingHandler previous, remaining;
                do
                {
                    previous = userSmoothing;
                    remaining = (UserSmoothingHandler)Delegate.Remove(previous, value);
                } while (Interlocked.CompareExchange(ref userSmoothing, remaining, previous) != previous);
            }
        }
        #endregion

        /// <summary>
        /// Returns true when the request has been dealt with here, including the NoSmooth and
        /// NoSmooth2 overrides and a UserSmoothing handler that returns true. Returns false when
        /// the caller must draw without smoothing. The work is an unfiltered render into a padded
        /// buffer at source resolution, followed by separable filtering into destination or
        /// destinationShorts through the DrawState.
        /// </summary>
        internal bool TrySmoothDraw(byte[] destination, ushort[] destinationShorts, Matrix matrix, Rectangle areaToDraw, RenderSource source, Rectangle mapArea, DrawType sourceType, DrawType destinationType, int destinationHeight, int destinationWidth, int bitsAllocated, int frame, IList<Color> colours, bool useColours, bool renderOverlays, PixelRequest request)
        {
            var state = new DrawState();
            state.Kind = destinationType;
            state.Masks = destination;
            state.Shorts = destinationShorts;
            state.SourceRect = areaToDraw;
            state.DestRect = mapArea;
            state.Channels = destinationHeight;
            state.Depth = destinationWidth;
            state.Pitch = bitsAllocated;
            if (DataSet.Overrides.ContainsKey("NoSmooth"))
            {
                return true;
            }
            int step;
            var scale = MatrixExtensions.TransformAbsoluteSize(matrix, new SizeF(1, 1));
            var scaleY = scale.Height;
            var scaleX = scale.Width;
            // A zoom below 1 renders at reduced resolution: zoom 0.25 gives step 4 and multiplies
            // both scales by 4, so the filter sees the scale relative to the reduced image.
            if (request.Zoom != 1)
            {
                step = (int)(1f / request.Zoom);
                scaleY = scaleY / (float)request.Zoom;
                scaleX = scaleX / (float)request.Zoom;
            }
            else
            {
                step = 1;
            }

            var scaledMatrix = matrix.Clone();
            scaledMatrix.Scale(step, step);
            state.Count = state.SourceRect.Width;
            var sourceHeight = state.SourceRect.Height;
            // At exactly 1:1 with no sharpening there is nothing to filter, so the caller's plain
            // draw is used.
            if (scaleX == 1 && scaleY == 1 && !IsUnsharpActive())
            {
                return false;
            }

            bool smooth;
            // Only BiLinear and the four listed modes count as smoothing. Any other mode, such as
            // the Replicate magnification default, returns false below unless unsharp masking
            // forces BSpline2 for enlargement or MovingAverage otherwise.
            var filter = SelectFilter(scaleY, scaleX);
            switch (filter)
            {
                case FilterMode.MovingAverage:
                case FilterMode.CubicSpline:
                case FilterMode.BSpline2:
                case FilterMode.BSpline:
                    smooth = true;
                    break;
                default:
                    smooth = filter == WelroVo.Enums.FilterMode.BiLinear;
                    break;
            }

            if (!smooth && IsUnsharpActive())
            {
                smooth = true;
                filter = (scaleX > 1 || scaleY > 1) ? FilterMode.BSpline2 : FilterMode.MovingAverage;
            }

            // When the destination keeps the source's format, smoothing applies only to MONO8, BGR
            // and RGB sources.
            if (state.Kind == DrawType.UNCHANGED && sourceType != DrawType.MONO8 && sourceType != DrawType.BGR && sourceType != DrawType.RGB)
            {
                smooth = false;
            }

            if (!smooth)
            {
                return false;
            }

            // The tap count sets the kernel width. A moving average without FilterLength spans the
            // reduction, so scale 0.25 gives 1/0.25 + 1 = 5 taps; bilinear uses 2 taps and the
            // cubic modes use 4.
            int taps;
            if (filter == FilterMode.MovingAverage)
            {
                if (FilterLength > 0)
                {
                    taps = FilterLength;
                }
                else
                {
                    taps = (int)(1f / Math.Min(scaleY, scaleX)) + 1;
                }
            }
            else if (filter == FilterMode.BiLinear)
            {
                taps = 2;
            }
            else
            {
                taps = 4;
            }

            // The margin pads the buffer so kernels near the edges still read rendered pixels; 4
            // taps with UnsharpLength 0 give (4+5)/2 = 4. Stride is the kernel length for each
            // sample, widened by UnsharpLength on each side when sharpening.
            var margin = (taps + 5) / 2 + UnsharpLength;
            state.Stride = taps;
            if (IsUnsharpActive())
            {
                state.Stride = state.Stride + UnsharpLength * 2;
            }

            // get scale and rotation out of the Matrix
            var scaleMatrix = MatrixExtensions.GetGdiInverse(new Matrix(scaleX, 0, 0, scaleY, 0, 0));

            // model the bitmap as being at the top left of the given area
            var map = MatrixExtensions.CloneMatrix(scaledMatrix, true);
            // Undoing the step and the scale factors leaves a matrix that maps the area into a
            // buffer at source resolution, shifted by the margin; moving average gets a further
            // half-pixel shift.
            map.Scale(1f / step, 1f / step);
            map.Translate(-state.SourceRect.X, -state.SourceRect.Y, MatrixOrder.Append);
            map.Multiply(scaleMatrix, MatrixOrder.Append);
            map.Translate(margin, margin, MatrixOrder.Append);
            if (filter == FilterMode.MovingAverage)
            {
                map.Translate(0.5f, 0.5f, MatrixOrder.Append);
            }

            // Quantizing moves the offset. The difference from the exact offset is added back into
            // every sample position below, so the kernels stay aligned with the rendered buffer.
            var quantized = DicomUtilities.QuantizeMatrix(map, -1f, step);
            var offsetX = (quantized.OffsetX - map.OffsetX);
            var offsetY = (quantized.OffsetY - map.OffsetY);
            // The buffer size is the area in source pixels plus a margin on each side; the height
            // is then raised to at least the rows the vertical kernels can reach.
            var extent = MatrixExtensions.TransformAbsoluteSize(scaleMatrix, state.SourceRect.Size) + new SizeF(margin * 2, margin * 2);
            int bufferWidth = (int)extent.Width;
            int bufferHeight = (int)extent.Height;
            int minimumHeight = (int)((sourceHeight + 1 + 0.5f) / scaleY + state.Stride + 1f);
            if (bufferHeight < minimumHeight)
            {
                bufferHeight = minimumHeight;
            }

            // Bytes per sample round the bits up, so 12 bits allocated give 2 bytes and 8 bits
            // give 1. Rows is used as the channel count, set to 3 for RGB or BGR buffers.
            var bytesPerSample = (state.Pitch + 7) / 8;
            state.Rows = 1;
            // Destinations other than MONO16 fall back to a MONO8 buffer when overlays cannot be
            // rendered, and an UNCHANGED destination uses the source's type.
            var bufferType = state.Kind;
            if (state.Kind != DrawType.MONO16)
            {
                if (!CanRenderOverlay(false))
                {
                    bufferType = DrawType.MONO8;
                }
            }

            if (state.Kind == DrawType.UNCHANGED)
            {
                bufferType = sourceType;
            }

            if (bufferType == DrawType.RGB || bufferType == DrawType.BGR)
            {
                state.Rows = 3;
            }

            // Columns is the byte length of one buffer row: 100 pixels at 2 bytes and 3 channels
            // give 600.
            state.Columns = bufferWidth * bytesPerSample * state.Rows;
            state.Bytes3 = DicomUtilities.CreateByteArray(state.Columns * bufferHeight);
            var bufferArea = new Rectangle(0, 0, bufferWidth, bufferHeight);

            // Fills the padded buffer through the quantized matrix without smoothing; everything
            // after this reads from state.Bytes3.
            RenderPixels(state.Bytes3, null, bufferArea, bufferType, quantized, bufferArea, state.Columns, bytesPerSample * state.Rows, state.Pitch, null, false, source, frame, renderOverlays, false, request.Synchronous == RequestType.Synchronous);

            if (DataSet.Overrides.ContainsKey("NoSmooth2"))
            {
                return true;
            }
            // A handler receives the raw buffer and the destination array and returns true to
            // claim the draw; if it returns false, the built-in filtering continues. With several
            // handlers subscribed, only the last one's return value counts.
            if (userSmoothing != null)
            {
                var args = new UserSmoothingArgs();
                args.Destination = state.Masks != null ? (Array)state.Masks : state.Shorts;
                args.AreaToDraw = state.SourceRect;
                args.DestinationSize = new Size(state.Depth, state.Channels);
                args.Source = state.Bytes3;
                args.SourceArea = bufferArea;
                args.Matrix = matrix;
                args.MapArea = state.DestRect;
                if (userSmoothing(args))
                {
                    return true;
                }
            }
            // tempSize counts bufferHeight + 2 rows of state.Count entries per channel.
            var tempSize = (bufferHeight + 2) * state.Count * state.Rows;
            state.Floats = BuildLookupTable(tempSize);
            state.Flags = state.Count * state.Rows;
            // IsInverted is set when the destination is colour but the buffer was rendered as
            // MONO8.
            state.IsInverted = (state.Kind == DrawType.RGB || state.Kind == DrawType.BGR) && bufferType == DrawType.MONO8;
            state.Coefficients = DicomUtilities.CreateFloatArray(state.Count * state.Stride);
            state.Indices = DicomUtilities.CreateIntArray(state.Count);

            float[] columnKernel = DicomUtilities.CreateFloatArray(state.Stride), rowKernel;
            // For each output column, position is where the column's centre falls in buffer
            // pixels, moved back by half the kernel. Scale 2, column 3, margin 4, 4 taps and no
            // offset give 1.75 + 4 - 2 + 0.5 = 4.25, so start is 4 and the fraction 0.25 goes to
            // FillKernel.
            for (var column = 0; column < state.Count; column++)
            {
                var offset = column * state.Stride;
                var position = offsetX + (column + 0.5f) / scaleX + margin - taps / 2f + 0.5f;
                var start = (int)position;
                position = position - start;
                FillKernel(position, state.Coefficients, offset, taps, filter, cubicParameter);
                // Sharpening spreads each resampling tap over shifted positions, weighting the
                // shift equal to bitsPerSample by centreWeight and the others by sideWeight. The
                // result overwrites the column's stride of coefficients, and start moves left to
                // match.
                if (IsUnsharpActive())
                {
                    var sideWeight = -UnsharpEnhancement / (bitsPerSample * 2 + 1);
                    var centreWeight = 1 + UnsharpEnhancement + sideWeight;
                    start -= bitsPerSample;
                    for (var i = 0; i < state.Stride; i++)
                    {
                        columnKernel[i] = 0;
                    }

                    for (var shift = 0; shift < UnsharpLength * 2 + 1; shift++)
                    {
                        for (var tap = 0; tap < taps; tap++)
                        {
                            if (shift == bitsPerSample)
                            {
                                columnKernel[tap + shift] += state.Coefficients[offset + tap] * centreWeight;
                            }
                            else
                            {
                                columnKernel[tap + shift] += state.Coefficients[offset + tap] * sideWeight;
                            }
                        }
                    }

                    Array.Copy(columnKernel, 0, state.Coefficients, offset, state.Stride);
                }

                // Indices holds, for each output column, the first buffer column its kernel reads.
                state.Indices[column] = start;
            }

            state.Gains = DicomUtilities.CreateFloatArray(sourceHeight * state.Stride);
            rowKernel = DicomUtilities.CreateFloatArray(state.Stride);
            state.Lookup = DicomUtilities.CreateIntArray(sourceHeight);
            // Rows repeat the column calculation with scaleY and offsetY, storing the weights in
            // Gains and the first buffer rows in Lookup.
            for (var row = 0; row < sourceHeight; row++)
            {
                var offset = row * state.Stride;
                var position = offsetY + (row + 0.5f) / scaleY + margin - taps / 2f + 0.5f;
                int start = (int)position;
                position = position - start;
                FillKernel(position, state.Gains, offset, taps, filter, cubicParameter);
                // As for columns, the kernel is spread over shifted positions with centre and side
                // weights, and start moves up by UnsharpLength.
                if (IsUnsharpActive())
                {
                    var sideWeight = -UnsharpEnhancement / (bitsPerSample * 2 + 1);
                    var centreWeight = 1 + UnsharpEnhancement + sideWeight;
                    start -= UnsharpLength;
                    for (var i = 0; i < state.Stride; i++)
                    {
                        rowKernel[i] = 0;
                    }

                    for (var shift = 0; shift < bitsPerSample * 2 + 1; shift++)
                    {
                        for (var tap = 0; tap < taps; tap++)
                        {
                            if (shift == bitsPerSample)
                            {
                                rowKernel[tap + shift] += state.Gains[tap + offset] * centreWeight;
                            }
                            else
                            {
                                rowKernel[tap + shift] += state.Gains[tap + offset] * sideWeight;
                            }
                        }
                    }

                    Array.Copy(rowKernel, 0, state.Gains, offset, state.Stride);
                }

                state.Lookup[row] = start;
            }

            int firstRow = 0, lastRow = sourceHeight;

            // the vertical pass writes its output to the lower rows of theTempBuffer - ready for the horizontal pass to access
            state.OffsetX = 0;
            // Parallel.For returns only after all its iterations finish, so the pass over the
            // state.Count outputs completes before the pass over the source rows begins.
            state.OffsetY = bufferHeight;
            state.StartRow = 0;
            state.EndRow = state.Count;
            Parallel.For(state.StartRow, state.EndRow, state.RenderRows);
            Parallel.For(firstRow, lastRow, state.RenderMasked);
            return true;
        }

        /// <summary>
        /// Either axis above 1 counts as magnification. An unset mode, the enum default, falls back
        /// to Replicate when magnifying and to MovingAverage when reducing.
        /// </summary>
        private FilterMode SelectFilter(float scaleY, float scaleX)
        {
            FilterMode mode;
            if (scaleX > 1 || scaleY > 1)
            {
                mode = MagnificationMode;
                if (mode == default(FilterMode))
                {
                    mode = FilterMode.Replicate;
                }
            }
            else
            {
                mode = MinificationMode;
                if (mode == default(FilterMode))
                {
                    mode = FilterMode.MovingAverage;
                }
            }

            return mode;
        }
    }
}
