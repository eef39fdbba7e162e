/*
 * Builds red, green and blue lookup tables that turn stored pixel values into display output,
 * chaining pixel packing or palette expansion, modality rescale or table, VOI windowing, width and
 * level adjustment, gamma, presentation table or inversion, an optional colour palette, and pixel
 * padding. ApplyImage picks which stages run from the render source, calls BuildLuts, then
 * LoadFromImage to record the inputs, and may hand the instance to a shared static pool. CompareTo
 * checks those recorded inputs to decide whether a built state matches another. While the
 * default-window flag is set only the green table carries output, and the red and blue getters
 * return green data instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;

internal class DisplayState : BaseCode, IComparable<DisplayState>
{
  private int outputBits;
  private int modalityLutValue;
  private int voiLutValue;
  private int presentationLutValue;
  private int highBit;
  private int bitsStored;
  private int pixelRepresentation;
  private string photometricInterpretation;
  /// <summary>
  /// Compared by reference in CompareTo, so two equal-content data sets that are different objects
  /// do not match.
  /// </summary>
  private DicomDataSet presentationState;
  private DrawType drawType;
  private DicomImage.RenderSource renderSource;
  private float windowWidth;
  private float windowCenter;
  private float rescaleSlope;
  private float rescaleIntercept;
  private float widthMultiplier;
  private float levelShift;
  private bool invert;
  private LookupMapper redLut;
  private LookupMapper greenLut;
  private LookupMapper blueLut;
  /// <summary>
  /// Set by LoadFromImage and cleared by ClearLuts; CompareTo treats an unloaded other state as a
  /// mismatch.
  /// </summary>
  private bool lutLoaded;
  /// <summary>
  /// True means a single grey table: the red and blue getters fall back to green, and BuildLuts
  /// applies pixel padding only in this case.
  /// </summary>
  private bool defaultWindow;
  private bool customized;
  private static readonly ObjectPool<DisplayState> pool;
  /// <summary>
  /// Only a cacheable state is handed to the pool; BuildLuts clears it whenever presentation-state
  /// data, a palette, a lookup table or gamma shaped the result.
  /// </summary>
  private bool cacheable;

  public DisplayState()
  {
    this.cacheable = true;
    this.InitializeLuts();
  }

  /// <summary>
  /// Sums the entry counts of each channel's word and byte arrays, weighting byte arrays by two;
  /// for example 256 words and 256 bytes on green alone give 256 + 512 = 768.
  /// </summary>
  public override int GetDataLength()
  {
    int num = 0;
    if (this.RedLut().UnsignedPixels() != null)
      num += this.RedLut().UnsignedPixels().Length;
    if (this.RedLut().PixelBytes() != null)
      num += this.RedLut().PixelBytes().Length * 2;
    if (this.GreenLut().UnsignedPixels() != null)
      num += this.GreenLut().UnsignedPixels().Length;
    if (this.GreenLut().PixelBytes() != null)
      num += this.GreenLut().PixelBytes().Length * 2;
    if (this.BlueLut().UnsignedPixels() != null)
      num += this.BlueLut().UnsignedPixels().Length;
    if (this.BlueLut().PixelBytes() != null)
      num += this.BlueLut().PixelBytes().Length * 2;
    return num;
  }

  public byte[] GetGreenBytes()
  {
    return this.GreenLut().PixelBytes();
  }

  /// <summary>
  /// In default-window mode this returns the green bytes, since red is left cleared for grey
  /// output.
  /// </summary>
  public byte[] GetRedBytes()
  {
    return !this.IsDefaultWindow() ? this.RedLut().PixelBytes() : this.GetGreenBytes();
  }

  public byte[] GetGreenBytesPreferred()
  {
    return !this.IsDefaultWindow() ? this.GreenLut().PixelBytes() : this.GetGreenBytes();
  }

  public byte[] GetBlueBytesPreferred()
  {
    return !this.IsDefaultWindow() ? this.BlueLut().PixelBytes() : this.GetGreenBytes();
  }

  public ushort[] GetGreenWords()
  {
    return this.GreenLut().UnsignedPixels();
  }

  public ushort[] GetRedWords()
  {
    return !this.IsDefaultWindow() ? this.RedLut().UnsignedPixels() : this.GetGreenWords();
  }

  public ushort[] GetGreenWordsPreferred()
  {
    return !this.IsDefaultWindow() ? this.GreenLut().UnsignedPixels() : this.GetGreenWords();
  }

  public ushort[] GetBlueWords()
  {
    return !this.IsDefaultWindow() ? this.BlueLut().UnsignedPixels() : this.GetGreenWords();
  }

  public LookupMapper RedLut()
  {
    return this.redLut;
  }

  private void SetRedLut(LookupMapper value)
  {
    this.redLut = value;
  }

  public LookupMapper GreenLut()
  {
    return this.greenLut;
  }

  private void SetGreenLut(LookupMapper value)
  {
    this.greenLut = value;
  }

  public LookupMapper BlueLut()
  {
    return this.blueLut;
  }

  private void SetBlueLut(LookupMapper value)
  {
    this.blueLut = value;
  }

  public bool IsLutLoaded()
  {
    return this.lutLoaded;
  }

  private void SetLutLoaded(bool value)
  {
    this.lutLoaded = value;
  }

  public bool IsDefaultWindow()
  {
    return this.defaultWindow;
  }

  private void SetDefaultWindow(bool value)
  {
    this.defaultWindow = value;
  }

  public bool IsCustomized()
  {
    return this.customized;
  }

  private void SetCustomized(bool value)
  {
    this.customized = value;
  }

  /// <summary>
  /// Returns 1 on the first differing input and 0 when all match; it never returns a negative
  /// value, so it works as a match test rather than an ordering.
  /// </summary>
  public int CompareTo(DisplayState other)
  {
    if (!other.IsLutLoaded())
      return 1;
    if (other.drawType != this.drawType)
      return 1;
    if (other.IsCustomized() != this.IsCustomized())
      return 1;
    if (other.outputBits != this.outputBits)
      return 1;
    if (other.renderSource != this.renderSource)
      return 1;
    if ((object) other.presentationState != (object) this.presentationState)
      return 1;
    if (other.windowWidth != this.windowWidth)
      return 1;
    if (other.windowCenter != this.windowCenter)
      return 1;
    if (other.rescaleSlope != this.rescaleSlope)
      return 1;
    if (other.rescaleIntercept != this.rescaleIntercept)
      return 1;
    if (other.modalityLutValue != this.modalityLutValue)
      return 1;
    if (other.voiLutValue != this.voiLutValue)
      return 1;
    if (other.presentationLutValue != this.presentationLutValue)
      return 1;
    if (!(other.photometricInterpretation == this.photometricInterpretation))
      return 1;
    if (other.bitsStored != this.bitsStored)
      return 1;
    if (other.highBit != this.highBit)
      return 1;
    if (other.pixelRepresentation != this.pixelRepresentation)
      return 1;
    if (other.invert != this.invert)
      return 1;
    if (other.widthMultiplier != this.widthMultiplier)
      return 1;
    if (other.levelShift != this.levelShift)
      return 1;
    return 0;
  }

  /// <summary>
  /// Pooling needs both the cacheable flag and the UseGlobalLUTCache registry word, which defaults
  /// to 1 when absent; a value of 0 or below disables it.
  /// </summary>
  private void ReturnToPool()
  {
    if (!this.cacheable)
      return;
    if (DicomGlobal.GetRegWord("UseGlobalLUTCache", 1) <= 0)
      return;
    DisplayState.pool.a(this);
  }

  /// <summary>
  /// Delegates to the pool's b with the template; what comes back is decided by ObjectPool.
  /// </summary>
  public static DisplayState AcquireFromPool(DisplayState template)
  {
    return DisplayState.pool.b(template);
  }

  /// <summary>
  /// Returns whatever LookupMapper.IsIdentity reports for the green table.
  /// </summary>
  public bool HasGreenTransform()
  {
    return this.GreenLut().IsIdentity();
  }

  public void ApplyImage(DicomImage image, DrawType type, int lowIndex, int highIndex, int bits, IList<Color> colours, DicomImage.RenderSource source, bool customized, DicomDataSet state, bool cacheable)
  {
    bool applyModality = true;
    bool applyVoi = true;
    bool applyPresentation = true;
    bool applyPalette = true;
    // Nearest, Bilinear and Bicubic run every stage, Lanczos runs none, and Box runs only the
    // modality stage; any other source keeps all four flags true.
    switch (source)
    {
      case DicomImage.RenderSource.Nearest:
      case DicomImage.RenderSource.Bilinear:
      case DicomImage.RenderSource.Bicubic:
        applyModality = applyVoi = applyPresentation = applyPalette = true;
        break;
      case DicomImage.RenderSource.Lanczos:
        applyModality = false;
        applyVoi = false;
        applyPresentation = false;
        applyPalette = false;
        break;
      case DicomImage.RenderSource.Box:
        applyModality = true;
        applyVoi = false;
        applyPresentation = false;
        applyPalette = false;
        break;
    }
    // A customized image skips the modality stage, whatever the render source.
    if (customized)
      applyModality = false;
    // BuildLuts must come first: it calls ClearLuts, which resets the loaded and customized flags
    // that LoadFromImage then sets.
    this.BuildLuts(image, type, lowIndex, highIndex, bits, applyModality, applyVoi, applyPresentation, applyPalette, colours, customized, state);
    this.LoadFromImage(image, type, bits, source, customized, state);
    // The caller's flag replaces whatever BuildLuts left in cacheable.
    this.cacheable = cacheable;
    if (this.cacheable)
      this.ReturnToPool();
  }

  /// <summary>
  /// Copies the display inputs from the image into the fields CompareTo checks, then returns the
  /// result of reading the image window; the last argument to TryGetWindow is false only for
  /// Nearest.
  /// </summary>
  internal bool LoadFromImage(DicomImage image, DrawType type, int bits, DicomImage.RenderSource source, bool customized, DicomDataSet state)
  {
    this.drawType = type;
    this.outputBits = bits;
    this.SetCustomized(customized);
    this.SetLutLoaded(true);
    this.renderSource = source;
    this.presentationState = state;
    this.modalityLutValue = image.ModalityLUT;
    this.voiLutValue = image.VoiLUT;
    this.presentationLutValue = image.PresentationLUT;
    image.DataSet.GetRescaleSlopeAndIntercept(out this.rescaleSlope, out this.rescaleIntercept, true, 1);
    this.photometricInterpretation = image.UncompressedPI;
    this.bitsStored = image.DataSet.BitsStored;
    this.highBit = image.DataSet.HighBit;
    this.pixelRepresentation = image.DataSet.PixelRepresentation;
    this.invert = image.Invert;
    this.levelShift = image.LevelShift;
    this.widthMultiplier = image.WidthMultiplier;
    return image.TryGetWindow(out this.windowCenter, out this.windowWidth, source != DicomImage.RenderSource.Nearest);
  }

  public void BuildLuts(DicomImage image, DrawType type, int lowIndex, int highIndex, int bits, bool applyModality, bool applyVoi, bool applyPresentation, bool applyPalette, IList<Color> colours, bool customized, DicomDataSet state)
  {
    int modalitySetting = image.ModalityLUT;
    int voiSetting = image.VoiLUT;
    int presentationSetting = image.PresentationLUT;
    // Read before ClearLuts resets the default-window flag, so it reflects the state left by the
    // previous build.
    bool usePresentationState = this.IsDefaultWindow() && state != null;
    string photometric = image.UncompressedPI;
    bool hasColours = colours != null;
    // Each table stage runs only when its stage flag is set and the image's setting is positive.
    bool modality = applyModality && modalitySetting > 0;
    bool voi = applyVoi && voiSetting > 0;
    bool presentation = applyPresentation && presentationSetting > 0;
    DicomDataSet presentationData = image.GetPresentationState(state, PresentationStateFeatures.All);
    this.RedLut().ClearValues();
    this.GreenLut().ClearValues();
    this.BlueLut().ClearValues();
    // Resets default-window to true and the loaded and customized flags to false before the tables
    // are rebuilt.
    this.ClearLuts();

    int bitsAllocated;
    int storedBits;
    int highBitValue;
    bool signedPixels;
    if (customized)
    {
      // Customized input is treated as signed 13-bit data with high bit 12, and green is capped at
      // 4095.
      bitsAllocated = storedBits = 13;
      highBitValue = 12;
      signedPixels = true;
      this.GreenLut().MaxValue(4095.0);
    }
    else
    {
      bitsAllocated = image.DataSet.BitsAllocated;
      storedBits = image.DataSet.BitsStored;
      highBitValue = image.DataSet.HighBit;
      signedPixels = image.DataSet.PixelRepresentation > 0;
    }
    // Rounds up to whole bytes; for example 12 allocated bits give 16 and 65536 entries, while 8
    // bits give 256 entries.
    int roundedBits = (bitsAllocated + 7) / 8 * 8;
    int entryCount = 1 << roundedBits;

    // Palette images load 16-bit red, green and blue samples between lowIndex and highIndex and
    // are never cacheable.
    if (photometric == "PALETTE COLOR")
    {
      this.cacheable = false;
      ushort[] red;
      ushort[] green;
      ushort[] blue;
      image.GetPaletteColorLuts(out red, out green, out blue);
      this.RedLut().LoadSamples(red, lowIndex, highIndex, 16);
      this.GreenLut().LoadSamples(green, lowIndex, highIndex, 16);
      this.BlueLut().LoadSamples(blue, lowIndex, highIndex, 16);
      this.SetDefaultWindow(false);
      // For mono or palette draw types the three channels are merged into green by
      // ComputeLuminance, red and blue are cleared, and grey mode is restored. The loop reads
      // entryCount entries from each channel, so each table must hold at least that many values.
      if (type == DrawType.MONO8 || type == DrawType.MONO16 || type == DrawType.PALETTE8 || type == DrawType.PALETTE16)
      {
        for (int index = 0; index < entryCount; ++index)
          this.GreenLut().Values()[index] = DicomUtilities.ComputeLuminance((ushort) this.RedLut().Values()[index], (ushort) this.GreenLut().Values()[index], (ushort) this.BlueLut().Values()[index]);
        this.RedLut().ClearValues();
        this.BlueLut().ClearValues();
        this.SetDefaultWindow(true);
      }
      this.GreenLut().SetRange(0, 255);
      if (!this.IsDefaultWindow())
      {
        this.RedLut().SetRange(0, 255);
        this.BlueLut().SetRange(0, 255);
      }
    }
    else
      this.GreenLut().PackBits(lowIndex, highIndex, roundedBits, signedPixels, storedBits, highBitValue);

    LookupMapper modalityLut = new LookupMapper();
    if (modality)
    {
      // The modality table comes from the presentation state when that feature is in use, else
      // from an explicit table on the image, else from the data set; a failed load clears the
      // modality flag so the rescale path below is used instead.
      if (usePresentationState && image.IsPresentationFeatureUsed(PresentationStateFeatures.ModalityTransform))
      {
        this.cacheable = false;
        modality &= modalityLut.LoadFromDataSet(presentationData, Keyword.ModalityLUTSequence, modalitySetting);
      }
      else if (image.ExplicitModalityLUT != null)
        modalityLut.LoadLookupTable(image.ExplicitModalityLUT);
      else
        modality &= modalityLut.LoadFromDataSet(presentationData, Keyword.ModalityLUTSequence, modalitySetting);
      // Leaves the state cacheable only when no modality table ended up in use.
      this.cacheable &= !modality;
    }

    // Presentation-state windowing needs the image to be uncompressed unless the
    // AllowColourPSWindowing registry word is positive.
    bool useStateVoi = usePresentationState && (image.IsUncompressed() || DicomGlobal.GetRegWord("AllowColourPSWindowing") > 0) && image.IsPresentationFeatureUsed(PresentationStateFeatures.VoiTransform);
    DicomDataSet voiSource = image.DataSet;
    if (useStateVoi)
    {
      this.cacheable = false;
      DicomAttribute softcopyVoi = presentationData.GetAttributeByKeyword(Keyword.SoftcopyVOILUTSequence);
      // The VOI source becomes the data set referenced from the softcopy VOI sequence and may be
      // null, which the loads and window reads below allow for.
      voiSource = image.FindReferencedDataSet(softcopyVoi, false);
    }

    LookupMapper voiLut = new LookupMapper();
    if (voi)
    {
      if (useStateVoi)
      {
        this.cacheable = false;
        voi &= voiSource != null && voiLut.LoadFromDataSet(voiSource, Keyword.VOILUTSequence, voiSetting);
      }
      else if (image.ExplicitVOILUT != null)
        voiLut.LoadLookupTable(image.ExplicitVOILUT);
      else
        voi &= voiSource != null && voiLut.LoadFromDataSet(voiSource, Keyword.VOILUTSequence, voiSetting);
      this.cacheable &= !voi;
    }

    LookupMapper presentationLut = new LookupMapper();
    if (presentation)
    {
      if (usePresentationState && image.IsPresentationFeatureUsed(PresentationStateFeatures.PresentationTransform))
      {
        this.cacheable = false;
        // The presentation table load is passed the presentation setting on both paths.
        presentation &= presentationLut.LoadFromDataSet(presentationData, Keyword.PresentationLUTSequence, presentationSetting);
      }
      else if (image.ExplicitPresentationLUT != null)
        presentationLut.LoadLookupTable(image.ExplicitPresentationLUT);
      else
        presentation &= presentationLut.LoadFromDataSet(presentationData, Keyword.PresentationLUTSequence, presentationSetting);
      this.cacheable &= !presentation;
    }

    // With no usable modality table, green becomes a linear rescale with the intercept as offset
    // and the slope as slope, clamped only to the full int range.
    if (applyModality)
    {
      if (modality)
      {
        this.cacheable = false;
        this.GreenLut().CopyFrom(modalityLut);
      }
      else
      {
        float slope;
        float intercept;
        presentationData.GetRescaleSlopeAndIntercept(out slope, out intercept, true, image.Frame);
        this.GreenLut().SetWindow((double) intercept, (double) slope, -2147483647.0, 2147483647.0);
      }
    }

    if (applyVoi)
    {
      if (voi)
      {
        this.cacheable = false;
        this.GreenLut().CopyFrom(voiLut);
      }
      else
      {
        float width = 0f;
        float center = 0f;
        VoiLUTFunction function = VoiLUTFunction.Linear;
        if (useStateVoi)
        {
          if (voiSource != null)
          {
            DicomAttribute centerAttribute = voiSource.GetAttributeByKeyword(Keyword.WindowCenter);
            DicomAttribute widthAttribute = voiSource.GetAttributeByKeyword(Keyword.WindowWidth);
            function = voiSource.VoiLUTFunction;
            // Both window attributes must carry values; the second value of each is read.
            if (centerAttribute.ExistsWithValue && widthAttribute.ExistsWithValue)
            {
              center = DicomUtilities.ParseFloat(centerAttribute.GetValueAt(1));
              width = DicomUtilities.ParseFloat(widthAttribute.GetValueAt(1));
            }
          }
          // A zero width means no window was found. The image window is used when
          // UseImageWLIfMissingFromPS is positive; otherwise the window covers green's current
          // output range, for example low 0 and high 4095 give width 4096 and centre 2047.5.
          if (width == 0f)
          {
            if (DicomGlobal.GetRegWord("UseImageWLIfMissingFromPS", 0) > 0)
            {
              image.TryGetWindow(out center, out width, true);
            }
            else
            {
              this.GreenLut().FillLookupTable();
              float low;
              float high;
              this.GreenLut().ReadScaledPair(out low, out high);
              width = Math.Abs(high - low) + 1f;
              center = (high + low) / 2f;
            }
          }
        }
        else
        {
          image.TryGetWindow(out center, out width, true);
          function = image.VOILUTFunction;
        }

        // Clamps all three channels to 0 to 65535 before the window is applied.
        this.GreenLut().MaxValue(65535.0);
        this.GreenLut().MinValue(0.0);
        this.RedLut().MaxValue(65535.0);
        this.RedLut().MinValue(0.0);
        this.BlueLut().MaxValue(65535.0);
        this.BlueLut().MinValue(0.0);

        int outputMax;
        int outputMin;
        // The window maps into the presentation table's start and end values when one is loaded,
        // else into 0 to 2^bits − 1.
        if (presentation)
        {
          outputMax = presentationLut.EndValue();
          outputMin = presentationLut.StartValue();
        }
        else
        {
          outputMax = (1 << bits) - 1;
          outputMin = 0;
        }

        // Linear maps the centre to the middle of the output range; for example 8 bits, width 400
        // and centre 40 give slope 0.6375 and offset 127.5 − 25.5 = 102, so 40 maps to 127.5.
        // Other function values leave the window unapplied beyond the clamps.
        if (function == VoiLUTFunction.Linear)
        {
          double slope = (double) (outputMax - outputMin) / (double) width;
          double offset = (outputMax + outputMin) / 2.0 - center * slope;
          this.GreenLut().SetWindow(offset, slope, (double) outputMin, (double) outputMax);
          this.RedLut().SetWindow(offset, slope, (double) outputMin, (double) outputMax);
          this.BlueLut().SetWindow(offset, slope, (double) outputMin, (double) outputMax);
        }
        else if (function == VoiLUTFunction.Sigmoid)
        {
          // Sigmoid replaces each filled value v with min + (max − min) / (1 + e^(−4(v −
          // centre)/width)), so v equal to the centre maps to the midpoint, 32767 after truncation
          // with the 0 to 65535 bounds set above.
          this.GreenLut().FillLookupTable();
          int[] values = this.GreenLut().Values();
          for (int index = 0; index < values.Length; ++index)
            values[index] = (int) (this.GreenLut().MinValue() + (this.GreenLut().MaxValue() - this.GreenLut().MinValue()) / (1.0 + Math.Exp((double) (-4f * (values[index] - center) / width))));
        }
      }
    }

    // Finds the first index where green crosses its midpoint, then remaps the table around that
    // point from a copy of its first 2^BitsStored entries. If no crossing is found, the crossing
    // stays at 0.
    if (image.WidthMultiplier != 1f || image.LevelShift != 0f)
    {
      this.GreenLut().FillLookupTable();
      int middle = (int) ((this.GreenLut().MaxValue() + this.GreenLut().MinValue()) / 2.0);
      int[] values = this.GreenLut().Values();
      int crossing = 0;
      for (int index = this.GreenLut().LowIndex(); index < this.GreenLut().HighIndex() - 1; ++index)
      {
        if (values[index] <= middle ^ values[index + 1] <= middle)
        {
          crossing = index;
          break;
        }
      }
      int count = 1 << image.DataSet.BitsStored;
      int mask = count - 1;
      int[] original = DicomUtilities.CreateIntArray((long) count);
      Array.Copy((Array) values, (Array) original, count);
      for (int index = this.GreenLut().LowIndex(); index < this.GreenLut().HighIndex() - 1; ++index)
      {
        // For example, with the crossing at 100, a multiplier of 2 and no shift, index 140 reads
        // from 120; a shift of 10 with multiplier 1 makes index 140 read from 130. Masked indexes
        // and results are clamped to 0..2^BitsStored − 1.
        int source = (int) (((index & mask) - crossing) / image.WidthMultiplier + crossing - image.LevelShift);
        if (source < 0)
          source = 0;
        if (source > mask)
          source = mask;
        values[index] = original[source];
      }
    }

    // Gamma is skipped when the presentation state supplies it. Otherwise each output level i
    // becomes i^gamma × size / size^gamma; for 8 bits and gamma 2, level 128 becomes 64 and level
    // 255 becomes 254.
    if (!(usePresentationState && image.IsPresentationFeatureUsed(PresentationStateFeatures.Gamma)) && image.Gamma != 1f)
    {
      this.cacheable = false;
      int size = 1 << bits;
      double gamma = image.Gamma;
      double scale = size / Math.Pow((double) size, gamma);
      ushort[] samples = DicomUtilities.CreateUShortArray((long) size);
      for (int index = 0; index < size; ++index)
        samples[index] = (ushort) (Math.Pow((double) index, gamma) * scale);
      LookupMapper gammaLut = new LookupMapper();
      gammaLut.LoadSamples(samples, 0, size - 1, bits);
      this.GreenLut().CopyFrom(gammaLut);
    }

    if (applyPresentation)
    {
      if (presentation)
      {
        this.cacheable = false;
        this.GreenLut().SetRange(presentationLut.StartValue(), presentationLut.EndValue());
        this.GreenLut().CopyFrom(presentationLut);
      }
      else
      {
        // A presentation-state shape decides inversion outright; otherwise the image's Invert flag
        // is XORed with MONOCHROME1, so an inverted MONOCHROME1 image is not flipped.
        bool inverse = image.Invert;
        if (usePresentationState && image.IsPresentationFeatureUsed(PresentationStateFeatures.PresentationTransform))
        {
          DicomAttribute shape = presentationData.GetAttributeByKeyword(Keyword.PresentationLUTShape);
          inverse = shape.ExistsWithValue && shape.String == "INVERSE";
        }
        else
          inverse ^= photometric == "MONOCHROME1";
        if (inverse)
          this.GreenLut().Invert();
      }
      // Whichever path ran, the presentation stage ends with green spanning 0 to 2^bits − 1.
      this.GreenLut().SetRange(0, (1 << bits) - 1);
    }

    // Green is first narrowed to the colour indexes and cloned into red and blue, so all three
    // share the windowing, before each is composed with its own colour component: index 1 for
    // green, 0 for red and 2 for blue.
    if (hasColours & applyPalette)
    {
      this.SetDefaultWindow(false);
      this.GreenLut().SetRange(0, colours.Count - 1);
      this.SetBlueLut(this.GreenLut().Clone() as LookupMapper);
      this.SetRedLut(this.GreenLut().Clone() as LookupMapper);
      LookupMapper colourLut = new LookupMapper();
      colourLut.LoadColors(colours, 1);
      this.GreenLut().CopyFrom(colourLut);
      colourLut = new LookupMapper();
      colourLut.LoadColors(colours, 0);
      this.RedLut().CopyFrom(colourLut);
      colourLut = new LookupMapper();
      colourLut.LoadColors(colours, 2);
      this.BlueLut().CopyFrom(colourLut);
      this.GreenLut().SetRange(0, (1 << bits) - 1);
      this.RedLut().SetRange(0, (1 << bits) - 1);
      this.BlueLut().SetRange(0, (1 << bits) - 1);
    }

    this.GreenLut().FillLookupTable();
    // Colour output fills red and blue too and returns early, so padding is zeroed only for grey
    // output.
    if (!this.IsDefaultWindow())
    {
      this.RedLut().FillLookupTable();
      this.BlueLut().FillLookupTable();
      return;
    }

    DicomAttribute paddingAttribute = image.DataSet[Keyword.PixelPaddingValue];
    if (!paddingAttribute.ExistsWithValue)
      return;
    ushort paddingValue;
    ushort paddingLimit;
    // Without a range limit only the padding value itself is zeroed; a limit below the value is
    // swapped first, so padding 100 with limit 20 zeroes entries 20 to 100.
    paddingValue = paddingLimit = paddingAttribute.GetFirstUInt16();
    DicomAttribute limitAttribute = image.DataSet[Keyword.PixelPaddingRangeLimit];
    if (limitAttribute.ExistsWithValue)
    {
      paddingLimit = limitAttribute.GetFirstUInt16();
      if (paddingLimit < paddingValue)
        DicomUtilities.Swap<ushort>(ref paddingValue, ref paddingLimit);
    }
    // Each of green's byte, word and value arrays that exists has these entries set to zero,
    // skipping indexes past its end.
    for (int index = paddingValue; index <= paddingLimit; ++index)
    {
      if (this.GreenLut().PixelBytes() != null && index < this.GreenLut().PixelBytes().Length)
        this.GreenLut().PixelBytes()[index] = 0;
      if (this.GreenLut().UnsignedPixels() != null && index < this.GreenLut().UnsignedPixels().Length)
        this.GreenLut().UnsignedPixels()[index] = 0;
      if (this.GreenLut().Values() != null && index < this.GreenLut().Values().Length)
        this.GreenLut().Values()[index] = 0;
    }
  }

  /// <summary>
  /// Keeps the three table objects and only clears their values, then restores grey mode and marks
  /// the state as unloaded and not customized.
  /// </summary>
  public void ClearLuts()
  {
    this.RedLut().ClearValues();
    this.GreenLut().ClearValues();
    this.BlueLut().ClearValues();
    this.SetDefaultWindow(true);
    this.SetLutLoaded(false);
    this.SetCustomized(false);
  }

  internal void InitializeLuts()
  {
    this.SetRedLut(new LookupMapper());
    this.SetGreenLut(new LookupMapper());
    this.SetBlueLut(new LookupMapper());
    this.ClearLuts();
  }

  /// <summary>
  /// The pool is shared by every instance and is constructed with 10.
  /// </summary>
  static DisplayState()
  {
    DisplayState.pool = new ObjectPool<DisplayState>(10);
  }
}
