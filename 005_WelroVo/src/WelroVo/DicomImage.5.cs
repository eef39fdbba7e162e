/*
 * Builds display lookup data for a DICOM image: default window center and width, palette color
 * tables (plain, large or segmented), and histogram and min/max values taken from the pixel data.
 * It can also attach encapsulated multi-frame pixel data supplied frame by frame through a
 * callback. Segmented palette tables are expanded by ReadLutEntries and the recursive
 * InterpolateSegments, and LoadPaletteLuts scales and pads them to a full table.
 * ApplyDefaultWindow and TryGetWindow share the levelChecked and levelOverridden flags. Once
 * ApplyDefaultWindow has set both flags, TryGetWindow skips its download check and returns the
 * stored Width and Level directly.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Drawing.Imaging;
using WelroVo.Enums;
using WelroVo.DicomCodecs;
using WelroVo.Internal;

namespace WelroVo
{
    /// <summary>
    /// Represents DICOM image object
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        #region publics
        /// <summary>
        /// Sets pixel data from a collection of streams passed to the method as Func delegate. 
        /// This method allows for storing encapsulated multi-frame images. The callback function re.
        /// </summary>
        /// <param name="TransferSyntax">Required UID of encapsulated image format.</param>
        /// <param name="FrameCount">Total number of frames in the encapsulated multi-frame image.</param>
        /// <param name="GetData">An instance of the Func delegate that must receive integer parameter representing the required frame number and must return the requested frame data in a Stream.</param>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        public void SetPixelDataAndImport(string TransferSyntax, int FrameCount, Func<int, Stream> GetData)
        {
            // NumberOfFrames is stored before the pixel data is attached and imported. For
            // example, FrameCount 3 means the callback is expected to serve frames 1 to 3.
            DataSet.Add(Keyword.NumberOfFrames, FrameCount);
            this.SetPixelData(TransferSyntax, GetData);
            var Importer = CodecGlobal.CreateImporter(TransferSyntax, true);
            // This must come after SetPixelData, because the frame source it reads back through
            // DataSet.Pixels is the one that call just added. Only frame 1 is opened here.
            var Output = (DataSet.Pixels as FrameStreamSource).OpenFrameStream(1, DataSet);
            var Arguments = new ImportArguments(this.DataSet, Output, null, TransferSyntax);
            // The importer runs with ImportPixelData off. Its reported LossyType, together with
            // the length of the frame-1 stream, is then passed to SetLossyType.
            Arguments.ImportPixelData = false;
            Importer.Import(Arguments);
            this.SetLossyType(Arguments.LossyType, Output.Length);
        }

        /// <summary>
        /// Sets pixel data from a collection of streams passed to the method as Func delegate. 
        /// This method allows for storing encapsulated multi-frame images. The callback function re.
        /// </summary>
        /// <param name="TransferSyntax">Required UID of encapsulated image format.</param>
        /// <param name="GetData">An instance of the Func delegate that must receive integer parameter representing the required frame number and must return the requested frame data in a Stream.</param>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        public void SetPixelData(string TransferSyntax, Func<int, Stream> GetData)
        {
            FrameStreamSource source;
            DicomAttribute attribute;
            // The transfer syntax and the callback are wrapped together in one FrameStreamSource,
            // which the data set holds as a new attribute.
            source = new FrameStreamSource(TransferSyntax, GetData);
            attribute = new DicomAttribute(this.DataSet, source);
            this.DataSet.Add(attribute);
        }

        /// <summary>
        /// Sets the default window level and width of the image.
        /// </summary>
        public void SetDefaultWindows()
        {
            this.ApplyDefaultWindow(false);
        }
        #endregion

        #region internals
        private ushort[] ReadLutEntries(Keyword descriptorKeyword, Keyword dataKeyword)
        {
            // The first descriptor word is the entry count, where 0 stands for 65536. The
            // segmented data is measured in 16-bit words, so its byte length is halved.
            ushort[] descriptor = BufferAllocator.e(DataSet.GetAttribute(descriptorKeyword).ByteArrayData);
            DicomAttribute data = DataSet.GetAttribute(dataKeyword);
            ushort[] segments = BufferAllocator.e(data.ByteArrayData);
            int segmentLength = (int)data.ByteLength / 2;
            int entries = descriptor[0];
            if (entries == 0) entries = 65536;
            ushort[] lut = BufferAllocator.e((long)entries);
            int position = 0;
            // Expansion starts at word 0 of the data and at table position 0. Up to 65535
            // top-level segments may be read.
            this.InterpolateSegments(ref lut, ref position, entries, segments, 0, segmentLength, 65535);
            return lut;
        }

        private void InterpolateSegments(ref ushort[] lut, ref int position, int count, ushort[] segments, int offset, int segmentLength, int maxSegments)
        {
            this.InterpolateSegments(ref lut, ref position, count, segments, offset, segmentLength, maxSegments, false);
        }

        /// <summary>
        /// Expands segmented LUT data into lut, starting at position, which is passed by ref so a
        /// nested call continues filling where its caller stopped. Each segment is an opcode word,
        /// a length word and operands. Count and segmentLength are first clamped to the actual
        /// array sizes.
        /// </summary>
        private void InterpolateSegments(ref ushort[] lut, ref int position, int count, ushort[] segments, int offset, int segmentLength, int maxSegments, bool indirect)
        {
            count = Math.Min(count, lut.Length);
            segmentLength = Math.Min(segmentLength, segments.Length);
            int segment = 0;
            // The loop needs two readable words (opcode and length) and stops at maxSegments. An
            // unknown opcode consumes only those two words and still counts as a segment.
            while (position < count && offset >= 0 && offset + 1 < segmentLength && segment < maxSegments)
            {
                int opcode = segments[offset++];
                int length = segments[offset++];
                switch (opcode)
                {
                    // Opcode 0 is a discrete segment: the next length words are copied as table
                    // values.
                    case 0:
                        for (int x = 0; x < length && position < count && offset < segmentLength; x++)
                        {
                            lut[position++] = segments[offset++];
                        }
                        break;
                    case 1:
                        // Opcode 1 is a linear segment, which ramps from the last value already
                        // written, so it cannot begin at position 0 or without an end operand.
                        if (offset >= segmentLength || position == 0)
                            return;
                        int end = segments[offset++];
                        int start = lut[position - 1];
                        for (int step = 1; step <= length && position < count; step++)
                        {
                            // The ramp uses integer steps. For example, a previous value of 100,
                            // an end of 200 and length 4 produce 125, 150, 175 and 200, so the
                            // final step always lands on end.
                            lut[position++] = (ushort)(start + (end - start) * step / length);
                        }
                        break;
                    case 2:
                        // an indirect segment may only refer to discrete and linear segments
                        if (indirect || offset + 1 >= segmentLength)
                            return;
                        // Opcode 2 is an indirect segment. The target is a 32-bit byte offset, low
                        // word first then high word, and halving it gives a word index into
                        // segments.
                        int target = segments[offset++];
                        target += segments[offset++] << 16;
                        target /= 2;
                        // A high word of 0x8000 or more makes the shifted sum negative, and such a
                        // target is rejected.
                        if (target < 0)
                            return;
                        // The nested call replays length segments from target with indirect set,
                        // so a second indirect segment inside it ends the expansion.
                        this.InterpolateSegments(ref lut, ref position, count, segments, target, segmentLength, length, true);
                        break;
                }
                segment++;
            }
        }

        internal bool TryGetWindow(out float windowLevel, out float windowWidth, bool wait)
        {
            DownloadMonitor monitor;
            PixelRequest request;
            // The download check is skipped once ApplyDefaultWindow has marked the window both
            // checked and overridden.
            if (DataSet != null && !(this.levelChecked && this.levelOverridden))
            {
                monitor = DataSet.GetDecompressor(DataSet.OriginalTS, Frame, false) as DownloadMonitor;
                request = DataSet.CreateFitRequest(wait ? RequestType.Synchronous : RequestType.Asynchronous);
                // When a download monitor exists and jb rejects the fit request, a frame load
                // request is queued. An asynchronous caller then gets false with both outputs set
                // to 0.
                if (monitor != null && !monitor.jb(request))
                {
                    JpipWorkers.Enqueue(new FrameLoadRequest(this, request, 6000, true, true));
                    if (!wait)
                    {
                        windowWidth = 0f;
                        windowLevel = 0f;
                        return false;
                    }
                    // A synchronous caller blocks until the queued request signals its event, and
                    // then reads the window values below.
                    request.Event.WaitOne();
                }
            }
            windowWidth = this.Width;
            windowLevel = this.Level;
            // A zero width is replaced by 1, so callers always receive a nonzero width when the
            // method returns true.
            if (windowWidth == 0f)
                windowWidth = 1.0f;
            return true;
        }

        internal void ApplyDefaultWindow(bool preserveCurrent)
        {
            float width = 0f, center = 0f;
            bool found = false;
            // One-bit images get center 0.5 and width 1, which spans the two pixel values 0 and 1.
            if (DataSet.BitsAllocated == 1)
            {
                width = 1.0f;
                center = 0.5f;
            }
            else
            {
                VOILUTFunction = DataSet.VoiLUTFunction;
                DicomAttribute centerAttribute = DataSet.FindAttribute(Keyword.FrameVOILUTSequence, Keyword.WindowCenter, 1);
                DicomAttribute widthAttribute = DataSet.FindAttribute(Keyword.FrameVOILUTSequence, Keyword.WindowWidth, 1);
                // Both attributes must exist and hold values. If either value fails to convert,
                // found stays false and the fallbacks below apply.
                if (centerAttribute != null & widthAttribute != null && centerAttribute.ExistsWithValue && widthAttribute.ExistsWithValue)
                {
                    try
                    {
                        center = BufferAllocator.h(centerAttribute.GetValueAt(1));
                        width = BufferAllocator.h(widthAttribute.GetValueAt(1));
                        found = true;
                    }
                    catch { }
                }

                if (this.HasPixelData())
                {
                    // Without a usable width, the window is derived from the pixel range. The
                    // HistogramTail registry word is read in thousandths, so 5 becomes 0.005. For
                    // example, min 5 and max 105 give center 55 and width 100.
                    if (width == 0f)
                    {
                        float min, max;
                        DataSet.ComputeMinAndMax(out min, out max, (float)DicomGlobal.GetRegWord("HistogramTail", 0) / 1000f, (this.modalityLut > 0), true, DataSet.CreateFitRequest(RequestType.Synchronous));
                        DataSet.GetAttribute(Keyword.RescaleSlope);
                        center = (min + max) / 2f;
                        width = Math.Abs(max - min);
                        if (width == 0f)
                            width = 1.0f;
                    }
                }
                else if (!found && DataSet.EffectivePhotometricInterpretation == "PALETTE COLOR")
                {
                    center = 256 / 2;
                    width = 256;
                }
                else if (!found)
                {
                    // The shift binds as 1 << (BitsStored - 1). For BitsStored 12 this gives
                    // center 2048 and width 4095, and signed pixels (PixelRepresentation 1) are
                    // centered at 0 instead.
                    center = 1 << DataSet.BitsStored - 1;
                    width = (1 << DataSet.BitsStored) - 1;
                    if (DataSet[Keyword.PixelRepresentation].FirstUInt16() == 1)
                        center = 0.0f;
                }

                DicomAttribute viewingMode = DataSet.GetAttribute(Keyword.RecommendedViewingMode);
                // A "SUB" recommended viewing mode centers the window at 0, unless an explicit
                // window was found.
                if (!found && viewingMode.ExistsWithValue && viewingMode.String == "SUB")
                    center = 0.0f;
            }

            // With preserveCurrent set, an existing width is kept once the window has been
            // checked, and an existing level is kept once it has been overridden.
            if (!preserveCurrent || !this.levelChecked)
                this.savedWidth = width;
            if (!preserveCurrent || !this.levelOverridden)
                this.level = center;
            // Both flags are set on every call, which lets TryGetWindow return without a download
            // check afterwards.
            this.levelOverridden = true;
            this.levelChecked = true;
            if (!preserveCurrent)
                this.c();
        }

        internal void ExtractHighByteLuts(out byte[] red, out byte[] green, out byte[] blue)
        {
            int size;
            ushort[] redWords, greenWords, blueWords;
            this.LoadPaletteLuts(out redWords, out greenWords, out blueWords);
            // The table size follows the same BitsAllocated rule as LoadPaletteLuts, so every
            // index read below exists in the 16-bit tables.
            if (DataSet.BitsAllocated > 9) size = 65536;
            else size = 256;
            red = BufferAllocator.g((long)size);
            green = BufferAllocator.g((long)size);
            blue = BufferAllocator.g((long)size);
            for (int i = 0; i < size; i++)
            {
                // Only the high byte of each 16-bit entry is kept, so 0xABCD becomes 0xAB.
                red[i] = (byte)(redWords[i] >> 8);
                green[i] = (byte)(greenWords[i] >> 8);
                blue[i] = (byte)(blueWords[i] >> 8);
            }
        }

        /// <summary>
        /// Produces full-size 16-bit red, green and blue tables of 256 or 65536 entries. Values
        /// below the first mapped index repeat the first table entry, and values past the last
        /// mapped entry repeat the last one. Error 475 is thrown when no palette data exists in any
        /// of the three forms.
        /// </summary>
        internal void LoadPaletteLuts(out ushort[] red, out ushort[] green, out ushort[] blue)
        {
            ushort[] redData, greenData, blueData;
            int size, firstMapped, endMapped, min, max;
            DicomAttribute descriptor = DataSet.GetAttribute(Keyword.RedPaletteColorLookupTableDescriptor);
            int shift = 0;
            if (DataSet.BitsAllocated > 9) size = 65536;
            else size = 256;
            firstMapped = 0;
            endMapped = size;
            if (descriptor.ExistsWithValue)
            {
                ushort[] values = BufferAllocator.e(descriptor.ByteArrayData);
                int bits = values[2];
                int entries = values[0];
                if (entries == 0) entries = 65536;
                // If the data holds at least two bytes per entry, it is read as 16-bit regardless
                // of the descriptor's bit count. This means the byte-per-entry path below is taken
                // only for an 8-bit descriptor with shorter data.
                if (DataSet.GetAttribute(Keyword.RedPaletteColorLookupTableData).ExistsWithValue
                    && DataSet.GetAttribute(Keyword.RedPaletteColorLookupTableData).ByteArrayData.Length >= 2 * entries)
                    bits = 16;
                shift = 16 - bits;
                firstMapped = values[1];
                endMapped = firstMapped + entries;
            }

            if (DataSet.GetAttribute(Keyword.RedPaletteColorLookupTableData).ExistsWithValue)
            {
                // The 8-bit case copies one byte per entry for exactly 256 entries.
                if (shift == 8)
                {
                    byte[] redBytes = DataSet.GetAttribute(Keyword.RedPaletteColorLookupTableData).ByteArrayData;
                    byte[] greenBytes = DataSet.GetAttribute(Keyword.GreenPaletteColorLookupTableData).ByteArrayData;
                    byte[] blueBytes = DataSet.GetAttribute(Keyword.BluePaletteColorLookupTableData).ByteArrayData;
                    redData = BufferAllocator.e(256L);
                    greenData = BufferAllocator.e(256L);
                    blueData = BufferAllocator.e(256L);
                    for (int i = 0; i < 256; i++)
                    {
                        redData[i] = redBytes[i];
                        greenData[i] = greenBytes[i];
                        blueData[i] = blueBytes[i];
                    }
                }
                else
                {
                    redData = BufferAllocator.e(DataSet.GetAttribute(Keyword.RedPaletteColorLookupTableData).ByteArrayData);
                    greenData = BufferAllocator.e(DataSet.GetAttribute(Keyword.GreenPaletteColorLookupTableData).ByteArrayData);
                    blueData = BufferAllocator.e(DataSet.GetAttribute(Keyword.BluePaletteColorLookupTableData).ByteArrayData);
                }
            }
            else if (DataSet.GetAttribute(Keyword.LargeRedPaletteColorLookupTableData).ExistsWithValue)
            {
                redData = BufferAllocator.e(DataSet.GetAttribute(Keyword.LargeRedPaletteColorLookupTableData).ByteArrayData);
                greenData = BufferAllocator.e(DataSet.GetAttribute(Keyword.LargeGreenPaletteColorLookupTableData).ByteArrayData);
                blueData = BufferAllocator.e(DataSet.GetAttribute(Keyword.LargeBluePaletteColorLookupTableData).ByteArrayData);
            }
            else if (DataSet.GetAttribute(Keyword.SegmentedRedPaletteColorLookupTableData).ExistsWithValue)
            {
                redData = this.ReadLutEntries(Keyword.RedPaletteColorLookupTableDescriptor, Keyword.SegmentedRedPaletteColorLookupTableData);
                greenData = this.ReadLutEntries(Keyword.GreenPaletteColorLookupTableDescriptor, Keyword.SegmentedGreenPaletteColorLookupTableData);
                blueData = this.ReadLutEntries(Keyword.BluePaletteColorLookupTableDescriptor, Keyword.SegmentedBluePaletteColorLookupTableData);
            }
            else
            {
                throw new DicomException((DicomErrorSource)null, 475);
            }

            // The mapped range is clamped to the table size. For example, a first mapped value of
            // 100 with 256 entries in a 256-entry table ends at 256.
            if (endMapped > size)
                endMapped = size;

            red = BufferAllocator.e((long)size);
            green = BufferAllocator.e((long)size);
            blue = BufferAllocator.e((long)size);
            BufferAllocator.a(redData, out min, out max, false, 0, 65535, false);
            shift = 16;
            // The shift binds as 1 << (16 - shift) and shrinks until that value reaches max. For
            // example, a max of 255 stops at shift 8 and a max of 4095 stops at shift 4, so
            // smaller-range data is scaled up toward 16 bits.
            while (1 << 16 - shift < max)
                shift--;

            // Inputs below the first mapped value take the first table entry.
            for (int i = 0; i < firstMapped; i++)
            {
                red[i] = (ushort)(redData[0] << shift);
                green[i] = (ushort)(greenData[0] << shift);
                blue[i] = (ushort)(blueData[0] << shift);
            }
            for (int i = firstMapped; i < endMapped; i++)
            {
                red[i] = (ushort)(redData[i - firstMapped] << shift);
                green[i] = (ushort)(greenData[i - firstMapped] << shift);
                blue[i] = (ushort)(blueData[i - firstMapped] << shift);
            }
            // Inputs past the mapped range take the last table entry, at index endMapped -
            // firstMapped - 1.
            for (int i = endMapped; i < size; i++)
            {
                red[i] = (ushort)(redData[endMapped - firstMapped - 1] << shift);
                green[i] = (ushort)(greenData[endMapped - firstMapped - 1] << shift);
                blue[i] = (ushort)(blueData[endMapped - firstMapped - 1] << shift);
            }
        }

        internal int[] ComputeHistogram(int minValue, int maxValue, int binSize, PixelRequest request)
        {
            // The caller supplies the pixel request, which lets it choose synchronous or
            // asynchronous loading.
            return DataSet.MapFrames(minValue, maxValue, binSize, this.DataSet, request);
        }
        #endregion

        /// <summary>
        /// Calculates histogram of pixel data values. 
        /// The histogram will contain initial bins up to MinValue stored in first bin, than consecutive bin sizes until MaxValue and then count of values above MaxValue.
        /// </summary>
        /// <param name="MinValue">The starting of logn tail</param>
        /// <param name="MaxValue">The start of the trailer bin</param>
        /// <param name="BinSize">The size of logn tail bins</param>
        /// <returns>Histogram array</returns>
        public int[] Histogram(int MinValue, int MaxValue, int BinSize)
        {
            // The request covers PixelRequest.UnitArea at the current Zoom and loads
            // synchronously.
            PixelRequest request = new PixelRequest(PixelRequest.UnitArea, Zoom, RequestType.Synchronous, 1, 1);
            return DataSet.FindSegment(MinValue, MaxValue, BinSize, this.DataSet, request);
        }

        /// <summary>
        /// Gets minimum and maximum values found in the image.
        /// </summary>
        /// <param name="Min">Minimum value found in the image.</param>
        /// <param name="Max">Maximum value found in the image.</param>
        /// <param name="Centile">Selects the percentage of pixel values to discard from 0 and 100 values. The parameter may assume values only between 0 and 100.</param>
        /// <param name="Scale">If true then executes Scale() method on the image to dd the current window settings.</param>
        public void GetMinAndMax(out float Min, out float Max, float Centile, bool Scale)
        {
            // The call is delegated to the data set with the same centile and scale arguments.
            this.DataSet.GetMinAndMax(out Min, out Max, Centile, Scale);
        }
    }
}
