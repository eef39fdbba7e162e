/*
 * Converts a rectangular band of decoded pixel samples from one sample layout into another and
 * writes the result into a caller-supplied output buffer. The file also has small helpers that
 * reset the window attributes and point pixel data at an external file. RenderPixels takes every
 * input from a single RenderBuffers job: the source and target layouts, the source and destination
 * arrays, lookup tables, channel offsets, row and column maps, and the range to fill. A nested
 * switch on source layout, then on target layout, picks one loop. Each loop maps destination
 * positions to source samples through the row and column maps, then passes each sample through a
 * lookup table or a colour formula. Errors are stored back on the job rather than thrown, and the
 * job's completion handle is set on every exit so a waiting caller can collect the result.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Forms;
using WelroVo.Enums;
using WelroVo;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Fills rows startRow up to but not including endRow and, within each row, columns
        /// startColumn up to but not including endColumn, so an empty range in either direction
        /// writes nothing. A source and target pair with no matching case leaves the output
        /// untouched and still signals completion.
        /// </summary>
        private void RenderPixels(object state)
        {
            // The state must be a RenderBuffers, because the as cast yields null for any other
            // type. Every parameter comes from this one object, so a caller sets all of its fields
            // before handing it over.
            RenderBuffers job = state as RenderBuffers;
            try
            {
                // Byte destination, used by every target except the word path of MONO16. The
                // MONO16 loops check it for null to choose between writing byte pairs here and
                // writing whole words into outputWords.
                byte[] output = job.Bytes2;
                // Word destination, written only when output is null and the target is MONO16.
                // Indices into it are the byte offsets halved.
                ushort[] outputWords = job.Words;
                DrawType targetType = job.Mode;
                // Byte distance between the starts of consecutive destination rows, taken from
                // FrameWidth. A row's dest is start plus row times this value.
                int rowStride = job.FrameWidth;
                // Byte distance between consecutive destination pixels, taken from FrameHeight. It
                // must be at least the number of bytes each target writes per pixel, or
                // neighbouring pixels overwrite each other: 1 for single-byte targets, 2 for
                // MONO16, 3 for RGB and BGR, and sampleCount for UNCHANGED.
                int pixelStride = job.FrameHeight;
                // Number of bytes copied per pixel in the UNCHANGED path, read from Version. No
                // other path uses it.
                int sampleCount = job.Version;
                DrawType sourceType = job.PreviousMode;
                // Source arrays: byte samples for the 8-bit, colour, palette and YBR layouts, and
                // 16-bit words for the MONO16 and RGB16 layouts.
                byte[] sourceBytes = job.PreviousBytes;
                ushort[] sourceWords = job.PreviousWords;
                // paletteWords reads the same PreviousWords field as sourceWords, so the PALETTE16
                // branch indexes that word array.
                ushort[] paletteWords = job.PreviousWords;
                // Unsigned 32-bit source values, read only by the MONO32 branch.
                uint[] sourceValues = job.PackedValues;
                // Distance in source elements from a pixel's first sample to its second and third
                // samples. The UNCHANGED path steps by secondOffset between samples, so with
                // interleaved triplets these would be 1 and 2.
                int secondOffset = job.Alignment;
                int thirdOffset = job.Padding;
                // Holds the lookup tables. The resolved accessors give per-channel tables, and the
                // single-channel paths use the green table through GreenWords and GreenBytes.
                PixelRenderState luts = job.Palette;
                // rowOffsets[row] gives the source index where the data for destination row row
                // begins, and columnOffsets[col] gives the offset within that row for destination
                // column col. Their sum is the source index of a pixel's first sample. Both arrays
                // must cover every row and column in the band.
                int[] rowOffsets = job.LookupTable;
                int[] columnOffsets = job.ColumnMap;
                // The band to fill: columns startColumn to endColumn and rows startRow to endRow,
                // with the upper bounds exclusive. baseOffset is the destination byte where column
                // 0 of row 0 would land.
                int baseOffset = job.Threshold;
                int startColumn = job.Bias;
                int endColumn = job.Flags;
                int startRow = job.Origin;
                int endRow = job.Extent;

                int col, row;
                // Colour tables are chosen per source layout. BGR assigns them in reverse, so
                // firstLut always matches the channel stored first in the source.
                byte[] firstLut, secondLut, thirdLut;
                // All tables are fetched once before the loops: word tables feed MONO16 output and
                // byte tables feed byte output. Each table must have an entry for the largest
                // sample value that indexes it, which is 256 entries for byte samples and up to
                // 65536 for 16-bit words. A sample past the end raises IndexOutOfRangeException,
                // which the catch below records on the job.
                ushort[] monoWords = luts.GreenWords();
                ushort[] redWords = luts.RedWordsResolved();
                ushort[] greenWords = luts.GreenWordsResolved();
                ushort[] blueWords = luts.BlueWordsResolved();
                byte[] monoBytes = luts.GreenBytes();
                byte[] redBytes = luts.RedBytesResolved();
                byte[] greenBytes = luts.GreenBytesResolved();
                byte[] blueBytes = luts.BlueBytesResolved();

                // First destination byte of the band in row 0. For example, baseOffset 0,
                // startColumn 10 and pixelStride 3 give 30; with rowStride 1536, row 2 then starts
                // writing at 30 + 3072 = 3102.
                int start = baseOffset + startColumn * pixelStride;
                // The outer switch picks the source layout and the inner one picks the target. Any
                // pair without a case, such as MONO32 to MONO16 or UNCHANGED to RGB, matches
                // nothing and leaves the output as it was, with no error recorded.
                switch (sourceType)
                {
                    // 8-bit single-channel source: each byte indexes the monoBytes or monoWords
                    // table.
                    case DrawType.MONO8:
                        switch (targetType)
                        {
                            #region case DrawType.MONO8:
                            // Byte to byte through monoBytes, one byte per destination pixel.
                            case DrawType.MONO8:
                                for (row = startRow; row < endRow; row++)
                                {
                                    // dest is recomputed from the row number at the start of each
                                    // row, so one row's writes never depend on where the previous
                                    // row ended.
                                    int dest = start + rowStride * row;
                                    // rowBase is fetched once per row, and every column of the row
                                    // is an offset from it.
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        // Destination column col reads source column
                                        // columnOffsets[col]. Repeated or skipped entries in the
                                        // map therefore duplicate or drop source samples without
                                        // any change to the loop.
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        // Because the source is a byte, monoBytes needs at least
                                        // 256 entries to cover every input.
                                        output[dest] = monoBytes[sourceBytes[src]];
                                        // Stepping by pixelStride rather than 1 lets the same loop
                                        // fill any per-pixel width.
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.MONO16:
                            // Widens 8-bit samples through the word table into 16-bit output.
                            case DrawType.MONO16:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    // A non-null byte buffer takes precedence; words are written
                                    // into outputWords only when it is null.
                                    if (output != null)
                                    {
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            // BitConverter.GetBytes yields the two bytes of the
                                            // ushort in the machine's byte order, low byte first
                                            // on little-endian systems. Both bytes are copied to
                                            // dest and dest + 1.
                                            byte[] bytes = System.BitConverter.GetBytes(monoWords[sourceBytes[src]]);
                                            System.Array.Copy(bytes, 0, output, dest, 2);
                                            dest += pixelStride;
                                        }
                                    }
                                    else
                                    {
                                        // Converts byte positions to word indices. With
                                        // pixelStride 2, rowStride 1024, baseOffset 0 and
                                        // startColumn 0, row 3 starts at byte 3072, which is word
                                        // 1536, and each column then moves one word. An odd dest
                                        // or pixelStride is rounded down by the division.
                                        int wordStep = pixelStride / 2;
                                        dest /= 2;
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            // Each word lands at one outputWords index, with
                                            // wordStep words between pixels.
                                            outputWords[dest] = monoWords[sourceBytes[src]];
                                            dest += wordStep;
                                        }
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.RGB:
                            // RGB and BGR targets get the same grey byte in all three positions,
                            // so channel order does not matter here.
                            case DrawType.RGB:
                            case DrawType.BGR:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        // The one looked-up value is stored in all three bytes of
                                        // the pixel.
                                        output[dest] = output[dest + 1] = output[dest + 2] = monoBytes[sourceBytes[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.PALETTE8:
                            // PALETTE8 output from a MONO8 source is written exactly like MONO8
                            // output, through monoBytes.
                            case DrawType.PALETTE8:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        output[dest] = monoBytes[sourceBytes[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                                #endregion
                        }
                        break;

                    // 16-bit single-channel source: each word indexes monoBytes or monoWords, so
                    // those tables need an entry for the largest stored value, up to 65536.
                    case DrawType.MONO16:
                        switch (targetType)
                        {
                            #region case DrawType.MONO16:
                            // Word to word through monoWords, with the same choice between byte
                            // pairs and the word buffer as the 8-bit source.
                            case DrawType.MONO16:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    if (output != null)
                                    {
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            byte[] bytes = System.BitConverter.GetBytes(monoWords[sourceWords[src]]);
                                            System.Array.Copy(bytes, 0, output, dest, 2);
                                            dest += pixelStride;
                                        }
                                    }
                                    else
                                    {
                                        // Same conversion to word units as in the 8-bit source
                                        // branch, done here before wordStep is computed; the order
                                        // does not affect the result.
                                        dest /= 2;
                                        int wordStep = pixelStride / 2;
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            // In the word-buffer path, the 16-bit sample indexes
                                            // monoWords and the result is stored as a whole word.
                                            outputWords[dest] = monoWords[sourceWords[src]];
                                            dest += wordStep;
                                        }
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.MONO8:
                            // Narrows 16-bit samples to output bytes through the word-indexed
                            // monoBytes table.
                            case DrawType.MONO8:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    // When columnOffsets[0] and columnOffsets[endColumn - 1] equal
                                    // their own indices, the loop adds col straight to rowBase
                                    // instead of looking up each entry. The test is repeated for
                                    // every row. For instance, a 512-column map with
                                    // columnOffsets[0] of 0 and columnOffsets[511] of 511 takes
                                    // the direct path.
                                    if (columnOffsets[0] == 0 && columnOffsets[endColumn - 1] == endColumn - 1)
                                    {
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            output[dest] = monoBytes[sourceWords[rowBase + col]];
                                            dest += pixelStride;
                                        }

                                    }
                                    else
                                    {
                                        // Otherwise each column goes through the map, as in the
                                        // other branches.
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            output[dest] = monoBytes[sourceWords[rowBase + columnOffsets[col]]];
                                            dest += pixelStride;
                                        }
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.RGB:
                            // Grey is replicated into three bytes via monoBytes, indexed by the
                            // 16-bit sample.
                            case DrawType.RGB:
                            case DrawType.BGR:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        // Grey is written three times from one monoBytes lookup,
                                        // so all three channels hold the same byte.
                                        output[dest] = output[dest + 1] = output[dest + 2] = monoBytes[sourceWords[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.PALETTE8:
                            // PALETTE8 output again uses monoBytes and is identical to MONO8
                            // output for this source.
                            case DrawType.PALETTE8:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        output[dest] = monoBytes[sourceWords[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                                #endregion
                        }
                        break;

                    #region case DrawType.MONO32:
                    // 32-bit source values are windowed by arithmetic rather than a table, using
                    // this image's Level and Width members. Only RGB, BGR and MONO8 targets are
                    // handled.
                    case DrawType.MONO32:
                        {
                            // Lower edge of the window: Level minus half of Width, converted to
                            // uint. Level 1000 and Width 200 give 900.
                            uint windowStart = (uint)(this.Level - this.Width / 2);
                            uint windowWidth = (uint)(this.Width);
                            switch (targetType)
                            {
                                case DrawType.RGB:
                                case DrawType.BGR:
                                    for (row = startRow; row < endRow; row++)
                                    {
                                        int dest = start + rowStride * row;
                                        int rowBase = rowOffsets[row];
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            // Scales the distance above the window start into 256
                                            // steps across the window width. With windowStart 900
                                            // and windowWidth 200, a value of 1000 gives 256 × 100
                                            // / 200 = 128, and 1150 gives 320 before clamping. A
                                            // Width of 0 makes this integer division throw
                                            // DivideByZeroException, which the catch records on
                                            // the job.
                                            long value = (long)(256UL * ((ulong)sourceValues[src] - windowStart)) / windowWidth;
                                            // Clamps to the byte range, so 320 becomes 255, and
                                            // every value at or beyond the upper window edge shows
                                            // as 255.
                                            if (value < 0) value = 0;
                                            if (value > 255) value = 255;
                                            output[dest] = output[dest + 1] = output[dest + 2] = (byte)value;
                                            dest += pixelStride;
                                        }
                                    }
                                    break;
                                // Same windowing, written as one byte per pixel.
                                case DrawType.MONO8:
                                    for (row = startRow; row < endRow; row++)
                                    {
                                        int dest = start + rowStride * row;
                                        int rowBase = rowOffsets[row];
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            long value = (long)(256UL * ((ulong)sourceValues[src] - windowStart)) / windowWidth;
                                            if (value < 0) value = 0;
                                            if (value > 255) value = 255;
                                            // MONO8 output keeps a single byte per pixel from the
                                            // clamped window value.
                                            output[dest] = (byte)value;
                                            dest += pixelStride;
                                        }
                                    }
                                    break;
                            }
                            break;
                        }
                    #endregion

                    #region case DrawType.RGB16:
                    // RGB16 source: three 16-bit samples per pixel. The byte tables are indexed by
                    // those words, so each table needs entries up to the largest sample.
                    case DrawType.RGB16:
                        firstLut = luts.RedBytesResolved();
                        secondLut = luts.GreenBytesResolved();
                        thirdLut = luts.BlueBytesResolved();

                        switch (targetType)
                        {
                            #region case DrawType.MONO8:
                            case DrawType.MONO8:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        // The combined grey word is shifted right 8 bits to keep
                                        // its upper byte, so 0xABCD becomes 0xAB. Unlike the other
                                        // MONO8 paths, no lookup table is applied.
                                        output[dest] = (byte)(DicomUtilities.GrayscaleUShort(sourceWords[src], sourceWords[src + secondOffset], sourceWords[src + thirdOffset]) >> 8);
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.MONO16:
                            case DrawType.MONO16:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    if (output != null)
                                    {
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            // This path reads the three words at src, src + 1 and
                                            // src + 2 and passes each through its channel's word
                                            // table before combining them.
                                            byte[] bytes = System.BitConverter.GetBytes(DicomUtilities.GrayscaleUShort(redWords[sourceWords[src]], greenWords[sourceWords[src + 1]], blueWords[sourceWords[src + 2]]));
                                            System.Array.Copy(bytes, 0, output, dest, 2);
                                            dest += pixelStride;
                                        }
                                    }
                                    else
                                    {
                                        int wordStep = pixelStride / 2;
                                        dest /= 2;
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            // Word-buffer form of the same three-table grey
                                            // combination, stored at the halved index.
                                            outputWords[dest] = DicomUtilities.GrayscaleUShort(redWords[sourceWords[src]], greenWords[sourceWords[src + 1]], blueWords[sourceWords[src + 2]]);
                                            dest += wordStep;
                                        }
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.RGB:
                            // Each channel goes through its own byte table and lands in red,
                            // green, blue order.
                            case DrawType.RGB:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        // The red table is applied to the first sample, the green
                                        // table to the sample secondOffset beyond it, and the blue
                                        // table to the one thirdOffset beyond.
                                        output[dest] = firstLut[sourceWords[src]];
                                        output[dest + 1] = secondLut[sourceWords[src + secondOffset]];
                                        output[dest + 2] = thirdLut[sourceWords[src + thirdOffset]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.BGR:
                            // Same lookups as the RGB target but written blue first: the third
                            // sample goes to dest and the first sample to dest + 2.
                            case DrawType.BGR:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        output[dest] = thirdLut[sourceWords[src + thirdOffset]];
                                        output[dest + 1] = secondLut[sourceWords[src + secondOffset]];
                                        output[dest + 2] = firstLut[sourceWords[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                        }
                        break;
                    #endregion

                    #region case DrawType.RGB:
                    // RGB byte source: the same shapes as RGB16 but indexed with byte samples, so
                    // 256-entry tables suffice.
                    case DrawType.RGB:
                        firstLut = luts.RedBytesResolved();
                        secondLut = luts.GreenBytesResolved();
                        thirdLut = luts.BlueBytesResolved();

                        switch (targetType)
                        {
                            #region case DrawType.MONO8:
                            case DrawType.MONO8:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        // GrayscaleByte receives the raw red, green and blue bytes
                                        // directly, with no table lookup.
                                        output[dest] = DicomUtilities.GrayscaleByte(sourceBytes[src], sourceBytes[src + secondOffset], sourceBytes[src + thirdOffset]);
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.MONO16:
                            case DrawType.MONO16:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    if (output != null)
                                    {
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            // Each byte sample is read from src, src + 1 and src +
                                            // 2 and widened through its channel's word table
                                            // before the three are combined.
                                            byte[] bytes = System.BitConverter.GetBytes(DicomUtilities.GrayscaleUShort(redWords[sourceBytes[src]], greenWords[sourceBytes[src + 1]], blueWords[sourceBytes[src + 2]]));
                                            System.Array.Copy(bytes, 0, output, dest, 2);
                                            dest += pixelStride;
                                        }
                                    }
                                    else
                                    {
                                        int wordStep = pixelStride / 2;
                                        dest /= 2;
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            outputWords[dest] = DicomUtilities.GrayscaleUShort(redWords[sourceBytes[src]], greenWords[sourceBytes[src + 1]], blueWords[sourceBytes[src + 2]]);
                                            dest += wordStep;
                                        }
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.RGB:
                            // firstLut, secondLut and thirdLut are the red, green and blue byte
                            // tables here, applied in source order.
                            case DrawType.RGB:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        output[dest] = firstLut[sourceBytes[src]];
                                        output[dest + 1] = secondLut[sourceBytes[src + secondOffset]];
                                        output[dest + 2] = thirdLut[sourceBytes[src + thirdOffset]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.BGR:
                            // Blue first: the third source sample, passed through the blue table,
                            // goes to dest, and the first sample, passed through the red table,
                            // goes to dest + 2.
                            case DrawType.BGR:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        output[dest] = thirdLut[sourceBytes[src + thirdOffset]];
                                        output[dest + 1] = secondLut[sourceBytes[src + secondOffset]];
                                        output[dest + 2] = firstLut[sourceBytes[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                        }
                        break;
                    #endregion

                    #region case DrawType.BGR:
                    // A BGR source stores blue first, so firstLut is the blue table and thirdLut
                    // the red one. With that swap, each loop below uses the same statements as the
                    // RGB-source loop for the opposite channel order.
                    case DrawType.BGR:
                        thirdLut = luts.RedBytesResolved();
                        secondLut = luts.GreenBytesResolved();
                        firstLut = luts.BlueBytesResolved();

                        switch (targetType)
                        {
                            #region case DrawType.BGR:
                            case DrawType.BGR:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        // Channels stay in the source's blue-first order, and each
                                        // passes through its own table.
                                        output[dest] = firstLut[sourceBytes[src]];
                                        output[dest + 1] = secondLut[sourceBytes[src + secondOffset]];
                                        output[dest + 2] = thirdLut[sourceBytes[src + thirdOffset]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.RGB:
                            // Reorders to red first: the red table, applied to the third source
                            // sample, goes to dest.
                            case DrawType.RGB:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        output[dest] = thirdLut[sourceBytes[src + thirdOffset]];
                                        output[dest + 1] = secondLut[sourceBytes[src + secondOffset]];
                                        output[dest + 2] = firstLut[sourceBytes[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.MONO8:
                            case DrawType.MONO8:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        // Arguments are passed red, green, blue, the same order as
                                        // in the RGB source path, so the third source sample is
                                        // given first.
                                        output[dest] = DicomUtilities.GrayscaleByte(sourceBytes[src + thirdOffset], sourceBytes[src + secondOffset], sourceBytes[src]);
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.MONO16:
                            case DrawType.MONO16:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    if (output != null)
                                    {
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            // Here the word tables are indexed by each sample
                                            // value, red taken from src + thirdOffset and blue
                                            // from src, then combined into one grey word.
                                            byte[] bytes = System.BitConverter.GetBytes(DicomUtilities.GrayscaleUShort(redWords[sourceBytes[src + thirdOffset]], greenWords[sourceBytes[src + secondOffset]], blueWords[sourceBytes[src]]));
                                            System.Array.Copy(bytes, 0, output, dest, 2);
                                            dest += pixelStride;
                                        }
                                    }
                                    else
                                    {
                                        int wordStep = pixelStride / 2;
                                        dest /= 2;
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            // Each sample is widened through its channel's word
                                            // table before the three words are combined.
                                            outputWords[dest] = DicomUtilities.GrayscaleUShort(redWords[sourceBytes[src + thirdOffset]], greenWords[sourceBytes[src + secondOffset]], blueWords[sourceBytes[src]]);
                                            dest += wordStep;
                                        }
                                    }
                                }
                                break;
                                #endregion
                        }
                        break;
                    #endregion

                    // 8-bit palette indices: single-channel targets use monoBytes or monoWords,
                    // while colour targets look up the same index in each of the red, green and
                    // blue tables.
                    case DrawType.PALETTE8:
                        switch (targetType)
                        {
                            #region case DrawType.PALETTE8:
                            // Palette to palette still rewrites each index through monoBytes
                            // rather than copying it.
                            case DrawType.PALETTE8:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        output[dest] = monoBytes[sourceBytes[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.MONO8:
                            case DrawType.MONO8:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        // A palette index turned into a grey byte uses the same
                                        // monoBytes table as the palette target above, so the two
                                        // outputs match byte for byte.
                                        output[dest] = monoBytes[sourceBytes[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.MONO16:
                            case DrawType.MONO16:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    if (output != null)
                                    {
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            byte[] bytes = System.BitConverter.GetBytes(monoWords[sourceBytes[src]]);
                                            System.Array.Copy(bytes, 0, output, dest, 2);
                                            dest += pixelStride;
                                        }
                                    }
                                    else
                                    {
                                        int wordStep = pixelStride / 2;
                                        dest /= 2;
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            // Word output takes the palette index through
                                            // monoWords.
                                            outputWords[dest] = monoWords[sourceBytes[src]];
                                            dest += wordStep;
                                        }
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.BGR:
                            // One index feeds all three colour tables, written blue, green, red.
                            case DrawType.BGR:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        // All three reads use src, so only the first source sample
                                        // is read per pixel; secondOffset and thirdOffset play no
                                        // part in palette lookups.
                                        output[dest] = blueBytes[sourceBytes[src]];
                                        output[dest + 1] = greenBytes[sourceBytes[src]];
                                        output[dest + 2] = redBytes[sourceBytes[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.RGB:
                            // The same three lookups, written red, green, blue.
                            case DrawType.RGB:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        output[dest] = redBytes[sourceBytes[src]];
                                        output[dest + 1] = greenBytes[sourceBytes[src]];
                                        output[dest + 2] = blueBytes[sourceBytes[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                                #endregion
                        }
                        break;
                    // 16-bit palette indices are read from paletteWords. The cases otherwise
                    // mirror the 8-bit palette branch, with tables that need entries up to the
                    // largest index.
                    case DrawType.PALETTE16:
                        switch (targetType)
                        {
                            #region case DrawType.PALETTE8:
                            case DrawType.PALETTE8:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        output[dest] = monoBytes[paletteWords[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.MONO8:
                            case DrawType.MONO8:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        // As with the 8-bit palette, MONO8 and PALETTE8 targets
                                        // write the same byte.
                                        output[dest] = monoBytes[paletteWords[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.MONO16:
                            case DrawType.MONO16:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    if (output != null)
                                    {
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            byte[] bytes = System.BitConverter.GetBytes(monoWords[paletteWords[src]]);
                                            System.Array.Copy(bytes, 0, output, dest, 2);
                                            dest += pixelStride;
                                        }
                                    }
                                    else
                                    {
                                        int wordStep = pixelStride / 2;
                                        dest /= 2;
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            outputWords[dest] = monoWords[paletteWords[src]];
                                            dest += wordStep;
                                        }
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.BGR:
                            // All three channel tables are indexed by the same 16-bit entry, blue
                            // byte first.
                            case DrawType.BGR:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        output[dest] = blueBytes[paletteWords[src]];
                                        output[dest + 1] = greenBytes[paletteWords[src]];
                                        output[dest + 2] = redBytes[paletteWords[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.RGB:
                            case DrawType.RGB:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        // The red, green and blue tables each take the same word
                                        // index.
                                        output[dest] = redBytes[paletteWords[src]];
                                        output[dest + 1] = greenBytes[paletteWords[src]];
                                        output[dest + 2] = blueBytes[paletteWords[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                                #endregion
                        }
                        break;
                    // YBR and YBR_ICT share one branch. Single-channel targets look up only the
                    // first sample, taken here as luma, through monoBytes; colour targets convert
                    // with fixed integer coefficients.
                    case DrawType.YBR:
                    case DrawType.YBR_ICT:
                        switch (targetType)
                        {
                            #region case DrawType.MONO8:
                            // Only the first sample of the pixel is read; the two chroma samples
                            // are ignored.
                            case DrawType.MONO8:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        output[dest] = monoBytes[sourceBytes[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.PALETTE8:
                            case DrawType.PALETTE8:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        // PALETTE8 output from a YBR source writes the same luma
                                        // lookup as MONO8 output.
                                        output[dest] = monoBytes[sourceBytes[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.MONO16:
                            case DrawType.MONO16:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    if (output != null)
                                    {
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            byte[] bytes = System.BitConverter.GetBytes(monoWords[sourceBytes[src]]);
                                            System.Array.Copy(bytes, 0, output, dest, 2);
                                            dest += pixelStride;
                                        }
                                    }
                                    else
                                    {
                                        int wordStep = pixelStride / 2;
                                        dest /= 2;
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            // Word output applies monoWords to the first sample
                                            // only.
                                            outputWords[dest] = monoWords[sourceBytes[src]];
                                            dest += wordStep;
                                        }
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.BGR:
                            case DrawType.BGR:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        // Chroma bytes are centred on 128, so a byte of 150
                                        // becomes +22 and a byte of 90 becomes -38.
                                        int cb = sourceBytes[src + secondOffset] - 128;
                                        int cr = sourceBytes[src + thirdOffset] - 128;
                                        int luma = sourceBytes[src];
                                        // Integer forms of the coefficients 1.772, 0.344, 0.714
                                        // and 1.402, with each product divided by 1000 and
                                        // truncated toward zero. With luma 100, cb +22 and cr -38:
                                        // blue is 100 + 38984/1000 = 138, green is 100 - 7568/1000
                                        // - (-27132/1000) = 100 - 7 + 27 = 120, and red is 100 +
                                        // (-53276)/1000 = 47. Each result is clamped to 0 to 255,
                                        // and blue goes to dest here.
                                        output[dest] = DicomUtilities.ClampToByte(luma + (1772 * cb) / 1000);
                                        output[dest + 1] = DicomUtilities.ClampToByte(luma - (344 * cb) / 1000 - (714 * cr) / 1000);
                                        output[dest + 2] = DicomUtilities.ClampToByte(luma + ((cr * 1402) / 1000));
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.RGB:
                            case DrawType.RGB:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        int cb = sourceBytes[src + secondOffset] - 128;
                                        int cr = sourceBytes[src + thirdOffset] - 128;
                                        int luma = sourceBytes[src];
                                        // Same formulas as the BGR case, with red written to dest
                                        // and blue to dest + 2.
                                        output[dest] = DicomUtilities.ClampToByte(luma + ((cr * 1402) / 1000));
                                        output[dest + 1] = DicomUtilities.ClampToByte(luma - (344 * cb) / 1000 - (714 * cr) / 1000);
                                        output[dest + 2] = DicomUtilities.ClampToByte(luma + (1772 * cb) / 1000);
                                        dest += pixelStride;
                                    }
                                }
                                break;
                                #endregion
                        }
                        break;
                    // Reversible colour transform: green is rebuilt from luma and both chroma
                    // samples, then red and blue are each green plus one chroma sample.
                    case DrawType.YBR_RCT:
                        switch (targetType)
                        {
                            #region case DrawType.MONO8:
                            case DrawType.MONO8:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        // In single-channel targets, the RCT source also reads
                                        // only the first sample through monoBytes, with no colour
                                        // transform.
                                        output[dest] = monoBytes[sourceBytes[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.PALETTE8:
                            case DrawType.PALETTE8:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        output[dest] = monoBytes[sourceBytes[src]];
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.MONO16:
                            case DrawType.MONO16:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    if (output != null)
                                    {
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            byte[] bytes = System.BitConverter.GetBytes(monoWords[sourceBytes[src]]);
                                            System.Array.Copy(bytes, 0, output, dest, 2);
                                            dest += pixelStride;
                                        }
                                    }
                                    else
                                    {
                                        int wordStep = pixelStride / 2;
                                        dest /= 2;
                                        for (col = startColumn; col < endColumn; col++)
                                        {
                                            int offset = columnOffsets[col];
                                            int src = rowBase + offset;
                                            outputWords[dest] = monoWords[sourceBytes[src]];
                                            dest += wordStep;
                                        }
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.BGR:
                            case DrawType.BGR:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        int cb = sourceBytes[src + secondOffset] - 128;
                                        int cr = sourceBytes[src + thirdOffset] - 128;
                                        // Green is written first because the next two lines read
                                        // it back from output, so they add to the clamped byte
                                        // rather than the unclamped sum. With luma 120, cb +12 and
                                        // cr -28: (12 - 28) / 4 = -4, giving green 124, blue 136
                                        // and red 96.
                                        output[dest + 1] = DicomUtilities.ClampToByte(sourceBytes[src] - ((cb + cr) / 4));

                                        // Blue, cb plus green, goes to dest, and red, cr plus
                                        // green, goes to dest + 2.
                                        output[dest] = DicomUtilities.ClampToByte(cb + output[dest + 1]);
                                        output[dest + 2] = DicomUtilities.ClampToByte(cr + output[dest + 1]);
                                        dest += pixelStride;
                                    }
                                }
                                break;
                            #endregion
                            #region case DrawType.RGB:
                            case DrawType.RGB:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;
                                        int cb = sourceBytes[src + secondOffset] - 128;
                                        int cr = sourceBytes[src + thirdOffset] - 128;
                                        // The RGB layout writes the same values with red at dest
                                        // and blue at dest + 2; green must still be written before
                                        // both.
                                        output[dest + 1] = DicomUtilities.ClampToByte(sourceBytes[src] - ((cb + cr) / 4));
                                        output[dest + 2] = DicomUtilities.ClampToByte(cb + output[dest + 1]);
                                        output[dest] = DicomUtilities.ClampToByte(cr + output[dest + 1]);
                                        dest += pixelStride;
                                    }
                                }
                                break;
                                #endregion
                        }
                        break;
                    // UNCHANGED to UNCHANGED copies raw source bytes without any table.
                    case DrawType.UNCHANGED:
                        switch (targetType)
                        {
                            #region case DrawType.UNCHANGED:
                            case DrawType.UNCHANGED:
                                for (row = startRow; row < endRow; row++)
                                {
                                    int dest = start + rowStride * row;
                                    int rowBase = rowOffsets[row];
                                    for (col = startColumn; col < endColumn; col++)
                                    {
                                        int offset = columnOffsets[col];
                                        int src = rowBase + offset;

                                        // Copies sampleCount bytes per pixel into consecutive
                                        // destination bytes, taking sample s from src +
                                        // secondOffset × s. With sampleCount 3 and secondOffset 1,
                                        // the bytes at src to src + 2 are copied as they are. A
                                        // sampleCount of 0 copies nothing, but dest still
                                        // advances.
                                        for (int sample = 0; sample < sampleCount; sample++)
                                        {
                                            output[dest + sample] = sourceBytes[src + secondOffset * sample];
                                        }
                                        // Advances one whole pixel after its samples. Pixel
                                        // spacing in the source comes from columnOffsets, not from
                                        // sampleCount.
                                        dest += pixelStride;
                                    }
                                }

                                break;
                                #endregion
                        }

                        break;
                }
                // Normal exit; the finally block still runs and signals completion.
                return;
            }
            catch (Exception ex)
            {
                // Any exception from the loops, such as an index past the end of a table or array,
                // is stored on the job instead of propagating, so the caller learns of the failure
                // through the job.
                job.SetException(ex);
                return;
            }
            finally
            {
                // The handle is set on success and on failure alike, so whatever waits on it is
                // released. A job without a handle skips the signal.
                if (job.CompletionHandle != null)
                {
                    job.CompletionHandle.Set();
                }
            }
        }

        private void RunPipeline(PixelBuffer buffer)
        {
            // RemoveReference is called only when Find returns null for the buffer; when Find
            // returns a match, the method does nothing.
            if (pixelQueue.Find(buffer) == null)
            {
                pixelQueue.RemoveReference(buffer);
            }
        }

        /// <summary>
        /// Resets the window centre and width of the image to their defaults.
        /// </summary>
        internal void ResetWindow()
        {
            // Both values are stored as strings in the data set: centre 128 and width 256, which
            // span sample values 0 to 255 since 128 - 256/2 = 0. With the MONO32 arithmetic above,
            // a start of 0 and width 256 would map each value in that span to itself.
            DataSet.AddString(Keyword.WindowCenter, "128");
            DataSet.AddString(Keyword.WindowWidth, "256");
        }

        /// <summary>
        /// Sets the pixel data of the image to be read from an external file.
        /// </summary>
        /// <param name="FileName">The file holding the pixel data.</param>
        /// <param name="InitialOffset">The offset of the first frame in the file.</param>
        /// <param name="FrameOffset">The offset between successive frames.</param>
        public void SetPixelFile(string FileName, long InitialOffset, long FrameOffset)
        {
            // The reader opens the file before it is wrapped, with the first frame at
            // InitialOffset and later frames spaced by FrameOffset. The fourth argument is the
            // DICOM transfer syntax UID for explicit VR little endian.
            PixelDataReader2 reader = new PixelDataReader2();
            reader.OpenFile(FileName, InitialOffset, FrameOffset, "1.2.840.10008.1.2.1");
            // Adds an attribute built on the reader, cast to PixelDataSource, so the data set
            // holds an attribute whose pixel data source is this reader.
            DataSet.Add(new DicomAttribute(DataSet, (PixelDataSource)reader));
        }
    }
}
