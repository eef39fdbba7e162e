/*
 * Renders a resampled view of the image. TryDrawSmoothed picks a filter from the scale in the
 * drawing matrix and renders a margin-padded intermediate buffer through RenderPixels. It then
 * builds per-column and per-row weights with start indices and runs two Parallel.For passes
 * through a DrawJob. A UserSmoothing subscriber may take over once the intermediate buffer is
 * filled. WriteFilteredRows and ResampleToFloat are the weighted-sum kernels: one sums down float
 * columns into the destination, the other sums along byte rows into floats. AverageFrames averages
 * rendered frames, and GetOrBuildMapping caches pixel offset tables per transform under a lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using WelroVo.Enums;
using WelroVo.EventArguments;
using WelroVo.Internal;

namespace WelroVo
{

    public partial class DicomImage: IDisposable
    {
        public event Delegates.UserSmoothingHandler UserSmoothing
        {
            // Adds a handler without a lock: it reads the field, builds the combined delegate and
            // swaps it in only if the field still holds the value read. If another thread changed
            // the field in between, CompareExchange returns the newer value and the loop retries
            // with it.
            add
            {
                Delegates.UserSmoothingHandler handler = userSmoothingHandler;
                Delegates.UserSmoothingHandler handler2;
                do
                {
                    handler2 = handler;
                    handler = Interlocked.CompareExchange(ref userSmoothingHandler, (Delegates.UserSmoothingHandler)Delegate.Combine(handler2, value), handler2);
                }
                while (handler != handler2);
            }
            // Same compare-and-swap loop as add, but with Delegate.Remove; removing a handler that
            // is not subscribed leaves the delegate as it was.
            remove
            {
                Delegates.UserSmoothingHandler handler = userSmoothingHandler;
                Delegates.UserSmoothingHandler handler2;
                do
                {
                    handler2 = handler;
                    handler = Interlocked.CompareExchange(ref userSmoothingHandler, (Delegates.UserSmoothingHandler)Delegate.Remove(handler2, value), handler2);
                }
                while (handler != handler2);
            }
        }

        /// <summary>
        /// Draws areaToDraw into the destination with a resampling filter. Returns false when no
        /// smoothing applies, so the caller must draw another way: unit scale without unsharp
        /// masking, a filter outside the smoothing set, or an UNCHANGED draw of a source other than
        /// MONO8, BGR or RGB. Returns true when it drew, and also when NoSmooth, NoSmooth2 or a
        /// user handler ended it early.
        /// </summary>
        internal bool TryDrawSmoothed(byte[] destinationBytes, ushort[] destinationWords, Matrix matrix, Rectangle areaToDraw, ChannelId channel, Rectangle mapArea, DrawType sourceType, DrawType drawType, int destinationHeight, int destinationWidth, int bitsPerSample, int frame, IList<Color> colors, bool reserved, bool synchronous, PixelRequest pixelRequest)
        {
            // Several DrawJob fields receive values unlike their names: Bits gets the destination
            // height, Shift the width, Mask the bits per sample, and Height later the samples per
            // pixel.
            DrawJob sil = new DrawJob();

            sil.Mode = drawType;
            sil.ByteSource = destinationBytes;
            sil.WordSource = destinationWords;
            sil.SourceRect = areaToDraw;
            sil.DestRect = mapArea;
            sil.Bits = destinationHeight;
            sil.Shift = destinationWidth;
            sil.Mask = bitsPerSample;

            // With the NoSmooth override present the method reports success without writing
            // anything, so nothing else draws this area.
            if (DataSet.Overrides.ContainsKey("NoSmooth"))
                return true;

            // num is an integer supersampling factor; v and num2 are the vertical and horizontal
            // size of one source pixel under the matrix. For Zoom 0.5, num = 2 and both sizes
            // double, so a 1:1 matrix reads as a 2x magnification.
            int num = 1;
            SizeF sizeF;
            sizeF = MatrixExtensions.GetAbsoluteSize(matrix, new SizeF(1f, 1f));
            float v = sizeF.Height;
            float num2 = sizeF.Width;
            if (pixelRequest.Zoom != 1d)
            {
                num = (int)(1f / pixelRequest.Zoom);
                v /= pixelRequest.Zoom;
                num2 /= pixelRequest.Zoom;
            }
            // matrix2 is the drawing matrix scaled up by num; e5 scales it back down by 1/num.
            Matrix matrix2;
            matrix2 = matrix.Clone();
            matrix2.Scale((float)num, (float)num);

            int num3;
            // The output covers exactly SourceRect: Width2 columns by num3 rows.
            sil.Width2 = sil.SourceRect.Width;
            num3 = sil.SourceRect.Height;
            // A scale of exactly 1 on both axes needs no resampling unless unsharp masking is on.
            if (num2 == 1f && v == 1f && !IsUnsharpEnabled())
                return false;

            // Only these five modes are smoothed here. With unsharp masking on, any other mode is
            // replaced by Interpolated when magnifying or Replicate otherwise, and that mode
            // carries the sharpening kernel.
            FilterMode n = ChooseFilter(v, num2);
            bool flag;
            switch (n)
            {
            case FilterMode.BSpline:
            case FilterMode.BSpline2:
            case FilterMode.CubicSpline:
            case FilterMode.MovingAverage:
            case FilterMode.BiLinear:
                flag = true;
                break;
            default:
                flag = false;
                break;
            }
            if (!flag && IsUnsharpEnabled())
            {
                flag = true;
                n = ((num2 > 1f || v > 1f) ? FilterMode.Interpolated : FilterMode.Replicate);
            }

            if (sil.Mode == DrawType.UNCHANGED && sourceType != DrawType.MONO8 && sourceType != DrawType.BGR && sourceType != DrawType.RGB)
                flag = false;

            if (!flag)
                return false;
            // e10 is the tap count. Moving average uses FilterLength when set, else one more than
            // the reciprocal of the smaller scale: at scale 0.25, 1/0.25 + 1 = 5 taps. Bilinear
            // uses 2 taps, and every other mode uses 4.
            int e10;
            if (n == FilterMode.MovingAverage)
            {
                if (FilterLength > 0)
                {
                    e10 = FilterLength;
                }
                else
                {
                    e10 = (int)(1f / Math.Min(v, num2)) + 1;
                }
            }
            else if (n == FilterMode.BiLinear)
            {
                e10 = 2;
            }
            else
            {
                e10 = 4;
            }
            // num4 is the margin around the region in intermediate pixels, covering half the taps
            // plus the unsharp reach: 4 taps with UnsharpLength 1 give (4+5)/2 + 1 = 5.
            // SourceOffset is the final kernel length, the taps widened by UnsharpLength on each
            // side when sharpening.
            int num4 = (e10 + 5) / 2 + UnsharpLength;
            sil.SourceOffset = e10;
            if (IsUnsharpEnabled())
                sil.SourceOffset += UnsharpLength * 2;
            // e5 maps source pixels into the intermediate buffer. It undoes num, moves the
            // SourceRect origin to zero and divides by the scale, since matrix3 inverts the
            // scale-only matrix. It then shifts by the margin, and moving average adds a further
            // half-pixel shift.
            Matrix matrix3 = MatrixExtensions.GetInverse(new Matrix(num2, 0f, 0f, v, 0f, 0f));
            Matrix e5 = MatrixExtensions.CloneMatrix(matrix2, true);
            e5.Scale(1f / num, 1f / num);
            e5.Translate((float)(-sil.SourceRect.X), (float)(-sil.SourceRect.Y), MatrixOrder.Append);
            e5.Multiply(matrix3, MatrixOrder.Append);
            e5.Translate(num4, num4, MatrixOrder.Append);
            if (n == FilterMode.MovingAverage)
                e5.Translate(0.5f, 0.5f, MatrixOrder.Append);

            // The translation that AlignTransform adds to e5 is kept in offsetX/offsetY and added
            // to every filter position below. This way the weights follow the transform actually
            // used for rendering.
            Matrix adjusted = BufferAllocator.AlignTransform(e5, -1f, num);
            float offsetX = adjusted.OffsetX - e5.OffsetX;
            float offsetY = adjusted.OffsetY - e5.OffsetY;

            // The intermediate size is SourceRect under the inverse scale plus the margin on each
            // side. Its height is raised to at least d7, which is derived from num3 rows at scale
            // v, the kernel length and one.
            SizeF sizeF3 = MatrixExtensions.GetAbsoluteSize(matrix3, (SizeF)sil.SourceRect.Size) + new SizeF((float)(num4 * 2), (float)(num4 * 2));
            int e2 = (int)sizeF3.Width;
            int e3 = (int)sizeF3.Height;

            int d7 = (int)((num3 + 1 + 0.5f) / v + sil.SourceOffset + 1f);
            if (e3 < d7)
                e3 = d7;

            // length is bytes per sample, rounded up, so 12 bits gives 2. The intermediate is
            // MONO8 unless the draw is MONO16 or an overlay is renderable, and UNCHANGED keeps the
            // source type. sil.Height becomes 3 samples for an RGB/BGR intermediate, else 1.
            int length = (sil.Mask + 7) / 8;
            sil.Height = 1;
            DrawType bdType2 = sil.Mode;
            if (sil.Mode != DrawType.MONO16 && !HasRenderableOverlay(false))
                bdType2 = DrawType.MONO8;
            if (sil.Mode == DrawType.UNCHANGED)
                bdType2 = sourceType;
            if (bdType2 == DrawType.RGB || bdType2 == DrawType.BGR)
                sil.Height = 3;
            // Channels is the intermediate row stride in bytes, and the buffer holds e3 such rows.
            sil.Channels = e2 * length * sil.Height;
            sil.Source = BufferAllocator.AllocateBytes((long)(sil.Channels * e3));

            var rectangle5 = new Rectangle(0, 0, e2, e3);
            // Fills the intermediate buffer through adjusted. The whole buffer rectangle serves as
            // both area and map area, with stride Channels and length × samples bytes per pixel.
            RenderPixels(sil.Source, null, rectangle5, bdType2, adjusted,
                rectangle5, sil.Channels, length * sil.Height,
                    sil.Mask, null,
                    false, channel, frame,
                synchronous, false, pixelRequest.Synchronous == RequestType.Synchronous);

            // NoSmooth2 stops after the intermediate render, leaving the destination unwritten but
            // reporting success.
            if (DataSet.Overrides.ContainsKey("NoSmooth2"))
            return true;
            // The subscriber gets the destination (the byte array if present, else the word
            // array), its size, the filled intermediate buffer and the original matrix. Returning
            // true makes its output final and skips the built-in filter.
            if (userSmoothingHandler != null)
            {
                UserSmoothingArgs us = new UserSmoothingArgs();
                us.Destination =  (sil.ByteSource != null) ? (System.Array)sil.ByteSource : (System.Array)sil.WordSource;
                us.AreaToDraw = sil.SourceRect;
                us.DestinationSize = new Size(sil.Shift, sil.Bits);
                us.Source = sil.Source;
                us.SourceArea = rectangle5;
                us.Matrix = matrix;
                us.MapArea = sil.DestRect;
                if (userSmoothingHandler (us))
                    return true;
            }
            // Gains is a work area of e3 + 2 rows of Width2 × samples entries, and Padding is the
            // length of one such row. Flip marks an RGB/BGR destination fed from a MONO8
            // intermediate, where gray values must be spread over three channels.
            var g3 = (e3 + 2) * sil.Width2 * sil.Height;
            sil.Gains = AllocateWorkBuffer(g3);
            sil.Padding = sil.Width2 * sil.Height;
            sil.Flip = (sil.Mode == DrawType.RGB || sil.Mode == DrawType.BGR) && bdType2 == DrawType.MONO8;

            // Horizontal tables: for each output column, Offsets holds SourceOffset weights
            // starting at n3 × SourceOffset, and Palette holds the first intermediate column they
            // apply to.
            sil.Offsets = BufferAllocator.AllocateFloats((long)(sil.Width2 * sil.SourceOffset));
            sil.Palette = BufferAllocator.AllocateInts((long)sil.Width2);
            var arraym = BufferAllocator.AllocateFloats((long)sil.SourceOffset);
            for (int n3 = 0; n3 < sil.Width2; n3++)
            {
                int n4 = n3 * sil.SourceOffset;
                // The column centre in intermediate coordinates, moved back by half the taps to
                // centre the window. Its integer part is the first tap and its fraction selects
                // the weights. Example: offsetX 0, scale 2, column 0, margin 4, 4 taps gives 0 +
                // 0.25 + 4 − 2 + 0.5 = 2.75, so the window starts at column 2 with fraction 0.75.
                float num32 = offsetX + (n3 + 0.5f) / num2 + num4 - e10 / 2f + 0.5f;
                int num33 = (int)num32;
                num32 -= num33;
                ComputeFilterWeights(num32, sil.Offsets, n4, e10, n, sampleRateValue);
                if (IsUnsharpEnabled())
                {
                    // Unsharp masking convolves the taps with a (2L+1)-entry kernel whose centre
                    // is 1 + E + s and whose other entries are s = −E/(2L+1). The entries sum to
                    // 1, so flat areas keep their level. For L = 1 and E = 0.6, s = −0.2 and the
                    // centre is 1.4. The start column moves left by L because the kernel grew by L
                    // on each side.
                    float num34 = -UnsharpEnhancement / (unsharpLength * 2 + 1);
                    float num35 = 1f + UnsharpEnhancement + num34;
                    num33 -= unsharpLength;
                    // arraym is reused for every column, so it is cleared before accumulating.
                    for (int n5 = 0; n5 < sil.SourceOffset; n5++)
                    {
                        arraym[n5] = 0f;
                    }
                    for (int n6 = 0; n6 < UnsharpLength * 2 + 1; n6++)
                    {
                        for (int n7 = 0; n7 < e10; n7++)
                        {
                            if (n6 == unsharpLength)
                            arraym[n7 + n6] += sil.Offsets[n4 + n7] * num35;
                            else
                            arraym[n7 + n6] += sil.Offsets[n4 + n7] * num34;
                        }
                    }
                    // The widened kernel overwrites the plain weights in place.
                    Array.Copy(arraym, 0, sil.Offsets, n4, sil.SourceOffset);
                }
                sil.Palette[n3] = num33;
            }

            // Vertical tables, built the same way for each output row: weights go in Ramp and the
            // first intermediate row in LookupTable.
            sil.Ramp = BufferAllocator.AllocateFloats((long)(num3 * sil.SourceOffset));
            var arraym12 = BufferAllocator.AllocateFloats((long)sil.SourceOffset);
            sil.LookupTable = BufferAllocator.AllocateInts((long)num3);
            for (int n9 = 0; n9 < num3; n9++)
            {
                int n10 = n9 * sil.SourceOffset;
                // Same centring as the horizontal position, using offsetY and the vertical scale
                // v.
                float num36 = offsetY + (n9 + 0.5f) / v + num4 - e10 / 2f + 0.5f;
                int num37 = (int)num36;
                num36 -= num37;
                ComputeFilterWeights(num36, sil.Ramp, n10, e10, n, sampleRateValue);
                if (IsUnsharpEnabled())
                {
                    float num38 = -UnsharpEnhancement / (unsharpLength * 2 + 1);
                    float num39 = 1f + UnsharpEnhancement + num38;
                    num37 -= UnsharpLength;
                    for (int n11 = 0; n11 < sil.SourceOffset; n11++)
                    {
                        arraym12[n11] = 0f;
                    }
                    for (int n12 = 0; n12 < unsharpLength * 2 + 1; n12++)
                    {
                        for (int n13 = 0; n13 < e10; n13++)
                        {
                            if (n12 == unsharpLength)
                            arraym12 [n13 + n12] += sil.Ramp [n13 + n10] * num39;
                            else
                            arraym12[n13 + n12] += sil.Ramp[n13 + n10] * num38;
                        }
                    }
                    Array.Copy(arraym12, 0, sil.Ramp, n10, sil.SourceOffset);
                }
                sil.LookupTable[n9] = num37;
            }
            // ClipStart/ClipEnd span all e3 intermediate rows, and RowStart/RowEnd span all output
            // columns. Parallel.For returns only after all its iterations, so the pass over the
            // num3 output rows starts after the pass over the Width2 columns has finished.
            var num8 = 0;
            int n15 = num3;
            sil.ClipStart = 0;
            sil.ClipEnd = e3;
            sil.RowStart = 0;
            sil.RowEnd = sil.Width2;

            System.Threading.Tasks.Parallel.For(sil.RowStart, sil.RowEnd, new Action<int>(sil.RenderByteRange));
            System.Threading.Tasks.Parallel.For(num8, n15, new Action<int>(sil.RenderUShortRange));

            return true;
        }

        /// <summary>
        /// Uses the magnification mode when either scale exceeds 1, else the minification mode. An
        /// unset mode (the enum default) falls back to Replicate or MovingAverage.
        /// </summary>
        FilterMode ChooseFilter (float num, float num2)
        {
            FilterMode filterMode;
            if (num2 > 1f || num > 1f)
            {
                filterMode = MagnificationMode;
                if (filterMode == default(FilterMode))
                    filterMode = FilterMode.Replicate;
            }
            else
            {
                filterMode = MinificationMode;
                if (filterMode == default(FilterMode))
                    filterMode = FilterMode.MovingAverage;
            }
            return filterMode;
        }
		/// <summary>
		/// For each output row n, sums filterLength weights from weights[n × filterLength] down a
		/// float column starting at row rowOffsets[n], then clamps and writes the result. The
		/// destination index is shifted by areaToDraw minus mapArea, so mapArea is the destination
		/// origin. stride is the destination row length in bytes, and pixelStride is the bytes per
		/// column step.
		/// </summary>
		static void WriteFilteredRows(byte[] destinationBytes, ushort[] destinationWords, Rectangle areaToDraw, Rectangle mapArea, DrawType drawType, int stride, int pixelStride, int bits, int filterLength, int samples, float[] source, int sourceStride, bool grayToColor, float[] weights, int[] rowOffsets, int startRow, int endRow, int startColumn, int endColumn)
		{
		    for (int n = startRow; n < endRow; n++)
		    {
		        int num = n * filterLength;
		        var num2 = (n + 1) * filterLength;
		        if (drawType == DrawType.MONO16)
		        {
		            // MONO16 clamps to the bit depth, so 12 bits gives 0..4095. BitConverter
		            // writes in the machine's byte order, and the word array is indexed by the
		            // byte offset halved.
		            float num3 = (float)((1 << bits) - 1);
		            for (int column = startColumn; column < endColumn * samples; column++)
		            {
		                int num4 = rowOffsets[n] * sourceStride + column;
		                float num5 = 0f;
		                for (int num6 = num; num6 < num2; num6++)
		                {
		                    num5 += weights[num6] * source[num4];
		                    num4 += sourceStride;
		                }
		                if (num5 < 0f)
		                {
		                    num5 = 0f;
		                }
		                if (num5 > num3)
		                {
		                    num5 = num3;
		                }

		                var value = (ushort)num5;
		                if (destinationBytes != null)
		                {
		                    Array.Copy(BitConverter.GetBytes(value), 0, destinationBytes, (n + areaToDraw.Y - mapArea.Y) * stride + (areaToDraw.X - mapArea.X + column) * pixelStride, 2);
		                }
		                else
		                {
		                    destinationWords[((n + areaToDraw.Y - mapArea.Y) * stride + (areaToDraw.X - mapArea.X + column) * pixelStride) / 2] = value;
		                }
		            }
		        }
		        else
		        {
		            int num7 = (n + areaToDraw.Y - mapArea.Y) * stride + (areaToDraw.X - mapArea.X + startColumn) * pixelStride;
		            // One gray sum is written to three consecutive bytes.
		            if (grayToColor)
		            {
		                for (int num8 = startColumn; num8 < endColumn * samples; num8++)
		                {
		                    int num9 = rowOffsets[n] * sourceStride + num8;
		                    float num10 = 0f;
		                    for (int num11 = num; num11 < num2; num11++)
		                    {
		                        num10 += weights[num11] * source[num9];
		                        num9 += sourceStride;
		                    }
		                    if (num10 < 0f)
		                    {
		                        num10 = 0f;
		                    }
		                    if (num10 > 255f)
		                    {
		                        num10 = 255f;
		                    }
		                    destinationBytes[num7] = (destinationBytes[num7 + 1] = (destinationBytes[num7 + 2] = (byte)num10));
		                    num7 += pixelStride;
		                }
		            }
		            else if (pixelStride > samples)
		            {
		                // When a pixel has more bytes than samples, a 255 byte follows the last
		                // sample of each pixel; 3 samples in a 4-byte pixel write three sample
		                // bytes and then 255.
		                for (int num12 = startColumn; num12 < endColumn * samples; num12++)
		                {
		                    int num13 = rowOffsets[n] * sourceStride + num12;
		                    float num14 = 0f;
		                    for (int num15 = num; num15 < num2; num15++)
		                    {
		                        num14 += weights[num15] * source[num13];
		                        num13 += sourceStride;
		                    }
		                    if (num14 < 0f)
		                    {
		                        num14 = 0f;
		                    }
		                    if (num14 > 255f)
		                    {
		                        num14 = 255f;
		                    }
		                    destinationBytes[num7++] = (byte)num14;
		                    if (num12 % samples == samples - 1)
		                    {
		                        destinationBytes[num7++] = 255;
		                    }
		                }
		            }
		            else
		            {
		                // Packed case: one byte per sample with no padding.
		                for (int num16 = startColumn; num16 < endColumn * samples; num16++)
		                {
		                    int num17 = rowOffsets[n] * sourceStride + num16;
		                    float num18 = 0f;
		                    for (int num19 = num; num19 < num2; num19++)
		                    {
		                        num18 += weights[num19] * source[num17];
		                        num17 += sourceStride;
		                    }
		                    if (num18 < 0f)
		                    {
		                        num18 = 0f;
		                    }
		                    if (num18 > 255f)
		                    {
		                        num18 = 255f;
		                    }
		                    destinationBytes[num7++] = (byte)num18;
		                }
		            }
		        }
		    }
		}
		/// <summary>
		/// For each row in start..end and each column in startColumn..endColumn, sums filterLength
		/// weights, taken consecutively from column × filterLength. The sum runs over source
		/// samples beginning at offsets[column] and yields one float per column and sample, stored
		/// in destination row n of rowLength columns.
		/// </summary>
		static void ResampleToFloat(DrawType drawType, int rowLength, byte[] source, int filterLength, int samples, int sourceStride, float[] destination, int startColumn, int endColumn, int start, int end, float[] weights, int[] offsets)
		{
		    for (int n = start; n < end; n++)
		    {
		        if (drawType == DrawType.MONO16)
		        {
		            int num = n * sourceStride;
		            int num2 = n * rowLength + startColumn;
		            int num3 = startColumn * filterLength;
		            for (int num4 = startColumn; num4 < endColumn; num4++)
		            {
		                // 16-bit samples are read low byte first, and C# evaluates the two num5++
		                // left to right. offsets count samples, so they are doubled to get bytes.
		                int num5 = num + offsets[num4] * 2;
		                float num6 = 0f;
		                for (int num7 = 0; num7 < filterLength; num7++)
		                {
		                    num6 += weights[num3++] * (float)((int)source[num5++] + ((int)source[num5++] << 8));
		                }
		                destination[num2++] = num6;
		            }
		        }
		        else
		        {
		            int num8 = n * sourceStride;

		            int num9 = (n * rowLength + startColumn) * samples;
		            // Single-sample rows read consecutive bytes, while multi-sample rows step by
		            // samples so each channel is filtered on its own.
		            if (samples == 1)
		            {
		                int num10 = startColumn * filterLength;
		                for (int num11 = startColumn; num11 < endColumn; num11++)
		                {
		                    int num12 = num8 + offsets[num11];
		                    float num13 = 0f;
		                    for (int num14 = 0; num14 < filterLength; num14++)
		                    {
		                        num13 += weights[num10++] * (float)source[num12++];
		                    }
		                    destination[num9++] = num13;
		                }
		            }
		            else
		            {
		                for (int num15 = startColumn; num15 < endColumn; num15++)
		                {
		                    for (int num16 = 0; num16 < samples; num16++)
		                    {
		                        int num17 = num8 + offsets[num15] * samples + num16;
		                        float num18 = 0f;
		                        int num19 = num15 * filterLength;
		                        for (int num20 = 0; num20 < filterLength; num20++)
		                        {
		                            num18 += weights[num19++] * (float)source[num17];
		                            num17 += samples;
		                        }
		                        destination[num9++] = num18;
		                    }
		                }
		            }
		        }
		    }
		}

        /// <summary>
        /// A single frame is rendered straight into destination. Otherwise each frame is rendered
        /// into destination in turn, used as scratch, and added into int sums. The final integer
        /// division truncates, so 100 and 101 average to 100. Rendering uses a 16-bit layout:
        /// stride Width × 2 and 2 bytes per pixel.
        /// </summary>
        void AverageFrames(ChannelId channel, Rectangle area, DrawType drawType, ushort[] destination, int bits, int[] frames, bool reserved, Matrix matrix, bool synchronous)
        {
            if (frames.Length == 1)
            {
                RenderPixels(null, destination, area, drawType, matrix, area, area.Width * 2, 2, bits, null, true, channel, frames[0], false, false, synchronous);
                return;
            }
            int count = area.Width * area.Height;
            int[] sums = BufferAllocator.AllocateInts((long)count);
            foreach (int frame in frames)
            {
                RenderPixels(null, destination, area, drawType, matrix, area, area.Width * 2, 2, bits, null, true, channel, frame, false, false, synchronous);
                for (int i = 0; i < count; i++)
                {
                    sums[i] += destination[i];
                }
            }
            int frameCount = frames.Length;
            for (int i = 0; i < count; i++)
            {
                destination[i] = (ushort)(sums[i] / frameCount);
            }
        }

		/// <summary>
		/// Returns tables that give the source offset of pixel (i, j) of the area at (x, y) as
		/// columnOffsets[i] + rowOffsets[j]; the point arrays hold the clamped source coordinates.
		/// A cache hit needs the same key string and an equal matrix. The cached arrays themselves
		/// are returned, so a caller writing into them changes the cache.
		/// </summary>
		void GetOrBuildMapping(out int[] rowOffsets, out int[] columnOffsets, out Point[] rowPoints, out Point[] columnPoints, int x, int y, int xStride, int yStride, int width, int height, Matrix matrix, bool flag, Size size)
		{
            lock (mappingCache)
            {
                string str = string.Concat(new object[]
				{
					x,
					"/",
					y,
					"/",
					xStride,
					"/",
					yStride,
					"/",
					width,
					"/",
					height,
					"/",
					flag.ToString()
				});
                if (mappingCache != null)
                {
                    foreach (CachedRender current in mappingCache)
                    {
                        if (current.CacheKey == str && current.Transform.Equals(matrix))
                        {
                            rowOffsets = current.SourceIndices;
                            columnOffsets = current.VertexIndices;
                            rowPoints = current.SourceVertices;
                            columnPoints = current.Vertices;
                            // Each hit refreshes CachedAt for the entry.
                            current.CachedAt = DateTime.Now;
                            return;
                        }
                    }
                }

                rowOffsets = BufferAllocator.AllocateInts((long)height);
                columnOffsets = BufferAllocator.AllocateInts((long)width);
                rowPoints = new Point[height];
                columnPoints = new Point[width];

                // Top row: each point (x + i, y) is transformed, truncated and clamped to size, so
                // points off the image map to the nearest edge pixel.
                PointF[] array = new PointF[width];
                for (int num = 0; num < width; num++)
                {
                    array[num].X = (float)(num + x);
                    array[num].Y = (float)y;
                }
                BufferAllocator.TransformPoints(matrix, array);
                int num3 = size.Height;
                int num4 = size.Width;
                for (int num5 = 0; num5 < width; num5++)
                {
                    Point point = Point.Truncate(array[num5]);
                    if (point.X < 0)
                        point.X = 0;
                    if (point.Y < 0)
                        point.Y = 0;
                    if (point.X >= num4)
                        point.X = num4 - 1;
                    if (point.Y >= num3)
                        point.Y = num3 - 1;
                    columnPoints[num5] = point;
                    columnOffsets[num5] = point.X * xStride + point.Y * yStride;
                }

                // Left column uses (x, y + j). Subtracting columnOffsets[0], the offset of (x, y),
                // makes rowOffsets relative, so adding a column offset counts the origin once.
                // Example: identity matrix, x = y = 0, xStride 1, yStride 512 gives
                // columnOffsets[i] = i and rowOffsets[j] = 512j.
                PointF[] array2 = new PointF[height];
                for (int num6 = 0; num6 < height; num6++)
                {
                    array2[num6].Y = (float)(num6 + y);
                    array2[num6].X = (float)x;
                }
                BufferAllocator.TransformPoints(matrix, array2);
                for (int num7 = 0; num7 < height; num7++)
                {
                    Point point2 = BufferAllocator.ToPoint(array2[num7]);
                    if (point2.X < 0)
                        point2.X = 0;
                    if (point2.Y < 0)
                        point2.Y = 0;
                    if (point2.X >= num4)
                        point2.X = num4 - 1;
                    if (point2.Y >= num3)
                        point2.Y = num3 - 1;
                    rowOffsets[num7] = point2.X * xStride + point2.Y * yStride - columnOffsets[0];
                    rowPoints[num7] = point2;
                }

                // The entry is added under the same lock as the lookup, so two callers cannot
                // interleave search and insert.
                mappingCache.Add(new CachedRender
                {
                    VertexIndices = columnOffsets,
                    SourceIndices = rowOffsets,
                    CacheKey = str,
                    CachedAt = DateTime.Now,
                    Transform = matrix,
                    SourceVertices = rowPoints,
                    Vertices = columnPoints
                });
            }
        }
    }
}
