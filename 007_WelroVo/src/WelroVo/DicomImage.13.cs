using System;
using System.Windows;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{   
    /// <summary>
    /// Represents a single image frame as defined by DICOM.
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        #region Class Methods and Constructors
        #region Parameter Parsing
        /// <summary>
        /// Fills red, green and blue with LUTLength entries each, indexed by stored pixel value,
        /// with every entry scaled up to 16 bits. It throws error 475 when no palette data exists
        /// in normal, large or segmented form, or when any colour yields no entries.
        /// </summary>
        internal void GetPaletteColorLuts(out ushort[] red, out ushort[] green, out ushort[] blue)
        {
            ushort[] redEntries = null;
            ushort[] greenEntries = null;
            ushort[] blueEntries = null;

            int LUTLength = 0;
            int offset = 0;
            int maxVal = 0;
            int minEntry = 0;
            int maxEntry = 0;
            int i;
            ushort bits = 0;

            DicomAttribute RedDescript;

            RedDescript = DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableDescriptor);

            // More than 9 allocated bits gives a full 16-bit table of 65536 entries. Otherwise the
            // table has 256 entries, one per possible 8-bit value.
            if (DataSet.BitsAllocated > 9)
                LUTLength = 65536;
            else
                LUTLength = 256;

            offset = 0;
            // With no usable descriptor the mapping starts at 0 and spans the whole table. It is
            // still clamped later to the entries actually read.
            maxVal = LUTLength;

            // The descriptor contains 3 values giving the LUT length, start point, and bit depth
            if (RedDescript.ExistsWithValue)
            {
                ushort[] Desc = DicomUtilities.CopyBytesToUShorts(RedDescript.ByteArrayData);
                if (Desc.Length >= 3)
                {
                    // Desc[0] is the entry count, Desc[1] the first mapped pixel value, and
                    // Desc[2] the declared bits per entry.
                    ushort NN = Desc[2];
                    int entries = Desc[0];
                    // A descriptor value of 0 indicates 65536 lut entries                
                    if (entries == 0)
                        entries = 65536;
                    // If the LUT is size 8 but is encoded in 16 bits as per the standard.. 
                    if (DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ExistsWithValue && DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ByteArrayData.Length >= 2 * entries)
                        NN = 16;
                    // A result of 8 here means one byte per entry and selects the byte path below.
                    // This happens only when the data is shorter than two bytes per entry. For
                    // example, 256 entries with NN 8 and 512 data bytes are forced to NN 16, so
                    // bits is 0 and the data is read as ushorts.
                    bits = (ushort)(16 - NN);
                    offset = Desc[1];
                    // For example, offset 100 with 4096 entries gives maxVal 4196, which is
                    // clamped below.
                    maxVal = offset + entries;
                }
            }

            if (DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ExistsWithValue)
            {
                // Each byte becomes one entry, and at most 256 are copied. The shortest colour
                // array limits the count, and any remaining entries are left as created.
                if (bits == 8)
                {
                    byte[] byteRed = DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ByteArrayData;
                    byte[] byteGreen = DataSet.GetAttributeByKeyword(Keyword.GreenPaletteColorLookupTableData).ByteArrayData;
                    byte[] byteBlue = DataSet.GetAttributeByKeyword(Keyword.BluePaletteColorLookupTableData).ByteArrayData;
                    redEntries = DicomUtilities.CreateUShortArray(256);
                    greenEntries = DicomUtilities.CreateUShortArray(256);
                    blueEntries = DicomUtilities.CreateUShortArray(256);
                    int count = Math.Min(256, Math.Min(byteRed.Length, Math.Min(byteGreen.Length, byteBlue.Length)));
                    for (i = 0; i < count; i++)
                    {
                        redEntries[i] = byteRed[i];
                        greenEntries[i] = byteGreen[i];
                        blueEntries[i] = byteBlue[i];
                    }
                }
                else
                {
                    redEntries = DicomUtilities.CopyBytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ByteArrayData);
                    greenEntries = DicomUtilities.CopyBytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.GreenPaletteColorLookupTableData).ByteArrayData);
                    blueEntries = DicomUtilities.CopyBytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.BluePaletteColorLookupTableData).ByteArrayData);
                }
            }
            else if (DataSet.GetAttributeByKeyword(Keyword.LargeRedPaletteColorLookupTableData).ExistsWithValue)
            {
                redEntries = DicomUtilities.CopyBytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.LargeRedPaletteColorLookupTableData).ByteArrayData);
                greenEntries = DicomUtilities.CopyBytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.LargeGreenPaletteColorLookupTableData).ByteArrayData);
                blueEntries = DicomUtilities.CopyBytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.LargeBluePaletteColorLookupTableData).ByteArrayData);
            }
            else if (DataSet.GetAttributeByKeyword(Keyword.SegmentedRedPaletteColorLookupTableData).ExistsWithValue)
            {
                redEntries = BuildLookupTable(Keyword.RedPaletteColorLookupTableDescriptor, Keyword.SegmentedRedPaletteColorLookupTableData);
                greenEntries = BuildLookupTable(Keyword.GreenPaletteColorLookupTableDescriptor, Keyword.SegmentedGreenPaletteColorLookupTableData);
                blueEntries = BuildLookupTable(Keyword.BluePaletteColorLookupTableDescriptor, Keyword.SegmentedBluePaletteColorLookupTableData);
            }
            else
                throw new DicomException((ErrorCode)null, 475);

            // All three colours are indexed together, so the shortest array sets how many entries
            // can be mapped.
            int available = Math.Min(redEntries.Length, Math.Min(greenEntries.Length, blueEntries.Length));
            if (available == 0)
                throw new DicomException((ErrorCode)null, 475);

            // These clamps keep every index inside both the output tables and the source arrays.
            // For example, offset 100, maxVal 4196 and 4096 available entries with a 256 table
            // leave offset 100 and maxVal 256.
            if (offset > LUTLength)
                offset = LUTLength;
            if (maxVal > offset + available)
                maxVal = offset + available;
            if (maxVal > LUTLength)
                maxVal = LUTLength;

            red = DicomUtilities.CreateUShortArray(LUTLength);
            green = DicomUtilities.CreateUShortArray(LUTLength);
            blue = DicomUtilities.CreateUShortArray(LUTLength);

            // use the largest table entry to identify the bit depth of the table entries           
            DicomUtilities.FindMaskedRange(redEntries, out minEntry, out maxEntry, false, 0, 65535, false);
            // The value of bits from the descriptor is discarded here. The shift is chosen from
            // the largest red entry so that it reaches the top of 16 bits. For example, a maxEntry
            // of 4095 stops at bits 4 because 4096 is not less than 4095, so entries are shifted
            // left by 4. A maxEntry of 255 gives a shift of 8.
            bits = 16;
            while ((1 << (16 - bits)) < maxEntry)
                bits--;

            // values below the first mapped value use the first entry
            for (i = 0; i < offset; i++)
            {
                // Only redEntries sets the shift, so green and blue are assumed to share its
                // depth.
                red[i] = (ushort)(redEntries[0] << bits);
                green[i] = (ushort)(greenEntries[0] << bits);
                blue[i] = (ushort)(blueEntries[0] << bits);
            }

            for (i = offset; i < maxVal; i++)
            {
                red[i] = (ushort)(redEntries[i - offset] << bits);
                green[i] = (ushort)(greenEntries[i - offset] << bits);
                blue[i] = (ushort)(blueEntries[i - offset] << bits);
            }

            // values above the last mapped value use the last entry
            for (i = maxVal; i < LUTLength; i++)
            {
                // The last entry actually mapped is maxVal - offset - 1. This loop runs only when
                // maxVal is below LUTLength, and maxVal is then above offset.
                red[i] = (ushort)(redEntries[maxVal - offset - 1] << bits);
                green[i] = (ushort)(greenEntries[maxVal - offset - 1] << bits);
                blue[i] = (ushort)(blueEntries[maxVal - offset - 1] << bits);
            }
        }

        #endregion

        #region histogram

        internal int[] GetPixelValues(int MinValue, int MaxValue, int BinSize, PixelRequest pr)
        {
            // Unlike Histogram, this takes the caller's PixelRequest and passes it straight
            // through to ReadPixels.
            return DataSet.ReadPixels(MinValue, MaxValue, BinSize, DataSet, pr);
        }

        /// <summary>
        /// Evaluates and returns a histogram of the pixel data within the image.
        /// </summary>
        /// <param name="MinValue">The smallest pixel value which is to be included in the histogram.</param>
        /// <param name="MaxValue">The largest pixel value which is to be included in the histogram.</param>
        /// <param name="BinSize">The size of the interval represented by each bin in the histogram.</param>
        /// <returns>An int[] containing the histogram.</returns>
        public int[] Histogram(int MinValue, int MaxValue, int BinSize)
        {

            // The request is synchronous and uses the image's current Zoom, so the histogram is
            // complete when this returns.
            PixelRequest pr = new PixelRequest(PixelRequest.asl, Zoom, RequestType.Synchronous, 1, 1);

            return DataSet.ComputePixelValues(MinValue, MaxValue, BinSize, DataSet, pr);
        }

       
        /// <summary>
        /// Finds the minimum and maximum values for the pixel data in the image.
        /// Usually only applies to greyscale images.
        /// </summary>
        /// <param name="Min">Returns the minimum value.</param>
        /// <param name="Max">Returns the maximum value.</param>
        /// <param name="Centile">Identifies a value which represents the centile as a percentage. 
        /// E.g. for the 95th centile the centile value is 95. </param>
        /// <param name="Scale">Indicates whether any scale values should be applied.</param>
        public void GetMinAndMax(out float Min, out float Max, float Centile, bool Scale)
        {
            
            DataSet.GetMinAndMax(out Min, out Max, Centile, Scale);
        }

        /// <summary>
        /// Finds the minimum and maximum values for the pixel data in the image.
        /// Usually only applies to greyscale images.
        /// </summary>
        /// <param name="Min">Returns the minimum value.</param>
        /// <param name="Max">Returns the maximum value.</param>
        /// <param name="Centile">Identifies a value which represents the centile as a percentage. 
        /// E.g. for the 95th centile the centile value is 95. Set to 0 to get the minimum and 
        /// maximum values in the dataset. </param>
        /// <param name="ScaleLUT">Indicates whether the Modality LUT Sequence (Value of Interest
        /// LUT Sequence and Presentation LUT Sequence are not used).</param>
        /// <param name="ScaleRescale">Indicates whether the linear OD ratio, linear, or modality
        /// rescale transformations are applied, as per PS 3.14: 2009 c.11.2.1.1/c.11.2.1.3.2</param>
        public void GetMinAndMax(out float Min, out float Max, float Centile, bool ScaleLUT, bool ScaleRescale)
        {
            DataSet.GetPixelValueRange(out Min, out Max, Centile, ScaleLUT, ScaleRescale, null);
        }
        #endregion

        #region Image
        /// <summary>
        /// The value of the pixels associated with this image.
        /// </summary>
        public object Pixels
        {
            get { return DataSet[Keyword.PixelData].ValueInContext(DataSet); }
            // Replaces the PixelData attribute in the dataset with the given value.
            set { DataSet.Add(Keyword.PixelData, value); }
        }
        /// <summary>
        /// The value of the pixels associated with this image without any conversions applied.
        /// </summary>
        public Array RawPixels
        {
            get { return DataSet.RawPixels; }
            set { DataSet.RawPixels = value; }
        }

        /// <summary>
        /// Decompresses the image pixel data in memory.
        /// </summary>
        public void DecompressAll()
        {
            // When there is no pixel data this does nothing.
            if (DataSet.Pixels != null)
                DataSet.Pixels.decompress(DataSet);
        }


        #endregion


        #endregion

        #region Caching, Modality LUT and VoiLUT control flags

        /// <summary>
        /// Updates the dataset with decompressed images - removes need to hang onto compressed version.
        /// </summary>
        public void ChangeToDecompressed()
        {
            DataSet.ChangeToDecompressed();
        }

        /// <summary>
        /// Determines how to apply a Modality LUT.
        /// </summary>
        public short ModalityLUT
        {
            get { return modalityLut; }
            set
            {
                modalityLut = value;
                // This clears the tables on every set, even when the value is unchanged.
                ClearLookupTables();
            }
        }

        /// <summary>
        /// Determines how to apply a Value of Interest LUT.
        /// </summary>
        public short VoiLUT
        {
            get { return renderFlags; }
            set
            {
                // VoiLUT stores renderFlags, which VoiLUTInUse also uses as the index of a VOI LUT
                // Sequence item.
                renderFlags = value;
                ClearLookupTables();
            }
        }

        /// <summary>
        /// Returns the VoiLUT value if the VOI LUT Sequence holds the selected item, else 0.
        /// </summary>
        public short VoiLUTInUse
        {
            get
            {
                // Returns 0 when the sequence has no item at renderFlags, so callers can tell the
                // selection is not in effect.
                if (DataSet.GetSequenceItem(Keyword.VOILUTSequence, renderFlags) != null)
                    return renderFlags;
                else
                    return 0;
            }
        }

        /// <summary>
        /// The manner in which images are cached within memory. 
        /// </summary>
        public static CacheTypes DefaultCacheMode
        {
            get { return cacheModeValue; }
            set 
            {
                // Every change of this static mode is logged at cache level. The change applies to
                // all images that read the default.
                global::Logger.Log(null, LogLevel.L_CACHE, "DefaultCacheMode = " + value.ToString());
                cacheModeValue = value; 
            }
        }

        /// <summary>
        /// Determines how the VoiLUT should be applied. 
        /// </summary>
        /// <see cref="VoiLUT"/>
        public static short DefaultVoiLUT
        {
            get { return defaultFilter; }
            set { defaultFilter = value; }
        }

        /// <summary>
        /// Determines how the ModalityLUT should be applied. 
        /// </summary>
        /// <see cref="ModalityLUT"/>
        public static short DefaultModalityLUT
        {
            get { return defaultModalityLutValue; }
            set { defaultModalityLutValue = value; }
        }

        /// <summary>
        /// Determines how the Presentation Lut should be applied.
        /// </summary>
        /// <see cref="PresentationLUT"/>
        public static short DefaultPresentationLUT
        {
            get { return defaultPresentationLutValue; }
            set { defaultPresentationLutValue = value; }
        }

        /// <summary>
        /// Determines how the PresentationLUT should be applied. 
        /// </summary>
        /// <see cref="VoiLUT"/>
        public short PresentationLUT
        {
            get { return presentationLut; }
            set
            {
                presentationLut = value;
                ClearLookupTables();
            }
        }
        #endregion

        #region Width and Level Processing
        /// <summary>
        /// Applies a multiplier to the Window width.
        /// </summary>
        public float WidthMultiplier
        {
            get { return brightness; }
            set
            {
                // An unchanged value returns early so that the lookup tables are not discarded and
                // rebuilt for nothing.
                if (brightness == value) return;
                brightness = value;
                ClearLookupTables();
            }
        }
        /// <summary>
        /// Applies an offset to the window level.
        /// </summary>
        /// <see cref="Level"/>
        public float LevelShift
        {
            get { return levelShiftValue; }
            set
            {
                if (levelShiftValue == value) return;
                levelShiftValue = value;
                ClearLookupTables();
            }
        }
        /// <summary>
        /// Brightness/Darkness (in HU).
        /// </summary>
        public float Level
        {
            // Until Level is set, every read calls ResolveWindowLevel(true) before returning
            // aspectRatio. Once a value has been assigned, that value is returned unchanged.
            get
            {
                if (hideAnnotations == false)
                    ResolveWindowLevel(true);
                return aspectRatio;
            }
            set
            {
                // hideAnnotations is set before the equality check. Assigning the current value
                // therefore still stops further resolution on read.
                hideAnnotations = true;
                if (aspectRatio == value) 
                    return;
                aspectRatio = value;
                ClearLookupTables();
            }
        }

        /// <summary>
        /// Determines whether labels are to be shown when rendering this image.
        /// </summary>
        public bool ShowLabels
        {
            get { return overlayVisible; }
            set
            {
                if (overlayVisible == value) return;
                overlayVisible = value;
                // Labels affect only what is drawn, so only the display buffers are cleared and
                // the lookup tables are kept.
                ClearDisplayBuffers();
            }
        }
        #endregion
    }
}
