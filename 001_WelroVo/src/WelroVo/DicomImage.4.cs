/*
 * Part of the DicomImage class that attaches pixel data sources, decodes palette and segmented
 * lookup tables, and sets up window level and width. SetCompressedPixelFile and SetPixelData add a
 * pixel data attribute to DataSet, and the Pixels property reads or replaces that attribute.
 * LoadPaletteData picks one of the normal, large or segmented palette attributes; the segmented
 * form goes through ReadLookupTable and the recursive DecodeRleSegment, and SplitPaletteBytes
 * narrows the result to bytes. ApplyWindowDefaults stores the window in level and panY and sets
 * isMirrored and isInverted, and TryGetWindow checks those two flags before it waits on a JPIP
 * frame.
 */
using WelroVo.Internal;
using WelroVo.Enums;
using System;

namespace WelroVo
{
/// <summary>This class describes DICOM images</summary>
	public partial class DicomImage : IDisposable
    {
        /// <summary>Links the dicom image to a compressed pixel data file</summary>
        /// <param name="FileName">The name of the file</param>
        /// <param name="Offset">The offset in bytes from the start of the file where the compressed pixel data starts</param>
        /// <param name="TransferSyntax">The transfer syntax that tells WelroVo how to read the data</param>
        public void SetCompressedPixelFile(string FileName, long Offset, string TransferSyntax)
        {
            // The file and offset are registered on the frame source, and the data set's transfer
            // syntax is set to match, so the new attribute is read in the same syntax it was
            // created with.
            EncapsulatedFrames3 PD = new EncapsulatedFrames3(TransferSyntax);
            PD.AddFile(FileName, Offset);
            DataSet.SetTransferSyntax(TransferSyntax);
            DataSet.Add(new DicomAttribute(this, PD));
        }
        /// <summary>Request raw pixel data in the specified transfer syntax</summary>
        [ System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void SetPixelData(string TransferSyntax, Func<int, byte[]> GetData)
        {
            // Unlike SetCompressedPixelFile, this does not change the data set's transfer syntax;
            // the callback is only stored in the frame source together with the syntax string.
            FramePixelData PD = new FramePixelData (TransferSyntax, GetData);
            DicomAttribute DA = new DicomAttribute(this, PD);
            DataSet.Add(DA);
        }
        ushort[] ReadLookupTable(Keyword Desc, Keyword Data)
        {
            // The first descriptor word is the entry count, where 0 means 65536, and the data
            // length in words is the byte length divided by 2.
            ushort[] sz = DicomUtilities.ToUShortArray(DataSet.LookupAttribute(Desc).RawData2);
            var vr = DataSet.LookupAttribute(Data);
            var LUT = DicomUtilities.ToUShortArray(vr.RawData2);
            int len = (int)vr.ValueLength / 2;
            int icount = sz[0];
            if (icount == 0)
                icount = 65536;
            var MapVals = DicomUtilities.AllocateUShorts((long)icount);
            int ToPtr = 0;
            // Decoding starts at word 0 of the segmented data, with a segment cap of 0xffff, so
            // the real limits are the output size and the data length.
            DecodeRleSegment(ref MapVals, ref ToPtr, icount, LUT, 0, len, 0xffff);
            return MapVals;
        }
        void DecodeRleSegment (ref ushort[] To, ref int ToPtr, int ToEnd, ushort[] From, int FromPtr, int FromEnd, int Max)
        {
            DecodeRleSegment(ref To, ref ToPtr, ToEnd, From, FromPtr, FromEnd, Max, false);
        }
        private void DecodeRleSegment(ref ushort[] To, ref int ToPtr, int ToEnd, ushort[] From, int FromPtr, int FromEnd, int Max, bool indirect)
        {
            // Both ends are clamped to the array lengths, so a descriptor count larger than the
            // data cannot index past either array.
            ToEnd = Math.Min(ToEnd, To.Length);
            FromEnd = Math.Min(FromEnd, From.Length);
            for (int segment = 0; ToPtr < ToEnd && FromPtr >= 0 && FromPtr < FromEnd && segment < Max; segment++)
            {
                if (FromEnd - FromPtr < 2)
                    return;
                // Each segment starts with an opcode word and a length word; an unknown opcode
                // consumes only these two words, and the loop moves on to the next segment.
                int opcode = From[FromPtr++];
                int length = From[FromPtr++];
                switch (opcode)
                {
                    case 0:
                        //  Discrete segment
                        for (int i = 0; i < length && ToPtr < ToEnd && FromPtr < FromEnd; i++)
                            To[ToPtr++] = From[FromPtr++];
                        break;
                    // For example, with a previous output of 10, a target of 20 and a length of 5,
                    // the output is 12, 14, 16, 18, 20, using integer division.
                    case 1:
                        //  Linear segment, interpolated from the previous entry
                        {
                            // A linear segment must have a previous output value to start from, so
                            // it cannot be the first segment.
                            if (FromPtr >= FromEnd || ToPtr <= 0)
                                return;
                            int id2 = From[FromPtr++];
                            int id1 = To[ToPtr - 1];
                            for (int i = 1; i <= length && ToPtr < ToEnd; i++)
                                To[ToPtr++] = (ushort)(id1 + (id2 - id1) * i / length);
                        }
                        break;
                    case 2:
                        //  Indirect segment, byte offset split over two words
                        {
                            if (FromEnd - FromPtr < 2)
                                return;
                            // The two words form a byte offset, low word first; halving it turns
                            // it into an index into the word array.
                            long offset = From[FromPtr++];
                            offset += (long)From[FromPtr++] << 16;
                            offset = offset / 2;
                            // Nested indirect segments are not followed, so recursion is never
                            // more than one level deep. Because ToPtr is passed by ref, the copied
                            // segments advance the caller's output position, while the caller's
                            // FromPtr continues after the offset words.
                            if (indirect || offset >= FromEnd)
                                break;
                            DecodeRleSegment (ref To, ref ToPtr, ToEnd, From, (int)offset, FromEnd, length, true);
                        }
                        break;
                }
            }
        }
        internal bool TryGetWindow(out float level, out float width, bool wait)
        {
            // ApplyWindowDefaults sets both flags, so after defaults are applied this skips the
            // JPIP availability check.
            if (DataSet != null && !(isInverted && isMirrored))
            {
                var codec = DataSet.GetDecompressor(DataSet.OriginalTS, Frame, true) as JpipCodec;
                PixelRequest request = DataSet.CreatePixelRequest(wait ? RequestType.Synchronous : RequestType.Asynchronous);
                if (codec != null && !codec.IsFrameAvailable(request))
                {
                    // If the frame is not yet available, a decode request is queued; an
                    // asynchronous caller gets zeros and false, and a synchronous one blocks on
                    // the request's event.
                    DecodeHost.Enqueue(new ExplicitRequestTask(this, request, 6000, true, true));
                    if (!wait)
                    {
                        level = width = 0;
                        return false;
                    }
                    request.Event.WaitOne();
                }
            }

            width = Width;
            level = Level;

            // A zero width is changed to 1, and Invert is shown as a negative width.
            if (width == 0)
                width = 1;

            if (Invert)
                width = -width;

            return true;
        }
        public void SetDefaultWindows()
        {
            ApplyWindowDefaults(false);
        }
        internal void ApplyWindowDefaults(bool preservefp)
        {
            DicomAttribute a, b;
            bool fp;

            VOILUTFunction = DataSet.VoiLUTFunction;
            // Only the first WindowCenter and WindowWidth values of the per-frame VOI LUT sequence
            // are used; the width is stored in panY.
            a = DataSet.FindAttribute(Keyword.FrameVOILUTSequence, Keyword.WindowCenter, 1);
            b = DataSet.FindAttribute(Keyword.FrameVOILUTSequence, Keyword.WindowWidth, 1);
            level = 0;
            panY = 0;
            fp = false;

            if (a != null && b != null && a.ExistsWithValue && b.ExistsWithValue)
            {
                // A parse failure is swallowed and leaves fp false, so the fallbacks below still
                // run. Either value may already have been overwritten by then.
                try
                {
                    level = DicomUtilities.ParseFloat(a.GetValueAt(1));
                    panY = DicomUtilities.ParseFloat(b.GetValueAt(1));
                    fp = true;
                }
                catch
                {
                }
            }

            if (HasValidData())
            {
                if (panY == 0)
                {
                    float wl, ww;
                    // The histogram tail is a registry value in thousandths, so 5 gives 0.005. For
                    // example, a minimum of 100 and a maximum of 300 give a level of 200 and a
                    // width of 200, and a width of 0 becomes 1.
                    DataSet.ComputeMinAndMax(out wl, out ww, DicomGlobal.GetRegWord("HistogramTail", 0) / 1000f, modalityLut > 0, true, DataSet.CreatePixelRequest(RequestType.Synchronous));
                    level = (wl + ww) / 2;
                    panY = Math.Abs(ww - wl);
                    if (panY == 0)
                        panY = 1;
                }
            }
            else if (!fp && DataSet.EffectivePhotometricInterpretation == "PALETTE COLOR")
            {
                level = 128;
                panY = 256;
            }
            else if (!fp)
            {
                // With 12 bits stored this gives level 2048 and width 4095; for signed pixels
                // (PixelRepresentation 1) the level becomes 0.
                level = 1 << (DataSet.BitsStored - 1);
                panY = (1 << DataSet.BitsStored) - 1;
                if (DataSet[Keyword.PixelRepresentation].GetUInt16Value() == 1)
                    level = 0;
            }

            DicomAttribute mode = DataSet.LookupAttribute(Keyword.RecommendedViewingMode);
            // This applies whenever no explicit window was parsed, including after a computed
            // window.
            if (!fp && mode.ExistsWithValue && mode.String == "SUB")
                level = 0;

            isMirrored = true;
            isInverted = true;

            // preservefp set to true skips the view invalidation.
            if (!preservefp)
                InvalidateView();
        }
        internal void SplitPaletteBytes(out byte[] red, out byte[] green, out byte[] blue)
        {
            ushort[] r, g, b;
            LoadPaletteData(out r, out g, out b);

            // The table has 65536 entries when BitsAllocated is above 9, otherwise 256. Each entry
            // keeps only its high byte, so 0xABCD becomes 0xAB.
            int count = DataSet.BitsAllocated > 9 ? 65536 : 256;

            red = DicomUtilities.AllocateBytes((long)count);
            green = DicomUtilities.AllocateBytes((long)count);
            blue = DicomUtilities.AllocateBytes((long)count);
            for (int n = 0; n < count; n++)
            {
                red[n] = (byte)(r[n] >> 8);
                green[n] = (byte)(g[n] >> 8);
                blue[n] = (byte)(b[n] >> 8);
            }
        }
        internal void LoadPaletteData(out ushort[] red, out ushort[] green, out ushort[] blue)
        {
            DicomAttribute desc = DataSet.LookupAttribute(Keyword.RedPaletteColorLookupTableDescriptor);
            ushort shift = 0;
            int size = DataSet.BitsAllocated > 9 ? 65536 : 256;
            int first = 0;
            int last = size;
            ushort[] r, g, b;

            if (desc.ExistsWithValue)
            {
                // Descriptor words are the entry count (0 means 65536), the first mapped pixel
                // value, and the bits per entry.
                ushort[] sz = DicomUtilities.ToUShortArray(desc.RawData2);
                ushort bits = sz[2];
                int icount = sz[0];
                if (icount == 0)
                    icount = 65536;
                // If the red data holds at least two bytes per entry, it is treated as 16-bit
                // whatever the descriptor says.
                if (DataSet.LookupAttribute(Keyword.RedPaletteColorLookupTableData).ExistsWithValue && DataSet.LookupAttribute(Keyword.RedPaletteColorLookupTableData).RawData2.Length >= 2 * icount)
                    bits = 16;
                shift = (ushort)(16 - bits);
                first = sz[1];
                last = first + icount;
            }

            if (DataSet.LookupAttribute(Keyword.RedPaletteColorLookupTableData).ExistsWithValue)
            {
                // A shift of 8 means 8-bit entries, so the first 256 raw bytes are read one per
                // entry instead of as words.
                if (shift == 8)
                {
                    byte[] br = DataSet.LookupAttribute(Keyword.RedPaletteColorLookupTableData).RawData2;
                    byte[] bg = DataSet.LookupAttribute(Keyword.GreenPaletteColorLookupTableData).RawData2;
                    byte[] bb = DataSet.LookupAttribute(Keyword.BluePaletteColorLookupTableData).RawData2;
                    r = DicomUtilities.AllocateUShorts(256L);
                    g = DicomUtilities.AllocateUShorts(256L);
                    b = DicomUtilities.AllocateUShorts(256L);
                    for (int i = 0; i < 256; i++)
                    {
                        r[i] = br[i];
                        g[i] = bg[i];
                        b[i] = bb[i];
                    }
                }
                else
                {
                    r = DicomUtilities.ToUShortArray(DataSet.LookupAttribute(Keyword.RedPaletteColorLookupTableData).RawData2);
                    g = DicomUtilities.ToUShortArray(DataSet.LookupAttribute(Keyword.GreenPaletteColorLookupTableData).RawData2);
                    b = DicomUtilities.ToUShortArray(DataSet.LookupAttribute(Keyword.BluePaletteColorLookupTableData).RawData2);
                }
            }
            else if (DataSet.LookupAttribute(Keyword.LargeRedPaletteColorLookupTableData).ExistsWithValue)
            {
                r = DicomUtilities.ToUShortArray(DataSet.LookupAttribute(Keyword.LargeRedPaletteColorLookupTableData).RawData2);
                g = DicomUtilities.ToUShortArray(DataSet.LookupAttribute(Keyword.LargeGreenPaletteColorLookupTableData).RawData2);
                b = DicomUtilities.ToUShortArray(DataSet.LookupAttribute(Keyword.LargeBluePaletteColorLookupTableData).RawData2);
            }
            else if (DataSet.LookupAttribute(Keyword.SegmentedRedPaletteColorLookupTableData).ExistsWithValue)
            {
                r = ReadLookupTable(Keyword.RedPaletteColorLookupTableDescriptor, Keyword.SegmentedRedPaletteColorLookupTableData);
                g = ReadLookupTable(Keyword.GreenPaletteColorLookupTableDescriptor, Keyword.SegmentedGreenPaletteColorLookupTableData);
                b = ReadLookupTable(Keyword.BluePaletteColorLookupTableDescriptor, Keyword.SegmentedBluePaletteColorLookupTableData);
            }
            else
                throw new DicomException(null, 475);

            // Only the first size entries of the table are mapped.
            if (last > size)
                last = size;

            red = DicomUtilities.AllocateUShorts((long)size);
            green = DicomUtilities.AllocateUShorts((long)size);
            blue = DicomUtilities.AllocateUShorts((long)size);

            int minValue, maxValue;
            // The descriptor-based shift only chose the read path above. It is now recalculated
            // from the largest red entry and also applied to green and blue, so a maximum of 255
            // gives shift 8, 4095 gives 4, and 65535 gives 0.
            DicomUtilities.FindRange(r, out minValue, out maxValue, false, (ushort)0, (ushort)0xffff, false);
            shift = 16;
            while ((1 << (16 - shift)) < maxValue)
                shift--;

            // Values below the first mapped value repeat entry 0, and values at or past last
            // repeat the final entry. For example, first 100 and 50 entries fill 0–99 with r[0],
            // 100–149 with r[0..49] and the rest with r[49].
            for (int n = 0; n < first; n++)
            {
                red[n] = (ushort)(r[0] << shift);
                green[n] = (ushort)(g[0] << shift);
                blue[n] = (ushort)(b[0] << shift);
            }
            for (int n = first; n < last; n++)
            {
                red[n] = (ushort)(r[n - first] << shift);
                green[n] = (ushort)(g[n - first] << shift);
                blue[n] = (ushort)(b[n - first] << shift);
            }
            for (int n = last; n < size; n++)
            {
                red[n] = (ushort)(r[last - first - 1] << shift);
                green[n] = (ushort)(g[last - first - 1] << shift);
                blue[n] = (ushort)(b[last - first - 1] << shift);
            }
        }
        internal int[] ComputeHistogram(int MinValue, int MaxValue, int BinSize, PixelRequest request)
        {
            // The caller's request is passed through to CountPixelValues.
            return DataSet.CountPixelValues(MinValue, MaxValue, BinSize, DataSet, request);
        }
        /// <summary>Returns a histogram of the image's pixel values</summary>
        public int[] Histogram(int MinValue, int MaxValue, int BinSize)
        {
            // The histogram is built over the full image at the current Zoom as a synchronous
            // request.
            PixelRequest request = new PixelRequest(PixelRequest.FullImage, Zoom, RequestType.Synchronous, 1, 1);
            return DataSet.BuildHistogram(MinValue, MaxValue, BinSize, DataSet, request);
        }
        /// <summary>Gets the minimum and maximum pixel values of the image</summary>
        public void GetMinAndMax(out float Min, out float Max, float Centile, bool Scale)
        {
            DataSet.GetMinAndMax(out Min, out Max, Centile, Scale);
        }
        /// <summary>Gets the minimum and maximum pixel values of the image</summary>
        public void GetMinAndMax(out float Min, out float Max, float Centile, bool ScaleLUT, bool ScaleRescale)
        {
            // No pixel request is passed, unlike the call in ApplyWindowDefaults.
            DataSet.ComputeMinAndMax(out Min, out Max, Centile, ScaleLUT, ScaleRescale, null);
        }
        /// <summary>Gets or sets the image's pixel data</summary>
        public object Pixels
        {
            get
            {
                // The getter returns the PixelData attribute interpreted in the context of this
                // data set; the setter adds a PixelData attribute through DataSet.Add.
                return DataSet[Keyword.PixelData].ValueInContext(DataSet);
            }
            set
            {
                DataSet.Add(Keyword.PixelData, value);
            }
        }
    }
}
