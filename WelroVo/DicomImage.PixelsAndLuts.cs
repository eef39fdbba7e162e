/*
 * Builds full-range red, green and blue palette tables from the data set's palette color
 * attributes, and gives DicomImage its pixel access, histogram, min/max and lookup-table selection
 * members, most of which pass straight through to DataSet. The setters for LUT choice and
 * windowing clear the lookup-table cache so the next render rebuilds the tables, while ShowLabels
 * clears the display cache instead. Level is computed lazily from the image until a caller assigns
 * it.
 */
using System;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Fills three tables of max entries, indexed by stored pixel value, from the descriptor
        /// (entry count, first mapped value, bits per entry) and from normal, large or segmented
        /// table data, in that order of preference.
        /// </summary>
        internal void GetPaletteColorLookup(out UInt16[] redLUT, out UInt16[] greenLUT, out UInt16[] blueLUT)
        {
            UInt16[] r16;
            UInt16[] g16;
            UInt16[] b16;
            int i;
            int length;
            int first;
            int last;
            byte[] r8;
            byte[] g8;
            byte[] b8;
            DicomAttribute da;
            UInt16 bpe;
            UInt16 bits;
            UInt16[] values;
            int minimum;
            int totallength;
            long max;

            da = DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableDescriptor);

            bits = 0;

            // Tables span the whole stored range, so BitsAllocated 8 gives 256 entries and
            // BitsAllocated 12 or 16 gives 65536.
            if (DataSet.BitsAllocated > 9)
                max = 65536;
            else
                max = 256;

            // Without a descriptor the table is assumed to start at input 0 and run to max.
            first = 0;
            last = (int) max;

            if (da.ExistsWithValue)
            {
                values = DicomHelpers.BytesToUShortCopy(da.ByteArrayData);
                bpe = values[2];
                length = values[0];
                // A count of 0 in the descriptor stands for 65536 entries.
                if (length == 0)
                    length = 65536;
                // If the red data holds at least two bytes per entry, entries are read as 16-bit
                // whatever the descriptor says; for example 256 entries in 512 bytes gives bpe 16
                // and bits 0.
                if (DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ExistsWithValue && DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ByteArrayData.Length >= (length * 2))
                    bpe = 16;
                // bits is 8 only for 8-bit entries, and that is the case that takes the byte
                // branch below.
                bits = (UInt16)(16 - bpe);
                first = values[1];
                last = first + length;
            }

            if (DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ExistsWithValue)
            {
                // Each byte is widened into a 256-entry array; if a channel's data is shorter, its
                // remaining entries stay 0.
                if (bits == 8)
                {
                    r8 = DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ByteArrayData;
                    g8 = DataSet.GetAttributeByKeyword(Keyword.GreenPaletteColorLookupTableData).ByteArrayData;
                    b8 = DataSet.GetAttributeByKeyword(Keyword.BluePaletteColorLookupTableData).ByteArrayData;
                    r16 = DicomHelpers.CreateUShortArray(256);
                    g16 = DicomHelpers.CreateUShortArray(256);
                    b16 = DicomHelpers.CreateUShortArray(256);
                    int count = Math.Min(256, Math.Min(r8.Length, Math.Min(g8.Length, b8.Length)));
                    for (i = 0; i < count; i++)
                    {
                        r16[i] = r8[i];
                        g16[i] = g8[i];
                        b16[i] = b8[i];
                    }
                }
                else
                {
                    // In every other case the data is read as 16-bit words.
                    r16 = DicomHelpers.BytesToUShortCopy(DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ByteArrayData);
                    g16 = DicomHelpers.BytesToUShortCopy(DataSet.GetAttributeByKeyword(Keyword.GreenPaletteColorLookupTableData).ByteArrayData);
                    b16 = DicomHelpers.BytesToUShortCopy(DataSet.GetAttributeByKeyword(Keyword.BluePaletteColorLookupTableData).ByteArrayData);
                }
            }
            else if (DataSet.GetAttributeByKeyword(Keyword.LargeRedPaletteColorLookupTableData).ExistsWithValue)
            {
                r16 = DicomHelpers.BytesToUShortCopy(DataSet.GetAttributeByKeyword(Keyword.LargeRedPaletteColorLookupTableData).ByteArrayData);
                g16 = DicomHelpers.BytesToUShortCopy(DataSet.GetAttributeByKeyword(Keyword.LargeGreenPaletteColorLookupTableData).ByteArrayData);
                b16 = DicomHelpers.BytesToUShortCopy(DataSet.GetAttributeByKeyword(Keyword.LargeBluePaletteColorLookupTableData).ByteArrayData);
            }
            else if (DataSet.GetAttributeByKeyword(Keyword.SegmentedRedPaletteColorLookupTableData).ExistsWithValue)
            {
                // Segmented tables are expanded per channel against that channel's own descriptor.
                r16 = this.ReadLookupTable(Keyword.RedPaletteColorLookupTableDescriptor,
                                        Keyword.SegmentedRedPaletteColorLookupTableData);
                g16 = this.ReadLookupTable(Keyword.GreenPaletteColorLookupTableDescriptor,
                                        Keyword.SegmentedGreenPaletteColorLookupTableData);
                b16 = this.ReadLookupTable(Keyword.BluePaletteColorLookupTableDescriptor,
                                        Keyword.SegmentedBluePaletteColorLookupTableData);
            }
            else
                throw new DicomException(null, 475);

            // The shortest channel limits how many entries can be mapped, and an empty channel
            // raises the same error as missing table data.
            int available = Math.Min(r16.Length, Math.Min(g16.Length, b16.Length));
            if (available == 0)
                throw new DicomException(null, 475);

            // Clamping keeps first and last inside the output and last - first within the source;
            // for example first 0, length 4096 and max 256 give last 256.
            if (first > max)
                first = (int) max;
            if (last > first + available)
                last = first + available;
            if (last > max)
                last = (int) max;

            redLUT = DicomHelpers.CreateUShortArray(max);
            greenLUT = DicomHelpers.CreateUShortArray(max);
            blueLUT = DicomHelpers.CreateUShortArray(max);
            // Only the red table is measured here, and the resulting shift is applied to all three
            // channels.
            DicomHelpers.FindMaskedRange(r16, out minimum, out totallength, false, 0, 65535, false);
            bits = 16;
            // Picks the largest shift for which 2^(16 - bits) still reaches totallength;
            // totallength 256 stops at bits 8, so entries are moved up 8 places into the 16-bit
            // range.
            while ((1 << (16 - bits)) < totallength)
                bits--;
            // Inputs below the first mapped value repeat the first table entry.
            for (i = 0; i < first; i++)
            {
                redLUT[i] = (UInt16)(r16[0] << bits);
                greenLUT[i] = (UInt16)(g16[0] << bits);
                blueLUT[i] = (UInt16)(b16[0] << bits);
            }
            for (i = first; i < last; i++)
            {
                redLUT[i] = (UInt16)(r16[i - first] << bits);
                greenLUT[i] = (UInt16)(g16[i - first] << bits);
                blueLUT[i] = (UInt16)(b16[i - first] << bits);
            }
            // Inputs from last upward repeat the last mapped entry, at source index last - first -
            // 1.
            for (i = last; i < max; i++)
            {
                redLUT[i] = (UInt16)(r16[last - first - 1] << bits);
                greenLUT[i] = (UInt16)(g16[last - first - 1] << bits);
                blueLUT[i] = (UInt16)(b16[last - first - 1] << bits);
            }
        }

        internal int[] GetPixelValues(int x, int y, int z, PixelRequest request)
        {
            // The data set reads the pixels for the given position and request.
            return DataSet.ReadPixels(x, y, z, DataSet, request);
        }

        /// <summary>
        /// Uses a synchronous request over unit bounds at the current Zoom, and the data set counts
        /// values from MinValue to MaxValue in bins of BinSize.
        /// </summary>
        public int[] Histogram(int MinValue, int MaxValue, int BinSize)
        {
            PixelRequest request;
            request = new PixelRequest(PixelRequest.UnitBounds, this.Zoom, RequestType.Synchronous, 1, 1);
            return DataSet.DecodePixelData(MinValue, MaxValue, BinSize, DataSet, request);
        }

        /// <summary>
        /// The single Scale flag is passed on unchanged to the data set's own min/max routine.
        /// </summary>
        public void GetMinAndMax(out float Min, out float Max, float Centile, bool Scale)
        {
            DataSet.GetMinAndMax(out Min, out Max, Centile, Scale);
        }

        /// <summary>
        /// This overload lets the caller control LUT scaling and rescale separately, and it passes
        /// null for the last argument.
        /// </summary>
        public void GetMinAndMax(out float Min, out float Max, float Centile, bool ScaleLUT, bool ScaleRescale)
        {
            DataSet.ComputePixelRange(out Min, out Max, Centile, ScaleLUT, ScaleRescale, null);
        }

        public object Pixels
        {
            // Returns the PixelData attribute's value as read in the context of this data set, and
            // the setter hands the new value to DataSet.Add under the same keyword.
            get { return DataSet[Keyword.PixelData].ValueInContext(DataSet); }
            set { DataSet.Add(Keyword.PixelData, value); }
        }

        public Array RawPixels
        {
            get { return DataSet.RawPixels; }
            set { DataSet.RawPixels = value; }
        }

        public void DecompressAll()
        {
            // Does nothing when there is no pixel data; otherwise every frame is loaded up front
            // through the data set.
            if (DataSet.Pixels != null)
            {
                DataSet.Pixels.PreloadFrames(DataSet);
            }
        }

        public void ChangeToDecompressed()
        {
            DataSet.ChangeToDecompressed();
        }

        public float VoxelScale
        {
            get { return ratioValue; }
            set { ratioValue = value; }
        }

        /// <summary>
        /// The setter clears the lookup-table cache on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public short ModalityLUT
        {
            get { return modalityLut; }
            set
            {
                modalityLut = value;
                this.ResetLookupTableCache();
            }
        }

        public short VoiLUT
        {
            get { return voiLut; }
            set
            {
                voiLut = value;
                this.ResetLookupTableCache();
            }
        }

        /// <summary>
        /// Reports the selected VOI LUT only when the VOI LUT sequence has an item at that index,
        /// and 0 otherwise.
        /// </summary>
        public short VoiLUTInUse
        {
            get
            {
                if (DataSet.GetSequenceItem(Keyword.VOILUTSequence, VoiLUT) != null)
                    return VoiLUT;
                return 0;
            }       
        }

        /// <summary>
        /// These static defaults are backed by static fields, so a change affects every DicomImage.
        /// </summary>
        public static short DefaultVoiLUT
        {
            get { return ColourDefaults; }
            set { ColourDefaults = value; }
        }

        public static short DefaultModalityLUT
        {
            get { return DefaultFrameStep; }
            set { DefaultFrameStep = value; }
        }

        public static short DefaultPresentationLUT
        {
            get { return ColorConverter; }
            set { ColorConverter = value; }
        }

        public short PresentationLUT
        {
            get { return presentationLut; }
            set
            {
                presentationLut = value;
                this.ResetLookupTableCache();
            }
        }

        /// <summary>
        /// Unlike the LUT selectors, this setter and LevelShift clear the cache only when the value
        /// actually changes.
        /// </summary>
        public float WidthMultiplier
        {
            get { return aspectValue; }
            set
            {
                if (aspectValue != value)
                {
                    aspectValue = value;
                    this.ResetLookupTableCache();
                }
            }
        }

        public float LevelShift
        {
            get { return levelShiftValue; }
            set
            {
                if (levelShiftValue != value)
                {
                    levelShiftValue = value;
                    this.ResetLookupTableCache();
                }
            }
        }

        /// <summary>
        /// Until Level is assigned, each read runs ComputeWindowing(true) to derive the value from
        /// the image.
        /// </summary>
        public float Level
        {
            get
            {
                if (hasExplicitLevel == false)
                    ComputeWindowing(true);
                return levelValue;
            }
            set
            {
                // Any assignment marks the level as explicit, even one that repeats the current
                // value, so automatic computation stops from then on.
                hasExplicitLevel = true;
                if (levelValue != value)
                {
                    levelValue = value;
                    this.ResetLookupTableCache();
                }
            }
        }

        /// <summary>
        /// Backed by hasShutter, and a change clears the display cache rather than the lookup-table
        /// cache.
        /// </summary>
        public bool ShowLabels
        {
            get { return hasShutter; }

            set
            {
                if (hasShutter != value)
                {
                    hasShutter = value;
                    ResetDisplayCache();
                }
            }
        }

    }
}
