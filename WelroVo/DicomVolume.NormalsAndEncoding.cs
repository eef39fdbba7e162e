using System;

namespace WelroVo
{
    public partial class DicomVolume
    {
        /// <summary>
        /// Estimates a surface normal for every interior voxel from central differences of the raw
        /// samples, normalizes it, and stores the encoded result in Intensities at that voxel's
        /// index. The outermost layer on each side is skipped, so border entries of Intensities
        /// keep whatever they held before. The Encode methods copy Intensities[offset] into each
        /// ColorEntry.Index, so running this first decides what those indices carry.
        /// </summary>
        private void ComputeNormals()
        {
            ApplyVolumeFlags(ImageFlags.Alpha);
            int depth = Dimensions[2];
            int height = Dimensions[1];
            int width = Dimensions[0];
            float[] gradient = new float[3];
            // The samples must be a short[]; for any other array type the as-cast yields null and
            // the first read below throws.
            short[] voxels = RawData as short[];

            // Loops start at 1 and stop one short of each dimension so that every neighbour read
            // below (±1, ±RowStride, ±ColumnStride) stays inside the volume.
            for (int plane = 1; plane < depth - 1; plane++)
            {
                for (int line = 1; line < height - 1; line++)
                {
                    int left = plane * ColumnStride + line * RowStride;
                    int right = plane * ColumnStride + line * RowStride + 2;
                    int below = plane * ColumnStride + (line - 1) * RowStride + 1;
                    int above = plane * ColumnStride + (line + 1) * RowStride + 1;
                    int behind = (plane - 1) * ColumnStride + line * RowStride + 1;
                    int ahead = (plane + 1) * ColumnStride + line * RowStride + 1;
                    int index = plane * ColumnStride + line * RowStride + 1;
                    for (int position = 1; position < width - 1; position++)
                    {
                        // The differences are not halved as a true central difference would be;
                        // the normalization that follows removes any common scale, so the result
                        // is unaffected.
                        gradient[0] = voxels[right] - voxels[left];
                        gradient[1] = voxels[above] - voxels[below];
                        gradient[2] = voxels[ahead] - voxels[behind];
                        GeometryMath.SafeNormalize3(gradient);
                        // Written at the same flat index as the voxel, so Intensities must be laid
                        // out with the same strides as the raw data.
                        Intensities[index] = EncodeNormal(gradient);
                        // All seven indices step together; forgetting any one would pair the voxel
                        // with the wrong neighbour from then on.
                        index++;
                        left++;
                        right++;
                        below++;
                        above++;
                        behind++;
                        ahead++;
                    }
                }
            }
        }

        /// <summary>
        /// Run-length encodes the volume into scanlines of alternating transparent and opaque
        /// counts, plus one color entry per opaque voxel. A voxel is opaque when its color's Alpha
        /// exceeds threshold. The data values index colors directly, so colors needs an entry for
        /// every value that occurs. EncodeBuffer and ColorSamples are scratch buffers written
        /// without resizing, so they must already hold the total output. The results are then
        /// trimmed into PackedBytes and ColorTable, with per-slice and per-scanline start offsets.
        /// </summary>
        internal void EncodeByteVolume(byte[] data, ColorRgba[] colors, float threshold)
        {
            // Axes are remapped: the outer "slice" loop runs over Dimensions[0], "row" over
            // Dimensions[2], and the innermost "column" over Dimensions[1], so each run is encoded
            // along the second axis.
            AxisCountsZ[0] = Dimensions[1];
            AxisCountsZ[1] = Dimensions[2];
            AxisCountsZ[2] = Dimensions[0];
            int rowLength = Dimensions[0];
            int sliceSize = Dimensions[0] * Dimensions[1];
            // Holds two ints per slice, the byte offset and the color offset at which that slice
            // begins; rowStarts does the same for each scanline.
            int[] sliceStarts = new int[AxisCountsZ[2] * 2];
            int[] rowStarts = new int[AxisCountsZ[2] * 2 * AxisCountsZ[1]];
            int colorCount = 0;
            int byteCount = 0;

            for (int slice = 0; slice < AxisCountsZ[2]; slice++)
            {
                sliceStarts[slice * 2] = byteCount;
                sliceStarts[slice * 2 + 1] = colorCount;
                for (int row = 0; row < AxisCountsZ[1]; row++)
                {
                    rowStarts[(slice * AxisCountsZ[1] + row) * 2] = byteCount;
                    rowStarts[(slice * AxisCountsZ[1] + row) * 2 + 1] = colorCount;
                    // Each scanline begins in the transparent state with a zero count, so its
                    // first stored byte is always a transparent count, possibly 0.
                    bool transparent = true;
                    int runLength = 0;
                    for (int column = 0; column < AxisCountsZ[0]; column++)
                    {
                        // Dimensions {4,3,2} give 4 slices, 2 rows, 3 columns; slice 1, row 1,
                        // column 2 reads offset 1*12 + 2*4 + 1 = 21. The innermost loop steps by
                        // rowLength, not by 1.
                        int offset = row * sliceSize + column * rowLength + slice;
                        int sample = data[offset];
                        if (transparent)
                        {
                            // Written as a negated <= so that a NaN alpha, which compares false,
                            // counts as opaque.
                            if (!(colors[sample].Alpha <= threshold))
                            {
                                // Closes the transparent run (0 when the scanline opens with an
                                // opaque voxel) and starts the opaque run at 1, counting this
                                // voxel.
                                EncodeBuffer[byteCount] = (byte)runLength;
                                byteCount++;
                                runLength = 1;
                                // Channels are rotated: the source Alpha goes into Red, Red into
                                // Green, Green into Blue and Blue into Alpha. Scaling by 255.5 and
                                // truncating maps 1.0 to 255 and 0.5 to 127; inputs are expected
                                // to lie in 0..1 to stay within a byte.
                                ColorSamples[colorCount].Red = (byte)(colors[sample].Alpha * 255.5f);
                                ColorSamples[colorCount].Green = (byte)(colors[sample].Red * 255.5f);
                                ColorSamples[colorCount].Blue = (byte)(colors[sample].Green * 255.5f);
                                ColorSamples[colorCount].Alpha = (byte)(colors[sample].Blue * 255.5f);
                                // Stores the value Intensities holds at this voxel, such as the
                                // encoded normal ComputeNormals writes there.
                                ColorSamples[colorCount].Index = Intensities[offset];
                                colorCount++;
                                transparent = false;
                            }
                            else if (runLength <= 254)
                            {
                                // Capped at 255 so the (byte) casts on run counts never wrap.
                                runLength++;
                            }
                            else
                            {
                                // A transparent run already at 255 is split by emitting 255 and a
                                // zero-length opaque run, which keeps the transparent/opaque
                                // alternation intact; the current voxel starts the next run at 1.
                                EncodeBuffer[byteCount] = 255;
                                byteCount++;
                                EncodeBuffer[byteCount] = 0;
                                runLength = 1;
                                byteCount++;
                            }
                        }
                        else
                        {
                            if (!(colors[sample].Alpha <= threshold))
                            {
                                if (runLength <= 254)
                                {
                                    runLength++;
                                }
                                else
                                {
                                    // Same split for a full opaque run: 255, then a zero-length
                                    // transparent run. The color entry below is still added, since
                                    // the voxel is opaque either way.
                                    EncodeBuffer[byteCount] = 255;
                                    byteCount++;
                                    EncodeBuffer[byteCount] = 0;
                                    runLength = 1;
                                    byteCount++;
                                }
                                ColorSamples[colorCount].Red = (byte)(colors[sample].Alpha * 255.5f);
                                ColorSamples[colorCount].Green = (byte)(colors[sample].Red * 255.5f);
                                ColorSamples[colorCount].Blue = (byte)(colors[sample].Green * 255.5f);
                                ColorSamples[colorCount].Alpha = (byte)(colors[sample].Blue * 255.5f);
                                ColorSamples[colorCount].Index = Intensities[offset];
                                colorCount++;
                            }
                            else
                            {
                                // Closes the opaque run; the current transparent voxel starts the
                                // new transparent run at 1.
                                EncodeBuffer[byteCount] = (byte)runLength;
                                byteCount++;
                                runLength = 1;
                                transparent = true;
                            }
                        }
                    }
                    // Flushes the last run. If it was transparent, a 0 opaque count follows, so
                    // every scanline holds whole (transparent, opaque) pairs. Example: T,T,O,O,T
                    // yields bytes 2,2,1,0 and two color entries.
                    EncodeBuffer[byteCount] = (byte)runLength;
                    byteCount++;
                    if (transparent)
                    {
                        EncodeBuffer[byteCount] = 0;
                        byteCount++;
                    }
                }
            }

            // Output arrays are sized exactly to the counts reached, replacing any earlier
            // results.
            FrameSetC = new RunRange[AxisCountsZ[2]];
            PackedBytes = new byte[byteCount];
            ColorTable = new ColorEntry[colorCount];
            ColumnRanges2 = new RunRange[AxisCountsZ[2] * AxisCountsZ[1]];
            // Copies only the used prefix of the scratch buffers.
            for (int i = 0; i < byteCount; i++)
            {
                PackedBytes[i] = EncodeBuffer[i];
            }
            for (int i = 0; i < colorCount; i++)
            {
                ColorTable[i] = ColorSamples[i];
            }
            for (int slice = 0; slice < AxisCountsZ[2]; slice++)
            {
                // Row holds the slice's starting byte offset into PackedBytes and Column its
                // starting index into ColorTable.
                FrameSetC[slice].Row = sliceStarts[slice * 2];
                FrameSetC[slice].Column = sliceStarts[slice * 2 + 1];
            }
            for (int i = 0; i < AxisCountsZ[2] * AxisCountsZ[1]; i++)
            {
                // Entry i covers slice i / AxisCountsZ[1] and row i % AxisCountsZ[1], matching the
                // (slice * AxisCountsZ[1] + row) layout used when recording.
                ColumnRanges2[i].Row = rowStarts[i * 2];
                ColumnRanges2[i].Column = rowStarts[i * 2 + 1];
            }

            // Adds rather than assigns, so repeated calls accumulate; each color entry counts as 6
            // bytes. Two colors and 4 run bytes add 16.
            EncodedSize += colorCount * 6 + byteCount;
        }

        /// <summary>
        /// Same encoding as EncodeByteVolume, for sbyte samples; the run layout, channel rotation
        /// and offset tables match.
        /// </summary>
        internal void EncodeSByteVolume(sbyte[] data, ColorRgba[] colors, float threshold)
        {
            AxisCountsZ[0] = Dimensions[1];
            AxisCountsZ[1] = Dimensions[2];
            AxisCountsZ[2] = Dimensions[0];
            int rowLength = Dimensions[0];
            int sliceSize = Dimensions[0] * Dimensions[1];
            int[] sliceStarts = new int[AxisCountsZ[2] * 2];
            int[] rowStarts = new int[AxisCountsZ[2] * 2 * AxisCountsZ[1]];
            int colorCount = 0;
            int byteCount = 0;

            for (int slice = 0; slice < AxisCountsZ[2]; slice++)
            {
                sliceStarts[slice * 2] = byteCount;
                sliceStarts[slice * 2 + 1] = colorCount;
                for (int row = 0; row < AxisCountsZ[1]; row++)
                {
                    rowStarts[(slice * AxisCountsZ[1] + row) * 2] = byteCount;
                    rowStarts[(slice * AxisCountsZ[1] + row) * 2 + 1] = colorCount;
                    bool transparent = true;
                    int runLength = 0;
                    for (int column = 0; column < AxisCountsZ[0]; column++)
                    {
                        int offset = row * sliceSize + column * rowLength + slice;
                        // The sbyte widens to int with its sign, so a negative sample yields a
                        // negative index into colors.
                        int sample = data[offset];
                        if (transparent)
                        {
                            if (!(colors[sample].Alpha <= threshold))
                            {
                                EncodeBuffer[byteCount] = (byte)runLength;
                                byteCount++;
                                runLength = 1;
                                ColorSamples[colorCount].Red = (byte)(colors[sample].Alpha * 255.5f);
                                ColorSamples[colorCount].Green = (byte)(colors[sample].Red * 255.5f);
                                ColorSamples[colorCount].Blue = (byte)(colors[sample].Green * 255.5f);
                                ColorSamples[colorCount].Alpha = (byte)(colors[sample].Blue * 255.5f);
                                ColorSamples[colorCount].Index = Intensities[offset];
                                colorCount++;
                                transparent = false;
                            }
                            else if (runLength <= 254)
                            {
                                runLength++;
                            }
                            else
                            {
                                EncodeBuffer[byteCount] = 255;
                                byteCount++;
                                EncodeBuffer[byteCount] = 0;
                                runLength = 1;
                                byteCount++;
                            }
                        }
                        else
                        {
                            if (!(colors[sample].Alpha <= threshold))
                            {
                                if (runLength <= 254)
                                {
                                    runLength++;
                                }
                                else
                                {
                                    EncodeBuffer[byteCount] = 255;
                                    byteCount++;
                                    EncodeBuffer[byteCount] = 0;
                                    runLength = 1;
                                    byteCount++;
                                }
                                ColorSamples[colorCount].Red = (byte)(colors[sample].Alpha * 255.5f);
                                ColorSamples[colorCount].Green = (byte)(colors[sample].Red * 255.5f);
                                ColorSamples[colorCount].Blue = (byte)(colors[sample].Green * 255.5f);
                                ColorSamples[colorCount].Alpha = (byte)(colors[sample].Blue * 255.5f);
                                ColorSamples[colorCount].Index = Intensities[offset];
                                colorCount++;
                            }
                            else
                            {
                                EncodeBuffer[byteCount] = (byte)runLength;
                                byteCount++;
                                runLength = 1;
                                transparent = true;
                            }
                        }
                    }
                    // Trailing flush with a 0 opaque count after a transparent run, as in the byte
                    // version, so scanlines always end on a pair.
                    EncodeBuffer[byteCount] = (byte)runLength;
                    byteCount++;
                    if (transparent)
                    {
                        EncodeBuffer[byteCount] = 0;
                        byteCount++;
                    }
                }
            }

            FrameSetC = new RunRange[AxisCountsZ[2]];
            PackedBytes = new byte[byteCount];
            ColorTable = new ColorEntry[colorCount];
            ColumnRanges2 = new RunRange[AxisCountsZ[2] * AxisCountsZ[1]];
            for (int i = 0; i < byteCount; i++)
            {
                PackedBytes[i] = EncodeBuffer[i];
            }
            for (int i = 0; i < colorCount; i++)
            {
                ColorTable[i] = ColorSamples[i];
            }
            for (int slice = 0; slice < AxisCountsZ[2]; slice++)
            {
                FrameSetC[slice].Row = sliceStarts[slice * 2];
                FrameSetC[slice].Column = sliceStarts[slice * 2 + 1];
            }
            for (int i = 0; i < AxisCountsZ[2] * AxisCountsZ[1]; i++)
            {
                ColumnRanges2[i].Row = rowStarts[i * 2];
                ColumnRanges2[i].Column = rowStarts[i * 2 + 1];
            }

            // Accumulates into EncodedSize exactly as the byte version does.
            EncodedSize += colorCount * 6 + byteCount;
        }

        /// <summary>
        /// Same encoding as EncodeByteVolume, for short samples; colors needs an entry for each
        /// sample value that occurs.
        /// </summary>
        internal void EncodeShortVolume(short[] data, ColorRgba[] colors, float threshold)
        {
            AxisCountsZ[0] = Dimensions[1];
            AxisCountsZ[1] = Dimensions[2];
            AxisCountsZ[2] = Dimensions[0];
            int rowLength = Dimensions[0];
            int sliceSize = Dimensions[0] * Dimensions[1];
            int[] sliceStarts = new int[AxisCountsZ[2] * 2];
            int[] rowStarts = new int[AxisCountsZ[2] * 2 * AxisCountsZ[1]];
            int colorCount = 0;
            int byteCount = 0;

            for (int slice = 0; slice < AxisCountsZ[2]; slice++)
            {
                sliceStarts[slice * 2] = byteCount;
                sliceStarts[slice * 2 + 1] = colorCount;
                for (int row = 0; row < AxisCountsZ[1]; row++)
                {
                    rowStarts[(slice * AxisCountsZ[1] + row) * 2] = byteCount;
                    rowStarts[(slice * AxisCountsZ[1] + row) * 2 + 1] = colorCount;
                    bool transparent = true;
                    int runLength = 0;
                    for (int column = 0; column < AxisCountsZ[0]; column++)
                    {
                        int offset = row * sliceSize + column * rowLength + slice;
                        // The short widens to int with its sign, so the full signed range reaches
                        // the colors index.
                        int sample = data[offset];
                        if (transparent)
                        {
                            if (!(colors[sample].Alpha <= threshold))
                            {
                                EncodeBuffer[byteCount] = (byte)runLength;
                                byteCount++;
                                runLength = 1;
                                ColorSamples[colorCount].Red = (byte)(colors[sample].Alpha * 255.5f);
                                ColorSamples[colorCount].Green = (byte)(colors[sample].Red * 255.5f);
                                ColorSamples[colorCount].Blue = (byte)(colors[sample].Green * 255.5f);
                                ColorSamples[colorCount].Alpha = (byte)(colors[sample].Blue * 255.5f);
                                ColorSamples[colorCount].Index = Intensities[offset];
                                colorCount++;
                                transparent = false;
                            }
                            else if (runLength <= 254)
                            {
                                runLength++;
                            }
                            else
                            {
                                EncodeBuffer[byteCount] = 255;
                                byteCount++;
                                EncodeBuffer[byteCount] = 0;
                                runLength = 1;
                                byteCount++;
                            }
                        }
                        else
                        {
                            if (!(colors[sample].Alpha <= threshold))
                            {
                                if (runLength <= 254)
                                {
                                    runLength++;
                                }
                                else
                                {
                                    EncodeBuffer[byteCount] = 255;
                                    byteCount++;
                                    EncodeBuffer[byteCount] = 0;
                                    runLength = 1;
                                    byteCount++;
                                }
                                ColorSamples[colorCount].Red = (byte)(colors[sample].Alpha * 255.5f);
                                ColorSamples[colorCount].Green = (byte)(colors[sample].Red * 255.5f);
                                ColorSamples[colorCount].Blue = (byte)(colors[sample].Green * 255.5f);
                                ColorSamples[colorCount].Alpha = (byte)(colors[sample].Blue * 255.5f);
                                ColorSamples[colorCount].Index = Intensities[offset];
                                colorCount++;
                            }
                            else
                            {
                                EncodeBuffer[byteCount] = (byte)runLength;
                                byteCount++;
                                runLength = 1;
                                transparent = true;
                            }
                        }
                    }
                    EncodeBuffer[byteCount] = (byte)runLength;
                    byteCount++;
                    if (transparent)
                    {
                        EncodeBuffer[byteCount] = 0;
                        byteCount++;
                    }
                }
            }

            // Output arrays and offset tables are rebuilt here exactly as in the other two
            // encoders.
            FrameSetC = new RunRange[AxisCountsZ[2]];
            PackedBytes = new byte[byteCount];
            ColorTable = new ColorEntry[colorCount];
            ColumnRanges2 = new RunRange[AxisCountsZ[2] * AxisCountsZ[1]];
            for (int i = 0; i < byteCount; i++)
            {
                PackedBytes[i] = EncodeBuffer[i];
            }
            for (int i = 0; i < colorCount; i++)
            {
                ColorTable[i] = ColorSamples[i];
            }
            for (int slice = 0; slice < AxisCountsZ[2]; slice++)
            {
                FrameSetC[slice].Row = sliceStarts[slice * 2];
                FrameSetC[slice].Column = sliceStarts[slice * 2 + 1];
            }
            for (int i = 0; i < AxisCountsZ[2] * AxisCountsZ[1]; i++)
            {
                ColumnRanges2[i].Row = rowStarts[i * 2];
                ColumnRanges2[i].Column = rowStarts[i * 2 + 1];
            }

            // Adds colorCount * 6 + byteCount, so EncodedSize grows with each call.
            EncodedSize += colorCount * 6 + byteCount;
        }
    }
}
