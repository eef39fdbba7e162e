/*
 * Converts a rectangle of decoded samples in the layout sourceType into an output buffer in the
 * layout outputType, using lookup tables from a PresentationLutState. Each output pixel (row,
 * column) reads the source at rowOffsets[row] + columnOffsets[column], so those two arrays carry
 * any crop, zoom or flip. The second and third colour samples lie plane1Offset and plane2Offset
 * further on. Grey and palette samples go through the green tables and colour samples through
 * per-channel tables or a luma value, while 32-bit grey is windowed from Level and Width instead.
 * Output goes to the byte array target or, on most 16-bit grey paths, to target16 when target is
 * null.
 */
using System;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// rowStride and pixelStride are byte distances in target between rows and between pixels,
        /// and targetStart is the byte offset of output row 0, column 0. Rows from firstRow up to
        /// but excluding endRow are drawn, and likewise columns from firstColumn up to but
        /// excluding endColumn. Both use absolute numbers, so target is laid out for the whole
        /// output and a call can fill just part of it. bytesPerPixel matters only to UNCHANGED
        /// output, and outputBits only to 32-bit grey input.
        /// </summary>
        private void RenderPixels(byte[] target, ushort[] target16, DrawType outputType, int rowStride, int pixelStride, int reserved, int bytesPerPixel, DrawType sourceType, byte[] source8, ushort[] source16, uint[] source32, int plane1Offset, int plane2Offset, PresentationLutState luts, int[] rowOffsets, int[] columnOffsets, int targetStart, int firstColumn, int endColumn, int firstRow, int endRow, int outputBits)
        {
            // All eight tables are fetched before either layout is examined. Each table is indexed
            // directly by a sample value, so it must hold an entry for every value that occurs,
            // for example 256 entries for 8-bit samples. A shorter array makes that lookup throw
            // IndexOutOfRangeException, leaving target partly written.
            ushort[] greenWords = luts.GetGreenWords();
            ushort[] redWords = luts.GetRedWords();
            ushort[] greenOrCustomWords = luts.GetGreenWordsOrCustom();
            ushort[] blueWords = luts.GetBlueWords();
            // The word tables feed only MONO16 outputs; the byte tables serve the MONO8, PALETTE8,
            // RGB and BGR outputs.
            byte[] greenBytes = luts.GetGreenBytes();
            byte[] redBytes = luts.GetRedBytes();
            byte[] greenOrCustomBytes = luts.GetGreenOrCustomBytes();
            byte[] blueBytes = luts.GetBlueBytes();
            // palette16 is source16 under another name, and only the PALETTE16 section reads it,
            // so 16-bit palette indexes are passed in source16.
            ushort[] palette16 = source16;
            int column;
            // Shifting targetStart once by firstColumn pixels lets each row begin at targetStart +
            // rowStride * row. For example, targetStart 0, firstColumn 10, pixelStride 3 and
            // rowStride 1536 put row 4's first written pixel at byte 30 + 6144 = 6174. The row
            // term uses the absolute row, not row - firstRow.
            targetStart = targetStart + (firstColumn * pixelStride);
            // The outer switch selects the source layout and each inner switch selects the output
            // layout. A pair with no case, such as MONO8 samples to MONO32 output, writes nothing
            // and returns without error.
            switch (sourceType)
            {
                // 8-bit grey samples come from source8 and pass through greenBytes or greenWords
                // for every output handled here.
                case DrawType.MONO8:
                    switch (outputType)
                    {
                        case DrawType.MONO8:
                            // Every row loop in the method has this shape. dest is recomputed from
                            // the row, so bytes between the end of one drawn row and the start of
                            // the next are left as they are, and dest then advances one pixel per
                            // column. When firstRow is not below endRow, or firstColumn is not
                            // below endColumn, nothing is written.
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                // rowOffsets is indexed by output row and gives the source index
                                // where that row's samples begin, so its contents decide whether
                                // rows are skipped, repeated or reversed.
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    // If rowOffsets[row] is 1536 and columnOffsets[5] is 5, output
                                    // column 5 reads sample 1541. The lookup is made per column,
                                    // so repeated entries such as 0, 0, 1, 1 widen each sample to
                                    // two output pixels, and descending entries mirror the row.
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // 8-bit grey to 8-bit grey is a single table lookup per pixel;
                                    // with an identity table the sample is copied unchanged.
                                    target[dest] = greenBytes[source8[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        // greenWords lets an 8-bit sample map to any 16-bit output value.
                        case DrawType.MONO16:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                // A non-null target takes the byte path. target16 is used only
                                // when target is null, and then each 16-bit value goes into one
                                // ushort element.
                                if (target != null)
                                {
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        // BitConverter.GetBytes returns a new two-byte array for
                                        // each pixel in the machine's byte order, and Array.Copy
                                        // places those bytes at dest and dest + 1.
                                        Array.Copy(BitConverter.GetBytes(greenWords[source8[index]]), 0, target, dest, 2);
                                        dest += pixelStride;
                                    }
                                }
                                else
                                {
                                    // Byte offsets are turned into ushort indexes by halving. For
                                    // example, targetStart 0, rowStride 1024, row 3 and
                                    // pixelStride 2 give byte 3072, which becomes element 1536
                                    // with a step of one element. Integer division rounds an odd
                                    // byte count down, so element positions match the byte layout
                                    // only when targetStart, rowStride and pixelStride are even.
                                    int step = pixelStride / 2;
                                    dest /= 2;
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        // The ushort from greenWords is stored whole, so byte
                                        // order plays no part on this path.
                                        target16[dest] = greenWords[source8[index]];
                                        dest += step;
                                    }
                                }
                            }
                            break;
                        // Grey has the same value in every channel, so RGB and BGR share one loop
                        // that writes one table value to dest, dest + 1 and dest + 2. With a
                        // pixelStride of 4, the fourth byte keeps its previous content.
                        case DrawType.RGB:
                        case DrawType.BGR:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    target[dest] = target[dest + 1] = target[dest + 2] = greenBytes[source8[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        // PALETTE8 output receives the same greenBytes value as MONO8 output; no
                        // palette is built here.
                        case DrawType.PALETTE8:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    target[dest] = greenBytes[source8[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                    }
                    break;
                // 16-bit grey samples come from source16 and index the tables directly. greenWords
                // and greenBytes therefore need an entry for each stored value, and data using all
                // 16 bits needs 65536 entries.
                case DrawType.MONO16:
                    switch (outputType)
                    {
                        case DrawType.MONO16:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                if (target != null)
                                {
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        // Each stored value is remapped through greenWords and
                                        // written as two bytes in machine order.
                                        Array.Copy(BitConverter.GetBytes(greenWords[source16[index]]), 0, target, dest, 2);
                                        dest += pixelStride;
                                    }
                                }
                                else
                                {
                                    // This is the same halving as in the 8-bit section. Here dest
                                    // is halved before step is worked out, which gives the same
                                    // result because neither value depends on the other.
                                    dest /= 2;
                                    int step = pixelStride / 2;
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        target16[dest] = greenWords[source16[index]];
                                        dest += step;
                                    }
                                }
                            }
                            break;
                        case DrawType.MONO8:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                // When columnOffsets starts at 0 and its entry at endColumn - 1
                                // equals endColumn - 1, the loop below reads rowBase + column
                                // directly and skips the per-column lookup. Only those two entries
                                // are compared, so the direct path matches the table path only
                                // when every entry in between also equals its own position, as in
                                // an unzoomed, unflipped row.
                                if ((columnOffsets[0] == 0) && (columnOffsets[endColumn - 1] == endColumn - 1))
                                {
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        // The column number doubles as the source offset: column 7
                                        // reads source16[rowBase + 7].
                                        target[dest] = greenBytes[source16[rowBase + column]];
                                        dest += pixelStride;
                                    }
                                }
                                else
                                {
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        // The general path maps the column through columnOffsets
                                        // before the sample is read and looked up in greenBytes.
                                        target[dest] = greenBytes[source16[rowBase + columnOffsets[column]]];
                                        dest += pixelStride;
                                    }
                                }
                            }
                            break;
                        case DrawType.RGB:
                        case DrawType.BGR:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // This is the same triple write as the 8-bit grey case, with a
                                    // 16-bit sample as the table index.
                                    target[dest] = target[dest + 1] = target[dest + 2] = greenBytes[source16[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.PALETTE8:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    target[dest] = greenBytes[source16[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                    }
                    break;
                // 32-bit grey samples come from source32 and never touch the lookup tables.
                case DrawType.MONO32:
                    // Window bounds for 32-bit grey come from the Level and Width members:
                    // windowLow = Level - Width/2. For example, Level 1000 and Width 400 give
                    // windowLow 800, so stored values from 800 to 1200 span the whole output
                    // range.
                    // Held signed, so a window that starts below zero keeps its offset.
                    long windowLow = (long)((float)((Level) - (((float)Width) / 2)));
                    // (int)Width truncates before the comparison, so any Width below 1, such as
                    // 0.5, 0 or a negative value, becomes 1, which keeps the divisions below from
                    // dividing by zero. Otherwise the uint cast drops any fraction, so 400.7
                    // becomes 400.
                    uint windowWidth = (uint)(((int)Width < 1) ? 1f : Width);
                    // Output values here come from windowLow and windowWidth alone. Only the RGB,
                    // BGR, MONO8, MONO16 and MONO32 outputs are handled.
                    switch (outputType)
                    {
                        case DrawType.RGB:
                        case DrawType.BGR:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // Under unchecked arithmetic, the ulong difference wraps when
                                    // a sample is below windowLow, and the cast back to long turns
                                    // the product negative, so such samples clamp to 0. With
                                    // windowLow 800 and windowWidth 400, sample 1000 gives 256 *
                                    // 200 / 400 = 128. Sample 1200 gives 256 and clamps to 255,
                                    // and sample 700 gives -25600 / 400 = -64 and clamps to 0.
                                    long value = (long)(256ul * (source32[index] - (ulong)windowLow)) / windowWidth;
                                    if (value < 0)
                                    {
                                        value = 0;
                                    }
                                    // Scaling by 256 maps the top of the window to 256, which this
                                    // bound folds to 255.
                                    if (value > 255)
                                    {
                                        value = 255;
                                    }
                                    // The clamped grey byte is copied into all three channel
                                    // positions.
                                    target[dest] = target[dest + 1] = target[dest + 2] = (byte)value;
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.MONO8:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // This uses the same scaling and clamping as the RGB case but
                                    // stores one byte per pixel.
                                    long value = (long)(256ul * (source32[index] - (ulong)windowLow)) / windowWidth;
                                    if (value < 0)
                                    {
                                        value = 0;
                                    }
                                    if (value > 255)
                                    {
                                        value = 255;
                                    }
                                    target[dest] = (byte)value;
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.MONO16:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // maxValue is the top of the outputBits range: outputBits 12
                                    // gives 4095 and outputBits 16 gives 65535. It is recomputed
                                    // for every pixel from the same outputBits.
                                    int maxValue = (1 << outputBits) - 1;
                                    // The ulong difference is cast to long before the multiply, so
                                    // a sample below the window becomes a negative value that
                                    // clamps to 0. With outputBits 12, windowLow 800 and
                                    // windowWidth 400, sample 1000 gives 4095 * 200 / 400 = 2047
                                    // after integer division.
                                    long value = maxValue * (long)(source32[index] - (ulong)windowLow) / windowWidth;
                                    if (value < 0)
                                    {
                                        value = 0;
                                    }
                                    // The upper bound is maxValue - 1. With 12 bits, the largest
                                    // value written is 4094, and a sample at the top of the
                                    // window, which scales to 4095, is lowered to it.
                                    if (value > maxValue - 1)
                                    {
                                        value = maxValue - 1;
                                    }
                                    // The low byte is stored first and the high byte second,
                                    // whatever the machine's byte order. This path writes only to
                                    // target, so target16 is never used for 32-bit input.
                                    target[dest] = (byte)value;
                                    target[dest + 1] = (byte)(value >> 8);
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.MONO32:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    long value;
                                    // With outputBits 32, the stored sample passes through
                                    // unchanged and windowLow and windowWidth are not applied.
                                    if (outputBits == 32)
                                    {
                                        value = source32[index];
                                    }
                                    else
                                    {
                                        // The uint cast keeps maxValue non-negative; outputBits 16
                                        // gives 65535. Unlike the MONO16 case, the difference
                                        // below is worked out in signed long arithmetic, uint
                                        // minus long, so a sample below the window gives a
                                        // negative value directly before the clamp to 0 through
                                        // maxValue - 1.
                                        long maxValue = ((uint)((1 << outputBits) - 1));
                                        value = maxValue * (source32[index] - windowLow) / windowWidth;
                                        if (value < 0)
                                        {
                                            value = 0;
                                        }
                                        if (value > maxValue - 1)
                                        {
                                            value = maxValue - 1;
                                        }
                                    }
                                    // BitConverter.GetBytes(long) yields eight bytes in machine
                                    // order, and the first pixelStride of them are copied. A
                                    // pixelStride above 8 makes Array.Copy throw. On a
                                    // little-endian machine, a pixelStride of 4 keeps the low 32
                                    // bits.
                                    Array.Copy(BitConverter.GetBytes(value), 0, target, dest, pixelStride);
                                    dest += pixelStride;
                                }
                            }
                            break;
                    }
                    break;
                // lut0, lut1 and lut2 are the red, green-or-custom and blue byte tables, applied
                // to the first, second and third sample. The second and third samples sit
                // plane1Offset and plane2Offset after the first. Interleaved data would use 1 and
                // 2, and separate planes would use the size of one plane.
                case DrawType.RGB16:
                    byte[] lut0 = luts.GetRedBytes();
                    byte[] lut1 = luts.GetGreenOrCustomBytes();
                    byte[] lut2 = luts.GetBlueBytes();
                    switch (outputType)
                    {
                        case DrawType.MONO8:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // Each channel is first mapped through its byte table, and
                                    // DicomHelpers.Luma8 then combines the three mapped bytes into
                                    // the single grey byte that is stored.
                                    target[dest] = DicomHelpers.Luma8(redBytes[source16[index]], greenOrCustomBytes[source16[index + plane1Offset]], blueBytes[source16[index + plane2Offset]]);
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.MONO16:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                if (target != null)
                                {
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        // Each 16-bit channel sample indexes its word table,
                                        // DicomHelpers.Luma16 combines the three results, and the
                                        // first two bytes of that value are copied in machine
                                        // order.
                                        Array.Copy(BitConverter.GetBytes(DicomHelpers.Luma16(redWords[source16[index]], greenOrCustomWords[source16[index + plane1Offset]], blueWords[source16[index + plane2Offset]])), 0, target, dest, 2);
                                        dest += pixelStride;
                                    }
                                }
                                else
                                {
                                    int step = pixelStride / 2;
                                    dest /= 2;
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        target16[dest] = DicomHelpers.Luma16(redWords[source16[index]], greenOrCustomWords[source16[index + plane1Offset]], blueWords[source16[index + plane2Offset]]);
                                        dest += step;
                                    }
                                }
                            }
                            break;
                        case DrawType.RGB:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // RGB output keeps the sample order: red at dest, green at
                                    // dest + 1 and blue at dest + 2.
                                    target[dest] = lut0[source16[index]];
                                    target[dest + 1] = lut1[source16[index + plane1Offset]];
                                    target[dest + 2] = lut2[source16[index + plane2Offset]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.BGR:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // BGR output reverses the order. The third sample, mapped by
                                    // the blue table, is written first, and the first sample,
                                    // mapped by the red table, is written last.
                                    target[dest] = lut2[source16[index + plane2Offset]];
                                    target[dest + 1] = lut1[source16[index + plane1Offset]];
                                    target[dest + 2] = lut0[source16[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                    }
                    break;
                case DrawType.RGB:
                    // lut0, lut1 and lut2 were declared in the RGB16 section. All sections of one
                    // switch share a scope in C#, so later sections assign them without declaring
                    // them, and must do so before reading them.
                    lut0 = luts.GetRedBytes();
                    lut1 = luts.GetGreenOrCustomBytes();
                    lut2 = luts.GetBlueBytes();
                    switch (outputType)
                    {
                        case DrawType.MONO8:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // Luma8 receives the raw 8-bit samples here, so no channel
                                    // table is applied. The MONO16 case below, by contrast, maps
                                    // each sample through a word table first.
                                    target[dest] = DicomHelpers.Luma8(source8[index], source8[index + plane1Offset], source8[index + plane2Offset]);
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.MONO16:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                if (target != null)
                                {
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        // Each raw 8-bit sample indexes its channel's word table,
                                        // and DicomHelpers.Luma16 combines the three results.
                                        Array.Copy(BitConverter.GetBytes(DicomHelpers.Luma16(redWords[source8[index]], greenOrCustomWords[source8[index + plane1Offset]], blueWords[source8[index + plane2Offset]])), 0, target, dest, 2);
                                        dest += pixelStride;
                                    }
                                }
                                else
                                {
                                    int step = pixelStride / 2;
                                    dest /= 2;
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        target16[dest] = DicomHelpers.Luma16(redWords[source8[index]], greenOrCustomWords[source8[index + plane1Offset]], blueWords[source8[index + plane2Offset]]);
                                        dest += step;
                                    }
                                }
                            }
                            break;
                        case DrawType.RGB:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // Each channel byte passes through its own table and keeps its
                                    // position.
                                    target[dest] = lut0[source8[index]];
                                    target[dest + 1] = lut1[source8[index + plane1Offset]];
                                    target[dest + 2] = lut2[source8[index + plane2Offset]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.BGR:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // Positions are swapped but tables are not: the blue-table
                                    // result of the third sample goes to dest and the red-table
                                    // result of the first sample goes to dest + 2.
                                    target[dest] = lut2[source8[index + plane2Offset]];
                                    target[dest + 1] = lut1[source8[index + plane1Offset]];
                                    target[dest + 2] = lut0[source8[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                    }
                    break;
                case DrawType.BGR:
                    // In BGR data the first sample is blue, so the red and blue tables are swapped
                    // into lut2 and lut0. lut0 therefore always belongs to the first sample, and
                    // the loops below mirror the RGB section.
                    lut2 = luts.GetRedBytes();
                    lut1 = luts.GetGreenOrCustomBytes();
                    lut0 = luts.GetBlueBytes();
                    switch (outputType)
                    {
                        case DrawType.BGR:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // BGR to BGR keeps the sample order, with each byte mapped by
                                    // the table of its own channel.
                                    target[dest] = lut0[source8[index]];
                                    target[dest + 1] = lut1[source8[index + plane1Offset]];
                                    target[dest + 2] = lut2[source8[index + plane2Offset]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.RGB:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // Reversing for RGB output puts the red-table result of the
                                    // third sample at dest.
                                    target[dest] = lut2[source8[index + plane2Offset]];
                                    target[dest + 1] = lut1[source8[index + plane1Offset]];
                                    target[dest + 2] = lut0[source8[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.MONO8:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // The raw samples are passed to Luma8 reordered as red, green,
                                    // blue, so the third sample goes first; no table is applied.
                                    target[dest] = DicomHelpers.Luma8(source8[index + plane2Offset], source8[index + plane1Offset], source8[index]);
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.MONO16:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                if (target != null)
                                {
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        // The word tables are indexed by the 8-bit sample values,
                                        // with red taken from the third sample and blue from the
                                        // first.
                                        Array.Copy(BitConverter.GetBytes(DicomHelpers.Luma16(redWords[source8[index + plane2Offset]], greenOrCustomWords[source8[index + plane1Offset]], blueWords[source8[index]])), 0, target, dest, 2);
                                        dest += pixelStride;
                                    }
                                }
                                else
                                {
                                    int step = pixelStride / 2;
                                    dest /= 2;
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        // This is the same reordering as the byte path above,
                                        // stored as one ushort.
                                        target16[dest] = DicomHelpers.Luma16(redWords[source8[index + plane2Offset]], greenOrCustomWords[source8[index + plane1Offset]], blueWords[source8[index]]);
                                        dest += step;
                                    }
                                }
                            }
                            break;
                    }
                    break;
                // A palette index selects one entry from each table it uses: one table for grey
                // output and three for colour output.
                case DrawType.PALETTE8:
                    switch (outputType)
                    {
                        case DrawType.PALETTE8:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // PALETTE8 and MONO8 outputs both store the green-table entry
                                    // for the index.
                                    target[dest] = greenBytes[source8[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.MONO8:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    target[dest] = greenBytes[source8[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.MONO16:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                if (target != null)
                                {
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        Array.Copy(BitConverter.GetBytes(greenWords[source8[index]]), 0, target, dest, 2);
                                        dest += pixelStride;
                                    }
                                }
                                else
                                {
                                    int step = pixelStride / 2;
                                    dest /= 2;
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        target16[dest] = greenWords[source8[index]];
                                        dest += step;
                                    }
                                }
                            }
                            break;
                        case DrawType.BGR:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // In palette expansion, one index selects the blue,
                                    // green-or-custom and red entries, which are stored in B, G, R
                                    // order. For example, index 7 writes blueBytes[7],
                                    // greenOrCustomBytes[7] and redBytes[7].
                                    target[dest] = blueBytes[source8[index]];
                                    target[dest + 1] = greenOrCustomBytes[source8[index]];
                                    target[dest + 2] = redBytes[source8[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.RGB:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // This is the same three-table lookup, stored in R, G, B
                                    // order.
                                    target[dest] = redBytes[source8[index]];
                                    target[dest + 1] = greenOrCustomBytes[source8[index]];
                                    target[dest + 2] = blueBytes[source8[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                    }
                    break;
                // This section matches the 8-bit palette section except that indexes come from
                // palette16. Every table it uses needs an entry for each 16-bit index that occurs,
                // up to 65536.
                case DrawType.PALETTE16:
                    switch (outputType)
                    {
                        case DrawType.PALETTE8:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    target[dest] = greenBytes[palette16[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.MONO8:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    target[dest] = greenBytes[palette16[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.MONO16:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                if (target != null)
                                {
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        // The greenWords entry for the 16-bit index is copied as
                                        // two bytes in machine order.
                                        Array.Copy(BitConverter.GetBytes(greenWords[palette16[index]]), 0, target, dest, 2);
                                        dest += pixelStride;
                                    }
                                }
                                else
                                {
                                    int step = pixelStride / 2;
                                    dest /= 2;
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        target16[dest] = greenWords[palette16[index]];
                                        dest += step;
                                    }
                                }
                            }
                            break;
                        case DrawType.BGR:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // Each 16-bit index is read three times, once per channel
                                    // table.
                                    target[dest] = blueBytes[palette16[index]];
                                    target[dest + 1] = greenOrCustomBytes[palette16[index]];
                                    target[dest + 2] = redBytes[palette16[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.RGB:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    target[dest] = redBytes[palette16[index]];
                                    target[dest + 1] = greenOrCustomBytes[palette16[index]];
                                    target[dest + 2] = blueBytes[palette16[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                    }
                    break;
                // YBR and YBR_ICT are decoded the same way. Grey outputs take only the first
                // sample as luma, pass it through the green tables and ignore both chroma samples.
                case DrawType.YBR:
                case DrawType.YBR_ICT:
                    switch (outputType)
                    {
                        case DrawType.MONO8:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    target[dest] = greenBytes[source8[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.PALETTE8:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    target[dest] = greenBytes[source8[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.MONO16:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                if (target != null)
                                {
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        // 16-bit grey output takes the greenWords entry for the
                                        // luma sample.
                                        Array.Copy(BitConverter.GetBytes(greenWords[source8[index]]), 0, target, dest, 2);
                                        dest += pixelStride;
                                    }
                                }
                                else
                                {
                                    int step = pixelStride / 2;
                                    dest /= 2;
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        target16[dest] = greenWords[source8[index]];
                                        dest += step;
                                    }
                                }
                            }
                            break;
                        case DrawType.BGR:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // Chroma is centred by subtracting 128, so a stored 128 means
                                    // no colour and the centred range is -128 to 127.
                                    int cb = source8[index + plane1Offset] - 128;
                                    int cr = source8[index + plane2Offset] - 128;
                                    // Only luma passes through a table; both chroma samples are
                                    // used as stored.
                                    int luma = greenOrCustomBytes[source8[index]];
                                    // The integer coefficients in thousandths give blue = Y +
                                    // 1.772 Cb, green = Y - 0.344 Cb - 0.714 Cr and red = Y +
                                    // 1.402 Cr. With Y 100, a Cb sample of 178 and a Cr sample of
                                    // 128, cb is 50 and cr is 0, giving blue 100 + 88 = 188, green
                                    // 100 - 17 = 83 and red 100. Integer division truncates toward
                                    // zero, so a cb of -50 adds -88.
                                    target[dest] = DicomHelpers.ClampToByte(luma + (1772 * cb / 1000));
                                    target[dest + 1] = DicomHelpers.ClampToByte((luma - (344 * cb / 1000)) - (714 * cr / 1000));
                                    target[dest + 2] = DicomHelpers.ClampToByte(luma + (cr * 1402 / 1000));
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.RGB:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    int cb = source8[index + plane1Offset] - 128;
                                    int cr = source8[index + plane2Offset] - 128;
                                    int luma = greenOrCustomBytes[source8[index]];
                                    // This uses the same arithmetic as the BGR case, with red
                                    // written first and blue last.
                                    target[dest] = DicomHelpers.ClampToByte(luma + (cr * 1402 / 1000));
                                    target[dest + 1] = DicomHelpers.ClampToByte((luma - (344 * cb / 1000)) - (714 * cr / 1000));
                                    target[dest + 2] = DicomHelpers.ClampToByte(luma + (1772 * cb / 1000));
                                    dest += pixelStride;
                                }
                            }
                            break;
                    }
                    break;
                // For colour output, YBR_RCT data is decoded from the raw samples without any
                // table. Grey outputs still pass only the first sample through the green tables.
                case DrawType.YBR_RCT:
                    switch (outputType)
                    {
                        case DrawType.MONO8:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    target[dest] = greenBytes[source8[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.PALETTE8:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    target[dest] = greenBytes[source8[index]];
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.MONO16:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                if (target != null)
                                {
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        Array.Copy(BitConverter.GetBytes(greenWords[source8[index]]), 0, target, dest, 2);
                                        dest += pixelStride;
                                    }
                                }
                                else
                                {
                                    int step = pixelStride / 2;
                                    dest /= 2;
                                    for (column = firstColumn; column < endColumn; column++)
                                    {
                                        int offset = columnOffsets[column];
                                        int index = rowBase + offset;
                                        target16[dest] = greenWords[source8[index]];
                                        dest += step;
                                    }
                                }
                            }
                            break;
                        case DrawType.BGR:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    // As with YBR, both chroma samples are centred on 128.
                                    int cb = source8[index + plane1Offset] - 128;
                                    int cr = source8[index + plane2Offset] - 128;
                                    // Green is computed first as G = Y - (cb + cr) / 4, with
                                    // division truncating toward zero, and then blue = cb + G and
                                    // red = cr + G. With Y 120, a Cb sample of 140 and a Cr sample
                                    // of 136, cb 12 and cr 8 give G = 120 - 5 = 115, blue 127 and
                                    // red 123.
                                    target[dest + 1] = DicomHelpers.ClampToByte(source8[index] - ((cb + cr) / 4));
                                    // Blue reads the green byte back from target, so the write to
                                    // dest + 1 must come first. The value read is the clamped
                                    // green, not the unclamped difference.
                                    target[dest] = DicomHelpers.ClampToByte(cb + target[dest + 1]);
                                    target[dest + 2] = DicomHelpers.ClampToByte(cr + target[dest + 1]);
                                    dest += pixelStride;
                                }
                            }
                            break;
                        case DrawType.RGB:
                            for (int row = firstRow; row < endRow; row++)
                            {
                                int dest = targetStart + (rowStride * row);
                                int rowBase = rowOffsets[row];
                                for (column = firstColumn; column < endColumn; column++)
                                {
                                    int offset = columnOffsets[column];
                                    int index = rowBase + offset;
                                    int cb = source8[index + plane1Offset] - 128;
                                    int cr = source8[index + plane2Offset] - 128;
                                    // The RGB output follows the same order: green is stored
                                    // before blue at dest + 2 and red at dest, both of which read
                                    // it back.
                                    target[dest + 1] = DicomHelpers.ClampToByte(source8[index] - ((cb + cr) / 4));
                                    target[dest + 2] = DicomHelpers.ClampToByte(cb + target[dest + 1]);
                                    target[dest] = DicomHelpers.ClampToByte(cr + target[dest + 1]);
                                    dest += pixelStride;
                                }
                            }
                            break;
                    }
                    break;
                // UNCHANGED copies bytes as stored, with no table and no conversion, and only when
                // the output is UNCHANGED as well; any other output writes nothing.
                case DrawType.UNCHANGED:
                    if (outputType == DrawType.UNCHANGED)
                    {
                        for (int row = firstRow; row < endRow; row++)
                        {
                            int dest = targetStart + (rowStride * row);
                            int rowBase = rowOffsets[row];
                            for (column = firstColumn; column < endColumn; column++)
                            {
                                int offset = columnOffsets[column];
                                int index = rowBase + offset;
                                // Byte s of a pixel is read from index + plane1Offset * s, so
                                // plane1Offset is the distance between a pixel's bytes and
                                // plane2Offset plays no part. With bytesPerPixel 3 and
                                // plane1Offset 1, the three consecutive bytes at index go to dest,
                                // dest + 1 and dest + 2. With plane1Offset equal to the size of a
                                // plane, one byte is taken from each plane.
                                for (int sample = 0; sample < bytesPerPixel; sample++)
                                {
                                    target[dest + sample] = source8[index + (plane1Offset * sample)];
                                }
                                // With a pixelStride below bytesPerPixel, the next pixel
                                // overwrites the tail of this one.
                                dest += pixelStride;
                            }
                        }
                    }
                    break;
            }
        }
    }
}
