/*
 * Run-length encodes a voxel volume into transparency runs and a color list for the visible
 * voxels. There is one method for 16-bit unsigned samples and two for 8-bit samples. A voxel
 * counts as visible when its palette alpha is above the threshold. Each method walks the volume as
 * slices of lines, writing alternating transparent and visible run lengths into the shared
 * EncodeBuffer and one ColorSamples entry per visible voxel, while recording where each slice and
 * line starts in both streams. The used part of each scratch buffer is then copied into
 * right-sized arrays, and the encoded size is added to EncodedSize.
 */
using System;

namespace WelroVo
{
    public partial class DicomVolume
    {
        /// <summary>
        /// Encodes runs along the second dimension, one slice per index of the first dimension. The
        /// output goes to PackedBytes, ColorTable, FrameSetC and ColumnRanges2. EncodeBuffer and
        /// ColorSamples are written without bounds checks, so they must already hold the whole
        /// encoding. The palette needs an entry for every sample value that occurs, and Intensities
        /// must share the pixels layout.
        /// </summary>
        internal void EncodeUnsigned16(ushort[] pixels, ColorRgba[] palette, float threshold)
        {
            int value;
            int offset;
            int rowStride;
            int sliceStride;
            int colorCount;
            int byteCount;
            int slice;

            // The run axis comes first, then the line axis, then the slice axis. For dimensions
            // (4,3,2), runs are 3 long, there are 2 lines per slice and 4 slices.
            AxisCountsZ[0] = Dimensions[1];
            AxisCountsZ[1] = Dimensions[2];
            AxisCountsZ[2] = Dimensions[0];
            // The volume is stored first dimension fastest, so the offset is x + y*rowStride +
            // z*sliceStride.
            rowStride = Dimensions[0];
            sliceStride = Dimensions[0] * Dimensions[1];
            // Each slice and each line stores a pair: its start offset in EncodeBuffer, then its
            // start index in ColorSamples.
            int[] sliceStarts = new int[AxisCountsZ[2] * 2];
            int[] lineStarts = new int[(AxisCountsZ[2] * 2) * AxisCountsZ[1]];
            colorCount = 0;
            byteCount = 0;

            for (slice = 0; slice < AxisCountsZ[2]; slice++)
            {
                sliceStarts[slice * 2] = byteCount;
                sliceStarts[(slice * 2) + 1] = colorCount;
                for (int line = 0; line < AxisCountsZ[1]; line++)
                {
                    lineStarts[(slice * AxisCountsZ[1] + line) * 2] = byteCount;
                    lineStarts[(slice * AxisCountsZ[1] + line) * 2 + 1] = colorCount;
                    // Every line begins in the transparent state with a zero count, so its first
                    // byte is always a transparent run length, possibly 0.
                    bool transparent = true;
                    byte run = 0;
                    for (int step = 0; step < AxisCountsZ[0]; step++)
                    {
                        // The slice index is x, step is y and line is z, so one line walks y at
                        // fixed x and z.
                        offset = line * sliceStride + step * rowStride + slice;
                        value = pixels[offset];
                        // The comparison is strict, so a palette alpha equal to the threshold
                        // counts as transparent.
                        if (palette[value].Alpha > threshold)
                        {
                            // Leaving a transparent run writes its length, even 0, and the new
                            // visible run already counts this voxel.
                            if (transparent)
                            {
                                EncodeBuffer[byteCount++] = run;
                                run = 1;
                                transparent = false;
                            }
                            else if (run <= 254)
                            {
                                run++;
                            }
                            else
                            {
                                // A run holds at most 255. A longer one is split by writing 255
                                // followed by an empty run of the other kind, so bytes keep
                                // alternating kinds.
                                EncodeBuffer[byteCount++] = 255;
                                EncodeBuffer[byteCount++] = 0;
                                run = 1;
                            }
                            // The fields are filled in order from palette alpha, red, green and
                            // blue, so palette alpha lands in Red. Each channel is scaled by 255.5
                            // and truncated, so 1.0 gives 255 and 0.5 gives 127.
                            ColorSamples[colorCount].Red = (byte)(palette[value].Alpha * 255.5f);
                            ColorSamples[colorCount].Green = (byte)(palette[value].Red * 255.5f);
                            ColorSamples[colorCount].Blue = (byte)(palette[value].Green * 255.5f);
                            ColorSamples[colorCount].Alpha = (byte)(palette[value].Blue * 255.5f);
                            // Only visible voxels get a color entry, so color indices advance in
                            // step with visible voxels, not with offsets.
                            ColorSamples[colorCount].Index = Intensities[offset];
                            colorCount++;
                        }
                        else if (!transparent)
                        {
                            // Leaving a visible run writes its length, and the new transparent run
                            // counts this voxel.
                            EncodeBuffer[byteCount++] = run;
                            run = 1;
                            transparent = true;
                        }
                        else if (run <= 254)
                        {
                            run++;
                        }
                        else
                        {
                            EncodeBuffer[byteCount++] = 255;
                            EncodeBuffer[byteCount++] = 0;
                            run = 1;
                        }
                    }
                    // The open run is flushed at the end of the line. Example: voxels T,T,V,V,V,T
                    // give bytes 2,3,1 and then 0.
                    EncodeBuffer[byteCount++] = run;
                    if (transparent)
                    {
                        // A trailing transparent run gets an empty visible run after it, so every
                        // line is an even count of transparent/visible pairs.
                        EncodeBuffer[byteCount++] = 0;
                    }
                }
            }

            FrameSetC = new RunRange[AxisCountsZ[2]];
            PackedBytes = new byte[byteCount];
            // The color table is reallocated only when it is missing or too short. A longer table
            // is reused, and its entries past colorCount keep their earlier contents.
            if (ColorTable == null || ColorTable.Length < colorCount)
            {
                ColorTable = null;
                // The old table reference is cleared and a collection is forced before the new
                // table is allocated.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                ColorTable = new ColorEntry[colorCount];
            }
            // There is one range per line, indexed by slice times line count plus line.
            ColumnRanges2 = new RunRange[AxisCountsZ[2] * AxisCountsZ[1]];

            for (int i = 0; i < byteCount; i++)
            {
                PackedBytes[i] = EncodeBuffer[i];
            }
            for (int i = 0; i < colorCount; i++)
            {
                ColorTable[i] = ColorSamples[i];
            }
            for (int i = 0; i < AxisCountsZ[2]; i++)
            {
                // Row holds the byte offset and Column holds the color index where the slice
                // starts.
                FrameSetC[i].Row = sliceStarts[i * 2];
                FrameSetC[i].Column = sliceStarts[(i * 2) + 1];
            }
            for (int i = 0; i < AxisCountsZ[2] * AxisCountsZ[1]; i++)
            {
                ColumnRanges2[i].Row = lineStarts[i * 2];
                ColumnRanges2[i].Column = lineStarts[(i * 2) + 1];
            }
            // Each visible voxel counts 6 toward the size, plus one per run byte. Three colors and
            // 8 bytes add 26.
            EncodedSize = EncodedSize + (colorCount * 6 + byteCount);
            lineStarts = null;
            sliceStarts = null;
        }

        /// <summary>
        /// Encodes byte samples into Mask, ColumnSlices, SliceRanges and FrameSetE. Runs go along
        /// the third dimension, with slices over the second dimension and lines over the first.
        /// ColumnSlices is always newly allocated at exactly the visible-voxel count.
        /// </summary>
        internal void EncodeBytes(byte[] pixels, ColorRgba[] palette, float threshold)
        {
            int value;
            int offset;
            int rowStride;
            int sliceStride;
            int colorCount;
            int byteCount;
            int slice;

            // With dimensions (4,3,2), runs are 2 long, each slice has 4 lines, and there are 3
            // slices.
            AxisCountsY[0] = Dimensions[2];
            AxisCountsY[1] = Dimensions[0];
            AxisCountsY[2] = Dimensions[1];
            rowStride = Dimensions[0];
            sliceStride = Dimensions[0] * Dimensions[1];
            int[] sliceStarts = new int[AxisCountsY[2] * 2];
            int[] lineStarts = new int[(AxisCountsY[2] * 2) * AxisCountsY[1]];
            colorCount = 0;
            byteCount = 0;

            for (slice = 0; slice < AxisCountsY[2]; slice++)
            {
                sliceStarts[slice * 2] = byteCount;
                sliceStarts[(slice * 2) + 1] = colorCount;
                for (int line = 0; line < AxisCountsY[1]; line++)
                {
                    lineStarts[(slice * AxisCountsY[1] + line) * 2] = byteCount;
                    lineStarts[(slice * AxisCountsY[1] + line) * 2 + 1] = colorCount;
                    bool transparent = true;
                    byte run = 0;
                    for (int step = 0; step < AxisCountsY[0]; step++)
                    {
                        // Step is z, slice is y and line is x, so a line walks through the stacked
                        // planes at one (x,y) position.
                        offset = step * sliceStride + slice * rowStride + line;
                        value = pixels[offset];
                        // The run-length and color logic matches the 16-bit method; only the
                        // traversal axes and the output fields differ.
                        if (palette[value].Alpha > threshold)
                        {
                            if (transparent)
                            {
                                EncodeBuffer[byteCount++] = run;
                                run = 1;
                                transparent = false;
                            }
                            else if (run <= 254)
                            {
                                run++;
                            }
                            else
                            {
                                EncodeBuffer[byteCount++] = 255;
                                EncodeBuffer[byteCount++] = 0;
                                run = 1;
                            }
                            ColorSamples[colorCount].Red = (byte)(palette[value].Alpha * 255.5f);
                            ColorSamples[colorCount].Green = (byte)(palette[value].Red * 255.5f);
                            ColorSamples[colorCount].Blue = (byte)(palette[value].Green * 255.5f);
                            ColorSamples[colorCount].Alpha = (byte)(palette[value].Blue * 255.5f);
                            ColorSamples[colorCount].Index = Intensities[offset];
                            colorCount++;
                        }
                        else if (!transparent)
                        {
                            EncodeBuffer[byteCount++] = run;
                            run = 1;
                            transparent = true;
                        }
                        else if (run <= 254)
                        {
                            run++;
                        }
                        else
                        {
                            EncodeBuffer[byteCount++] = 255;
                            EncodeBuffer[byteCount++] = 0;
                            run = 1;
                        }
                    }
                    EncodeBuffer[byteCount++] = run;
                    if (transparent)
                    {
                        EncodeBuffer[byteCount++] = 0;
                    }
                }
            }

            SliceRanges = new RunRange[AxisCountsY[2]];
            Mask = new byte[byteCount];
            // Unlike ColorTable, this array is replaced on every call and sized exactly to the
            // visible-voxel count.
            ColumnSlices = new ColorEntry[colorCount];
            // The line ranges are indexed by y times the first dimension plus x.
            FrameSetE = new RunRange[AxisCountsY[2] * AxisCountsY[1]];

            for (int i = 0; i < byteCount; i++)
            {
                Mask[i] = EncodeBuffer[i];
            }
            for (int i = 0; i < colorCount; i++)
            {
                ColumnSlices[i] = ColorSamples[i];
            }
            for (int i = 0; i < AxisCountsY[2]; i++)
            {
                SliceRanges[i].Row = sliceStarts[i * 2];
                SliceRanges[i].Column = sliceStarts[(i * 2) + 1];
            }
            for (int i = 0; i < AxisCountsY[2] * AxisCountsY[1]; i++)
            {
                FrameSetE[i].Row = lineStarts[i * 2];
                FrameSetE[i].Column = lineStarts[(i * 2) + 1];
            }
            // The size is added to whatever earlier encodings left in EncodedSize.
            EncodedSize = EncodedSize + (colorCount * 6 + byteCount);
            lineStarts = null;
            sliceStarts = null;
        }

        /// <summary>
        /// Same traversal and outputs as EncodeBytes, for signed 8-bit samples. Both write the same
        /// fields, so the later call replaces the earlier result.
        /// </summary>
        internal void EncodeSBytes(sbyte[] pixels, ColorRgba[] palette, float threshold)
        {
            int value;
            int offset;
            int rowStride;
            int sliceStride;
            int colorCount;
            int byteCount;
            int slice;

            AxisCountsY[0] = Dimensions[2];
            AxisCountsY[1] = Dimensions[0];
            AxisCountsY[2] = Dimensions[1];
            rowStride = Dimensions[0];
            sliceStride = Dimensions[0] * Dimensions[1];
            int[] sliceStarts = new int[AxisCountsY[2] * 2];
            int[] lineStarts = new int[(AxisCountsY[2] * 2) * AxisCountsY[1]];
            colorCount = 0;
            byteCount = 0;

            for (slice = 0; slice < AxisCountsY[2]; slice++)
            {
                sliceStarts[slice * 2] = byteCount;
                sliceStarts[(slice * 2) + 1] = colorCount;
                for (int line = 0; line < AxisCountsY[1]; line++)
                {
                    lineStarts[(slice * AxisCountsY[1] + line) * 2] = byteCount;
                    lineStarts[(slice * AxisCountsY[1] + line) * 2 + 1] = colorCount;
                    bool transparent = true;
                    byte run = 0;
                    for (int step = 0; step < AxisCountsY[0]; step++)
                    {
                        offset = step * sliceStride + slice * rowStride + line;
                        // The sbyte bits are read as an unsigned byte, so negative values index
                        // the palette from 128 to 255.
                        value = (byte)pixels[offset];
                        // A value of -1 is read as 255 and tests the last palette entry.
                        if (palette[value].Alpha > threshold)
                        {
                            if (transparent)
                            {
                                EncodeBuffer[byteCount++] = run;
                                run = 1;
                                transparent = false;
                            }
                            else if (run <= 254)
                            {
                                run++;
                            }
                            else
                            {
                                EncodeBuffer[byteCount++] = 255;
                                EncodeBuffer[byteCount++] = 0;
                                run = 1;
                            }
                            ColorSamples[colorCount].Red = (byte)(palette[value].Alpha * 255.5f);
                            ColorSamples[colorCount].Green = (byte)(palette[value].Red * 255.5f);
                            ColorSamples[colorCount].Blue = (byte)(palette[value].Green * 255.5f);
                            ColorSamples[colorCount].Alpha = (byte)(palette[value].Blue * 255.5f);
                            ColorSamples[colorCount].Index = Intensities[offset];
                            colorCount++;
                        }
                        else if (!transparent)
                        {
                            EncodeBuffer[byteCount++] = run;
                            run = 1;
                            transparent = true;
                        }
                        else if (run <= 254)
                        {
                            run++;
                        }
                        else
                        {
                            EncodeBuffer[byteCount++] = 255;
                            EncodeBuffer[byteCount++] = 0;
                            run = 1;
                        }
                    }
                    // As in the other methods, each line ends on a visible run length, padded with
                    // 0 when the line ends transparent.
                    EncodeBuffer[byteCount++] = run;
                    if (transparent)
                    {
                        EncodeBuffer[byteCount++] = 0;
                    }
                }
            }

            SliceRanges = new RunRange[AxisCountsY[2]];
            Mask = new byte[byteCount];
            ColumnSlices = new ColorEntry[colorCount];
            FrameSetE = new RunRange[AxisCountsY[2] * AxisCountsY[1]];

            for (int i = 0; i < byteCount; i++)
            {
                Mask[i] = EncodeBuffer[i];
            }
            for (int i = 0; i < colorCount; i++)
            {
                ColumnSlices[i] = ColorSamples[i];
            }
            for (int i = 0; i < AxisCountsY[2]; i++)
            {
                SliceRanges[i].Row = sliceStarts[i * 2];
                SliceRanges[i].Column = sliceStarts[(i * 2) + 1];
            }
            for (int i = 0; i < AxisCountsY[2] * AxisCountsY[1]; i++)
            {
                FrameSetE[i].Row = lineStarts[i * 2];
                FrameSetE[i].Column = lineStarts[(i * 2) + 1];
            }
            // Intensities is indexed with the same offset, so it must match the pixels layout.
            EncodedSize = EncodedSize + (colorCount * 6 + byteCount);
            lineStarts = null;
            sliceStarts = null;
        }
    }
}
