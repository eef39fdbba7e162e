/*
 * Attaches pixel data to the image's data set, decodes segmented lookup tables, resolves and
 * reports the window level, and turns palette colour tables into 8-bit channels. Pixel data comes
 * from a per-frame stream callback held in a PixelStreamCache, and one path also runs the transfer
 * syntax's importer over frame 1 to record lossy compression. ResolveWindowLevel sets isDirty and
 * hideAnnotations together. Once both are set, TryGetWindow reads the stored values straight away
 * instead of first checking a JPIP decompressor.
 */
using System;
using System.IO;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    /// <summary>
    /// Provides a representation of pixel data in an image, linked to a source DICOM data set.
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Set the pixel data on a data set level and perform an import.
        /// </summary>
        /// <param name="TransferSyntax">Transfer syntax</param>
        /// <param name="FrameCount">Number of frames</param>
        /// <param name="GetData">Method that is called to get the data for the frame</param>
        public void SetPixelDataAndImport(string TransferSyntax, int FrameCount, Func<int, Stream> GetData)
        {
            DataSet.Add(Keyword.NumberOfFrames, FrameCount);
            // This has to run before the cast below, which expects DataSet.Pixels to be the
            // PixelStreamCache added here.
            SetPixelData(TransferSyntax, GetData);
            var T = CodecGlobal.GetImporter(TransferSyntax, true);
            var S = (DataSet.Pixels as PixelStreamCache).OpenFrameStream(1, DataSet);
            ImportArguments A = new ImportArguments(DataSet, S, null, TransferSyntax);
            // Only frame 1 is opened and passed to the importer, with ImportPixelData turned off.
            // The importer's LossyType and that frame's byte length then feed SetLossyCompression.
            A.ImportPixelData = false;
            T.Import(A);
            SetLossyCompression(A.LossyType, S.Length);
        }

        /// <summary>
        /// Set the pixel data on a data set level without performing an import.
        /// </summary>
        /// <param name="TransferSyntax">Transfer syntax</param>
        /// <param name="GetData">Method that is called to get the data for the frame</param>
        public void SetPixelData(string TransferSyntax, Func<int, Stream> GetData)
        {
            // The cache keeps the GetData callback rather than frame bytes, and the attribute that
            // wraps it is added to DataSet.
            PixelStreamCache P = new PixelStreamCache(TransferSyntax, GetData, CacheMode);
            DicomAttribute A = new DicomAttribute((DicomDataSet)this, P);
            DataSet.Add(A);
        }

        /// <summary>
        /// Reads the table length from the lutSeq descriptor and the segment words from
        /// lutSeqSegment, then decodes the segments into a table of that length. Entries left
        /// unfilled by the segments keep the value CreateUShortArray gave them.
        /// </summary>
        private ushort[] BuildLookupTable(Keyword lutSeq, Keyword lutSeqSegment)
        {
            ushort[] Values = DicomUtilities.CopyBytesToUShorts(DataSet.GetAttributeByKeyword(lutSeq).ByteArrayData);
            DicomAttribute T = DataSet.GetAttributeByKeyword(lutSeqSegment);
            ushort[] LutData = DicomUtilities.CopyBytesToUShorts(T.ByteArrayData);
            int Count = (int)T.DataLength / 2;         // length is in bytes
            // The first descriptor word is the entry count, and 0 stands for 65536 because a
            // 16-bit word cannot hold that count.
            int len = Values[0];
            if (len == 0)
                len = 65536;
            ushort[] Lut = DicomUtilities.CreateUShortArray(len);
            int index = 0;
            FillLookupTable(ref Lut, ref index, len, LutData, 0, Count, ushort.MaxValue);
            return Lut;
        }

        /// <summary>
        /// Reads opcode and count word pairs from LutData and writes the results at Index in Lut.
        /// Both lengths are first clamped to the real array sizes, so bad counts cannot overrun
        /// either array. The number of segments is capped at MaxValue.
        /// </summary>
        private void FillLookupTable(ref ushort[] Lut, ref int Index, int BufferLength, ushort[] LutData, int IndexTable, int LutLength, int MaxValue)
        {
            BufferLength = Math.Min(BufferLength, Lut.Length);
            LutLength = Math.Min(LutLength, LutData.Length);
            int segment = 0;
            // The loop stops when the output is full, fewer than two words are left for a header,
            // or the segment cap is reached.
            while (Index < BufferLength && IndexTable >= 0 && IndexTable + 1 < LutLength && segment < MaxValue)
            {
                int opcode = LutData[IndexTable++];
                int cc = LutData[IndexTable++];
                switch (opcode)
                {
                    case 0:     // discrete segment
                    case 1:     // linear segment
                        if (!FillSegment(Lut, ref Index, BufferLength, LutData, ref IndexTable, LutLength, opcode, cc))
                            return;
                        break;

                    case 2:     // indirect segment
                        if (IndexTable + 1 >= LutLength)
                            return;
                        // The offset is two words with the low word first, counted in bytes. For
                        // example, words 0x0010 and 0x0000 give 16 bytes, which is word index 8,
                        // and from there cc segments are replayed.
                        long end = LutData[IndexTable++];
                        end += (long)LutData[IndexTable++] << 16;
                        end /= 2;           // offset is in bytes
                        if (end >= LutLength)
                            return;
                        int pos = (int)end;
                        // referenced segments are discrete or linear only
                        for (int s = 0; s < cc && Index < BufferLength && pos + 1 < LutLength; s++)
                        {
                            int op = LutData[pos++];
                            int n = LutData[pos++];
                            // A nested indirect segment, or a failed fill, ends only this replay.
                            // The outer loop then carries on after the indirect header.
                            if (op == 2)
                                break;
                            if ((op == 0 || op == 1) && !FillSegment(Lut, ref Index, BufferLength, LutData, ref pos, LutLength, op, n))
                                break;
                        }
                        break;
                }
                // An unknown opcode consumes just its two header words and decoding continues.
                segment++;
            }
        }

        /// <summary>
        /// Returns false when the output or the data runs out, which stops the caller. A discrete
        /// segment copies cc words. A linear segment reads one target word and ramps to it.
        /// </summary>
        private static bool FillSegment(ushort[] Lut, ref int Index, int BufferLength, ushort[] LutData, ref int IndexTable, int LutLength, int opcode, int cc)
        {
            if (opcode == 0)
            {
                for (int i = 0; i < cc; i++)
                {
                    if (Index >= BufferLength || IndexTable >= LutLength)
                        return false;
                    Lut[Index++] = LutData[IndexTable++];
                }
                return true;
            }
            // A linear segment ramps from the last entry written, so it cannot be the first entry.
            if (IndexTable >= LutLength || Index <= 0)
                return false;
            int pos = LutData[IndexTable++];
            int prev = Lut[Index - 1];
            for (int d2 = 1; d2 <= cc; d2++)
            {
                if (Index >= BufferLength)
                    return false;
                // Interpolates from prev up to pos in cc steps, so the segment ends exactly on
                // pos. For example, prev 100, pos 200 and cc 4 give 125, 150, 175, 200. The
                // product is computed as long because it can exceed the int range.
                Lut[Index++] = (ushort)(prev + (long)(pos - prev) * d2 / cc);
            }
            return true;
        }

        internal bool TryGetWindow(out float Level, out float Width, bool Wait)
        {
            // The JPIP check is skipped once ResolveWindowLevel has set both flags.
            if (DataSet != null && !(isDirty && hideAnnotations))
            {
                JpipDecompressor CI = DataSet.GetDecompressor(DataSet.OriginalTS, Frame, false) as JpipDecompressor;
                PixelRequest R = DataSet.CreatePixelRequest(Wait ? RequestType.Synchronous : RequestType.Asynchronous);
                // When CI.cs returns false, a JpipRequestTask is handed to JpipScheduler.a. An
                // asynchronous caller gets zeros and false, while a synchronous caller blocks on
                // the request's event.
                if (CI != null && !CI.cs(R))
                {
                    JpipScheduler.a(new JpipRequestTask(this, R, 6000, true, true));
                    if (!Wait)
                    {
                        Level = Width = 0f;
                        return false;
                    }
                    R.Event.WaitOne();
                }
            }
            Width = this.Width;
            Level = this.Level;
            // A zero width is replaced by 1, so callers never receive a zero width.
            if (Width == 0f)
                Width = 1f;
            return true;
        }

        /// <summary>
        /// Sets default windows according to image data set
        /// </summary>
        public void SetDefaultWindows()
        {
            ResolveWindowLevel(false);
        }

        /// <summary>
        /// Picks a level and width from frame 1's VOI window, from the bit depth, or from the
        /// measured pixel range. PreserveExisting keeps values already marked by isDirty or
        /// hideAnnotations, and it keeps the lookup tables.
        /// </summary>
        internal void ResolveWindowLevel(bool PreserveExisting)
        {
            float l1;
            float w1;
            bool winOK = false;

            if (DataSet.BitsAllocated == 1)
            {
                w1 = 1f;
                l1 = 0.5f;
            }
            else
            {
                DicomAttribute LI = DataSet.FindAttribute(Keyword.FrameVOILUTSequence, Keyword.WindowCenter, 1);
                DicomAttribute WI = DataSet.FindAttribute(Keyword.FrameVOILUTSequence, Keyword.WindowWidth, 1);
                DicomDataSet FGDS = DataSet.FunctionalGroupDataSet(Keyword.FrameVOILUTSequence, 1);
                if (FGDS != null)
                    VOILUTFunction = FGDS.VoiLUTFunction;
                else
                    VOILUTFunction = DataSet.VoiLUTFunction;

                l1 = 0f;
                w1 = 0f;
                // If parsing throws, winOK stays false. A level that parsed before the width
                // failed is kept, with the width still 0.
                if (LI != null && WI != null && LI.ExistsWithValue && WI.ExistsWithValue)
                {
                    try
                    {
                        l1 = DicomUtilities.ParseFloat(LI.GetValueAt(1));
                        w1 = DicomUtilities.ParseFloat(WI.GetValueAt(1));
                        winOK = true;
                    }
                    catch
                    {
                    }
                }

                // For compressed data this replaces any window read above.
                if (!IsUncompressed())
                {
                    if (DataSet.EffectivePhotometricInterpretation == "PALETTE COLOR")
                    {
                        l1 = 128f;
                        w1 = 256f;
                    }
                    else
                    {
                        // Shift binds looser than subtraction, so this is 1 << (BitsStored - 1).
                        // With 12 bits stored the level is 2048 and the width 4095, and signed
                        // pixels move the level to 0.
                        l1 = 1 << DataSet.BitsStored - 1;
                        w1 = (1 << DataSet.BitsStored) - 1;
                        if (DataSet[Keyword.PixelRepresentation].GetFirstUInt16() == 1)
                            l1 = 0f;
                    }
                }
                else if (w1 == 0f)
                {
                    // The HistogramTail setting is read in thousandths. For example, a range of 0
                    // to 4000 gives level 2000 and width 4000.
                    DataSet.GetPixelValueRange(out float Low, out float High, DicomGlobal.GetRegWord("HistogramTail", 0) / 1000f, modalityLut > 0, true, DataSet.CreatePixelRequest(RequestType.Synchronous));
                    DataSet.GetAttributeByKeyword(Keyword.RescaleSlope);
                    l1 = (Low + High) / 2f;
                    w1 = Math.Abs(High - Low);
                    if (w1 == 0f)
                        w1 = 1f;
                }

                DicomAttribute RVM = DataSet.GetAttributeByKeyword(Keyword.RecommendedViewingMode);
                // The SUB viewing mode zeroes the level whenever no stored window parsed,
                // including after the compressed defaults.
                if (!winOK && RVM.ExistsWithValue && RVM.String == "SUB")
                    l1 = 0f;
            }

            if (!PreserveExisting || !isDirty)
                cachedWidth = w1;
            if (!PreserveExisting || !hideAnnotations)
                aspectRatio = l1;
            // Setting both flags marks the window as resolved for TryGetWindow and for later
            // preserving calls.
            hideAnnotations = true;
            isDirty = true;
            if (!PreserveExisting)
                ClearLookupTables();
        }

        /// <summary>
        /// Builds 256-entry channels, or 65536-entry channels when more than 9 bits are allocated.
        /// Each palette table must hold at least that many entries.
        /// </summary>
        internal void ExtractByteChannels(out byte[] R, out byte[] G, out byte[] B)
        {
            int N;
            ushort[] l1, l2, l3;

            GetPaletteColorLuts(out l1, out l2, out l3);
            if (DataSet.BitsAllocated > 9)
                N = 65536;
            else
                N = 256;
            R = DicomUtilities.CreateByteArray((long)N);
            G = DicomUtilities.CreateByteArray((long)N);
            B = DicomUtilities.CreateByteArray((long)N);
            for (int i = 0; i < N; i++)
            {
                // Keeps the high byte of each 16-bit entry, so 0xABCD becomes 0xAB.
                R[i] = (byte)(l1[i] >> 8);
                G[i] = (byte)(l2[i] >> 8);
                B[i] = (byte)(l3[i] >> 8);
            }
        }
    }
}
