/*
 * Builds the lookup-table stages for rendering a DicomImage: modality, VOI windowing and
 * presentation, plus fetching a frame for software rendering. Each stage first passes the data set
 * through ApplyPresentationState for its feature, then takes a table from the presentation state
 * when that applies, else from an explicit table set on the image, else from the image's own
 * sequence. When no table loads, the stage returns null and reports scalar values instead: rescale
 * slope and intercept, a window width, center and function, or an invert flag. For PET volumes
 * with no stored window, the VOI stage can derive one from a histogram cached on the DicomImage3D.
 */
namespace WelroVo
{
  using Delegates;
  using WelroVo.Enums;
  using System;

  public partial class DicomImage : IDisposable
  {
    internal SampleBuffer BuildModalityLut(DicomDataSet dataSet, out float slope, out float intercept)
    {
      slope = 1f;
      intercept = 0.0f;
      DicomDataSet dicomDataSet = this.ApplyPresentationState(dataSet, PresentationStateFeatures.ModalityTransform);
      // The presentation state counts only when the image has uncompressed data and
      // ApplyPresentationState returned a data set other than the image's own.
      bool usePresentationState = this.HasUncompressedData() && !ReferenceEquals(dicomDataSet, this.DataSet);
      SampleBuffer buffer = new SampleBuffer();
      if (usePresentationState && this.IsFeatureUsed(PresentationStateFeatures.ModalityTransform))
        buffer.TryLoadElement(dicomDataSet, Keyword.ModalityLUTSequence, this.ModalityLUT);
      else if (this.ExplicitModalityLUT != null)
        buffer.TryLoadLookupTable(this.ExplicitModalityLUT);
      else
        buffer.TryLoadElement(dicomDataSet, Keyword.ModalityLUTSequence, this.ModalityLUT);
      // A loaded table replaces the rescale, so slope and intercept stay at 1 and 0 on this path.
      if (buffer.Values != null)
        return buffer;
      dicomDataSet.GetRescaleSlopeAndIntercept(out slope, out intercept, true, this.Frame);
      return null;
    }

    /// <summary>
    /// Returns a buffer only when a VOI table loads; otherwise null, with width, center and
    /// function set. low and high feed the custom PET delegate and the fallback range for a
    /// presentation state that has no window.
    /// </summary>
    internal SampleBuffer ApplyVoiWindow(
      DicomDataSet dataSet,
      float low,
      float high,
      out float width,
      out float center,
      out WelroVo.Enums.VoiLUTFunction function)
    {
      width = center = 0.0f;
      function = VoiLUTFunction.Linear;
      DicomImage3D dicomImage3D = this as DicomImage3D;
      // A custom PET delegate wins over presentation states, tables and stored windows, and its
      // result is also written to Width and Level.
      if (dicomImage3D != null
        && (this.SOPClass == DicomUIDs.SOPClasses.PositronEmissionTomography || this.SOPClass == DicomUIDs.SOPClasses.EnhancedPETImage)
        && dicomImage3D.CustomPETWindowingFunction != null)
      {
        dicomImage3D.CustomPETWindowingFunction(low, high, out width, out center);
        this.Width = width;
        this.Level = center;
        return null;
      }
      DicomDataSet voiDataSet = this.ApplyPresentationState(dataSet, PresentationStateFeatures.VoiTransform);
      // The "AllowColourPSWindowing" registry word lets the presentation state apply even when the
      // image lacks uncompressed data.
      bool usePresentationState = (this.HasUncompressedData() || DicomGlobal.GetRegWord("AllowColourPSWindowing") > 0)
        && !ReferenceEquals(voiDataSet, this.DataSet);
      SampleBuffer buffer = new SampleBuffer();
      DicomDataSet source = voiDataSet;
      if (usePresentationState)
        source = this.FindReferencedFrame(voiDataSet.GetAttributeByKeyword(Keyword.SoftcopyVOILUTSequence), false);
      if (usePresentationState && source != null)
        buffer.TryLoadElement(source, Keyword.VOILUTSequence, Math.Max(1, (int) this.VoiLUT));
      else if (this.ExplicitVOILUT != null)
        buffer.TryLoadLookupTable(this.ExplicitVOILUT);
      else if (source != null)
        buffer.TryLoadElement(source, Keyword.VOILUTSequence, this.VoiLUT);
      if (buffer.Values != null)
        return buffer;

      function = VoiLUTFunction.Linear;
      DicomAttribute frameCenter = this.DataSet.FindAttribute(Keyword.FrameVOILUTSequence, Keyword.WindowCenter, 1);
      DicomAttribute frameWidth = this.DataSet.FindAttribute(Keyword.FrameVOILUTSequence, Keyword.WindowWidth, 1);

      if (usePresentationState)
      {
        if (source != null)
        {
          DicomAttribute centerAttribute = source.GetAttributeByKeyword(Keyword.WindowCenter);
          DicomAttribute widthAttribute = source.GetAttributeByKeyword(Keyword.WindowWidth);
          function = source.VoiLUTFunction;
          if (centerAttribute.ExistsWithValue && widthAttribute.ExistsWithValue)
          {
            center = DicomHelpers.ParseFloatInvariant(centerAttribute.GetValueAt(1));
            width = DicomHelpers.ParseFloatInvariant(widthAttribute.GetValueAt(1));
          }
        }
        // A width of zero means the presentation state gave no window. Example: low -1000 and high
        // 3000 give width 4000 and center 1000.
        if (width == 0.0f)
        {
          if (DicomGlobal.GetRegWord("UseImageWLIfMissingFromPS", 0) > 0)
          {
            this.TryGetWindowRange(out center, out width, true);
          }
          else
          {
            width = Math.Abs(high - low);
            center = (high + low) / 2f;
          }
        }
        // The presentation-state path always ends here, so the PET histogram and the image window
        // below are never reached from it.
        return null;
      }

      bool frameWindowPresent = frameCenter != null && frameWidth != null
        && frameCenter.ExistsWithValue && frameWidth.ExistsWithValue;
      if (dicomImage3D != null
        && (this.SOPClass == DicomUIDs.SOPClasses.PositronEmissionTomography || this.SOPClass == DicomUIDs.SOPClasses.EnhancedPETImage)
        && !frameWindowPresent
        && DicomGlobal.GetRegWord("CalculatePETWindowingIfMissing", 0) > 0)
      {
        // The histogram is built once and cached on the volume; 65536 bins cover every 16-bit
        // value. Only every fourth pixel is counted, and the loop stops before the last four
        // entries of each slice.
        if (dicomImage3D.triangleIndices == null)
        {
          dicomImage3D.triangleIndices = new int[65536];
          dicomImage3D.pixelCount = 0;
          foreach (DicomVolume.Slice slice in dicomImage3D.Volume.Slices)
          {
            Array pixels = this.DataSet.BitsAllocated != 8 ? slice.UShortPixels : slice.BytePixels;
            for (int index = 0; index < pixels.Length - 4; index += 4)
            {
              int value = this.DataSet.BitsAllocated != 8
                ? Convert.ToUInt16(pixels.GetValue(index))
                : Convert.ToByte(pixels.GetValue(index));
              dicomImage3D.triangleIndices[value]++;
              dicomImage3D.pixelCount++;
            }
          }
        }

        // Percentile cut points: 5% and 99.995% of the counted pixels.
        float lowFraction = 0.05f;
        float highFraction = 0.99995f;
        int lowCount = (int) (dicomImage3D.pixelCount * lowFraction);
        int highCount = (int) (dicomImage3D.pixelCount * highFraction);
        int cumulative = 0;
        int lower = 0;
        // upper keeps short.MaxValue only if the cumulative count never reaches highCount. With no
        // counted pixels both counts are 0, so bin 0 sets lower and upper to 0 and the width
        // becomes 0.
        int upper = short.MaxValue;
        bool lowerFound = false;
        for (int index = 0; index < dicomImage3D.triangleIndices.Length; index++)
        {
          cumulative += dicomImage3D.triangleIndices[index];
          if (!lowerFound && cumulative >= lowCount)
          {
            lower = index;
            lowerFound = true;
          }
          if (cumulative >= highCount)
          {
            upper = index;
            break;
          }
        }
        // lower is raised to at least 5% of upper. Example: upper 2000 and lower 50 give a minimum
        // of 100, so width is 1900 and center is 1050.
        int minimumLower = (int) (upper * 0.05f);
        if (lower < minimumLower)
          lower = minimumLower;
        width = upper - lower;
        center = (upper + lower) * 0.5f;
        this.Width = width;
        this.Level = center;
        return null;
      }

      // Default path: the image's own window and VOI LUT function.
      this.TryGetWindowRange(out center, out width, true);
      function = this.VOILUTFunction;
      return null;
    }

    /// <summary>
    /// ApplyVoiWindow reads this delegate only through DicomImage3D instances with a PET SOP class.
    /// </summary>
    public WelroVo.Delegates.CustomPETWindowingFunctionDelegate CustomPETWindowingFunction
    {
      get => this.customWindowingFunction;
      set => this.customWindowingFunction = value;
    }

    /// <summary>
    /// The base implementation ignores the label and returns this image.
    /// </summary>
    internal virtual DicomImage LabelImage(DicomLabel l) => this;

    internal SampleBuffer BuildPresentationLut(DicomDataSet dataSet, out bool invert)
    {
      DicomDataSet ds = this.ApplyPresentationState(dataSet, PresentationStateFeatures.PresentationTransform);
      bool usePresentationState = (this.HasUncompressedData() || DicomGlobal.GetRegWord("AllowColourPSInvert") > 0)
        && !ReferenceEquals(ds, this.DataSet);
      SampleBuffer buffer = new SampleBuffer();
      if (usePresentationState && this.IsFeatureUsed(PresentationStateFeatures.PresentationTransform))
        buffer.TryLoadElement(ds, Keyword.PresentationLUTSequence, this.PresentationLUT);
      else if (this.ExplicitPresentationLUT != null)
        buffer.TryLoadLookupTable(this.ExplicitPresentationLUT);
      else
        buffer.TryLoadElement(ds, Keyword.PresentationLUTSequence, this.PresentationLUT);
      if (buffer.Values != null)
      {
        // With a loaded table only the Invert property decides inversion; MONOCHROME1 is not
        // folded in.
        invert = this.Invert;
        return buffer;
      }
      if (usePresentationState && this.IsFeatureUsed(PresentationStateFeatures.PresentationTransform))
      {
        DicomAttribute attribute = ds.GetAttributeByKeyword(Keyword.PresentationLUTShape);
        // Here inversion comes only from a PresentationLUTShape of "INVERSE"; the image's Invert
        // property is ignored.
        invert = attribute.ExistsWithValue && attribute.String == "INVERSE";
        return null;
      }
      // == binds tighter than ^, so MONOCHROME1 flips the user setting: Invert true on a
      // MONOCHROME1 image gives false.
      invert = this.Invert ^ this.DataSet.EffectivePhotometricInterpretation == "MONOCHROME1";
      return null;
    }

    /// <summary>
    /// Returns null when there is no pixel provider, when DirectX rendering can be used, or when
    /// the frame cannot be fetched.
    /// </summary>
    internal PixelData2 RenderFrame(DicomViewer viewer)
    {
      PixelDataProvider pixels = this.DataSet.Pixels;
      if (pixels == null || this.CanRenderDirectX(viewer))
        return null;
      PixelData2 frame;
      if (pixels.TryGetFrame(this.Frame, out frame, null, this.DataSet))
        return frame;
      return null;
    }
  }
}
