/*
 * Renders image pixels through optional resampling filters and unsharp masking, averages several
 * frames into one 16-bit render, builds cached pixel sampling maps and exposes public rendering
 * into caller arrays. RenderSmoothed first renders the needed region, padded by a border, into an
 * intermediate buffer through RenderPixels. It then precomputes separable per-column and per-row
 * filter weights and start indices in a DrawRequest and runs two Parallel.For passes over it.
 * FilterHorizontal and WriteFilteredOutput are static helpers that apply such weight tables over a
 * band of rows and columns, summing taps weighted samples per output value and clamping to the
 * output range. BuildSamplingMap shares its results across calls through a locked list of cache
 * entries keyed by geometry and matrix.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.EventArguments;

namespace WelroVo
{
    /// <summary>
    /// Image rendering and main drawing class 
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Resamples the area into destination or destination16 with a separable filter. It returns
        /// true when it has ended the drawing here, including the early exits by override or by
        /// smoothingHandler, and false when it has drawn nothing because no smoothing applies. The
        /// DrawRequest field mapping is used throughout: Bias holds destinationHeight, Scale holds
        /// destinationWidth and Channel holds BitsPerSample. Height later holds the count of
        /// components per intermediate pixel.
        /// </summary>
        internal bool RenderSmoothed(byte[] destination, ushort[] destination16, Matrix matrix, Rectangle areaToDraw, DrawOptions options, Rectangle mapArea, DrawType sourceFormat, DrawType destinationPixelFormat, int destinationHeight, int destinationWidth, int BitsPerSample, int frame, IList<Color> palette, bool autoMinLevel, bool screenCompensate, PixelRequest request)
        {
            DrawRequest drawRequest = new DrawRequest();
            drawRequest.Kind = destinationPixelFormat;
            drawRequest.ByteLookup = destination;
            drawRequest.UshortLookup = destination16;
            drawRequest.SourceRect = areaToDraw;
            drawRequest.DestRect = mapArea;
            drawRequest.Bias = destinationHeight;
            drawRequest.Scale = destinationWidth;
            drawRequest.Channel = BitsPerSample;
            // The NoSmooth override returns true before any pixel is written.
            if (DataSet.Overrides.ContainsKey("NoSmooth"))
            {
                return true;
            }
            int ovsamp = 1;
            // The absolute size of a unit square under the matrix gives the per-axis display
            // scale; a value above 1 on either axis means magnification.
            SizeF sizeF = MatrixExtensions.TransformSizeAbs(matrix, new SizeF(1f, 1f));
            float scaleY = sizeF.Height;
            float scaleX = sizeF.Width;
            // For zoom below 1, ovsamp is the integer reduction factor: zoom 0.25 gives 4 and zoom
            // 0.4 gives 2. Any zoom from 1 up gives (int) 0 or 1, which Math.Max holds at 1. Both
            // scales are then divided by the zoom.
            if (request.Zoom != 1f)
            {
                ovsamp = Math.Max(1, (int)(1f / request.Zoom));
                scaleY /= request.Zoom;
                scaleX /= request.Zoom;
            }
            Matrix matrix2 = matrix.Clone();
            matrix2.Scale((float)ovsamp, (float)ovsamp);
            drawRequest.Width2 = drawRequest.SourceRect.Width;
            int rows = drawRequest.SourceRect.Height;
            // An exact 1:1 scale with no unsharp mask needs no resampling, so nothing is drawn
            // here and false is returned.
            if (scaleX == 1f && scaleY == 1f && !HasUnsharpMask())
            {
                return false;
            }
            FilterMode filterMode = SelectFilterMode(scaleY, scaleX);
            // Only these five modes have a filter kernel here; any other mode, such as the
            // Replicate default for magnification, leaves smoothing off unless the unsharp mask
            // turns it on below.
            bool smooth = filterMode == FilterMode.BSpline
                || filterMode == FilterMode.BSpline2
                || filterMode == FilterMode.CubicSpline
                || filterMode == FilterMode.MovingAverage
                || filterMode == FilterMode.BiLinear;
            // The unsharp mask needs a filter pass, so a non-smoothing mode is replaced by
            // BiLinear when either axis is magnified and by MovingAverage otherwise.
            if (!smooth && HasUnsharpMask())
            {
                smooth = true;
                filterMode = (scaleX > 1f || scaleY > 1f) ? FilterMode.BiLinear : FilterMode.MovingAverage;
            }
            // With UNCHANGED output the intermediate later takes the source format as it stands,
            // and smoothing is turned off unless that format is MONO8, BGR or RGB.
            if (drawRequest.Kind == DrawType.UNCHANGED && sourceFormat != DrawType.MONO8 && sourceFormat != DrawType.BGR && sourceFormat != DrawType.RGB)
            {
                smooth = false;
            }
            if (!smooth)
            {
                return false;
            }
            // taps is the base kernel width in intermediate samples. For MovingAverage it covers
            // one output pixel's footprint unless FilterLength sets it: scale 0.25 gives
            // (int)(1/0.25)+1 = 5 taps.
            int taps;
            if (filterMode == FilterMode.MovingAverage)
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
            else if (filterMode == FilterMode.BiLinear)
            {
                taps = 2;
            }
            else
            {
                taps = 4;
            }
            // The border pads each side of the intermediate so that kernels near the edge have
            // samples to read. With 4 taps and UnsharpLength 0 it is (4+5)/2 = 4 samples. Stride
            // is the full weight count per output value, widened by UnsharpLength on each side
            // when the unsharp mask is folded into the kernel.
            int border = (taps + 5) / 2 + UnsharpLength;
            drawRequest.Stride = taps;
            if (HasUnsharpMask())
            {
                drawRequest.Stride = drawRequest.Stride + UnsharpLength * 2;
            }
            // scaleMatrix divides by the display scale, turning output-space lengths into
            // intermediate-space lengths.
            Matrix scaleMatrix = MatrixExtensions.InvertMatrix(new Matrix(scaleX, 0f, 0f, scaleY, 0f, 0f));
            Matrix sourceMatrix = MatrixExtensions.CloneMatrix(matrix2, true);
            sourceMatrix.Scale(1f / ovsamp, 1f / ovsamp);
            // The appended steps move SourceRect's corner to the origin, divide by the display
            // scale and shift by border, so that corner lands border samples in from the
            // intermediate's top left.
            sourceMatrix.Translate((float)(-drawRequest.SourceRect.X), (float)(-drawRequest.SourceRect.Y), MatrixOrder.Append);
            sourceMatrix.Multiply(scaleMatrix, MatrixOrder.Append);
            sourceMatrix.Translate((float)border, (float)border, MatrixOrder.Append);
            if (filterMode == FilterMode.MovingAverage)
            {
                // Only MovingAverage gets this half-sample shift; the weight positions below add
                // their own 0.5 for every mode.
                sourceMatrix.Translate(0.5f, 0.5f, MatrixOrder.Append);
            }
            // RenderPixels uses the rounded matrix, and offsetX and offsetY keep how far rounding
            // moved the origin so the weight positions below can compensate for it.
            Matrix roundedMatrix = ImageUtilities.RoundMatrix(sourceMatrix, -1f, ovsamp);
            float offsetX = roundedMatrix.OffsetX - sourceMatrix.OffsetX;
            float offsetY = roundedMatrix.OffsetY - sourceMatrix.OffsetY;
            // The intermediate size is SourceRect divided by the scale plus two borders: 100x100
            // at scale 0.5 with border 4 gives 208x208.
            SizeF intermediateSize = MatrixExtensions.TransformSizeAbs(scaleMatrix, (SizeF)drawRequest.SourceRect.Size) + new SizeF((float)(border * 2), (float)(border * 2));
            int intermediateWidth = (int)intermediateSize.Width;
            int intermediateHeight = (int)intermediateSize.Height;
            // Height is raised to at least what the row weights can reach: rows 100, scaleY 0.5
            // and Stride 4 give (int)(101.5/0.5 + 4 + 1) = 208.
            int minimumHeight = (int)((rows + 1 + 0.5f) / scaleY + drawRequest.Stride + 1f);
            if (intermediateHeight < minimumHeight)
            {
                intermediateHeight = minimumHeight;
            }
            // Bytes per sample round the bit count up: 12 bits gives 2 and 8 bits gives 1.
            int bytesPerSample = (drawRequest.Channel + 7) / 8;
            // Height counts components per intermediate pixel: 1 by default and 3 for RGB or BGR.
            drawRequest.Height = 1;
            DrawType intermediateFormat = drawRequest.Kind;
            // Unless 16-bit grey output is asked for or a presentation state is needed, the
            // intermediate is rendered as 8-bit grey; UNCHANGED output then overrides that with
            // the source format.
            if (drawRequest.Kind != DrawType.MONO16 && !NeedsPresentationState(false))
            {
                intermediateFormat = DrawType.MONO8;
            }
            if (drawRequest.Kind == DrawType.UNCHANGED)
            {
                intermediateFormat = sourceFormat;
            }
            if (intermediateFormat == DrawType.RGB || intermediateFormat == DrawType.BGR)
            {
                drawRequest.Height = 3;
            }
            // Depth is the intermediate row length in bytes, and Bytes3 holds Depth times
            // intermediateHeight bytes.
            drawRequest.Depth = intermediateWidth * bytesPerSample * drawRequest.Height;
            drawRequest.Bytes3 = ImageUtilities.NewByteArray((long)(drawRequest.Depth * intermediateHeight));
            Rectangle intermediateRectangle = new Rectangle(0, 0, intermediateWidth, intermediateHeight);
            // Fills the whole intermediate rectangle of Bytes3 through the rounded matrix, with
            // Depth as the row length and bytesPerSample times components as the pixel step.
            RenderPixels(drawRequest.Bytes3, null, intermediateRectangle, intermediateFormat, roundedMatrix, intermediateRectangle, drawRequest.Depth, bytesPerSample * drawRequest.Height, drawRequest.Channel, null, false, options, frame, screenCompensate, false, request.Synchronous == RequestType.Synchronous);
            // NoSmooth2 stops after the intermediate render and returns true, so this method
            // writes nothing to the destination.
            if (DataSet.Overrides.ContainsKey("NoSmooth2"))
            {
                return true;
            }
            // A registered smoothingHandler gets the destination (the byte array when present,
            // otherwise the ushort array), the intermediate buffer and the geometry. If it returns
            // true, this method returns true at once and the built-in passes are skipped.
            if (smoothingHandler != null)
            {
                UserSmoothingArgs userSmoothingArgs = new UserSmoothingArgs();
                Array destinationValues;
                if (drawRequest.ByteLookup != null)
                {
                    destinationValues = drawRequest.ByteLookup;
                }
                else
                {
                    destinationValues = drawRequest.UshortLookup;
                }
                userSmoothingArgs.Destination = destinationValues;
                userSmoothingArgs.AreaToDraw = drawRequest.SourceRect;
                userSmoothingArgs.DestinationSize = new Size(drawRequest.Scale, drawRequest.Bias);
                userSmoothingArgs.Source = drawRequest.Bytes3;
                userSmoothingArgs.SourceArea = intermediateRectangle;
                userSmoothingArgs.Matrix = matrix;
                userSmoothingArgs.MapArea = drawRequest.DestRect;
                if (smoothingHandler(userSmoothingArgs))
                {
                    return true;
                }
            }
            // Gains gets (intermediateHeight + 2) rows of Width2 times components entries. For 200
            // RGB columns and height 208 that is 210 * 600 = 126000.
            int count = (intermediateHeight + 2) * drawRequest.Width2 * drawRequest.Height;
            drawRequest.Gains = BuildLookupTable(count);
            drawRequest.Samples = drawRequest.Width2 * drawRequest.Height;
            // Invert2 is set when colour output is drawn from an 8-bit grey intermediate.
            drawRequest.Invert2 = (drawRequest.Kind == DrawType.RGB || drawRequest.Kind == DrawType.BGR) && intermediateFormat == DrawType.MONO8;
            // Biases holds Stride horizontal weights per output column, and Lookup holds the first
            // intermediate sample each column reads.
            drawRequest.Biases = ImageUtilities.NewFloatArray((long)(drawRequest.Width2 * drawRequest.Stride));
            drawRequest.Lookup = ImageUtilities.NewIntArray((long)drawRequest.Width2);
            float[] array = ImageUtilities.NewFloatArray((long)drawRequest.Stride);
            for (int i = 0; i < drawRequest.Width2; i++)
            {
                int pixelStockIndex = i * drawRequest.Stride;
                // position is where output column i's centre falls in the intermediate, moved back
                // by half the kernel. With offsetX 0, scaleX 0.5, border 4 and 4 taps, column 0
                // gives 0 + 1 + 4 - 2 + 0.5 = 3.5. The first sample is then 3, and
                // ComputeFilterWeights gets the fraction 0.5.
                float position = offsetX + (i + 0.5f) / scaleX + border - taps / 2f + 0.5f;
                int pixelCellIndex = (int)position;
                position -= pixelCellIndex;
                ComputeFilterWeights((double)position, drawRequest.Biases, pixelStockIndex, taps, filterMode, cubicSplineAlphaValue);
                if (HasUnsharpMask())
                {
                    // The unsharp kernel has num4 at its centre and num3 elsewhere. With n =
                    // overlayCount*2+1 positions and enhancement E these sum to 1 + E - E = 1 (E
                    // 0.5, n 3: 1.333 - 2 * 0.1667), so the combined weights keep the base
                    // filter's sum. The base weights are convolved with this kernel into array,
                    // and the start index moves left to cover the wider kernel.
                    float num3 = -UnsharpEnhancement / (overlayCount * 2 + 1);
                    float num4 = 1f + UnsharpEnhancement + num3;
                    pixelCellIndex -= overlayCount;
                    // array is reused for every column, so it is zeroed before the products are
                    // accumulated.
                    for (int unsharpCellIndex = 0; unsharpCellIndex < drawRequest.Stride; unsharpCellIndex++)
                    {
                        array[unsharpCellIndex] = 0f;
                    }
                    for (int k = 0; k < UnsharpLength * 2 + 1; k++)
                    {
                        for (int m = 0; m < taps; m++)
                        {
                            if (k == overlayCount)
                            {
                                array[m + k] += drawRequest.Biases[pixelStockIndex + m] * num4;
                            }
                            else
                            {
                                array[m + k] += drawRequest.Biases[pixelStockIndex + m] * num3;
                            }
                        }
                    }
                    // The combined kernel overwrites the column's Stride slots in Biases.
                    Array.Copy(array, 0, drawRequest.Biases, pixelStockIndex, drawRequest.Stride);
                }
                drawRequest.Lookup[i] = pixelCellIndex;
            }
            // Rows repeat the same construction vertically into Weights and Indexes, driven by
            // scaleY and offsetY.
            drawRequest.Weights = ImageUtilities.NewFloatArray((long)(rows * drawRequest.Stride));
            float[] array1 = ImageUtilities.NewFloatArray((long)drawRequest.Stride);
            drawRequest.Indexes = ImageUtilities.NewIntArray((long)rows);
            for (int i = 0; i < rows; i++)
            {
                int num8 = i * drawRequest.Stride;
                // Same position formula as the columns, applied to output row i.
                float num9 = offsetY + (i + 0.5f) / scaleY + border - taps / 2f + 0.5f;
                int num10 = (int)num9;
                num9 -= num10;
                ComputeFilterWeights((double)num9, drawRequest.Weights, num8, taps, filterMode, cubicSplineAlphaValue);
                if (HasUnsharpMask())
                {
                    float num3 = -UnsharpEnhancement / (overlayCount * 2 + 1);
                    float num4 = 1f + UnsharpEnhancement + num3;
                    num10 -= UnsharpLength;
                    for (int num13 = 0; num13 < drawRequest.Stride; num13++)
                    {
                        array1[num13] = 0f;
                    }
                    // Convolves the row's base weights with the unsharp kernel as in the column
                    // loop; the result replaces the row's Stride weights.
                    for (int num14 = 0; num14 < overlayCount * 2 + 1; num14++)
                    {
                        for (int num15 = 0; num15 < taps; num15++)
                        {
                            if (num14 == overlayCount)
                            {
                                array1[num15 + num14] += drawRequest.Weights[num15 + num8] * num4;
                            }
                            else
                            {
                                array1[num15 + num14] += drawRequest.Weights[num15 + num8] * num3;
                            }
                        }
                    }
                    Array.Copy(array1, 0, drawRequest.Weights, num8, drawRequest.Stride);
                }
                drawRequest.Indexes[i] = num10;
            }
            // OffsetY carries the intermediate height, and EndRow carries the output column count
            // for the passes below.
            int startRow = 0;
            int num18 = rows;
            drawRequest.OffsetX = 0;
            drawRequest.OffsetY = intermediateHeight;
            drawRequest.StartRow = 0;
            drawRequest.EndRow = drawRequest.Width2;
            // Parallel.For returns only after every iteration completes, so the RenderRowRange
            // pass over Width2 indices is finished before RenderPixelRange runs over the output
            // rows.
            Parallel.For(drawRequest.StartRow, drawRequest.EndRow, new Action<int>(drawRequest.RenderRowRange));
            Parallel.For(startRow, num18, new Action<int>(drawRequest.RenderPixelRange));
            return true;
        }

        /// <summary>
        /// Picks the magnification mode if either axis is enlarged and the minification mode
        /// otherwise. An unset default value falls back to Replicate or MovingAverage. Mixed scales
        /// such as 2 and 0.5 count as magnification.
        /// </summary>
        private FilterMode SelectFilterMode(float scaleY, float scaleX)
        {
            FilterMode filterMode;
            if (scaleX > 1f || scaleY > 1f)
            {
                filterMode = MagnificationMode;
                if (filterMode == default(FilterMode))
                {
                    filterMode = FilterMode.Replicate;
                }
            }
            else
            {
                filterMode = MinificationMode;
                if (filterMode == default(FilterMode))
                {
                    filterMode = FilterMode.MovingAverage;
                }
            }
            return filterMode;
        }

        /// <summary>
        /// Applies the vertical weight pass. For each output row i it sums weighted values from the
        /// float intermediate, starting at row pixelCellPosition[i] and stepping stride floats per
        /// weight, then clamps and stores the result. Here taps is the weight count per row and
        /// stride is the float row length.
        /// </summary>
        private static void WriteFilteredOutput(byte[] rgb, ushort[] dsc, Rectangle destinationRec, Rectangle rectangle3, DrawType destinationPixelFormat, int location, int increment, int bitsPerSample, int taps, int samples, float[] unsharpingCoefficientsPlusFilter, int stride, bool replicateGrey, float[] arrayOfUnsharpingCoefficientsPlusFilter, int[] pixelCellPosition, int startRow, int endRow, int startCol, int endCol)
        {
            for (int i = startRow; i < endRow; i++)
            {
                int localRow = i * taps;
                int start = (i + 1) * taps;

                if (destinationPixelFormat == DrawType.MONO16)
                {
                    // 16-bit output is clamped to the largest value of bitsPerSample bits: 12 bits
                    // gives 4095.
                    float num10 = (1 << bitsPerSample) - 1;
                    for (int row = startCol; row < endCol * samples; row++)
                    {
                        int num11 = pixelCellPosition[i] * stride + row;
                        float num12 = 0.0f;
                        for (int column = localRow; column < start; column++)
                        {
                            num12 += arrayOfUnsharpingCoefficientsPlusFilter[column] * unsharpingCoefficientsPlusFilter[num11];
                            num11 += stride;
                        }
                        if (num12 < 0.0f)
                        {
                            num12 = 0.0f;
                        }

                        if (num12 > num10)
                        {
                            num12 = num10;
                        }

                        ushort message = (ushort)num12;
                        if (rgb != null)
                        {
                            // With a byte destination, the value is written as two bytes by
                            // BitConverter, which follows the machine's byte order. A ushort
                            // destination takes the same byte offset halved.
                            Array.Copy((Array)BitConverter.GetBytes(message), 0, (Array)rgb, i * location + row * increment, 2);
                        }
                        else
                        {
                            dsc[(i * location + row * increment) / 2] = message;
                        }
                    }
                }
                else
                {
                    // num14 is the byte offset of the row's first written sample, measured from
                    // rectangle3's corner to destinationRec's and advanced by startCol pixels.
                    int num14 = (i + destinationRec.Y - rectangle3.Y) * location + (destinationRec.X - rectangle3.X + startCol) * increment;
                    // Grey values spread to colour: each filtered value is written to three
                    // consecutive bytes, then the offset advances by one pixel.
                    if (replicateGrey)
                    {
                        for (int i2 = startCol; i2 < endCol * samples; i2++)
                        {
                            int num16 = pixelCellPosition[i] * stride + i2;
                            float num17 = 0.0f;
                            for (int k = localRow; k < start; k++)
                            {
                                num17 += arrayOfUnsharpingCoefficientsPlusFilter[k] * unsharpingCoefficientsPlusFilter[num16];
                                num16 += stride;
                            }
                            if (num17 < 0.0f)
                            {
                                num17 = 0.0f;
                            }

                            if (num17 > 255.0f)
                            {
                                num17 = 255.0f;
                            }

                            rgb[num14] = rgb[num14 + 1] = rgb[num14 + 2] = (byte)num17;
                            num14 += increment;
                        }
                    }
                    else if (increment > samples)
                    {
                        // When a pixel takes more bytes than it has samples, a 0xff byte follows
                        // each pixel's last sample. With 3 samples and increment 4, every third
                        // value is followed by that byte.
                        for (int i3 = startCol; i3 < endCol * samples; i3++)
                        {
                            int num20 = pixelCellPosition[i] * stride + i3;
                            float num21 = 0.0f;
                            for (int l = localRow; l < start; l++)
                            {
                                num21 += arrayOfUnsharpingCoefficientsPlusFilter[l] * unsharpingCoefficientsPlusFilter[num20];
                                num20 += stride;
                            }
                            if (num21 < 0.0f)
                            {
                                num21 = 0.0f;
                            }

                            if (num21 > 255.0f)
                            {
                                num21 = 255.0f;
                            }

                            rgb[num14++] = (byte)num21;
                            if (i3 % samples == samples - 1)
                            {
                                rgb[num14++] = 0xff;
                            }
                        }
                    }
                    else
                    {
                        // Packed output: one byte per filtered sample, with no padding.
                        for (int i4 = startCol; i4 < endCol * samples; i4++)
                        {
                            int num24 = pixelCellPosition[i] * stride + i4;
                            float num25 = 0.0f;
                            for (int m = localRow; m < start; m++)
                            {
                                num25 += arrayOfUnsharpingCoefficientsPlusFilter[m] * unsharpingCoefficientsPlusFilter[num24];
                                num24 += stride;
                            }
                            if (num25 < 0.0f)
                            {
                                num25 = 0.0f;
                            }

                            if (num25 > 255.0f)
                            {
                                num25 = 255.0f;
                            }

                            rgb[num14++] = (byte)num25;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the horizontal weight pass over source rows startRow to endRow. Each output
        /// value j sums taps weights times consecutive source samples starting at
        /// pixelCellPosition[j], and the result is written in row i at outputStride floats per row.
        /// Weights are stored taps per column, so column j's set starts at j times taps.
        /// </summary>
        private static void FilterHorizontal(DrawType sourcePixelFormat, int outputStride, byte[] source, int taps, int components, int sourceRowSize, float[] output, int startCol, int endCol, int startRow, int endRow, float[] weights, int[] pixelCellPosition)
        {
            for (int i = startRow; i < endRow; i++)
            {
                if (sourcePixelFormat == DrawType.MONO16)
                {
                    int rowStart = i * sourceRowSize;
                    int outputIndex = i * outputStride + startCol;
                    int weightIndex = startCol * taps;
                    for (int j = startCol; j < endCol; j++)
                    {
                        // MONO16 samples are two bytes, low byte first, so the cell index is
                        // doubled. C# evaluates the left operand first, so the low byte is read
                        // before the high one.
                        int sourceIndex = rowStart + pixelCellPosition[j] * 2;
                        float sum = 0f;
                        for (int k = 0; k < taps; k++)
                        {
                            sum += weights[weightIndex++] * (source[sourceIndex++] + (source[sourceIndex++] << 8));
                        }
                        output[outputIndex++] = sum;
                    }
                }
                else
                {
                    int rowStart = i * sourceRowSize;
                    int outputIndex = (i * outputStride + startCol) * components;
                    if (components == 1)
                    {
                        // For one component, the weight index runs on continuously from
                        // startCol*taps, which matches the per-column layout.
                        int weightIndex = startCol * taps;
                        for (int j = startCol; j < endCol; j++)
                        {
                            int sourceIndex = rowStart + pixelCellPosition[j];
                            float sum = 0f;
                            for (int k = 0; k < taps; k++)
                            {
                                sum += weights[weightIndex++] * source[sourceIndex++];
                            }
                            output[outputIndex++] = sum;
                        }
                    }
                    else
                    {
                        // Interleaved colour: each component is filtered on its own, stepping
                        // components bytes per tap and restarting column j's weights for every
                        // component; the outputs stay interleaved.
                        for (int j = startCol; j < endCol; j++)
                        {
                            for (int c = 0; c < components; c++)
                            {
                                int sourceIndex = rowStart + pixelCellPosition[j] * components + c;
                                float sum = 0f;
                                int weightIndex = j * taps;
                                for (int k = 0; k < taps; k++)
                                {
                                    sum += weights[weightIndex++] * source[sourceIndex];
                                    sourceIndex += components;
                                }
                                output[outputIndex++] = sum;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renders the given frames into destination16 as 16-bit values over rectangle and leaves
        /// their per-pixel average there.
        /// </summary>
        private void RenderAveragedFrames(DrawOptions options, Rectangle rectangle, DrawType destinationPixelFormat, ushort[] destination16, int BitsPerSample, int[] frames, bool flag, Matrix matrix, bool synchronous)
        {
            // A single frame is rendered straight into the destination without the sum buffer.
            if (frames.Length == 1)
            {
                RenderPixels(null, destination16, rectangle, destinationPixelFormat, matrix, rectangle, rectangle.Width * 2, 2, BitsPerSample, null, true, options, frames[0], false, false, synchronous);
                return;
            }
            // Sums are kept in ints because adding several 16-bit values would overflow a ushort.
            // destination16 is reused as the target for every frame and must hold at least
            // Width*Height values.
            int length = rectangle.Width * rectangle.Height;
            int[] sums = ImageUtilities.NewIntArray((long)length);
            int frameCount;
            foreach (int frame in frames)
            {
                RenderPixels(null, destination16, rectangle, destinationPixelFormat, matrix, rectangle, rectangle.Width * 2, 2, BitsPerSample, null, true, options, frame, false, false, synchronous);
                for (int i = 0; i < length; i++)
                {
                    sums[i] += destination16[i];
                }
            }
            // Integer division truncates: values 100, 101 and 103 give 304 / 3 = 101.
            frameCount = frames.Length;
            for (int i = 0; i < length; i++)
            {
                destination16[i] = (ushort)(sums[i] / frameCount);
            }
        }

        /// <summary>
        /// Maps output columns and rows to byte offsets in a source of the given size, so pixel
        /// (row r, column c) sits at rowOffsets[r] + columnOffsets[c]. Results are cached per
        /// geometry key and matrix under a lock on the cache list. A hit returns the cached arrays
        /// themselves, so callers must not change them.
        /// </summary>
        private void BuildSamplingMap(out int[] rowOffsets, out int[] columnOffsets, out Point[] rowPoints, out Point[] columnPoints, int left, int top, int increment, int rowSize, int columns, int rows, Matrix matrix, bool flag, Size size)
        {
            // The list is captured once so that the same object is entered and exited.
            List<CacheEntry> cache = cacheEntries;
            Monitor.Enter(cache);
            try
            {
                // The key joins left, top, increment, rowSize, columns, rows and flag with
                // slashes. size is not part of the key, and the matrix is compared separately with
                // Equals.
                string key = string.Concat(new object[] { left, "/", top, "/", increment, "/", rowSize, "/", columns, "/", rows, "/", flag.ToString() });
                if (cacheEntries != null)
                {
                    rowOffsets = null;
                    columnOffsets = null;
                    foreach (CacheEntry entry in cacheEntries)
                    {
                        if (entry.Key == key && entry.Transform.Equals(matrix))
                        {
                            rowOffsets = entry.Offsets;
                            columnOffsets = entry.Indices;
                            rowPoints = entry.Anchors;
                            columnPoints = entry.Points;
                            // A hit refreshes the entry's Stamp.
                            entry.Stamp = DateTime.Now;
                            return;
                        }
                    }
                }
                rowOffsets = ImageUtilities.NewIntArray((long)rows);
                columnOffsets = ImageUtilities.NewIntArray((long)columns);
                rowPoints = new Point[rows];
                columnPoints = new Point[columns];
                PointF[] columnPositions = new PointF[columns];
                // Column points are (left + i, top), mapped through the matrix and then truncated.
                for (int i = 0; i < columns; i++)
                {
                    columnPositions[i].X = (float)(i + left);
                    columnPositions[i].Y = (float)top;
                }
                ImageUtilities.TransformPoints(matrix, columnPositions);
                int height = size.Height;
                int width = size.Width;
                _ = DataSet.ExpandedFrameLength;
                for (int i = 0; i < columns; i++)
                {
                    Point point = Point.Truncate(columnPositions[i]);
                    // Each point is clamped into the source, from 0 to width - 1 and from 0 to
                    // height - 1, so positions outside it repeat the edge pixel.
                    if (point.X < 0)
                    {
                        point.X = 0;
                    }
                    if (point.Y < 0)
                    {
                        point.Y = 0;
                    }
                    if (point.X >= width)
                    {
                        point.X = width - 1;
                    }
                    if (point.Y >= height)
                    {
                        point.Y = height - 1;
                    }
                    columnPoints[i] = point;
                    // The offset in bytes is X times the pixel step plus Y times the row length.
                    columnOffsets[i] = point.X * increment + point.Y * rowSize;
                }
                PointF[] rowPositions = new PointF[rows];
                for (int i = 0; i < rows; i++)
                {
                    // Row points are (left, top + i); they are converted with PointFToPoint rather
                    // than Truncate.
                    rowPositions[i].Y = (float)(i + top);
                    rowPositions[i].X = (float)left;
                }
                ImageUtilities.TransformPoints(matrix, rowPositions);
                for (int i = 0; i < rows; i++)
                {
                    Point point = ImageUtilities.PointFToPoint(rowPositions[i]);
                    if (point.X < 0)
                    {
                        point.X = 0;
                    }
                    if (point.Y < 0)
                    {
                        point.Y = 0;
                    }
                    if (point.X >= width)
                    {
                        point.X = width - 1;
                    }
                    if (point.Y >= height)
                    {
                        point.Y = height - 1;
                    }
                    // Subtracting the first column's offset makes row offsets relative, so adding
                    // a column offset does not count the corner twice. For a matrix with only
                    // scale and translation, rowOffsets[r] + columnOffsets[c] equals the offset of
                    // the mapped point, up to rounding and clamping.
                    rowOffsets[i] = point.X * increment + point.Y * rowSize - columnOffsets[0];
                    rowPoints[i] = point;
                }
                // The new arrays are stored in a new entry and also returned; entries are added
                // under the same lock and are not removed in this method.
                CacheEntry newEntry = new CacheEntry();
                newEntry.Indices = columnOffsets;
                newEntry.Offsets = rowOffsets;
                newEntry.Key = key;
                newEntry.Stamp = DateTime.Now;
                newEntry.Transform = matrix;
                newEntry.Anchors = rowPoints;
                newEntry.Points = columnPoints;
                cacheEntries.Add(newEntry);
            }
            finally
            {
                Monitor.Exit(cache);
            }
        }

        /// <summary>
        /// Returns the rendering size of the image including scaling and zooming in pixels.
        /// </summary>
        public virtual Size RenderedSize
        {
            get
            {
                // Uses the core matrix for the image Size with NoStretch and the current Scroll;
                // DisplaySize turns that matrix into the rendered size.
                Matrix matrix = CoreMatrix((SizeF)Size, true, StretchModes.NoStretch, (float?)null, (SizeF?)null, Scroll, false);
                return DisplaySize(matrix);
            }
        }

        /// <summary>
        /// Renders the current frame to an array with or without colour
        /// </summary>
        /// <param name="destination">The array to render to</param>
        /// <param name="Colour">If supported render with colour</param>
        /// <param name="BitsPerSample">Number of bits of information per pixel in destination</param>
        public void RenderToArray(Array destination, bool Colour, int BitsPerSample)
        {
            // Renders the current Frame.
            RenderToArray(destination, Colour, BitsPerSample, Frame);
        }

        /// <summary>
        /// Renders to an array with or without colour
        /// </summary>
        /// <param name="destination">The array to render to</param>
        /// <param name="Colour">If supported render with colour</param>
        /// <param name="BitsPerSample">Number of bits of information per pixel in destination</param>
        /// <param name="frame">The Frame to render</param>
        public void RenderToArray(Array destination, bool Colour, int BitsPerSample, int frame)
        {
            DrawType destinationPixelFormat;
            Matrix matrix;
            Rectangle rectangle2;
            // The scroll matrix defines both the pixel mapping and, through GetDisplayRectangle,
            // the destination rectangle.
            matrix = CreateScrollMatrix(true);
            rectangle2 = GetDisplayRectangle(matrix);
            // Bytes per sample decide the format. 1 to 8 bits give 1 byte and MONO8 or RGB
            // depending on Colour. Any other value, such as 12, gives MONO16, where Colour is
            // ignored.
            int num3 = (BitsPerSample + 7) / 8;
            if (num3 != 1)
            {
                destinationPixelFormat = DrawType.MONO16;
            }
            else if (Colour)
            {
                destinationPixelFormat = DrawType.RGB;
            }
            else
            {
                destinationPixelFormat = DrawType.MONO8;
            }
            // inc is bytes per pixel and dpul is the row length in bytes: RGB at 8 bits and width
            // 300 gives 3 and 900.
            int samples = destinationPixelFormat == DrawType.RGB ? 3 : 1;
            int inc = num3 * samples;
            int dpul = inc * rectangle2.Width;
            // The Array is passed as byte[] or ushort[], whichever it is, and the other cast
            // yields null. FillPixelBuffer then receives only the byte[] form.
            RenderPixels(destination as byte[], destination as ushort[], rectangle2, destinationPixelFormat, matrix, rectangle2, dpul, inc, BitsPerSample, null, true, DrawOptions.Level1, frame, false, false, false);
            FillPixelBuffer(BitsPerSample, samples, matrix, rectangle2, frame, destination as byte[], num3);
        }
    }
}
