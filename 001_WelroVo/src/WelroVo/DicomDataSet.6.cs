using System;
using System.Collections.Generic;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

namespace WelroVo
{
  public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
  {
    internal DicomDataSet DeriveLossyDataSet(CompressionPlan A_0)
    {
      // The whole derivation holds the lock on this set so that it is not changed while being
      // copied.
      lock (this)
      {
        // Nothing needs changing when no transcode is needed, the colour space is not BGR and the
        // pixels are not frame-based, so the same instance is returned.
        if (!(A_0.NeedsTranscode && Pixels != null) && UncompressedPI != "BGR" && !(Pixels is FramePixelData))
          return this;

        DicomDataSet r = new DicomDataSet(Enums.ValidationTypes.None);
        DicomAttribute pA = null;
        PixelDataAdapter prov = null;

        foreach (DicomAttribute omp in this)
        {
          // Pixel data (7FE0,0010) is wrapped in an adapter that reads from the source set instead
          // of being cloned; the adapter also keeps any later rescale or colour conversion.
          if (omp.Group2 == 0x7FE0 && omp.Element2 == 0x0010)
          {
            prov = new PixelDataAdapter(omp.pixels, this, A_0.SourceSyntax);
            pA = new DicomAttribute(r, (PixelDataSource)prov);
            r.Add(pA);
          }
          else
          {
            r.Add(omp.CloneFor(false, r));
          }
        }

        // Frame-based pixels with no transcode only need the field copy above.
        if (Pixels is FramePixelData && !A_0.NeedsTranscode)
          return r;

        string uncompressedPI = UncompressedPI;
        r.AddString(Enums.Keyword.PhotometricInterpretation, uncompressedPI);

        // For JPIP-referenced syntaxes the provider URL is dropped and the pixel data is wrapped
        // again from this set's Pixels.
        if (DicomUtilities.IsJpipReferenced(A_0.SourceSyntax))
        {
          r.Remove(Enums.Keyword.PixelDataProviderURL);
          prov = new PixelDataAdapter(Pixels, this, A_0.SourceSyntax);
          pA = new DicomAttribute(r, (PixelDataSource)prov);
          r.Add(pA);
        }

        string PixelDerivationDescription = "";
        string PixelLossyCompressionMethod = "";
        DrawType vr = DrawType.NODRAWTYPE;

        // Three-plane data that is not RGB, or RGB with planar configuration going to a JPEG
        // syntax, is converted to interleaved RGB.
        if (Planes == 3 && (uncompressedPI != "RGB" || (DicomUtilities.IsAnyJpeg(A_0.TargetSyntax) && PlanarConfig > 0)))
        {
          r.AddString(Enums.Keyword.PhotometricInterpretation, "RGB");
          r.SetPlanarConfiguration(0);
          prov.HasDrawType = true;
          prov.DrawType = DrawType.RGB;
        }

        if (prov != null)
          prov.TransferSyntax2 = r.GetPackedBitMask();

        object TS; if (A_0.Context != null) A_0.Context.extraValues.TryGetValue(A_0.Context.transferSyntax, out TS); else TS = null;

        float RescaleInterceptForMod = 0;
        float RescaleSlopeForMod = 1;

        if (A_0.Compressor != null)
        {
          ModificationArguments ld = new ModificationArguments(r, A_0.TargetSyntax, TS);
          A_0.Compressor.PrepareFunction(ld);

          if (ld.LossyDescription != "" || ld.LossyMethod != "")
          {
            PixelDerivationDescription = ld.LossyDescription;
            PixelLossyCompressionMethod = ld.LossyMethod;
          }

          string pmi = ld.RequestedColourSpace;
          // A requested MONO colour space draws at 16 bits when more than 8 bits are allocated,
          // otherwise at 8 bits.
          if (pmi.StartsWith("MONO"))
          {
            if (r.BitsAllocated > 8)
              vr = DrawType.MONO16; else vr = DrawType.MONO8;
            r.Add(Enums.Keyword.PhotometricInterpretation, pmi);
          }
          else if (pmi == "RGB")
          {
            vr = DrawType.RGB;
            // In RGB output the pixel values are the colours themselves, so the palette lookup
            // tables are removed.
            r.Remove(Enums.Keyword.RedPaletteColorLookupTableDescriptor);
            r.Remove(Enums.Keyword.GreenPaletteColorLookupTableDescriptor);
            r.Remove(Enums.Keyword.BluePaletteColorLookupTableDescriptor);
            r.Remove(Enums.Keyword.RedPaletteColorLookupTableData);
            r.Remove(Enums.Keyword.GreenPaletteColorLookupTableData);
            r.Remove(Enums.Keyword.BluePaletteColorLookupTableData);
            r.SetPlanarConfiguration(0);
          }
          else if (pmi != "")
          {
            // Only MONO*, RGB or an empty request (leave unchanged) are accepted.
            throw new DicomException(A_0.Context, DicomExceptionType.InvalidColourSpace);
          }

          // Any offset or scale from the compressor changes the stored values, so the rescale and
          // window fields must be recalculated to keep the displayed values the same.
          if (ld.offset != 0 || ld.scale != 1)
          {
            // a modality LUT cannot be combined with rescaled pixel values
            if (r.LookupAttribute(Enums.Keyword.ModalityLUTSequence).ExistsWithValue)
              throw new DicomException(A_0.Context, DicomExceptionType.ModalityLUTPresent);

            this.GetRescaleValues(out RescaleSlopeForMod, out RescaleInterceptForMod, true, 1);
            prov.Intercept = ld.offset;
            prov.Slope = ld.scale;
            // New slope is the old slope divided by the compressor's scale; an old slope of 1 with
            // a scale of 0.5 gives 2.
            RescaleSlopeForMod /= ld.scale;
            // Intercept is corrected using the adjusted slope, so this line must run after the
            // slope division.
            RescaleInterceptForMod -= ld.offset * RescaleSlopeForMod;

            // After rescaling, the stored pixels are written as unsigned, so PixelRepresentation
            // is forced to 0.
            r.Add(Enums.Keyword.PixelRepresentation, (UInt16)0);
            r.RebuildVoiLut(ld.BitsStored, ld.scale, ld.offset);

            // The new rescale values are written only for CT SOP classes or sets that already have
            // RescaleSlope, and only when RescaleCTs is set; otherwise the window adjustment below
            // applies.
            if ((r[Enums.Keyword.SOPClassUID].String.StartsWith(DicomUIDs.SOPClasses.CT) || r[Enums.Keyword.RescaleSlope].Exists)
              && A_0.Context != null && A_0.Context.writeBehaviours.RescaleCTs == true)
            {
              r.Add(Enums.Keyword.RescaleIntercept, RescaleInterceptForMod);
              r.Add(Enums.Keyword.RescaleSlope, RescaleSlopeForMod);
            }
            else if (r.LookupAttribute(Enums.Keyword.WindowCenter).ExistsWithValue && r.LookupAttribute(Enums.Keyword.WindowWidth).ExistsWithValue)
            {
              // Value index 1 of Window Center and Window Width is read and both are mapped into
              // the new stored-value range with the adjusted slope and intercept.
              float lowValue = DicomUtilities.ParseFloat(r.LookupAttribute(Enums.Keyword.WindowCenter).GetValueAt(1));
              float highValue = DicomUtilities.ParseFloat(r.LookupAttribute(Enums.Keyword.WindowWidth).GetValueAt(1));
              highValue /= RescaleSlopeForMod;
              lowValue = (lowValue - RescaleInterceptForMod) / RescaleSlopeForMod;
              r.Add(Enums.Keyword.WindowCenter, lowValue);
              r.Add(Enums.Keyword.WindowWidth, highValue);
              // Once the window has been moved into stored-value units, the rescale fields are
              // removed so they are not applied a second time.
              r.Remove(Enums.Keyword.RescaleIntercept);
              r.Remove(Enums.Keyword.RescaleSlope);
              r.Remove(Enums.Keyword.RescaleType);
            }

            r.SetPlanarConfiguration(0);
            prov.HasDrawType = true;
          }

          if (vr != DrawType.NODRAWTYPE)
          {
            r.SetPlanarConfiguration(0);
            prov.HasDrawType = true;
            prov.DrawType = vr;
          }
        }

        // Lossy details are recorded only when the compressor gave a derivation description, pixel
        // data was copied and a SOP Class UID is present.
        if (PixelDerivationDescription != "" && pA != null && r.LookupAttribute(Enums.Keyword.SOPClassUID).ExistsWithValue)
        {
          // The reference uses the class and instance UIDs copied from the source, so it must be
          // built before SOPInstanceUID is replaced below.
          DicomDataSet sourceRef = new DicomDataSet(Enums.ValidationTypes.None);
          sourceRef.AddString(Enums.Keyword.ReferencedSOPClassUID, r.LookupAttribute(Enums.Keyword.SOPClassUID).String);
          sourceRef.AddString(Enums.Keyword.ReferencedSOPInstanceUID, r.LookupAttribute(Enums.Keyword.SOPInstanceUID).String);

          DicomAttribute sourceSeq = r.LookupAttribute(Enums.Keyword.SourceImageSequence);
          DicomDataSetCollection sources;
          if (sourceSeq.ExistsWithValue)
          {
            sources = sourceSeq.GetSequenceItems();
          }
          else
          {
            sources = new DicomDataSetCollection();
            r.AddSequence(Enums.Keyword.SourceImageSequence, (IEnumerable<DicomDataSet>)sources);
          }

          // The source image is referenced and a new SOP Instance UID is issued only when
          // ChangeLossyUids is set; the lossy markers below are written either way.
          if (A_0.ChangeLossyUids)
          {
            sources.Add(sourceRef);
            r.Add(Enums.Keyword.SOPInstanceUID, DicomGlobal.DeriveInstanceUID(InstanceUID, A_0.TargetSyntax, TS));
          }

          r.Add(Enums.Keyword.LossyImageCompression, "01");
          r.Add(Enums.Keyword.DerivationDescription, PixelDerivationDescription);
          r.Add(Enums.Keyword.LossyImageCompressionMethod, PixelLossyCompressionMethod);

          string l = r.LookupAttribute(Enums.Keyword.ImageType).String;
          // A leading "ORIGINAL" value is dropped, and then "DERIVED" is put first unless it is
          // already there. "ORIGINAL\\PRIMARY" becomes "DERIVED\\PRIMARY".
          if (l.Length >= 8 && l.Substring(0, 8) == "ORIGINAL")
          {
            if (l.Length == 8) l = ""; else l = l.Substring(9);
          }
          if (l == "") { l = "DERIVED"; }
          else if (l.Length < 7 || l.Substring(0, 7) != "DERIVED") l = "DERIVED\\" + l;
          r.Add(Enums.Keyword.ImageType, l);

          ushort columns = r.LookupAttribute(Enums.Keyword.Columns).GetUInt16Value();
          uint rows = r.LookupAttribute(Enums.Keyword.Rows).GetUInt16Value();
          // Uncompressed size in bytes is columns × rows × planes × BitsStored / 8; for example
          // 512 × 512 × 1 × 12 / 8 = 393216 bytes.
          uint bim = (uint)((long)(columns * rows) * r.Planes * r.BitsStored) / 8u;
          // Only frame 0 is encoded, so the recorded ratio comes from the first frame alone.
          long totalbytes = prov.EncodeFrame(A_0, 0, TS, r).Length;
          // Ratio of uncompressed to encoded size; 393216 bytes encoded into 39321 bytes gives
          // "10.00". A zero-length encoding gives infinity.
          float r1a = (float)bim / totalbytes;
          string ratio = r1a.ToString("F2");
          // A ratio already on the source is kept and the new one is appended after a backslash,
          // so each lossy step stays in the list.
          if (this.LookupAttribute(Enums.Keyword.LossyImageCompressionRatio).ExistsWithValue)
            ratio = this.LookupAttribute(Enums.Keyword.LossyImageCompressionRatio).String + "\\" + ratio;
          r.Add(Enums.Keyword.LossyImageCompressionRatio, ratio);
        }

        return r;
      }
    }

    /// <summary>
    /// Sets the pixel data of the dataset from already compressed fragments.
    /// </summary>
    /// <param name="CompressedData">The compressed fragments, in order.</param>
    /// <param name="TransferSyntax">The transfer syntax of the compressed data.</param>
    public void ImportPixelData(IEnumerable<byte[]> CompressedData, string TransferSyntax)
    {
      EncapsulatedFrames2 frames = new EncapsulatedFrames2(TransferSyntax);
      // Fragments are added in the order they are listed.
      foreach (byte[] fragment in CompressedData)
        frames.AddFragment(fragment);
      Add(new DicomAttribute(this, (PixelDataSource)frames));
    }

    /// <summary>
    /// Adds an 'OB' vr element to the dataset in a more efficient manner.
    /// </summary>
    /// <param name="keyword">Name of the attribute.</param>
    /// <param name="Value">The byte array to add by reference.</param>
    public void AddByReference(Enums.Keyword keyword, byte[] Value)
    {
      AddByReference(keyword, "", Value);
    }
    /// <summary>
    /// Adds an 'OB', 'OW' or 'UN' vr element to the dataset in an efficient manner, depending on the VR you choose.
    /// </summary>
    /// <param name="keyword">The name of the Attribute being added.</param>
    /// <param name="VR">The required output vr.</param>
    /// <param name="Value">The byte array to add by reference.</param>
    public void AddByReference(Enums.Keyword keyword, string VR, byte[] Value)
    {
      DicomAttribute A = new DicomAttribute(keyword, Value, ResolveVR(keyword, ref VR, Value), this);

      // An attribute that could not be made from the value is rejected rather than added.
      if (!A.Exists)
      {
        throw new DicomException(null, DicomExceptionType.NoAttribute);
      }

      Add(A);
    }

    /// <summary>
    /// Adds an Attribute to the dataset using its group and element as the specifier, and ensuring that the correct VR is used (use .Add(Keyword,Value) if you know the attribute name).
    /// </summary>
    /// <param name="Group">Group of attribute to add</param>
    /// <param name="Element">Element of attribute to add</param>
    /// <param name="Value">Value to assign to attribute</param>
    public void Add(int Group, int Element, object Value)
    {
      Add(Group, Element, "", Value);
    }
    /// <summary>
    /// Adds an Attribute to the dataset using its name (keyword), ensuring that the correct VR is used.
    /// </summary>
    /// <param name="Keyword">Name of the attribute to add.</param>
    /// <param name="Value">Value to assign to the attribute.</param>
    public void Add(Enums.Keyword Keyword, object Value)
    {
      Add(Keyword, "", Value);
    }
    /// <summary>
    /// Adds an Attribute to the dataset using its name (keyword), ensuring that the correct VR is used.
    /// </summary>
    /// <param name="Keyword">Name of the attribute to add.</param>
    /// <param name="Value">Value to assign to the attribute.</param>
    public void Add(string Keyword, object Value)
    {
      // Matching of the name is case-insensitive; an unknown name makes Enum.Parse throw
      // ArgumentException.
      Enums.Keyword A_0 = (Enums.Keyword)Enum.Parse(typeof(Enums.Keyword), Keyword, true);
      Add(A_0, Value);
    }
    /// <summary>
    /// Adds an attribute to the dataset using the attribute name (keyword), ensuring that the specified VR is used.
    /// </summary>
    /// <param name="Keyword">Name of the Attribute to add.</param>
    /// <param name="VR">Two-character ASCII value representation of the attribute. If an empty string is passed, the 'natural' VR of the attribute is used.</param>
    /// <param name="Value">Value to be assigned to the attribute.</param>
    public void Add(Enums.Keyword Keyword, string VR, object Value)
    {
      Add((int)DicomUtilities.GetGroup(Keyword), (int)DicomUtilities.GetElement(Keyword), VR, Value);
    }
    /// <summary>
    /// Adds an Attribute to the dataset using its group and element as the specifier, and ensuring that the specified VR is used (use .Add(Keyword,Value) if you know the attribute name).
    /// </summary>
    /// <param name="Group">Group of attribute to add</param>
    /// <param name="Element">Element of attribute to add</param>
    /// <param name="VR">Two-character ASCII value representation of the attribute. If an empty string is passed, the 'natural' VR of the attribute is used.</param>
    /// <param name="Value">Value to assign to attribute</param>
    public void Add(int Group, int Element, string VR, object Value)
    {
      // Group and element are narrowed to ushort, so values above 0xFFFF wrap.
      DicomAttribute d = new DicomAttribute((ushort)Group, (ushort)Element, ValidateVR((int)Group, (int)Element, ref VR, Value), Value, this);

      if (!d.Exists)
      {
        throw new DicomException(null, DicomExceptionType.NoAttribute);
      }

      Add(d);
    }

    private static ValueRepresentation ResolveVR(Enums.Keyword keyword, ref string VR, object Value)
    {
      return ValidateVR((int)DicomUtilities.GetGroup(keyword), (int)DicomUtilities.GetElement(keyword), ref VR, Value);
    }
  }
}
