/*
 * Renders DICOM pixel data into caller-supplied arrays and converts raw frame values to floats.
 * ProjectSamplesToFloat filters along each source row into a float buffer. RenderWeightedRows
 * combines rows of such a buffer with per-row weights, then clamps and stores the results as 8-bit
 * or 16-bit samples. ResolveCachedGeometry maps output pixels to source byte offsets for a
 * transform and keeps the result in a shared, locked cache. ConvertPixelValues applies a modality
 * lookup table or the rescale slope and intercept to raw values.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// For each output row i it sums taps weighted by pixels[i*bitsPerSample ..
        /// (i+1)*bitsPerSample) over buffer rows in filter. It clamps the sum and writes it at byte
        /// offset i*Y + j*X (MONO16) or at a clip-relative offset (8-bit). Y is the row stride and
        /// X the pixel stride.
        /// </summary>
        static void RenderWeightedRows(
          byte[] src, ushort[] dest, Rectangle rect, Rectangle clip, DrawType drawType, int Y, int X, int depth, int bitsPerSample,
          int samples, float[] filter, int skip, bool colour, float[] pixels, int[] offsets, int startY, int endY, int startS, int endS)
        {
            for (int i = startY; i < endY; i++)
            {
                // The row's weights occupy a fixed-width block. With 4 taps, row 2 uses pixels[8]
                // through pixels[11].
                int fs = i * bitsPerSample;
                int fe = (i + 1) * bitsPerSample;
                if (drawType == DrawType.MONO16)
                {
                    // This is the largest value representable in depth bits. For depth 12 it is
                    // 4095.
                    float M = (1 << depth) - 1;
                    for (int j = startS; j < endS * samples; j++)
                    {
                        // Each tap starts at the buffer row named by offsets[i] and steps by skip,
                        // so consecutive taps read the same column of consecutive buffer rows.
                        int o = offsets[i] * skip + j;
                        float res = 0;
                        for (int k = fs; k < fe; k++)
                        {
                            res += (pixels[k] * filter[o]);
                            o += skip;
                        }
                        if (res < 0) res = 0;
                        if (res > M) res = M;
                        // With a byte array, the value is written as two bytes in the platform's
                        // byte order. Otherwise the byte offset is halved to index the ushort
                        // array.
                        if (src != null)
                        {
                            ushort b = (ushort)res;
                            Array.Copy(BitConverter.GetBytes(b), 0, src, i * Y + j * X, 2);
                        }
                        else
                        {
                            dest[(i * Y + j * X) >> 1] = (ushort)res;
                        }
                    }
                }
                else
                {
                    // The start offset is shifted by rect's position relative to clip, so output
                    // lands where rect sits inside the clipped area.
                    int O = (i + rect.Y - clip.Y) * Y + (rect.X - clip.X + startS) * X;

                    if (colour)
                    {
                        for (int j = startS; j < endS * samples; j++)
                        {
                            int o = offsets[i] * skip + j;
                            float res = 0;
                            for (int k = fs; k < fe; k++)
                            {
                                res += (pixels[k] * filter[o]);
                                o += skip;
                            }
                            if (res < 0) res = 0;
                            if (res > 255) res = 255;
                            // The one filtered grey value is copied into three bytes, and O
                            // advances by the full pixel stride X.
                            src[O] = src[O + 1] = src[O + 2] = (byte)res;
                            O += X;
                        }
                    }
                    else
                    {
                        // A pixel stride wider than the sample count leaves one extra byte per
                        // pixel. It is set to 255 after the last channel of each pixel.
                        if (X > samples)
                        {
                            for (int j = startS * samples; j < endS * samples; j++)
                            {
                                int o = offsets[i] * skip + j;
                                float res = 0;
                                for (int k = fs; k < fe; k++)
                                {
                                    res += (pixels[k] * filter[o]);
                                    o += skip;
                                }
                                if (res < 0) res = 0;
                                if (res > 255) res = 255;
                                src[O++] = (byte)res;
                                if (j % samples == (samples - 1))
                                    src[O++] = 255;
                            }
                        }
                        else
                        {
                            for (int j = startS * samples; j < endS * samples; j++)
                            {
                                int o = offsets[i] * skip + j;
                                float res = 0;
                                for (int k = fs; k < fe; k++)
                                {
                                    res += (pixels[k] * filter[o]);
                                    o += skip;
                                }
                                if (res < 0) res = 0;
                                if (res > 255) res = 255;
                                src[O++] = (byte)res;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Filters source samples along a row. For output column j it reads leftPadding samples
        /// starting at source column offsets[j], weights them with filter, and stores float sums in
        /// rowVals at row i, column j. Here depth is the source row stride in bytes and
        /// bitsAllocated the channel count.
        /// </summary>
        static void ProjectSamplesToFloat(
          DrawType drawType, int rectWidth, byte[] src, int leftPadding, int bitsAllocated, int depth, float[] rowVals,
          int startS, int endS, int startY, int endY, float[] filter, int[] offsets)
        {
            for (int i = startY; i < endY; i++)
            {
                if (drawType == DrawType.MONO16)
                {
                    int start = i * depth;
                    int dst = i * rectWidth + startS;
                    // The filter weights form one contiguous block of leftPadding weights per
                    // output column, so the index starts at startS*leftPadding and simply keeps
                    // increasing.
                    int str = startS * leftPadding;
                    for (int j = startS; j < endS; j++)
                    {
                        int s = start + offsets[j] * 2;
                        float res = 0;
                        for (int k = 0; k < leftPadding; k++)
                        {
                            // Each 16-bit sample is read low byte first. Bytes 0x34, 0x12 give
                            // 0x1234, which is 4660.
                            res += filter[str++] * ((src[s++]) + ((src[s++]) << 8));
                        }
                        rowVals[dst++] = res;
                    }
                }
                else
                {
                    int start = i * depth;
                    // Output is interleaved with bitsAllocated floats per column, matching the
                    // source channel layout.
                    int dst = (i * rectWidth + startS) * bitsAllocated;

                    if (bitsAllocated == 1)
                    {
                        int fl = startS * leftPadding;
                        for (int j = startS; j < endS; j++)
                        {
                            int O = start + offsets[j];
                            float res = 0;
                            for (int k = 0; k < leftPadding; k++)
                            {
                                res += filter[fl++] * src[O++];
                            }
                            rowVals[dst++] = res;
                        }
                    }
                    else
                    {
                        // Each channel is filtered on its own. s advances by bitsAllocated to stay
                        // on the same channel, and pix restarts at j*leftPadding, so all channels
                        // share the same weights.
                        for (int j = startS; j < endS; j++)
                        {
                            for (int l = 0; l < bitsAllocated; l++)
                            {
                                int s = start + offsets[j] * bitsAllocated + l;
                                float res = 0;
                                int pix = j * leftPadding;
                                for (int k = 0; k < leftPadding; k++)
                                {
                                    res += filter[pix++] * src[s];
                                    s += bitsAllocated;
                                }
                                rowVals[dst++] = res;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renders each listed frame into buffer as 16-bit values with a stride of rect.Width*2,
        /// then replaces buffer with the per-pixel integer mean. An empty or null list leaves
        /// buffer untouched.
        /// </summary>
        void AverageFramePixels(RenderSource source, Rectangle rect, DrawType drawType, ushort[] buffer, int bitsPerSample, int[] layers, bool flag,
          Matrix Matrix, bool Registered)
        {
            if (layers == null || layers.Length == 0) return;
            if (layers.Length == 1)
            {
                // A single frame needs no accumulation, so it is rendered straight into the result
                // buffer.
                RenderPixels(null, buffer, rect, drawType, Matrix, rect, rect.Width * 2, 2, bitsPerSample, null, true, source,
                  layers[0], false, false, Registered);
                return;
            }
            // buffer is reused as scratch for every frame. Sums are kept in an int array so many
            // 16-bit frames cannot overflow.
            int d = rect.Width * rect.Height;
            int[] p = DicomUtilities.CreateIntArray(d);
            foreach (int i in layers)
            {
                RenderPixels(null, buffer, rect, drawType, Matrix, rect, rect.Width * 2, 2, bitsPerSample, null, true, source,
                  i, false, false, Registered);
                for (int f = 0; f < d; f++)
                    p[f] += buffer[f];
            }
            // Division truncates. Values 10 and 11 average to 10, not 10.5.
            int c = layers.Length;
            for (int f = 0; f < d; f++)
                buffer[f] = (ushort)(p[f] / c);
        }

        /// <summary>
        /// Builds the offset tables for a transformed view. The source byte offset of output pixel
        /// (row i, column j) is rowOffsets[i] + columnOffsets[j]. Results are cached and the same
        /// arrays are handed back on later calls, so callers share them.
        /// </summary>
        void ResolveCachedGeometry(out int[] rowOffsets, out int[] columnOffsets, out Point[] rowPoints, out Point[] columnPoints,
          int left, int top, int pixelStep, int rowStride, int width, int height, Matrix transform, bool perFrame, Size imageSize)
        {
            lock (cacheEntries)
            {
                // The key holds every integer parameter and perFrame. The transform is compared
                // separately with Equals, so a hit needs both to match.
                string key = left + "/" + top + "/" + pixelStep + "/" + rowStride + "/" + width + "/" + height + "/" + perFrame;

                if (cacheEntries != null)
                {
                    rowOffsets = null;
                    columnOffsets = null;
                    foreach (CacheEntry entry in cacheEntries)
                    {
                        if (entry.Key == key && entry.Transform.Equals(transform))
                        {
                            rowOffsets = entry.Weights;
                            columnOffsets = entry.Indices;
                            rowPoints = entry.Outline;
                            columnPoints = entry.Points;
                            // The hit's timestamp is refreshed. Its arrays are returned without
                            // copying.
                            entry.Timestamp = DateTime.Now;
                            return;
                        }
                    }
                }

                rowOffsets = DicomUtilities.CreateIntArray(height);
                columnOffsets = DicomUtilities.CreateIntArray(width);
                rowPoints = new Point[height];
                columnPoints = new Point[width];

                // Each output column is mapped through the transform along the top row.
                PointF[] columnPositions = new PointF[width];
                for (int j = 0; j < width; j++)
                {
                    columnPositions[j].X = j + left;
                    columnPositions[j].Y = top;
                }
                DicomUtilities.MapPoints(transform, columnPositions);

                int imageHeight = imageSize.Height, imageWidth = imageSize.Width;

                for (int j = 0; j < width; j++)
                {
                    // Mapped points are truncated and clamped into the image, so positions outside
                    // the image reuse the nearest edge pixel.
                    Point p = Point.Truncate(columnPositions[j]);
                    if (p.X < 0) p.X = 0;
                    if (p.Y < 0) p.Y = 0;
                    if (p.X >= imageWidth) p.X = imageWidth - 1;
                    if (p.Y >= imageHeight) p.Y = imageHeight - 1;
                    columnPoints[j] = p;
                    // The offset is in bytes. For pixelStep 2 and rowStride 1024, point (3,4)
                    // gives 6+4096 = 4102.
                    columnOffsets[j] = p.X * pixelStep + p.Y * rowStride;
                }

                PointF[] rowPositions = new PointF[height];
                for (int i = 0; i < height; i++)
                {
                    rowPositions[i].Y = i + top;
                    rowPositions[i].X = left;
                }
                DicomUtilities.MapPoints(transform, rowPositions);

                for (int i = 0; i < height; i++)
                {
                    Point p = DicomUtilities.ToPoint(rowPositions[i]);
                    if (p.X < 0) p.X = 0;
                    if (p.Y < 0) p.Y = 0;
                    if (p.X >= imageWidth) p.X = imageWidth - 1;
                    if (p.Y >= imageHeight) p.Y = imageHeight - 1;
                    // Row offsets are stored relative to column 0's offset, so adding a column
                    // offset does not count it twice. If row 5 maps to (3,9) with the numbers
                    // above, 6+9216-4102 gives 5120.
                    rowOffsets[i] = p.X * pixelStep + p.Y * rowStride - columnOffsets[0];
                    rowPoints[i] = p;
                }

                // The entry's Weights field holds the row offsets and its Indices field the column
                // offsets.
                CacheEntry added = new CacheEntry
                {
                    Indices = columnOffsets,
                    Weights = rowOffsets,
                    Key = key,
                    Timestamp = DateTime.Now,
                    Transform = transform,
                    Outline = rowPoints,
                    Points = columnPoints
                };
                cacheEntries.Add(added);
            }
        }

        public virtual Size RenderedSize
        {
            get
            {
                // The size comes from the current scroll matrix with stretching disabled.
                Matrix matrix = CoreMatrix(Size, true, new StretchModes?(StretchModes.NoStretch), null, null, Scroll, false);
                return DisplaySize(matrix);
            }
        }

        /// <summary>
        /// Render the image to the supplied byte/ushort array.
        /// </summary>
        /// <param name="destination">The destination array, should be a byte[], ushort[] or uint[]</param>
        /// <param name="Colour">Whether colour or monochrome</param>
        /// <param name="BitsPerSample">The number of bits per sample, may be 8 or 16</param>
        public void RenderToArray(Array destination, bool Colour, int BitsPerSample)
        {
            RenderToArray(destination, Colour, BitsPerSample, Frame);
        }

        public void RenderToArray(Array destination, bool Colour, int BitsPerSample, int frame)
        {
            DrawType drawType;
            Matrix matrix = CreateScrollMatrix(true);
            Rectangle rect = GetDisplayRectangle(matrix);
            // Bits are rounded up to whole bytes: 8 gives 1 and 12 gives 2. Any multi-byte depth
            // selects MONO16 whatever Colour says.
            int bytesPerSample = (BitsPerSample + 7) / 8;
            if (bytesPerSample != 1)
            {
                drawType = DrawType.MONO16;
            }
            else if (!Colour)
            {
                drawType = DrawType.MONO8;
            }
            else
            {
                drawType = DrawType.RGB;
            }
            // depth is bytes per pixel and width the row stride in bytes. RGB at 8 bits and 100
            // pixels wide gives depth 3 and width 300.
            int samples = drawType == DrawType.RGB ? 3 : 1;
            int depth = samples * bytesPerSample;
            int width = depth * rect.Width;
            // The destination is passed both as byte[] and as ushort[]. Only the cast matching its
            // actual type is non-null, and a uint[] makes both null.
            RenderPixels(destination as byte[], destination as ushort[], rect, drawType, matrix, rect, width, depth, BitsPerSample, null, true, RenderSource.Bilinear,
              frame, false, false, false);
            RenderRegion(BitsPerSample, samples, matrix, rect, frame, destination as byte[], bytesPerSample, false, false);
        }

        /// <summary>
        /// Get the raw pixel values for the given frame, optionally applying the modality transform
        /// </summary>
        /// <param name="Frame">The frame number of interest.</param>
        /// <param name="ModalityTransform">true to apply the modality transform, otherwise false.</param>
        /// <returns>The modified pixel values</returns>
        public float[] PixelValuesByFrame(int Frame, bool ModalityTransform)
        {
            // Raw values for the frame are decoded and, if requested, passed through the modality
            // LUT or rescale.
            return ConvertPixelValues(RawPixelValuesByFrame(Frame), Frame, ModalityTransform);
        }

        /// <summary>
        /// Get the pixel values for the given frame
        /// </summary>
        /// <param name="Frame">The frame number of interest.</param>
        /// <returns>An array containing the raw pixel values</returns>
        public Array RawPixelValuesByFrame(int Frame)
        {
            return DataSet.Pixels.GetFrame(Frame, DataSet, null, true).Values;
        }

        internal float[] ConvertPixelValues(Array src, int frame, bool modalityLutTransform)
        {
            bool lutApplied;

            int[] pixelData;

            var lookupTable = new ModalityContext();
            bool signed = (PixelRepresentation > 0);
            // For BitsStored 12, Mask is 4095. A signed representation sets Offset to 1 << 11,
            // which is 2048, since subtraction binds tighter than the shift.
            lookupTable.Mask = (1 << DataSet.BitsStored) - 1;
            lookupTable.Offset = signed ? 1 << DataSet.BitsStored - 1 : 0;
            lookupTable.Lookup = new LookupMapper();
            DicomDataSet presentationState = GetPresentationStateFor(frame);

            // The lookup table source is chosen in priority order: a presentation state that uses
            // the modality transform, then ExplicitModalityLUT, then the image's own data set.
            if (presentationState != null && IsPresentationFeatureUsed(PresentationStateFeatures.ModalityTransform))
            {
                lutApplied = lookupTable.Lookup.LoadFromDataSet(presentationState, Keyword.ModalityLUTSequence, ModalityLUT);
            }
            else if (ExplicitModalityLUT != null)
            {
                lutApplied = lookupTable.Lookup.LoadLookupTable(ExplicitModalityLUT);
            }
            else
            {
                lutApplied = lookupTable.Lookup.LoadFromDataSet(DataSet, Keyword.ModalityLUTSequence, ModalityLUT);
            }

            // Each raw value is decoded through the context whatever path follows. Any array type
            // other than byte[], ushort[] or uint[] leaves pixelData null, and the ConvertAll
            // calls below then throw ArgumentNullException.
            if (src is byte[])
            {
                pixelData = Array.ConvertAll(src as byte[], lookupTable.Decode);
            }
            else if (src is ushort[])
            {
                pixelData = Array.ConvertAll(src as ushort[], lookupTable.Decode);
            }
            else if (src is uint[])
            {
                pixelData = Array.ConvertAll(src as uint[], lookupTable.Decode);
            }
            else
            {
                pixelData = null;
            }

            // Without the modality transform, the decoded integers are returned as floats
            // unchanged.
            if (!modalityLutTransform)
            {
                return Array.ConvertAll(pixelData, x => (float)x);
            }

            // A loaded lookup table takes precedence over rescale slope and intercept.
            if (lutApplied)
            {
                return Array.ConvertAll(pixelData, lookupTable.Decode);
            }

            // Without a lookup table, the frame's rescale slope and intercept are applied linearly
            // to each decoded value.
            var scale = new LinearScale();
            DataSet.GetRescaleSlopeAndIntercept(out scale.Slope, out scale.Intercept, false, frame);

            return Array.ConvertAll(pixelData, scale.Scale);
        }
    }
}
