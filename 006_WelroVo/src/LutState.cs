/*
 * Builds and holds the lookup tables that turn a DICOM image's stored pixel values into display
 * values. Configure chooses which stages apply from the draw options, then BuildLuts folds rescale
 * or modality table, window or VOI table, width multiplier and level shift, gamma, inversion or
 * presentation table, optional palette and pixel padding into three LutBuilder objects. When the
 * dirty flag is set, one VOI table serves all three getters; when it is clear, the three builders
 * hold separate colour channels. LoadImage then records the settings that went into the tables,
 * and CompareTo matches states on those settings so the shared static cache can hand back an
 * already built state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;

internal class LutState : Timestamped, IComparable<LutState>
{
    /// <summary>
    /// One cache, created with a size of 10, is shared by every LutState instance.
    /// </summary>
    static LutState()
    {
        cache = new SizedCache<LutState>(10);
    }

    /// <summary>
    /// A new state has three empty builders, is dirty and is not default, so CompareTo matches
    /// nothing against it until LoadImage has run.
    /// </summary>
    public LutState()
    {
        InitializeState();
    }

    private static readonly SizedCache<LutState> cache;

    /// <summary>
    /// Output bit depth recorded by LoadImage and compared in CompareTo.
    /// </summary>
    private int outputBits;

    /// <summary>
    /// Cleared by BuildLuts whenever a table depends on a presentation state, palette colour data,
    /// gamma or an applied LUT sequence; Configure then overwrites it with the caller's allowCache
    /// value.
    /// </summary>
    private bool cacheable = true;

    /// <summary>
    /// Sums the 16-bit table lengths plus twice each byte array length across all three builders; a
    /// null table adds nothing, so an unbuilt state ranks 0.
    /// </summary>
    public override int GetRank()
    {
        int size = 0;

        if (GetModalityLut().GetTable16() != null)
        {
            size += GetModalityLut().GetTable16().Length;
        }

        if (GetVoiLut().GetTable16() != null)
        {
            size += GetVoiLut().GetTable16().Length;
        }

        if (GetVoiLut().GetBytes() != null)
        {
            size += GetVoiLut().GetBytes().Length * 2;
        }

        if (GetPresentationLut().GetTable16() != null)
        {
            size += GetPresentationLut().GetTable16().Length;
        }

        if (GetModalityLut().GetBytes() != null)
        {
            size += GetModalityLut().GetBytes().Length * 2;
        }

        if (GetPresentationLut().GetBytes() != null)
        {
            size += GetPresentationLut().GetBytes().Length * 2;
        }

        return size;
    }

    public byte[] GetVoiLutBytes()
    {
        return GetVoiLut().GetBytes();
    }

    /// <summary>
    /// In dirty (single-table) mode the VOI builder stands in for the modality channel.
    /// </summary>
    public byte[] GetModalityLutBytes()
    {
        if (IsDirty())
        {
            return GetVoiLutBytes();
        }

        return GetModalityLut().GetBytes();
    }

    /// <summary>
    /// Both branches return the VOI builder's bytes.
    /// </summary>
    public byte[] GetVoiLutBytesOrDefault()
    {
        if (IsDirty())
        {
            return GetVoiLutBytes();
        }

        return GetVoiLut().GetBytes();
    }

    public byte[] GetPresentationLutBytes()
    {
        // In dirty mode the presentation channel also falls back to the VOI bytes.
        if (IsDirty())
        {
            return GetVoiLutBytes();
        }

        return GetPresentationLut().GetBytes();
    }

    public ushort[] GetVoiLutValues()
    {
        return GetVoiLut().GetTable16();
    }

    /// <summary>
    /// Same fallback rule as the byte getters, applied to the 16-bit tables.
    /// </summary>
    public ushort[] GetModalityLutValues()
    {
        if (IsDirty())
        {
            return GetVoiLutValues();
        }

        return GetModalityLut().GetTable16();
    }

    public ushort[] GetVoiLutValuesOrDefault()
    {
        if (IsDirty())
        {
            return GetVoiLutValues();
        }

        return GetVoiLut().GetTable16();
    }

    public ushort[] GetPresentationLutValues()
    {
        if (IsDirty())
        {
            return GetVoiLutValues();
        }

        return GetPresentationLut().GetTable16();
    }

    public LutBuilder GetModalityLut()
    {
        return modalityLut;
    }

    private void SetModalityLut(LutBuilder value)
    {
        modalityLut = value;
    }

    public LutBuilder GetVoiLut()
    {
        return voiLut;
    }

    private void SetVoiLut(LutBuilder value)
    {
        voiLut = value;
    }

    public LutBuilder GetPresentationLut()
    {
        return presentationLut;
    }

    private void SetPresentationLut(LutBuilder value)
    {
        presentationLut = value;
    }

    /// <summary>
    /// True only between LoadImage and the next ResetLuts; CompareTo requires it of the other
    /// state.
    /// </summary>
    public bool IsDefault()
    {
        return isDefault;
    }

    private void SetDefault(bool value)
    {
        isDefault = value;
    }

    /// <summary>
    /// True means only the VOI table is meaningful; false means the three builders hold separate
    /// channels.
    /// </summary>
    public bool IsDirty()
    {
        return isDirty;
    }

    private void SetDirty(bool value)
    {
        isDirty = value;
    }

    /// <summary>
    /// Holds the preRescaled value Configure passes to LoadImage.
    /// </summary>
    public bool IsReady()
    {
        return isReady;
    }

    private void SetReady(bool value)
    {
        isReady = value;
    }

    /// <summary>
    /// Works as an equality test, not an ordering: it returns 0 when every recorded setting matches
    /// and 1 otherwise, never -1. Floats are compared exactly and the presentation state by
    /// reference, so an equal but separate data set does not match. The receiver's own default flag
    /// is not checked.
    /// </summary>
    public int CompareTo(LutState other)
    {
        if (!other.IsDefault())
        {
            return 1;
        }

        if (other.drawType != drawType
            || other.IsReady() != IsReady()
            || other.outputBits != outputBits
            || other.drawOptions != drawOptions
            || !ReferenceEquals(other.presentationState, presentationState)
            || other.windowWidth != windowWidth
            || other.windowCenter != windowCenter
            || other.rescaleSlope != rescaleSlope
            || other.rescaleIntercept != rescaleIntercept
            || other.modalityLutSetting != modalityLutSetting
            || other.voiLutSetting != voiLutSetting
            || other.presentationLutSetting != presentationLutSetting
            || other.photometricInterpretation != photometricInterpretation
            || other.bitsStored != bitsStored
            || other.highBit != highBit
            || other.pixelRepresentation != pixelRepresentation
            || other.invert != invert
            || other.widthMultiplier != widthMultiplier
            || other.levelShift != levelShift)
        {
            return 1;
        }

        return 0;
    }

    private void UpdateCache()
    {
        // The global setting defaults to 1 when absent, so caching is on unless it is set to 0.
        if (cacheable && DicomGlobal.GetRegWord("UseGlobalLUTCache", 1) > 0)
        {
            cache.RemoveItem(this);
        }
    }

    /// <summary>
    /// Returns whatever the shared cache's FindAndTouch returns for this key state.
    /// </summary>
    public static LutState AcquireFromCache(LutState state)
    {
        return cache.FindAndTouch(state);
    }

    public bool IsVoiLutEnabled()
    {
        return GetVoiLut().IsIdentity();
    }

    /// <summary>
    /// Runs BuildLuts before LoadImage; that order matters because BuildLuts calls ResetLuts, which
    /// clears the default flag, and LoadImage sets it again so the finished state can match in
    /// CompareTo.
    /// </summary>
    public void Configure(DicomImage image, DrawType drawType, int firstIndex, int lastIndex, int bitDepth, IList<Color> palette, DicomImage.DrawOptions options, bool preRescaled, DicomDataSet presentationState, bool allowCache)
    {
        bool applyModality;
        bool applyVoi;
        bool applyPresentation;
        bool applyPalette;

        // Level0 to Level2 and unknown values apply every stage, Level4 applies only the modality
        // stage, and Level3 applies none.
        switch (options)
        {
            case DicomImage.DrawOptions.Level0:
            case DicomImage.DrawOptions.Level1:
            case DicomImage.DrawOptions.Level2:
                {
                    applyModality = true;
                    applyVoi = true;
                    applyPresentation = true;
                    applyPalette = true;

                    break;
                }

            case DicomImage.DrawOptions.Level4:
                {
                    applyModality = true;
                    applyVoi = false;
                    applyPresentation = false;
                    applyPalette = false;

                    break;
                }

            case DicomImage.DrawOptions.Level3:
                {
                    applyModality = false;
                    applyVoi = false;
                    applyPresentation = false;
                    applyPalette = false;

                    break;
                }

            default:
                {
                    applyModality = true;
                    applyVoi = true;
                    applyPresentation = true;
                    applyPalette = true;

                    break;
                }
        }

        // Pixel data that has already been rescaled must not go through the modality stage again.
        if (preRescaled)
        {
            applyModality = false;
        }

        BuildLuts(image, drawType, firstIndex, lastIndex, bitDepth, applyModality, applyVoi, applyPresentation, applyPalette, palette, preRescaled, presentationState);
        LoadImage(image, drawType, bitDepth, options, preRescaled, presentationState);
        // The caller's flag replaces whatever BuildLuts computed for cacheable.
        cacheable = allowCache;

        if (cacheable)
        {
            UpdateCache();
        }
    }

    /// <summary>
    /// Records the draw parameters and image settings that CompareTo uses as the cache key, marks
    /// the state default, and returns whether the image produced a window.
    /// </summary>
    internal bool LoadImage(DicomImage image, DrawType type, int bitDepth, DicomImage.DrawOptions options, bool ready, DicomDataSet state)
    {
        drawType = type;
        outputBits = bitDepth;
        SetReady(ready);
        SetDefault(true);
        drawOptions = options;
        presentationState = state;

        modalityLutSetting = image.ModalityLUT;
        voiLutSetting = image.VoiLUT;
        presentationLutSetting = image.PresentationLUT;

        // The rescale values are read for frame 1, so every frame shares the same key values.
        image.DataSet.GetRescale(out rescaleSlope, out rescaleIntercept, true, 1);

        photometricInterpretation = image.UncompressedPI;
        bitsStored = image.DataSet.BitsStored;
        highBit = image.DataSet.HighBit;
        pixelRepresentation = image.DataSet.PixelRepresentation;

        invert = image.Invert;
        levelShift = image.LevelShift;
        widthMultiplier = image.WidthMultiplier;

        return image.TryGetWindow(out windowCenter, out windowWidth, options != 0);
    }

    /// <summary>
    /// Applies the stages in a fixed order, each one working on the VOI builder: input domain,
    /// modality, VOI window or table, width multiplier and level shift, gamma, presentation or
    /// inversion, palette, then padding. The use flags say which stages the caller wants; the apply
    /// flags also require a positive setting on the image and a table that loads.
    /// </summary>
    public void BuildLuts(DicomImage image, DrawType drawType, int firstIndex, int lastIndex, int bitDepth, bool useModality, bool useVoi, bool usePresentation, bool usePalette, IList<Color> palette, bool preRescaled, DicomDataSet presentationState)
    {
        int modalitySetting = image.ModalityLUT;
        int voiSetting = image.VoiLUT;
        int presentationSetting = image.PresentationLUT;

        // Reads the dirty flag left by the previous build, because ResetLuts runs further down.
        bool hasPresentationState = IsDirty() && presentationState != null;

        string photometric = image.UncompressedPI;
        bool hasPalette = palette != null;

        bool applyModality = useModality && modalitySetting > 0;
        bool applyVoi = useVoi && voiSetting > 0;
        bool applyPresentation = usePresentation && presentationSetting > 0;

        // The merged data set is the source for rescale values and for the LUT sequences in the
        // fallback branches.
        DicomDataSet state = image.ApplyPresentationState(presentationState, PresentationStateFeatures.All);

        GetModalityLut().ClearTable();
        GetVoiLut().ClearTable();
        GetPresentationLut().ClearTable();

        int bits = bitDepth;

        ResetLuts();

        int allocatedBits;
        int storedBits;
        int topBit;
        bool isSigned;

        // Pre-rescaled input is treated as 13-bit signed data with a VOI maximum of 4095.
        if (preRescaled)
        {
            allocatedBits = 13;
            storedBits = 13;
            topBit = 12;
            isSigned = true;

            GetVoiLut().SetMaxValue(4095d);
        }
        else
        {
            allocatedBits = image.DataSet.BitsAllocated;
            storedBits = image.DataSet.BitsStored;
            topBit = image.DataSet.HighBit;
            isSigned = image.DataSet.PixelRepresentation > 0;
        }

        // Rounds allocated bits up to whole bytes, e.g. 12 gives 16 and 65536 entries, 8 gives 8
        // and 256 entries.
        int containerBits = (allocatedBits + 7) / 8 * 8;
        int entries = 1 << containerBits;

        // Palette colour images load the arrays returned through BuildPaletteLookup's red, green
        // and blue parameters into the modality, VOI and presentation builders, and clearing the
        // dirty flag marks them as separate channels.
        if (photometric == "PALETTE COLOR")
        {
            cacheable = false;

            ushort[] red;
            ushort[] green;
            ushort[] blue;

            image.BuildPaletteLookup(out red, out green, out blue);

            GetModalityLut().LoadUshorts(red, firstIndex, lastIndex, 16);
            GetVoiLut().LoadUshorts(green, firstIndex, lastIndex, 16);
            GetPresentationLut().LoadUshorts(blue, firstIndex, lastIndex, 16);

            SetDirty(false);

            // Monochrome and palette-indexed outputs need a single channel, so each entry becomes
            // a luminance value stored in the VOI table and the state goes back to single-table
            // mode.
            if (drawType == DrawType.MONO8 || drawType == DrawType.MONO16 || drawType == DrawType.PALETTE8 || drawType == DrawType.PALETTE16)
            {
                int paletteEntries = Math.Min(entries, Math.Min(GetModalityLut().GetTable().Length, Math.Min(GetVoiLut().GetTable().Length, GetPresentationLut().GetTable().Length)));

                for (int index = 0; index < paletteEntries; index++)
                {
                    GetVoiLut().GetTable()[index] = ImageUtilities.LuminanceUShort((ushort)GetModalityLut().GetTable()[index], (ushort)GetVoiLut().GetTable()[index], (ushort)GetPresentationLut().GetTable()[index]);
                }

                GetModalityLut().ClearTable();
                GetPresentationLut().ClearTable();
                SetDirty(true);
            }

            GetVoiLut().SetRange(0, 255);

            if (!IsDirty())
            {
                GetModalityLut().SetRange(0, 255);
                GetPresentationLut().SetRange(0, 255);
            }
        }
        else
        {
            // For every other photometric interpretation the VOI builder is set up over the index
            // range with the container width, sign and stored and high bits.
            GetVoiLut().ReadPacked(firstIndex, lastIndex, containerBits, isSigned, storedBits, topBit);
        }

        LutBuilder modalityTable = new LutBuilder();

        // A presentation state's modality transform wins over an explicit table, which wins over
        // the table in the merged data set; a failed load clears applyModality.
        if (applyModality)
        {
            if (hasPresentationState && image.HasFeature(PresentationStateFeatures.ModalityTransform))
            {
                cacheable = false;
                applyModality &= modalityTable.LoadFromDataSet(state, Keyword.ModalityLUTSequence, modalitySetting);
            }
            else if (image.ExplicitModalityLUT != null)
            {
                modalityTable.LoadLookupTable(image.ExplicitModalityLUT);
            }
            else
            {
                applyModality &= modalityTable.LoadFromDataSet(state, Keyword.ModalityLUTSequence, modalitySetting);
            }

            // An applied modality table keeps the state out of the cache.
            cacheable &= !applyModality;
        }

        // Windowing comes from the presentation state only if it has a VOI transform and either
        // the image has valid data or the AllowColourPSWindowing setting is on.
        bool voiFromState = hasPresentationState
            && (image.HasValidData() || DicomGlobal.GetRegWord("AllowColourPSWindowing") > 0)
            && image.HasFeature(PresentationStateFeatures.VoiTransform);

        DicomDataSet voiSource = image.DataSet;

        if (voiFromState)
        {
            cacheable = false;

            DicomAttribute voiSequence = state.GetAttributeByKeyword(Keyword.SoftcopyVOILUTSequence);
            // FindDataSet may return null; the VOI checks below treat that as no table and no
            // window.
            voiSource = image.FindDataSet(voiSequence, false);
        }

        LutBuilder voiTable = new LutBuilder();

        if (applyVoi)
        {
            if (voiFromState)
            {
                cacheable = false;
                applyVoi &= voiSource != null && voiTable.LoadFromDataSet(voiSource, Keyword.VOILUTSequence, voiSetting);
            }
            else if (image.ExplicitVOILUT != null)
            {
                voiTable.LoadLookupTable(image.ExplicitVOILUT);
            }
            else
            {
                applyVoi &= voiSource != null && voiTable.LoadFromDataSet(voiSource, Keyword.VOILUTSequence, voiSetting);
            }

            cacheable &= !applyVoi;
        }

        LutBuilder presentationTable = new LutBuilder();

        if (applyPresentation)
        {
            if (hasPresentationState && image.HasFeature(PresentationStateFeatures.PresentationTransform))
            {
                cacheable = false;
                applyPresentation &= presentationTable.LoadFromDataSet(state, Keyword.PresentationLUTSequence, presentationSetting);
            }
            else if (image.ExplicitPresentationLUT != null)
            {
                presentationTable.LoadLookupTable(image.ExplicitPresentationLUT);
            }
            else
            {
                applyPresentation &= presentationTable.LoadFromDataSet(state, Keyword.PresentationLUTSequence, presentationSetting);
            }

            cacheable &= !applyPresentation;
        }

        // Without a modality table a linear rescale from the merged data set's slope and intercept
        // is used, clamped to the full int range.
        if (useModality)
        {
            if (applyModality)
            {
                cacheable = false;
                GetVoiLut().CopyFrom(modalityTable);
            }
            else
            {
                float slope;
                float intercept;

                state.GetRescale(out slope, out intercept, true, image.Frame);
                GetVoiLut().SetLinear(intercept, slope, -2147483647d, 2147483647d);
            }
        }

        if (useVoi)
        {
            if (applyVoi)
            {
                cacheable = false;
                GetVoiLut().CopyFrom(voiTable);
            }
            else
            {
                // Zero width marks a window not yet found, which triggers the fallbacks below.
                float width = 0f;
                float center = 0f;
                VoiLUTFunction voiFunction = VoiLUTFunction.Linear;

                if (voiFromState)
                {
                    if (voiSource != null)
                    {
                        DicomAttribute centerAttribute = voiSource.GetAttributeByKeyword(Keyword.WindowCenter);
                        DicomAttribute widthAttribute = voiSource.GetAttributeByKeyword(Keyword.WindowWidth);
                        voiFunction = voiSource.VoiLUTFunction;

                        if (centerAttribute.ExistsWithValue && widthAttribute.ExistsWithValue)
                        {
                            center = ImageUtilities.ParseFloat(centerAttribute.GetValueAt(1));
                            width = ImageUtilities.ParseFloat(widthAttribute.GetValueAt(1));
                        }
                    }

                    // With no window in the presentation state, either the image's window is used
                    // or one is derived from the current table's endpoints: low -1024 and high
                    // 3071 give width 4096 and centre 1023.5.
                    if (width == 0f)
                    {
                        if (DicomGlobal.GetRegWord("UseImageWLIfMissingFromPS", 0) > 0)
                        {
                            image.TryGetWindow(out center, out width, true);
                        }
                        else
                        {
                            float low;
                            float high;

                            GetVoiLut().BuildTable();
                            GetVoiLut().MapEndpoints(out low, out high);
                            width = Math.Abs(high - low) + 1f;
                            center = (high + low) / 2f;
                        }
                    }
                }
                else
                {
                    image.TryGetWindow(out center, out width, true);
                    voiFunction = image.VOILUTFunction;
                }

                // All three builders get the full 16-bit output bounds before the window mapping
                // is set.
                GetVoiLut().SetMaxValue(65535d);
                GetVoiLut().SetMinValue(0d);
                GetModalityLut().SetMaxValue(65535d);
                GetModalityLut().SetMinValue(0d);
                GetPresentationLut().SetMaxValue(65535d);
                GetPresentationLut().SetMinValue(0d);

                int outputMax;
                int outputMin;

                // The window maps onto the presentation table's index range if one applies,
                // otherwise onto 0 to 2^bits-1, e.g. 0 to 255 for 8 bits.
                if (applyPresentation)
                {
                    outputMax = presentationTable.GetMaxIndex();
                    outputMin = presentationTable.GetMinIndex();
                }
                else
                {
                    outputMax = (1 << bits) - 1;
                    outputMin = 0;
                }

                // For the default function the centre maps to mid-output: with 8 bits, width 400
                // and centre 40, slope is 255/400 = 0.6375 and intercept 127.5 - 25.5 = 102.
                // Functions other than linear and sigmoid leave the VOI builder unchanged.
                if (voiFunction == default(VoiLUTFunction))
                {
                    double slope = (double)(outputMax - outputMin) / width;
                    double intercept = (outputMax + outputMin) / 2d - center * slope;

                    GetVoiLut().SetLinear(intercept, slope, outputMin, outputMax);
                    GetModalityLut().SetLinear(intercept, slope, outputMin, outputMax);
                    GetPresentationLut().SetLinear(intercept, slope, outputMin, outputMax);
                }
                else if (voiFunction == VoiLUTFunction.Sigmoid)
                {
                    // Each built entry is replaced by a logistic curve between the builder's min
                    // and max; an entry equal to the centre maps to the midpoint.
                    GetVoiLut().BuildTable();

                    int[] table = GetVoiLut().GetTable();

                    for (int index = 0; index < table.Length; index++)
                    {
                        table[index] = (int)(GetVoiLut().GetMinValue() + (GetVoiLut().GetMaxValue() - GetVoiLut().GetMinValue()) / (1d + Math.Exp(-4f * (table[index] - center) / width)));
                    }
                }
            }
        }

        // Width multiplier and level shift remap the built table around the first index where
        // consecutive entries cross the midpoint of the output range.
        if (image.WidthMultiplier != 1f || image.LevelShift != 0f)
        {
            GetVoiLut().BuildTable();

            int midValue = (int)((GetVoiLut().GetMaxValue() + GetVoiLut().GetMinValue()) / 2d);
            int[] table = GetVoiLut().GetTable();
            int crossing = 0;

            for (int index = GetVoiLut().GetOffset(); index < GetVoiLut().GetLastIndex() - 1; index++)
            {
                if (table[index] <= midValue ^ table[index + 1] <= midValue)
                {
                    crossing = index;
                    break;
                }
            }

            int stored = image.DataSet.BitsStored;
            // The mask keeps indices within the stored bit range; 31 or more stored bits fall back
            // to int.MaxValue.
            int mask = stored >= 0 && stored < 31 ? (1 << stored) - 1 : int.MaxValue;
            int count = (int)Math.Min((long)mask + 1, table.Length);
            int[] original = ImageUtilities.NewIntArray(count);

            Array.Copy(table, original, count);

            for (int index = GetVoiLut().GetOffset(); index < GetVoiLut().GetLastIndex() - 1; index++)
            {
                // Example: crossing 100, multiplier 2 and shift 0 send index 140 to source 120,
                // stretching the ramp to twice its width; a shift of 10 would give source 110.
                // Sources are clamped to the copied range.
                int source = (int)(((index & mask) - crossing) / image.WidthMultiplier + crossing - image.LevelShift);

                if (source < 0)
                {
                    source = 0;
                }

                if (source > count - 1)
                {
                    source = count - 1;
                }

                table[index] = original[source];
            }
        }

        // Gamma is applied here only when the presentation state does not supply its own gamma.
        if (!(hasPresentationState && image.HasFeature(PresentationStateFeatures.Gamma)) && image.Gamma != 1f)
        {
            cacheable = false;

            int levels = 1 << bits;
            double gamma = image.Gamma;
            // The scale keeps the top of the curve near full range: with 8 bits and gamma 2, scale
            // is 256/65536, so index 128 gives 64 and index 255 gives about 254.
            double scale = levels / Math.Pow(levels, gamma);
            ushort[] curve = ImageUtilities.NewUShortArray(levels);

            for (int index = 0; index < levels; index++)
            {
                curve[index] = (ushort)(Math.Pow(index, gamma) * scale);
            }

            LutBuilder gammaTable = new LutBuilder();
            gammaTable.LoadUshorts(curve, 0, levels - 1, bits);
            GetVoiLut().CopyFrom(gammaTable);
        }

        // Without a presentation table, inversion comes from the presentation state's shape when
        // it has a presentation transform; otherwise the image's Invert flag is XORed with
        // MONOCHROME1, so both together cancel out.
        if (usePresentation)
        {
            if (applyPresentation)
            {
                cacheable = false;
                GetVoiLut().SetRange(presentationTable.GetMinIndex(), presentationTable.GetMaxIndex());
                GetVoiLut().CopyFrom(presentationTable);
            }
            else
            {
                bool inverse = image.Invert;

                if (hasPresentationState && image.HasFeature(PresentationStateFeatures.PresentationTransform))
                {
                    DicomAttribute shape = state.GetAttributeByKeyword(Keyword.PresentationLUTShape);
                    inverse = shape.ExistsWithValue && shape.String == "INVERSE";
                }
                else
                {
                    inverse ^= photometric == "MONOCHROME1";
                }

                if (inverse)
                {
                    GetVoiLut().Reverse();
                }
            }

            // The presentation stage leaves the VOI output spanning 0 to 2^bits-1.
            GetVoiLut().SetRange(0, (1 << bits) - 1);
        }

        // Applying a palette switches to three-channel mode: the grey curve is copied into all
        // three builders, then each builder passes through the palette's colour channel 1, 0 or 2.
        if (hasPalette && usePalette)
        {
            SetDirty(false);

            GetVoiLut().SetRange(0, palette.Count - 1);
            SetPresentationLut(GetVoiLut().Copy() as LutBuilder);
            SetModalityLut(GetVoiLut().Copy() as LutBuilder);

            LutBuilder colourTable = new LutBuilder();
            colourTable.LoadColors(palette, 1);
            GetVoiLut().CopyFrom(colourTable);

            colourTable = new LutBuilder();
            colourTable.LoadColors(palette, 0);
            GetModalityLut().CopyFrom(colourTable);

            colourTable = new LutBuilder();
            colourTable.LoadColors(palette, 2);
            GetPresentationLut().CopyFrom(colourTable);

            GetVoiLut().SetRange(0, (1 << bits) - 1);
            GetModalityLut().SetRange(0, (1 << bits) - 1);
            GetPresentationLut().SetRange(0, (1 << bits) - 1);
        }

        GetVoiLut().BuildTable();

        // In three-channel mode the other two tables are built and padding is not applied.
        if (!IsDirty())
        {
            GetModalityLut().BuildTable();
            GetPresentationLut().BuildTable();
            return;
        }

        // In single-table mode, entries for the padding value, or the inclusive range up to
        // PixelPaddingRangeLimit, are zeroed in every table form the VOI builder holds.
        DicomAttribute padding = image.DataSet[Keyword.PixelPaddingValue];

        if (!padding.ExistsWithValue)
        {
            return;
        }

        ushort paddingStart = padding.GetFirstUInt16();
        ushort paddingEnd = paddingStart;
        DicomAttribute paddingLimit = image.DataSet[Keyword.PixelPaddingRangeLimit];

        if (paddingLimit.ExistsWithValue)
        {
            paddingEnd = paddingLimit.GetFirstUInt16();

            // A limit below the padding value is swapped, so 10 and 5 zero indices 5 to 10.
            if (paddingEnd < paddingStart)
            {
                ushort swap = paddingStart;
                paddingStart = paddingEnd;
                paddingEnd = swap;
            }
        }

        for (int index = paddingStart; index <= paddingEnd; index++)
        {
            if (GetVoiLut().GetBytes() != null && index < GetVoiLut().GetBytes().Length)
            {
                GetVoiLut().GetBytes()[index] = 0;
            }

            if (GetVoiLut().GetTable16() != null && index < GetVoiLut().GetTable16().Length)
            {
                GetVoiLut().GetTable16()[index] = 0;
            }

            if (GetVoiLut().GetTable() != null && index < GetVoiLut().GetTable().Length)
            {
                GetVoiLut().GetTable()[index] = 0;
            }
        }
    }

    /// <summary>
    /// Returns the state to an unbuilt, single-table, non-matching condition; BuildLuts relies on
    /// this before rebuilding.
    /// </summary>
    public void ResetLuts()
    {
        GetModalityLut().ClearTable();
        GetVoiLut().ClearTable();
        GetPresentationLut().ClearTable();

        SetDirty(true);
        SetDefault(false);
        SetReady(false);
    }

    /// <summary>
    /// The builders must exist before ResetLuts clears them.
    /// </summary>
    internal void InitializeState()
    {
        SetModalityLut(new LutBuilder());
        SetVoiLut(new LutBuilder());
        SetPresentationLut(new LutBuilder());

        ResetLuts();
    }

    /// <summary>
    /// The following settings are captured by LoadImage and compared field by field in CompareTo.
    /// </summary>
    private int modalityLutSetting;

    private int voiLutSetting;

    private int presentationLutSetting;

    private int highBit;

    private int bitsStored;

    private int pixelRepresentation;

    private string photometricInterpretation;

    private DicomDataSet presentationState;

    private DrawType drawType;

    private DicomImage.DrawOptions drawOptions;

    private float windowWidth;

    private float windowCenter;

    private float rescaleSlope;

    private float rescaleIntercept;

    private float widthMultiplier;

    private float levelShift;

    private bool invert;

    /// <summary>
    /// The three builders; in three-channel mode modality, VOI and presentation hold separate
    /// colour channels.
    /// </summary>
    private LutBuilder modalityLut;

    private LutBuilder voiLut;

    private LutBuilder presentationLut;

    private bool isDefault;

    private bool isDirty;

    private bool isReady;
}
