/*
 * Builds and holds the lookup tables that turn stored pixel values into display values for a DICOM
 * image. The stages are modality rescale or LUT, VOI window or LUT, width and level adjustment,
 * gamma, presentation LUT or inversion, and an optional colour palette. Apply chooses the stages
 * for a channel, fills the three PixelBuffers through ApplyPresentationState, then records in
 * LoadImage the parameters that CompareTo matches. When the loaded flag is true, one combined
 * table lives in the VOI buffer and every getter returns it; when false, the three buffers hold
 * separate red, green and blue tables.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;

internal class DisplayLutState : CacheItem2, IComparable<DisplayLutState>
{
    /// <summary>
    /// Shared by every instance; FindItem and RemoveItem on this list are the only cache operations
    /// shown.
    /// </summary>
    private static readonly WeakReferenceList<DisplayLutState> cache = new WeakReferenceList<DisplayLutState>(10);

    /// <summary>
    /// Fields from here to invert are written by LoadImage and compared field by field in
    /// CompareTo.
    /// </summary>
    private int outputBits;
    private int modalityLut;
    private int voiLut;
    private int presentationLut;
    private int highBit;
    private int bitsStored;
    private int pixelRepresentation;
    private string photometricInterpretation;
    /// <summary>
    /// Compared by reference, not by content, in CompareTo.
    /// </summary>
    private DicomDataSet presentationState;
    private DrawType drawType;
    private DicomImage.ChannelId channel;
    private float windowWidth;
    private float windowCenter;
    private float rescaleSlope;
    private float rescaleIntercept;
    private float widthMultiplier, levelShift;
    private bool invert;

    /// <summary>
    /// Cleared by ApplyPresentationState whenever the result depends on a palette, an explicit or
    /// dataset table, presentation state or gamma; Apply then overwrites it with the caller's
    /// canCache.
    /// </summary>
    private bool cacheable = true;

    private PixelBuffer modalityLookup;
    private PixelBuffer voiLookup;
    private PixelBuffer presentationLookup;
    /// <summary>
    /// True once LoadImage has run; ResetLookups clears it, and CompareTo treats an unready state
    /// as different from everything.
    /// </summary>
    private bool ready;
    /// <summary>
    /// True means one combined table in the VOI buffer; false means three per-channel tables.
    /// </summary>
    private bool loaded;
    private bool frozen;

    /// <summary>
    /// The new state starts with empty buffers, loaded set and ready cleared.
    /// </summary>
    public DisplayLutState()
    {
        CreateLookups();
    }

    /// <summary>
    /// Counts unsigned entries once and byte entries twice, summed over all three buffers; a buffer
    /// with neither array adds nothing.
    /// </summary>
    public override int ComputeSize()
    {
        int size = 0;

        if (ModalityLookup().GetUnsignedSamples() != null) size += ModalityLookup().GetUnsignedSamples().Length;
        if (ModalityLookup().GetByteSamples() != null) size += ModalityLookup().GetByteSamples().Length * 2;
        if (PresentationLookup().GetUnsignedSamples() != null) size += PresentationLookup().GetUnsignedSamples().Length;
        if (PresentationLookup().GetByteSamples() != null) size += PresentationLookup().GetByteSamples().Length * 2;
        if (VoiLookup().GetUnsignedSamples() != null) size += VoiLookup().GetUnsignedSamples().Length;
        if (VoiLookup().GetByteSamples() != null) size += VoiLookup().GetByteSamples().Length * 2;

        return size;
    }

    public byte[] GetVoiBytes()
    {
        return VoiLookup().GetByteSamples();
    }

    /// <summary>
    /// In combined mode the modality getters return the VOI table, because ApplyPresentationState
    /// leaves the single result there.
    /// </summary>
    public byte[] GetModalityBytes()
    {
        if (IsLoaded())
        {
            return GetVoiBytes();
        }

        return ModalityLookup().GetByteSamples();
    }

    public byte[] GetVoiBytesOrDefault()
    {
        if (IsLoaded())
        {
            return GetVoiBytes();
        }

        return VoiLookup().GetByteSamples();
    }

    /// <summary>
    /// In combined mode this also returns the VOI table; only in per-channel mode does it return
    /// the blue table.
    /// </summary>
    public byte[] GetPresentationBytes()
    {
        if (IsLoaded())
        {
            return GetVoiBytes();
        }

        return PresentationLookup().GetByteSamples();
    }

    public ushort[] GetVoiValues()
    {
        return VoiLookup().GetUnsignedSamples();
    }

    public ushort[] GetModalityValues()
    {
        if (IsLoaded())
        {
            return GetVoiValues();
        }

        return ModalityLookup().GetUnsignedSamples();
    }

    public ushort[] GetVoiValuesOrDefault()
    {
        if (IsLoaded())
        {
            return GetVoiValues();
        }

        return VoiLookup().GetUnsignedSamples();
    }

    public ushort[] GetPresentationValues()
    {
        if (IsLoaded())
        {
            return GetVoiValues();
        }

        return PresentationLookup().GetUnsignedSamples();
    }

    public PixelBuffer ModalityLookup()
    {
        return modalityLookup;
    }

    private void SetModalityLookup(PixelBuffer value)
    {
        modalityLookup = value;
    }

    public PixelBuffer VoiLookup()
    {
        return voiLookup;
    }

    private void SetVoiLookup(PixelBuffer value)
    {
        voiLookup = value;
    }

    public PixelBuffer PresentationLookup()
    {
        return presentationLookup;
    }

    private void SetPresentationLookup(PixelBuffer value)
    {
        presentationLookup = value;
    }

    public bool IsReady()
    {
        return ready;
    }

    private void SetReady(bool value)
    {
        ready = value;
    }

    public bool IsLoaded()
    {
        return loaded;
    }

    private void SetLoaded(bool value)
    {
        loaded = value;
    }

    public bool IsFrozen()
    {
        return frozen;
    }

    private void SetFrozen(bool value)
    {
        frozen = value;
    }

    /// <summary>
    /// Returns only 0 or 1, so it works as an equality test, not an ordering. It gives 0 only when
    /// other is ready and all recorded parameters match exactly, with the presentation state
    /// compared by reference.
    /// </summary>
    public int CompareTo(DisplayLutState other)
    {
        if (!other.IsReady())
        {
            return 1;
        }

        if (other.drawType != drawType || other.IsFrozen() != IsFrozen() || other.outputBits != outputBits ||
            other.channel != channel || !ReferenceEquals(other.presentationState, presentationState) ||
            other.windowWidth != windowWidth || other.windowCenter != windowCenter ||
            other.rescaleSlope != rescaleSlope || other.rescaleIntercept != rescaleIntercept ||
            other.modalityLut != modalityLut || other.voiLut != voiLut || other.presentationLut != presentationLut ||
            other.photometricInterpretation != photometricInterpretation || other.bitsStored != bitsStored ||
            other.highBit != highBit || other.pixelRepresentation != pixelRepresentation ||
            other.invert != invert || other.widthMultiplier != widthMultiplier || other.levelShift != levelShift)
        {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Removes this instance from the shared list only when it is cacheable and the registry word
    /// UseGlobalLUTCache, read with a default of 1, is positive.
    /// </summary>
    private void UpdateGlobalCache()
    {
        if (cacheable == false)
        {
            return;
        }

        if (DicomGlobal.GetRegWord("UseGlobalLUTCache", 1) > 0)
        {
            cache.RemoveItem(this);
        }
    }

    public static DisplayLutState GetCached(DisplayLutState state)
    {
        return cache.FindItem(state);
    }

    public bool IsVoiEnabled()
    {
        return VoiLookup().IsIdentityMapping();
    }

    /// <summary>
    /// Channels 0 to 2 get every stage, channel 3 gets none, channel 4 gets modality only, and any
    /// other channel value keeps all four. Frozen input also drops modality. The tables are built
    /// before LoadImage marks the state ready, because building resets the ready flag.
    /// </summary>
    public void Apply(DicomImage image, DrawType type, int first, int last, int bits, IList<Color> colours,
        DicomImage.ChannelId channelId, bool isFrozen, DicomDataSet state, bool canCache)
    {
        bool modality = true, voi = true, presentation = true, palette = true;

        switch (channelId)
        {
            case DicomImage.ChannelId.Channel0:
            case DicomImage.ChannelId.Channel1:
            case DicomImage.ChannelId.Channel2:
                break;
            case DicomImage.ChannelId.Channel3:
                modality = false;
                voi = false;
                presentation = false;
                palette = false;
                break;
            case DicomImage.ChannelId.Channel4:
                modality = true;
                voi = false;
                presentation = false;
                palette = false;
                break;
        }

        if (isFrozen)
        {
            modality = false;
        }

        ApplyPresentationState(image, type, first, last, bits, modality, voi, presentation, palette, colours, isFrozen, state);
        LoadImage(image, type, bits, channelId, isFrozen, state);
        // The caller's canCache replaces whatever ApplyPresentationState decided, so a state
        // marked uncacheable there still reaches UpdateGlobalCache if canCache is true.
        cacheable = canCache;

        if (cacheable)
        {
            UpdateGlobalCache();
        }
    }

    /// <summary>
    /// Records every input that CompareTo checks and marks the state ready. The return value is
    /// TryGetWindow's, so a missing window is reported without undoing the other assignments.
    /// Non-primary channels pass true as TryGetWindow's third argument.
    /// </summary>
    internal bool LoadImage(DicomImage image, DrawType type, int bits, DicomImage.ChannelId channelId, bool isFrozen, DicomDataSet state)
    {
        drawType = type;
        outputBits = bits;

        SetFrozen(isFrozen);
        SetReady(true);
        channel = channelId;
        presentationState = state;
        modalityLut = image.ModalityLUT;
        voiLut = image.VoiLUT;
        presentationLut = image.PresentationLUT;
        image.DataSet.GetRescaleParameters(out rescaleSlope, out rescaleIntercept, true, 1);

        photometricInterpretation = image.UncompressedPI;
        bitsStored = image.DataSet.BitsStored;
        highBit = image.DataSet.HighBit;
        pixelRepresentation = image.DataSet.PixelRepresentation;
        invert = image.Invert;

        levelShift = image.LevelShift;
        widthMultiplier = image.WidthMultiplier;

        return image.TryGetWindow(out windowCenter, out windowWidth, channelId != DicomImage.ChannelId.Channel0);
    }

    /// <summary>
    /// Runs the stages in a fixed order, each reshaping the VOI buffer in place: unpack or palette,
    /// modality, VOI window or LUT, width and level adjustment, gamma, presentation or inversion,
    /// palette, then pixel padding. A table whose load fails falls back to the computed rescale,
    /// window or inversion for that stage.
    /// </summary>
    public void ApplyPresentationState(DicomImage image, DrawType type, int first, int last, int bits, bool applyModality,
        bool applyVoi, bool applyPresentation, bool applyPalette, IList<Color> colours, bool isFrozen, DicomDataSet state)
    {
        int modalityIndex = image.ModalityLUT;
        int voiIndex = image.VoiLUT;
        int presentationIndex = image.PresentationLUT;

        // IsLoaded is read here, before ResetLookups, so it reflects the layout left by the
        // previous call.
        bool hasState = IsLoaded() && state != null;
        string photometric = image.UncompressedPI;
        bool hasColours = colours != null;
        bool useModality = applyModality && modalityIndex > 0;
        bool useVoi = applyVoi && voiIndex > 0;
        bool usePresentation = applyPresentation && presentationIndex > 0;

        DicomDataSet features = image.a(state, PresentationStateFeatures.All);

        ModalityLookup().ResetIfEmpty();
        VoiLookup().ResetIfEmpty();
        PresentationLookup().ResetIfEmpty();

        int outBits = bits;
        // Sets loaded to true and clears ready and frozen; the palette branches below set loaded
        // again as needed.
        ResetLookups();

        int bitsAllocated;
        int storedBits;
        int highBitValue;
        bool isSigned;

        if (isFrozen)
        {
            // Frozen data is treated as signed 13-bit samples with high bit 12 and a VOI ceiling
            // of 4095, whatever the dataset says.
            bitsAllocated = 13;
            storedBits = 13;
            highBitValue = 12;
            isSigned = true;
            VoiLookup().SetMaxValue(4095d);
        }
        else
        {
            bitsAllocated = image.DataSet.BitsAllocated;
            storedBits = image.DataSet.BitsStored;
            highBitValue = image.DataSet.HighBit;
            isSigned = image.DataSet.PixelRepresentation > 0;
        }

        // Rounds the allocated bits up to whole bytes, so 12 or 13 bits become 16 and the table
        // has 65536 entries.
        int paddedBits = (bitsAllocated + 7) / 8 * 8;
        int entries = 1 << paddedBits;

        // Palette colour images load their red, green and blue tables into the modality, VOI and
        // presentation buffers as 16-bit tables.
        if (photometric == "PALETTE COLOR")
        {
            cacheable = false;

            ushort[] red, green, blue;
            image.LoadPaletteLuts(out red, out green, out blue);
            ModalityLookup().LoadUnsignedWithBitDepth(red, first, last, 16);
            VoiLookup().LoadUnsignedWithBitDepth(green, first, last, 16);
            PresentationLookup().LoadUnsignedWithBitDepth(blue, first, last, 16);
            SetLoaded(false);

            // For mono and palette draw types, the three channels are merged entry by entry into
            // the VOI buffer. The loop stops at the shortest table or the entry count, and the
            // result is treated as one combined table.
            if ((type == DrawType.MONO8)
                || (type == DrawType.MONO16)
                || (type == DrawType.PALETTE8)
                || (type == DrawType.PALETTE16))
            {
                int index = 0;
                while (index < entries
                       && index < ModalityLookup().GetSamples().Length
                       && index < VoiLookup().GetSamples().Length
                       && index < PresentationLookup().GetSamples().Length)
                {
                    VoiLookup().GetSamples()[index] = ArrayFactory.a((ushort) ModalityLookup().GetSamples()[index],
                        (ushort) VoiLookup().GetSamples()[index], (ushort) PresentationLookup().GetSamples()[index]);
                    index++;
                }

                ModalityLookup().ResetIfEmpty();
                PresentationLookup().ResetIfEmpty();
                SetLoaded(true);
            }

            // The VOI table is scaled to 0 to 255; the other two are scaled too only when they
            // still hold separate channels.
            VoiLookup().MapRange(0, 255);

            if (!IsLoaded())
            {
                ModalityLookup().MapRange(0, 255);
                PresentationLookup().MapRange(0, 255);
            }
        }
        else
        {
            // Non-palette images start from an identity ramp over first to last, shaped by the
            // stored bits, high bit and sign.
            VoiLookup().UnpackBits(first, last, paddedBits, isSigned, storedBits, highBitValue);
        }

        PixelBuffer modalityTable = new PixelBuffer();

        // Table source priority is the presentation state's modality sequence, then the image's
        // explicit LUT, then the dataset sequence. A failed load clears useModality, so the
        // rescale below is used instead.
        if (useModality)
        {
            if (hasState && image.HasFeature(PresentationStateFeatures.ModalityTransform))
            {
                cacheable = false;
                useModality &= modalityTable.TryLoadFromDataSet(features, Keyword.ModalityLUTSequence, modalityIndex);
            }
            else if (image.ExplicitModalityLUT != null)
            {
                modalityTable.LoadFromLookupTable(image.ExplicitModalityLUT);
            }
            else
            {
                useModality &= modalityTable.TryLoadFromDataSet(features, Keyword.ModalityLUTSequence, modalityIndex);
            }

            // Any table that is actually used makes the result uncacheable.
            cacheable &= !useModality;
        }

        // VOI comes from the presentation state only when it has the VOI feature and the image has
        // pixel data, or the registry word AllowColourPSWindowing is positive.
        bool voiFromState = hasState
            && (image.HasPixelData() || DicomGlobal.GetRegWord("AllowColourPSWindowing") > 0)
            && image.HasFeature(PresentationStateFeatures.VoiTransform);

        DicomDataSet voiSource = image.DataSet;

        if (voiFromState)
        {
            cacheable = false;
            DicomAttribute softcopyVoi = features.GetAttribute(Keyword.SoftcopyVOILUTSequence);
            // The frame's softcopy VOI item may be null; the table load and the window read below
            // both check for that.
            voiSource = image.FindFrameDataSet(softcopyVoi, false);
        }

        PixelBuffer voiTable = new PixelBuffer();

        if (useVoi)
        {
            if (voiFromState)
            {
                cacheable = false;
                useVoi &= voiSource != null && voiTable.TryLoadFromDataSet(voiSource, Keyword.VOILUTSequence, voiIndex);
            }
            else if (image.ExplicitVOILUT != null)
            {
                voiTable.LoadFromLookupTable(image.ExplicitVOILUT);
            }
            else
            {
                useVoi &= voiSource != null && voiTable.TryLoadFromDataSet(voiSource, Keyword.VOILUTSequence, voiIndex);
            }

            cacheable &= !useVoi;
        }

        PixelBuffer presentationTable = new PixelBuffer();

        if (usePresentation)
        {
            if (hasState && image.HasFeature(PresentationStateFeatures.PresentationTransform))
            {
                cacheable = false;
                usePresentation &= presentationTable.TryLoadFromDataSet(features, Keyword.PresentationLUTSequence, presentationIndex);
            }
            else if (image.ExplicitPresentationLUT != null)
            {
                presentationTable.LoadFromLookupTable(image.ExplicitPresentationLUT);
            }
            else
            {
                usePresentation &= presentationTable.TryLoadFromDataSet(features, Keyword.PresentationLUTSequence, presentationIndex);
            }

            cacheable &= !usePresentation;
        }

        // Without a modality table, the rescale slope and intercept for the current frame are
        // applied as a straight line, clamped to the signed 32-bit range.
        if (applyModality)
        {
            if (useModality)
            {
                cacheable = false;
                VoiLookup().CopyFrom(modalityTable);
            }
            else
            {
                float slope, intercept;
                features.GetRescaleParameters(out slope, out intercept, true, image.Frame);
                VoiLookup().ApplyLinearTransform(intercept, slope, -2.147483647E+09, 2147483647.0);
            }
        }

        if (applyVoi)
        {
            if (useVoi)
            {
                cacheable = false;
                VoiLookup().CopyFrom(voiTable);
            }
            else
            {
                float width = 0.0f;
                float center = 0.0f;
                VoiLUTFunction function = VoiLUTFunction.Linear;

                if (voiFromState)
                {
                    if (voiSource != null)
                    {
                        DicomAttribute centerAttribute = voiSource.GetAttribute(Keyword.WindowCenter);
                        DicomAttribute widthAttribute = voiSource.GetAttribute(Keyword.WindowWidth);
                        function = voiSource.VoiLUTFunction;

                        // Both window attributes must have values, or width stays 0 and the
                        // fallback below runs.
                        if (centerAttribute.ExistsWithValue && widthAttribute.ExistsWithValue)
                        {
                            center = ArrayFactory.h(centerAttribute.GetValueAt(1));
                            width = ArrayFactory.h(widthAttribute.GetValueAt(1));
                        }
                    }

                    // A zero width means the presentation state gave no window. The registry word
                    // UseImageWLIfMissingFromPS picks the image window; otherwise the full current
                    // range is used, so low -1024 and high 3071 give width 4096 and center 1023.5.
                    if (width == 0.0f)
                    {
                        if (DicomGlobal.GetRegWord("UseImageWLIfMissingFromPS", 0) > 0)
                        {
                            image.TryGetWindow(out center, out width, true);
                        }
                        else
                        {
                            VoiLookup().FillWindowedSamples();
                            float low, high;
                            VoiLookup().GetScaledEndpoints(out low, out high);
                            width = Math.Abs(high - low) + 1.0f;
                            center = (high + low) / 2.0f;
                        }
                    }
                }
                else
                {
                    image.TryGetWindow(out center, out width, true);
                    function = image.VOILUTFunction;
                }

                // All three buffers are clamped to the 16-bit range before the window is applied.
                VoiLookup().SetMaxValue(ushort.MaxValue);
                VoiLookup().SetMinValue(0);
                ModalityLookup().SetMaxValue(ushort.MaxValue);
                ModalityLookup().SetMinValue(0);
                PresentationLookup().SetMaxValue(ushort.MaxValue);
                PresentationLookup().SetMinValue(0);

                int top;
                int bottom;

                // The window's output spans the presentation table's index range when one will be
                // applied, otherwise the full output depth, so 8 bits gives 0 to 255.
                if (usePresentation)
                {
                    top = presentationTable.GetEndIndex();
                    bottom = presentationTable.GetStartIndex();
                }
                else
                {
                    top = (1 << outBits) - 1;
                    bottom = 0;
                }

                // Maps center to the middle of the output and width to its span. With center 40,
                // width 400 and output 0 to 255, the slope is 0.6375 and the intercept is 102, so
                // -160 maps to 0 and 240 maps to 255.
                if (function == VoiLUTFunction.Linear)
                {
                    double slope = (double) (top - bottom) / width;
                    double intercept = (top + bottom) / 2.0 - center * slope;
                    VoiLookup().ApplyLinearTransform(intercept, slope, bottom, top);
                    ModalityLookup().ApplyLinearTransform(intercept, slope, bottom, top);
                    PresentationLookup().ApplyLinearTransform(intercept, slope, bottom, top);
                }
                else if (function == VoiLUTFunction.Sigmoid)
                {
                    // The sigmoid replaces each filled sample with an S-curve between the buffer's
                    // min and max, reaching the midpoint at center; width sets how steep it is.
                    VoiLookup().FillWindowedSamples();
                    int[] samples = VoiLookup().GetSamples();

                    for (int index = 0; index < samples.Length; index++)
                    {
                        samples[index] = (int) (VoiLookup().GetMinValue() +
                                                ((VoiLookup().GetMaxValue() - VoiLookup().GetMinValue()) /
                                                 (1 +
                                                  Math.Exp(-4 * (samples[index] - center) / width))));
                    }
                }
            }
        }

        // Stretches or shifts the curve around the point where it crosses the midpoint between min
        // and max. With crossing 2048 and multiplier 2, index 3048 reads from 2548; a level shift
        // of 100 moves that to 2448. If there is no crossing, the stretch is around index 0.
        if (image.WidthMultiplier != 1 || image.LevelShift != 0)
        {
            VoiLookup().FillWindowedSamples();

            int middle = (int) ((VoiLookup().GetMaxValue() + VoiLookup().GetMinValue()) / 2.0);
            int[] samples = VoiLookup().GetSamples();
            int crossing = 0;

            for (int index = VoiLookup().GetSourceStart(); index < VoiLookup().GetSourceEnd() - 1; index++)
            {
                if (samples[index] <= middle ^
                    samples[index + 1] <= middle)
                {
                    crossing = index;
                    break;
                }
            }

            int storedBitCount = image.DataSet.BitsStored;
            // The stretch works on 2 to the power BitsStored entries, capped at the table length.
            // Indices are masked to that size, and sources are clamped into it.
            int count = storedBitCount >= 0 && storedBitCount < 31 ? 1 << storedBitCount : samples.Length;

            if (count <= 0 || count > samples.Length)
            {
                count = samples.Length;
            }

            int mask = count - 1;

            // Reads come from a copy, because writing samples in place would feed stretched values
            // back into later lookups.
            int[] original = ArrayFactory.b(count);
            Array.Copy(samples, original, count);

            for (int index = VoiLookup().GetSourceStart(); index < VoiLookup().GetSourceEnd() - 1; index++)
            {
                int source = (int) (((index & mask) - crossing) / image.WidthMultiplier + crossing - image.LevelShift);

                if (source < 0)
                {
                    source = 0;
                }
                else if (source > mask)
                {
                    source = mask;
                }

                samples[index] = original[source];
            }
        }

        // Gamma is skipped when the presentation state carries its own gamma. The curve is scaled
        // so the top input lands near the top output: with 8 bits and gamma 2, entry 128 becomes
        // 64 and entry 255 becomes 254.
        if (!(hasState && image.HasFeature(PresentationStateFeatures.Gamma)) && image.Gamma != 1)
        {
            cacheable = false;
            int size = 1 << outBits;
            double gamma = image.Gamma;

            double scale = size / Math.Pow(size, gamma);

            ushort[] curve = ArrayFactory.e(size);

            for (int index = 0; index < size; index++)
            {
                curve[index] = (ushort) (Math.Pow(index, gamma) * scale);
            }

            PixelBuffer gammaTable = new PixelBuffer();
            gammaTable.LoadUnsignedWithBitDepth(curve, 0, size - 1, outBits);
            VoiLookup().CopyFrom(gammaTable);
        }

        if (applyPresentation)
        {
            if (usePresentation)
            {
                cacheable = false;
                // The VOI output is rescaled to the presentation table's index range before that
                // table is composed onto it.
                VoiLookup().MapRange(presentationTable.GetStartIndex(), presentationTable.GetEndIndex());
                VoiLookup().CopyFrom(presentationTable);
            }
            else
            {
                bool inverse = image.Invert;

                // A presentation state's shape overrides the image's invert flag; otherwise
                // MONOCHROME1 flips whatever the invert flag says.
                if (hasState && image.HasFeature(PresentationStateFeatures.PresentationTransform))
                {
                    DicomAttribute shape = features.GetAttribute(Keyword.PresentationLUTShape);
                    inverse = shape.ExistsWithValue && shape.String == "INVERSE";
                }
                else
                {
                    inverse ^= photometric == "MONOCHROME1";
                }

                if (inverse)
                {
                    VoiLookup().InvertWindow();
                }
            }

            VoiLookup().MapRange(0, (1 << outBits) - 1);
        }

        // A supplied palette turns the result into three tables. The grey ramp is scaled to
        // palette indices and cloned for each channel, then composed with colour component 1 in
        // VOI, 0 in modality and 2 in presentation.
        if (hasColours && applyPalette)
        {
            SetLoaded(false);
            VoiLookup().MapRange(0, colours.Count - 1);
            SetPresentationLookup(VoiLookup().Clone() as PixelBuffer);
            SetModalityLookup(VoiLookup().Clone() as PixelBuffer);

            PixelBuffer channelTable = new PixelBuffer();
            channelTable.LoadPalette(colours, 1);
            VoiLookup().CopyFrom(channelTable);

            channelTable = new PixelBuffer();
            channelTable.LoadPalette(colours, 0);
            ModalityLookup().CopyFrom(channelTable);

            channelTable = new PixelBuffer();
            channelTable.LoadPalette(colours, 2);
            PresentationLookup().CopyFrom(channelTable);

            VoiLookup().MapRange(0, (1 << outBits) - 1);
            ModalityLookup().MapRange(0, (1 << outBits) - 1);
            PresentationLookup().MapRange(0, (1 << outBits) - 1);
        }

        VoiLookup().FillWindowedSamples();

        // Per-channel tables are filled and returned as they are; pixel padding is applied only to
        // a combined table.
        if (!IsLoaded())
        {
            ModalityLookup().FillWindowedSamples();
            PresentationLookup().FillWindowedSamples();
            return;
        }

        DicomAttribute padding = image.DataSet[Keyword.PixelPaddingValue];

        if (!padding.ExistsWithValue)
        {
            return;
        }

        // Without a range limit the padding range is the single padding value.
        ushort paddingEnd, paddingStart = paddingEnd = padding.FirstUInt16();

        DicomAttribute paddingLimit = image.DataSet[Keyword.PixelPaddingRangeLimit];

        if (paddingLimit.ExistsWithValue)
        {
            paddingEnd = paddingLimit.FirstUInt16();

            // A limit below the padding value is passed, with that value, to ArrayFactory.a by
            // reference.
            if (paddingEnd < paddingStart)
            {
                ArrayFactory.a(ref paddingStart, ref paddingEnd);
            }
        }

        // Each padding value is zeroed in every sample array the VOI buffer holds, skipping values
        // past an array's end. The loop uses int, so a limit of 65535 still ends.
        for (int value = paddingStart; value <= paddingEnd; value++)
        {
            if (VoiLookup().GetByteSamples() != null)
            {
                if (value < VoiLookup().GetByteSamples().Length)
                {
                    VoiLookup().GetByteSamples()[value] = 0;
                }
            }

            if (VoiLookup().GetUnsignedSamples() != null)
            {
                if (value < VoiLookup().GetUnsignedSamples().Length)
                {
                    VoiLookup().GetUnsignedSamples()[value] = 0;
                }
            }

            if (VoiLookup().GetSamples() != null)
            {
                if (value < VoiLookup().GetSamples().Length)
                {
                    VoiLookup().GetSamples()[value] = 0;
                }
            }
        }
    }

    /// <summary>
    /// Marks the buffers as one combined, unready, unfrozen table, so ApplyPresentationState must
    /// run and LoadImage must follow before CompareTo can match this state.
    /// </summary>
    public void ResetLookups()
    {
        ModalityLookup().ResetIfEmpty();
        VoiLookup().ResetIfEmpty();
        PresentationLookup().ResetIfEmpty();

        SetLoaded(true);
        SetReady(false);
        SetFrozen(false);
    }

    /// <summary>
    /// Fresh buffers replace any existing ones, so tables previously returned by the getters are no
    /// longer updated by this state.
    /// </summary>
    internal void CreateLookups()
    {
        SetModalityLookup(new PixelBuffer());
        SetVoiLookup(new PixelBuffer());
        SetPresentationLookup(new PixelBuffer());
        ResetLookups();
    }
}
