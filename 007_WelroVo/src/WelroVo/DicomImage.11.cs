/*
 * Moves DICOM pixel data toward display. SetPixelFile registers pixel samples that stay in a file
 * as an attribute of this image's DataSet. MapPixels converts a rectangle of decoded samples into
 * a caller-supplied output buffer, choosing one loop from the pair of source and output DrawType
 * values. The loops walk destination rows and columns, normally finding each source sample through
 * the rowOffsets and columnOffsets tables, and write at byte positions built from offset,
 * rowStride and pixelStride. Most loops pass samples through lookup tables taken from the
 * DisplayState at the start of the call, while the 32-bit grey path reads this image's Level and
 * Width instead.
 */
using System;
using System.Drawing.Imaging;

using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Makes pixel data that is still on disk reachable through the DataSet: instead of reading
        /// samples into memory, it opens a PixelFrameStream over the file and stores that stream as
        /// the value of a new DicomAttribute. FileName, InitialOffset and FrameOffset reach
        /// PixelFrameStream.OpenFile unchanged, so their meaning is set there. Each call adds one
        /// more attribute; whether an earlier pixel attribute is replaced depends on DataSet.Add.
        /// </summary>
        public void SetPixelFile(string FileName, long InitialOffset, long FrameOffset)
        {
            // Creates a virtual data attribute, which is an attribute with a virtual
            // byte array which points to the pixel data in the file.
            // The transfer syntax will be explicit VR little endian.
            PixelFrameStream pd = new PixelFrameStream();
            // The stream is opened before the attribute exists, so if OpenFile throws, the
            // exception leaves this method before anything is added and the DataSet is unchanged.
            pd.OpenFile(FileName, InitialOffset, FrameOffset, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
            // The opened stream is handed to the attribute and not kept anywhere else by this
            // method, so after it returns the attribute is the only holder of pd that this code
            // leaves behind.
            DicomAttribute attribute = new DicomAttribute(this.DataSet, pd);
            // The attribute is added last, only after both OpenFile and the attribute constructor
            // have succeeded.
            this.DataSet.Add(attribute);
        }
        /// <summary>
        /// Converts destination rows startRow to endRow - 1 and columns startColumn to endColumn -
        /// 1 from sourceType to outputType. The source sample for destination row jj and column i
        /// sits at rowOffsets[jj] + columnOffsets[i] in source, sourceWords or sourceValues,
        /// depending on sourceType, so those tables carry any resampling. Its destination byte is
        /// offset + rowStride * jj + pixelStride * i. For 16-bit output, destination is written, or
        /// destinationWords when destination is null. Bytes of a pixel beyond those written, such
        /// as a fourth byte when pixelStride is 4 and the output has three channels, are left
        /// untouched.
        /// </summary>
        private void MapPixels(
            byte[] destination,
            ushort[] destinationWords,
            DrawType outputType,
            int rowStride,
            int pixelStride,
            int reserved,
            int sampleCount,
            DrawType sourceType,
            byte[] source,
            ushort[] sourceWords,
            uint[] sourceValues,
            int secondPlane,
            int thirdPlane,
            DisplayState state,
            int[] rowOffsets,
            int[] columnOffsets,
            int offset,
            int startColumn,
            int endColumn,
            int startRow,
            int endRow)
        {
            // All tables are fetched once here, whatever branch runs later. Grey results,
            // including grey copied into three bytes, read only the green tables, through lut16
            // for 16-bit values and ccc_r for 8-bit ones. Colour results read red, green and blue
            // tables. Each table is indexed by a raw sample value, so it needs an entry for every
            // value the source holds: 256 for byte samples and up to 65536 for word samples.
            // Otherwise the lookup throws IndexOutOfRangeException.
            ushort[] lut16 = state.GetGreenWords();
            ushort[] red = state.GetRedWords();
            ushort[] green = state.GetGreenWordsPreferred();
            ushort[] blue = state.GetBlueWords();
            byte[] ccc_r = state.GetGreenBytes();
            byte[] ddd_r = state.GetRedBytes();
            byte[] ddd_g = state.GetGreenBytesPreferred();
            byte[] ddd_b = state.GetBlueBytesPreferred();
            // mmmx is another name for sourceWords. The MONO16, RGB16 and PALETTE16 branches index
            // it, byte sources use source, and MONO32 uses sourceValues.
            ushort[] mmmx = sourceWords;
            // Moves offset to the first converted column, so each row can start at offset +
            // rowStride * jj. Example: offset 0, startColumn 10 and pixelStride 3 give 30, and row
            // 2 with rowStride 1920 then starts at byte 3870. offset, rowStride and pixelStride
            // are all in bytes, also for the word-array path.
            offset += startColumn * pixelStride;
            // The outer switch picks the source format and each inner switch the output format.
            // Neither has a default, so an unlisted pair, for example a MONO32 source with MONO16
            // output, returns without writing anything. An empty row or column range also writes
            // nothing, because the loops do not run.
            switch (sourceType)
            {
                // 8-bit grey source: each pixel is one byte of source, used directly as the table
                // index.
                case DrawType.MONO8:
                    switch (outputType)
                    {
                        // RGB and BGR share this loop because the same grey byte goes into all
                        // three channels, so channel order makes no difference.
                        case DrawType.RGB:
                        case DrawType.BGR:
                            // Rows run from startRow up to but not including endRow, and columns
                            // likewise; the same loop shape is repeated in every branch below.
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                // jpos is the byte position of column startColumn in destination
                                // row jj. iindex is where the source row that rowOffsets assigns
                                // to this destination row begins. jpos then advances by
                                // pixelStride per column, while the source column comes from
                                // columnOffsets[i].
                                int jpos = offset + rowStride * jj;
                                int iindex = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int index = source[iindex + columnOffsets[i]];
                                    // The chained assignment evaluates ccc_r[index] once and
                                    // stores it in the three consecutive bytes jpos, jpos + 1 and
                                    // jpos + 2, so pixelStride needs to be at least 3 to keep
                                    // pixels from overlapping.
                                    destination[jpos] = destination[jpos + 1] = destination[jpos + 2] = ccc_r[index];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        // Grey to grey writes a single byte per pixel, so pixelStride 1 packs the
                        // output and larger strides leave the bytes between pixels as they were.
                        case DrawType.MONO8:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int iindex = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    destination[jpos] = ccc_r[source[iindex + columnOffsets[i]]];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        // 16-bit output has two targets: the byte array when destination is not
                        // null, otherwise the ushort array destinationWords. The same choice is
                        // made per row in every MONO16 output branch below.
                        case DrawType.MONO16:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int iindex = rowOffsets[jj];
                                if (destination != null)
                                {
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int index = source[iindex + columnOffsets[i]];
                                        // BitConverter.GetBytes on the ushort table entry yields
                                        // two bytes in the machine's byte order
                                        // (BitConverter.IsLittleEndian), and both are copied to
                                        // jpos and jpos + 1.
                                        Array.Copy(BitConverter.GetBytes(lut16[index]), 0, destination, jpos, 2);
                                        jpos += pixelStride;
                                    }
                                }
                                else
                                {
                                    // Word path: byte positions are halved into ushort indices.
                                    // Example: jpos 3870 becomes word 1935, and pixelStride 4
                                    // becomes a step of 2 words. Integer division drops any
                                    // remainder, so offset, rowStride and pixelStride need to be
                                    // even for the word index to land on the intended pixel.
                                    int itojump16 = pixelStride / 2;
                                    jpos /= 2;
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int index = source[iindex + columnOffsets[i]];
                                        destinationWords[jpos] = lut16[index];
                                        jpos += itojump16;
                                    }
                                }
                            }
                            break;

                        // For this source, PALETTE8 output is filled exactly like MONO8 output,
                        // one byte per pixel through ccc_r.
                        case DrawType.PALETTE8:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int iindex = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int index = source[iindex + columnOffsets[i]];
                                    destination[jpos] = ccc_r[index];
                                    jpos += pixelStride;
                                }
                            }
                            break;
                    }
                    break;

                // 16-bit grey source: samples come from sourceWords through mmmx, and each word is
                // itself the table index.
                case DrawType.MONO16:
                    switch (outputType)
                    {
                        case DrawType.MONO16:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int iindex = rowOffsets[jj];
                                if (destination != null)
                                {
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int index = iindex + columnOffsets[i];
                                        // The source word is mapped through lut16, and the result
                                        // is stored as two bytes in the machine's byte order.
                                        Array.Copy(BitConverter.GetBytes(lut16[mmmx[index]]),
                                            0, destination, jpos, 2);
                                        jpos += pixelStride;
                                    }
                                }
                                else
                                {
                                    int itojump16 = pixelStride / 2;
                                    jpos /= 2;
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int index = iindex + columnOffsets[i];
                                        destinationWords[jpos] = lut16[mmmx[index]];
                                        jpos += itojump16;
                                    }
                                }
                            }
                            break;

                        case DrawType.MONO8:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int iindex = rowOffsets[jj];
                                // Shortcut for an unscaled column mapping: when columnOffsets[0]
                                // is 0 and the entry at endColumn - 1 equals endColumn - 1, the
                                // column index i is used as the source column, and columnOffsets
                                // is not read inside the loop. Only those two entries are
                                // compared; the entries between them are assumed to equal their
                                // positions. Example: for a 512-column row with columnOffsets[511]
                                // == 511, the shortcut is taken.
                                if (columnOffsets[0] == 0 && columnOffsets[endColumn - 1] == endColumn - 1)
                                {
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        destination[jpos] = ccc_r[mmmx[iindex + i]];
                                        jpos += pixelStride;
                                    }
                                }
                                else
                                {
                                    // Otherwise each column is looked up through columnOffsets, as
                                    // in the other branches.
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        destination[jpos] = ccc_r[mmmx[iindex + columnOffsets[i]]];
                                        jpos += pixelStride;
                                    }
                                }
                            }
                            break;

                        // As for the 8-bit source, one grey byte from ccc_r goes into all three
                        // channels, so RGB and BGR share the loop.
                        case DrawType.RGB:
                        case DrawType.BGR:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int iindex = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int index = iindex + columnOffsets[i];
                                    destination[jpos] = destination[jpos + 1] = destination[jpos + 2] = ccc_r[mmmx[index]];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        // PALETTE8 output from a 16-bit grey source stores the same ccc_r lookup
                        // as MONO8 output, so ccc_r needs entries for every word value present.
                        case DrawType.PALETTE8:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int iindex = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int index = iindex + columnOffsets[i];
                                    destination[jpos] = ccc_r[mmmx[index]];
                                    jpos += pixelStride;
                                }
                            }
                            break;
                    }
                    break;

                // 32-bit grey source: values from sourceValues are windowed by this image's Level
                // and Width instead of a DisplayState table, and only RGB, BGR and MONO8 outputs
                // are handled.
                case DrawType.MONO32:
                    // WC is the lower edge of the window: Level minus half of Width, truncated
                    // toward zero to a whole number. Example: Level 1000 and Width 400 give WC
                    // 800, and WW32 is Width truncated to 400.
                    float WCC = this.Level - this.Width / 2.0f;
                    long WC = (long)WCC;
                    float WW = this.Width;
                    uint WW32 = (uint)WW;
                    switch (outputType)
                    {
                        case DrawType.RGB:
                        case DrawType.BGR:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int iindex = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int index = iindex + columnOffsets[i];
                                    // Scales the value's distance above the lower edge into 256
                                    // steps per window width. Long arithmetic keeps 256 times a
                                    // large uint from overflowing, and the uint divisor is widened
                                    // to long, so a negative difference stays negative. Example
                                    // with WC 800 and WW32 400: 900 gives 256 * 100 / 400 = 64,
                                    // 700 gives -64, and 1200 gives 256. A Width that truncates to
                                    // 0 makes the division throw DivideByZeroException.
                                    long value = (256 * ((long)(sourceValues[index]) - WC)) / (WW32);
                                    // Clamps into a byte: values below the window become 0, and
                                    // the top edge and above become 255, so 700 gives 0 and 1200
                                    // gives 255.
                                    if (value < 0) value = 0;
                                    if (value > 255) value = 255;
                                    destination[jpos] = destination[jpos + 1] = destination[jpos + 2] = (byte)value;
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        // Same window arithmetic as the colour case, with one byte written per
                        // pixel.
                        case DrawType.MONO8:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int iindex = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int index = iindex + columnOffsets[i];
                                    long value = (256 * ((long)(sourceValues[index]) - WC)) / (WW32);
                                    if (value < 0) value = 0;
                                    if (value > 255) value = 255;
                                    destination[jpos] = (byte)value;
                                    jpos += pixelStride;
                                }
                            }
                            break;
                    }
                    break;

                // Three-sample 16-bit source: the first sample of a pixel sits at the mapped index
                // in sourceWords, the second secondPlane words later and the third thirdPlane
                // words later. The same loops can therefore read interleaved samples (offsets 1
                // and 2) or separate planes (offsets of one plane length).
                case DrawType.RGB16:
                    switch (outputType)
                    {
                        case DrawType.MONO8:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    // Each sample is mapped through its channel's byte table
                                    // first. The three results go to
                                    // DicomUtilities.ComputeLuminance in first, second, third
                                    // sample order.
                                    destination[jpos] = DicomUtilities.ComputeLuminance(ddd_r[mmmx[iind]],
                                        ddd_g[mmmx[iind + secondPlane]],
                                        ddd_b[mmmx[iind + thirdPlane]]);
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.MONO16:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                if (destination != null)
                                {
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int iind = jind + columnOffsets[i];
                                        // The 16-bit grey path uses the word tables red, green and
                                        // blue instead of the byte tables, so luminance is
                                        // computed from 16-bit channel values.
                                        Array.Copy(BitConverter.GetBytes(DicomUtilities.ComputeLuminance(
                                            red[mmmx[iind]],
                                            green[mmmx[iind + secondPlane]],
                                            blue[mmmx[iind + thirdPlane]])),
                                            0, destination, jpos, 2);
                                        jpos += pixelStride;
                                    }
                                }
                                else
                                {
                                    int itojump16 = pixelStride / 2;
                                    jpos /= 2;
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int iind = jind + columnOffsets[i];
                                        destinationWords[jpos] = DicomUtilities.ComputeLuminance(red[mmmx[iind]],
                                            green[mmmx[iind + secondPlane]],
                                            blue[mmmx[iind + thirdPlane]]);
                                        jpos += itojump16;
                                    }
                                }
                            }
                            break;

                        case DrawType.RGB:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    // The first sample goes through the red byte table into the
                                    // first output byte. The BGR case below makes the same lookups
                                    // but writes them in reverse order.
                                    destination[jpos] = ddd_r[mmmx[iind]];
                                    destination[jpos + 1] = ddd_g[mmmx[iind + secondPlane]];
                                    destination[jpos + 2] = ddd_b[mmmx[iind + thirdPlane]];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.BGR:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    // Reverse of the RGB case: the third sample, through the blue
                                    // table, fills the first byte, and the first sample, through
                                    // the red table, fills the third.
                                    destination[jpos] = ddd_b[mmmx[iind + thirdPlane]];
                                    destination[jpos + 1] = ddd_g[mmmx[iind + secondPlane]];
                                    destination[jpos + 2] = ddd_r[mmmx[iind]];
                                    jpos += pixelStride;
                                }
                            }
                            break;
                    }
                    break;

                // 8-bit three-sample source: the first, second and third samples of a pixel are
                // read from source at the mapped index plus 0, secondPlane and thirdPlane. The
                // three tables fetched here use the same accessors as ddd_r, ddd_g and ddd_b.
                case DrawType.RGB:
                    byte[] ccc_r3 = state.GetRedBytes();
                    byte[] ccc_g3 = state.GetGreenBytesPreferred();
                    byte[] ccc_b3 = state.GetBlueBytesPreferred();
                    switch (outputType)
                    {
                        case DrawType.MONO8:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    // Unlike the 16-bit source, raw samples reach ComputeLuminance
                                    // here with no table applied, so the display tables do not
                                    // affect this output.
                                    destination[jpos] = DicomUtilities.ComputeLuminance(source[iind],
                                        source[iind + secondPlane], source[iind + thirdPlane]);
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.MONO16:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                if (destination != null)
                                {
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int iind = jind + columnOffsets[i];
                                        // The 16-bit grey result uses the red, green and blue word
                                        // tables, indexed by the byte samples.
                                        Array.Copy(BitConverter.GetBytes(
                                            DicomUtilities.ComputeLuminance(red[source[iind]],
                                                green[source[iind + secondPlane]],
                                                blue[source[iind + thirdPlane]])),
                                            0, destination, jpos, 2);
                                        jpos += pixelStride;
                                    }
                                }
                                else
                                {
                                    int itojump16 = pixelStride / 2;
                                    jpos /= 2;
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int iind = jind + columnOffsets[i];
                                        destinationWords[jpos] = DicomUtilities.ComputeLuminance(red[source[iind]],
                                            green[source[iind + secondPlane]], blue[source[iind + thirdPlane]]);
                                        jpos += itojump16;
                                    }
                                }
                            }
                            break;

                        case DrawType.RGB:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    destination[jpos] = ccc_r3[source[iind]];
                                    destination[jpos + 1] = ccc_g3[source[iind + secondPlane]];
                                    destination[jpos + 2] = ccc_b3[source[iind + thirdPlane]];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.BGR:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    // Same lookups as the RGB output above, with the first and
                                    // third output bytes swapped.
                                    destination[jpos] = ccc_b3[source[iind + thirdPlane]];
                                    destination[jpos + 1] = ccc_g3[source[iind + secondPlane]];
                                    destination[jpos + 2] = ccc_r3[source[iind]];
                                    jpos += pixelStride;
                                }
                            }
                            break;
                    }
                    break;

                case DrawType.BGR:
                    // Here ccc_b4 holds the red byte table and ccc_r4 the blue byte table. The
                    // loops below apply ccc_r4 to the first sample and ccc_b4 to the third, so the
                    // first sample of each pixel passes through the blue table and the third
                    // through the red table.
                    byte[] ccc_b4 = state.GetRedBytes();
                    byte[] ccc_g4 = state.GetGreenBytesPreferred();
                    byte[] ccc_r4 = state.GetBlueBytesPreferred();
                    switch (outputType)
                    {
                        case DrawType.BGR:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    // BGR to BGR keeps the sample order: output byte 0 comes from
                                    // the first sample through the blue table, and byte 2 from the
                                    // third sample through the red table.
                                    destination[jpos] = ccc_r4[source[iind]];
                                    destination[jpos + 1] = ccc_g4[source[iind + secondPlane]];
                                    destination[jpos + 2] = ccc_b4[source[iind + thirdPlane]];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.RGB:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    // BGR to RGB swaps the outer samples: output byte 0 is the
                                    // third sample through the red table, and byte 2 is the first
                                    // sample through the blue table.
                                    destination[jpos] = ccc_b4[source[iind + thirdPlane]];
                                    destination[jpos + 1] = ccc_g4[source[iind + secondPlane]];
                                    destination[jpos + 2] = ccc_r4[source[iind]];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.MONO8:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    // Samples are passed third, second, first. Its first argument
                                    // is then the sample that the BGR-to-RGB branch writes to byte
                                    // 0, matching the RGB-source MONO8 call. No table is applied.
                                    destination[jpos] = DicomUtilities.ComputeLuminance(source[iind + thirdPlane], source[iind + secondPlane],
                                        source[iind]);
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.MONO16:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                if (destination != null)
                                {
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int iind = jind + columnOffsets[i];
                                        // Same reversal with the word tables: the third sample
                                        // indexes red, the second green and the first blue.
                                        Array.Copy(BitConverter.GetBytes(DicomUtilities.ComputeLuminance(
                                            red[source[iind + thirdPlane]],
                                            green[source[iind + secondPlane]], blue[source[iind]])),
                                            0, destination, jpos, 2);
                                        jpos += pixelStride;
                                    }
                                }
                                else
                                {
                                    int itojump16 = pixelStride / 2;
                                    jpos /= 2;
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int iind = jind + columnOffsets[i];
                                        destinationWords[jpos] = DicomUtilities.ComputeLuminance(red[source[iind + thirdPlane]],
                                            green[source[iind + secondPlane]], blue[source[iind]]);
                                        jpos += itojump16;
                                    }
                                }
                            }
                            break;
                    }
                    break;

                // 8-bit palette source: the one byte per pixel is the index into every table used.
                case DrawType.PALETTE8:
                    switch (outputType)
                    {
                        // PALETTE8 and MONO8 outputs both store the ccc_r entry for the index, so
                        // the single-channel result is the green byte table's value.
                        case DrawType.PALETTE8:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    destination[jpos] = ccc_r[source[iind]];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.MONO8:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    destination[jpos] = ccc_r[source[iind]];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        // 16-bit output looks the same palette index up in lut16, the green word
                        // table.
                        case DrawType.MONO16:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                if (destination != null)
                                {
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int iind = jind + columnOffsets[i];
                                        Array.Copy(BitConverter.GetBytes(lut16[source[iind]]),
                                            0, destination, jpos, 2);
                                        jpos += pixelStride;
                                    }
                                }
                                else
                                {
                                    int itojump16 = pixelStride / 2;
                                    jpos /= 2;
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int iind = jind + columnOffsets[i];
                                        destinationWords[jpos] = lut16[source[iind]];
                                        jpos += itojump16;
                                    }
                                }
                            }
                            break;

                        case DrawType.BGR:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    // Colour from one index: the same source byte looks up the
                                    // blue, green and red byte tables, written in BGR order. The
                                    // RGB case that follows writes the same three values with the
                                    // first and last bytes swapped.
                                    destination[jpos] = ddd_b[source[iind]];
                                    destination[jpos + 1] = ddd_g[source[iind]];
                                    destination[jpos + 2] = ddd_r[source[iind]];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.RGB:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    destination[jpos] = ddd_r[source[iind]];
                                    destination[jpos + 1] = ddd_g[source[iind]];
                                    destination[jpos + 2] = ddd_b[source[iind]];
                                    jpos += pixelStride;
                                }
                            }
                            break;
                    }
                    break;

                // 16-bit palette source: the loops match the 8-bit palette branches, except that
                // the index comes from sourceWords, so each table needs an entry for every word
                // value that occurs.
                case DrawType.PALETTE16:
                    switch (outputType)
                    {
                        case DrawType.PALETTE8:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    destination[jpos] = ccc_r[mmmx[iind]];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.MONO8:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    destination[jpos] = ccc_r[mmmx[iind]];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.MONO16:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                if (destination != null)
                                {
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int iind = jind + columnOffsets[i];
                                        Array.Copy(BitConverter.GetBytes(lut16[mmmx[iind]]),
                                            0, destination, jpos, 2);
                                        jpos += pixelStride;
                                    }
                                }
                                else
                                {
                                    int itojump16 = pixelStride / 2;
                                    jpos /= 2;
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int iind = jind + columnOffsets[i];
                                        destinationWords[jpos] = lut16[mmmx[iind]];
                                        jpos += itojump16;
                                    }
                                }
                            }
                            break;

                        case DrawType.BGR:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    destination[jpos] = ddd_b[mmmx[iind]];
                                    destination[jpos + 1] = ddd_g[mmmx[iind]];
                                    destination[jpos + 2] = ddd_r[mmmx[iind]];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.RGB:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    destination[jpos] = ddd_r[mmmx[iind]];
                                    destination[jpos + 1] = ddd_g[mmmx[iind]];
                                    destination[jpos + 2] = ddd_b[mmmx[iind]];
                                    jpos += pixelStride;
                                }
                            }
                            break;
                    }
                    break;

                // YBR and YBR_ICT share all output loops. Single-channel outputs use only the
                // first sample. The three-byte outputs combine all three samples with integer
                // arithmetic and no tables.
                case DrawType.YBR:
                case DrawType.YBR_ICT:
                    switch (outputType)
                    {
                        case DrawType.MONO8:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    // Only the first sample is read, through ccc_r; the second and
                                    // third samples are not used by this output.
                                    destination[jpos] = ccc_r[source[iind]];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.PALETTE8:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    destination[jpos] = ccc_r[source[iind]];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.MONO16:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                if (destination != null)
                                {
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int iind = jind + columnOffsets[i];
                                        Array.Copy(BitConverter.GetBytes(lut16[source[iind]]),
                                            0, destination, jpos, 2);
                                        jpos += pixelStride;
                                    }
                                }
                                else
                                {
                                    int itojump16 = pixelStride / 2;
                                    jpos /= 2;
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int iind = jind + columnOffsets[i];
                                        destinationWords[jpos] = lut16[source[iind]];
                                        jpos += itojump16;
                                    }
                                }
                            }
                            break;

                        case DrawType.BGR:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    // The second and third samples are centred on zero by
                                    // subtracting 128, giving the range -128 to 127. red_value
                                    // holds the second sample and blue_value the third.
                                    int red_value = source[iind + secondPlane] - 128;
                                    int blue_value = source[iind + thirdPlane] - 128;
                                    int ccc_y = source[iind];
                                    // Factors are in thousandths, and multiplication comes before
                                    // division to keep precision; each result passes through
                                    // DicomUtilities.ClampToByte. Example: samples 100, 160, 128
                                    // give red_value 32 and blue_value 0. Byte 0 = 100 + 56704 /
                                    // 1000 = 156, byte 1 = 100 - 11008 / 1000 = 89, and byte 2 =
                                    // 100. Integer division truncates toward zero, so red_value
                                    // -32 adds -56, not -57.
                                    destination[jpos] = DicomUtilities.ClampToByte(ccc_y + 1772 * red_value / 1000);
                                    destination[jpos + 1] = DicomUtilities.ClampToByte(ccc_y - 344 * red_value / 1000 - 714 * blue_value / 1000);
                                    destination[jpos + 2] = DicomUtilities.ClampToByte(ccc_y + blue_value * 1402 / 1000);
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.RGB:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    int red_value = source[iind + secondPlane] - 128;
                                    int blue_value = source[iind + thirdPlane] - 128;
                                    int ccc_y = source[iind];
                                    // RGB output moves the outer terms: byte 0 gets the 1402 term
                                    // from the third sample and byte 2 the 1772 term from the
                                    // second, the reverse of the BGR loop. The middle byte is
                                    // computed the same way. With the same example, byte 0 is 100
                                    // and byte 2 is 156.
                                    destination[jpos] = DicomUtilities.ClampToByte(ccc_y + blue_value * 1402 / 1000);
                                    destination[jpos + 1] = DicomUtilities.ClampToByte(ccc_y - 344 * red_value / 1000 - 714 * blue_value / 1000);
                                    destination[jpos + 2] = DicomUtilities.ClampToByte(ccc_y + 1772 * red_value / 1000);
                                    jpos += pixelStride;
                                }
                            }
                            break;
                    }
                    break;

                // YBR_RCT source: single-channel outputs again use only the first sample through
                // the tables. Colour outputs use an integer transform of additions and one
                // division by 4.
                case DrawType.YBR_RCT:
                    switch (outputType)
                    {
                        case DrawType.MONO8:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    destination[jpos] = ccc_r[source[iind]];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.PALETTE8:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    destination[jpos] = ccc_r[source[iind]];
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.MONO16:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                if (destination != null)
                                {
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int iind = jind + columnOffsets[i];
                                        Array.Copy(BitConverter.GetBytes(lut16[source[iind]]),
                                            0, destination, jpos, 2);
                                        jpos += pixelStride;
                                    }
                                }
                                else
                                {
                                    int itojump16 = pixelStride / 2;
                                    jpos /= 2;
                                    for (int i = startColumn; i < endColumn; i++)
                                    {
                                        int iind = jind + columnOffsets[i];
                                        destinationWords[jpos] = lut16[source[iind]];
                                        jpos += itojump16;
                                    }
                                }
                            }
                            break;

                        case DrawType.BGR:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    int red_value = source[iind + secondPlane] - 128;
                                    int blue_value = source[iind + thirdPlane] - 128;
                                    int ccc_y = source[iind];
                                    // The middle byte is computed first because the other two are
                                    // derived from it. Example: samples 100, 140, 120 give
                                    // red_value 12 and blue_value -8; (12 - 8) / 4 = 1, so byte 1
                                    // is 99. Division truncates toward zero, so a sum of -3 gives
                                    // 0 rather than -1.
                                    destination[jpos + 1] = DicomUtilities.ClampToByte(ccc_y - (red_value + blue_value) / 4);
                                    // Reads the middle byte back from destination after it was
                                    // clamped, so if it was clamped, the outer bytes are built
                                    // from the clamped value. Example continued: byte 0 = 12 + 99
                                    // = 111 and byte 2 = -8 + 99 = 91.
                                    destination[jpos] = DicomUtilities.ClampToByte(red_value + destination[jpos + 1]);
                                    destination[jpos + 2] = DicomUtilities.ClampToByte(blue_value + destination[jpos + 1]);
                                    jpos += pixelStride;
                                }
                            }
                            break;

                        case DrawType.RGB:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    int red_value = source[iind + secondPlane] - 128;
                                    int blue_value = source[iind + thirdPlane] - 128;
                                    int ccc_y = source[iind];
                                    // RGB output computes the middle byte first in the same way,
                                    // but places the second-sample result in byte 2 and the
                                    // third-sample result in byte 0. The example gives byte 2 =
                                    // 111 and byte 0 = 91.
                                    destination[jpos + 1] = DicomUtilities.ClampToByte(ccc_y - (red_value + blue_value) / 4);
                                    destination[jpos + 2] = DicomUtilities.ClampToByte(red_value + destination[jpos + 1]);
                                    destination[jpos] = DicomUtilities.ClampToByte(blue_value + destination[jpos + 1]);
                                    jpos += pixelStride;
                                }
                            }
                            break;
                    }
                    break;

                // UNCHANGED copies samples with no table or conversion, and only to UNCHANGED
                // output.
                case DrawType.UNCHANGED:
                    switch (outputType)
                    {
                        case DrawType.UNCHANGED:
                            for (int jj = startRow; jj < endRow; jj++)
                            {
                                int jpos = offset + rowStride * jj;
                                int jind = rowOffsets[jj];
                                for (int i = startColumn; i < endColumn; i++)
                                {
                                    int iind = jind + columnOffsets[i];
                                    for (int j = 0; j < sampleCount; j++)
                                    {
                                        // Copies sampleCount bytes per pixel. secondPlane here is
                                        // the distance between the samples of one pixel in source,
                                        // while destination samples are always adjacent. Example:
                                        // sampleCount 3 and secondPlane 1 copy three consecutive
                                        // source bytes; with secondPlane equal to a plane length,
                                        // one byte is taken from each plane. pixelStride needs to
                                        // be at least sampleCount, or each pixel overwrites part
                                        // of the one before.
                                        destination[jpos + j] = source[iind + secondPlane * j];
                                    }
                                    jpos += pixelStride;
                                }
                            }
                            break;
                    }
                    break;
            }
            // The method returns nothing, so an unhandled pair of formats is not reported to the
            // caller.
            return;
        }
    }
}
