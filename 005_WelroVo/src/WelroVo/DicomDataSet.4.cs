/*
 * Looks up attributes of a data set and derives pixel properties from them, such as sample planes,
 * planar layout, rescale values, photometric interpretation and the pixel source. It also writes
 * the set to bytes, streams and files, and caches decompressors for each frame. Every keyword,
 * name or tag lookup ends in the group/element indexer over the attributes collection. Every write
 * path goes through WriteToStream, which runs its checks before handing the set to a StreamSource.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using WelroVo.Enums;
using WelroVo.DicomCodecs;

namespace WelroVo
{
public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
  {
    /// <summary>
    /// The top-level attribute wins even when the per-frame functional group holds its own value.
    /// The group is consulted only when the top level lacks the item, and NullAttribute is returned
    /// when no group exists for that macro and frame.
    /// </summary>
    public DicomAttribute FindAttribute(Keyword Macro, Keyword Item, int Frame)
    {
      DicomDataSet group;

      if (this[Item].Exists) return this[Item];

      group = FunctionalGroupDataSet(Macro, Frame);
      if (group == null) return DicomAttribute.NullAttribute;

      return group[Item];
    }
    internal void GetRescaleParameters(out float slope, out float intercept, bool adjustPet, int frame)
    {
      // These defaults are what callers get when rescale is not used or when either value is
      // missing or unparsable.
      slope = 1.0F;
      intercept = 0.0F;

      if (!this.UsesRescale()) return;

      // Parse or lookup failures are swallowed on purpose, so a bad intercept leaves 0.0 without
      // stopping the slope lookup.
      try { DicomAttribute temp = FindAttribute(Keyword.PixelValueTransformationSequence, Keyword.RescaleIntercept, frame); if (temp.ExistsWithValue) intercept = BufferAllocator.ParseFloat(temp.String); } catch { }
		DicomAttribute temp1;
      try { temp1 = FindAttribute(Keyword.PixelValueTransformationSequence, Keyword.RescaleSlope, frame); if (temp1.ExistsWithValue) slope = BufferAllocator.ParseFloat(temp1.String); } catch { }
      // A zero slope would map every stored value to the intercept, so it is replaced with 1.
      if (slope == 0) slope = 1.0F;

      // For example, a PET SOP class with slope 0.005, with the ForcePetRescale setting absent or
      // 0, ends with slope 1 and intercept 0.1. A nonzero setting keeps the original values.
      if (adjustPet && slope < 0.01F && BufferAllocator.IsPetSopClass(SOPClass) && DicomGlobal.GetRegWord("ForcePetRescale", 0) == 0)
      {
        slope = 1.0F;
        intercept = 0.1F;
      }
	}
    internal int PlanarConfig
    {
      get
      {
        // A single plane is always reported as interleaved (0), whatever the attribute says.
        if (Planes == 1) return 0;

        // Any positive value counts as planar, so 2 also yields 1.
        if (this.GetIntOrDefault(Keyword.PlanarConfiguration, 0) > 0) return 1;

        return 0;
      }
    }
    internal int Planes
    {
      get
      {
        int sample;
        string pi;

        // Only the low four bits are kept. For example, 19 becomes 3.
        sample = this.GetIntOrDefault(Keyword.SamplesPerPixel, 1) & 15;
        pi = EffectivePhotometricInterpretation;

        // A colour interpretation forces three samples, so RGB with SamplesPerPixel 1 yields 3.
        if ((pi.StartsWith("RGB") || pi.StartsWith("YBR")) && sample != 3) sample = 3;

        return sample;
      }
    }
    internal int GetIntOrDefault(Keyword keyword, int defaultValue)
    {
      DicomAttribute temp;

      temp = this.GetAttribute(keyword);
      // Only the first value is used, read as an unsigned 16-bit number. The default applies only
      // when the attribute is absent or empty.
      if (temp.ExistsWithValue) return temp.FirstUInt16();

      return defaultValue;
    }
    public object Value(int group, int element)
    {
      return this.GetAttributeByTag((ushort)group, (ushort)element).ValueInContext(this);
    }
    public object Value(Keyword Keyword)
    {
      uint Value = (uint)Keyword;
      // A keyword's enum value packs the group in its high 16 bits and the element in its low 16
      // bits. For example, 0x00280010 gives group 0x0028 and element 0x0010.
      return this.GetAttributeByTag((ushort)(Value >> 16), (ushort)((Value << 16) >> 16)).ValueInContext(this);
    }
    public DicomAttribute this[int index]
    {
      get
      {
        return attributes.Values[index];
      }
    }
    public virtual DicomAttribute this[int group, int element]
    {
      get
      {
        uint Key = DicomAttribute.MakeTag((ushort)group, (ushort)element);

        // A missing tag yields NullAttribute rather than an exception, so callers test Exists
        // instead of catching.
        if (!attributes.Keys.Contains(Key)) return DicomAttribute.NullAttribute;

        return attributes[Key];
      }
    }
    public object Value(string Keyword)
    {
      // The name is matched case-insensitively, and a name that is not a keyword makes Enum.Parse
      // throw.
      WelroVo.Enums.Keyword k = (WelroVo.Enums.Keyword)Enum.Parse(typeof(WelroVo.Enums.Keyword), Keyword, true);
      return Value(k);
    }
    public DicomAttribute this[Keyword Keyword]
    {
      get
      {
        uint Value = (uint)Keyword;
        return this[(int)(Value >> 16), (int)((Value << 16) >> 16)];
      }
    }
    public DicomAttribute this[string Keyword]
    {
      get
      {
        WelroVo.Enums.Keyword k = (WelroVo.Enums.Keyword)Enum.Parse(typeof(WelroVo.Enums.Keyword), Keyword, true);
        return this[k];
      }
    }

    internal int PixelRepresentation { get { return this.GetIntOrDefault(Keyword.PixelRepresentation, 0); } }

    /// <summary>
    /// An attribute with a value is used first. During shutdown the cached codec is returned as it
    /// is. Otherwise a DecompressingFrameReader is created lazily, only for a JPIP transfer syntax
    /// that has a provider URL.
    /// </summary>
    internal PixelDataSource Pixels { get
{
var temp = this.GetAttribute(Keyword.PixelData);
if (temp.ExistsWithValue)
{
return temp.pixels;
}
if (DicomGlobal.isShuttingDown)
{
return pixelCodec;
}
if (!BufferAllocator.IsJpipSyntax(OriginalTS))
{
return null;
}
if (!this.GetAttribute(Keyword.PixelDataProviderURL).ExistsWithValue)
{
return null;
}
if (pixelCodec == null)
{
pixelCodec = new DecompressingFrameReader(this);
}
return pixelCodec;
}
}

    internal string EffectivePhotometricInterpretation { get
{
var temp = this.GetAttribute(Keyword.PhotometricInterpretation);
if (temp.ExistsWithValue)
{
return temp.String;
}
return "MONOCHROME2";
}
}

    public string UncompressedPI { get
{
// The pixel source may report a different colour model than the stored attribute, for example
// after decompression.
if (Pixels != null)
{
return Pixels.GetColorModel(this);
}
return EffectivePhotometricInterpretation;
}
}

    internal DicomAttribute GetAttributeByTag(ushort group, ushort element)
    {
      return this[(int)group, (int)element];
    }
    internal DicomAttribute GetAttribute(Keyword keyword)
    {
      return this[keyword];
    }

    internal void WriteToBytes(out byte[] data, bool fileFormat, string transferSyntax, object quality, DicomDataSet metaHeader, WriteBehaviours behaviour)
    {
      long temp;
      int size;

      // The capacity is a base of 100000 plus the native pixel size. Compressed syntaxes assume
      // half that size, and the pixel share is capped at 536870911 so the int cast cannot
      // overflow.
      size = 100000;

      if (Pixels != null)
      {
        temp = NativeFrameLength * FrameCount;
        if (BufferAllocator.IsCompressedSyntax(transferSyntax)) temp /= 2;
        temp = Math.Min(temp, 536870911);
        size += (int)temp;
      }

      MemoryStream output = new MemoryStream(size);
      this.WriteToStream(output, fileFormat, transferSyntax, quality, metaHeader, behaviour);
      data = output.ToArray();
      output.Close();
    }
    internal void WriteToStream(System.IO.Stream stream, bool fileFormat, string transferSyntax, object quality, DicomDataSet metaHeader, WriteBehaviours behaviour)
    {
      StreamSource temp;

      // Both checks run before the license check and before anything is written to the stream.
      if (this.RequiresExplicitLittleEndian(Alignment2.Center) && transferSyntax != (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian)
      {
        throw new DicomException(519);
      }

      if (!BufferAllocator.IsSupportedSyntax(AeTitle.Parse(transferSyntax)))
      {
        throw new DicomException(529, transferSyntax);
      }

      LogWriter.LogMessage(null, LogLevel.L_DEBUG, "Pre-permission check");
      LicenseGuard.EnsureWriteLicensed();
      LogWriter.LogMessage(null, LogLevel.L_DEBUG, "Post-permission check");
      // The writer is created only after the license check passes.
      temp = new StreamSource(stream, true, Alignment2.Center, true);
      LogWriter.LogMessage(temp, LogLevel.L_DEBUG, "Post-CAssociationFile");

      if (behaviour != null)
      {
        temp.WriteBehaviourCache = behaviour;
      }

      temp.StoreMessage(Alignment2.Center, this, fileFormat, transferSyntax, quality, metaHeader);
    }
    internal void WriteToFile(string fileName, bool fileFormat, string transferSyntax, object quality, DicomDataSet metaHeader, string label, WriteBehaviours behaviour)
    {

LogWriter.LogMessage(null, LogLevel.L_LOG, ("Writing to File:\t" + fileName));

      try
      {
        using (FileStream temp = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
        {
          this.WriteToStream(temp, fileFormat, transferSyntax, quality, metaHeader, behaviour);
        }
      }
      catch
      {
        // A partly written file is removed on any failure, and the original exception is rethrown.
        File.Delete(fileName);
        throw;
      }
    }
    public void Write(string FileName, string TransferSyntax, object Quality)
    {
      this.WriteToFile(FileName, true, TransferSyntax, Quality, null, "", null);
    }
    public void Write(string FileName, string TransferSyntax, object Quality, DicomDataSet MetaHeader)
    {
      this.WriteToFile(FileName, true, TransferSyntax, Quality, MetaHeader, "", null);
    }
    public void Write(string FileName, string TransferSyntax, object Quality, DicomDataSet MetaHeader, WriteBehaviours Behaviour)
    {
      this.WriteToFile(FileName, true, TransferSyntax, Quality, MetaHeader, "", Behaviour);
    }
    public void Write(Stream Stream, string TransferSyntax, object Quality, DicomDataSet MetaHeader, WriteBehaviours Behaviour)
    {
      this.WriteToStream(Stream, true, TransferSyntax, Quality, MetaHeader, Behaviour);
    }

    internal DicomCodecs.IDecompressor GetDecompressor(string transferSyntax, int frame, bool decompress)
    {
      int t;
      IDecompressor done;

      // When the pixel source carries its own render options, the request is forwarded to that
      // source's data set, which uses its own cache.
      if (Pixels is PixelDataSource.IRenderOptionsProvider)
      {
        return ((PixelDataSource.IRenderOptionsProvider)Pixels).Options().DataSet.GetDecompressor(transferSyntax, frame, decompress);
      }

      if (BufferAllocator.IsSingleStreamSyntax(transferSyntax))
      {
        // Single-stream syntaxes share slot 0, so every frame reuses one decompressor. Other
        // syntaxes get one slot for each frame, and frame 0 is treated as frame 1.
        t = 1;
      }
      else
      {
        t = frame == 0 ? 1 : frame;
      }

      // The lock guards the lazy creation of the array and of each slot, so two threads asking for
      // the same frame get one instance.
      lock (this)
      {
        if (Decompressors == null)
        {
          Decompressors = new IDecompressor[FrameCount];
        }

        // This is normalized after t is chosen, so OpenFrameStream never receives frame 0.
        if (frame == 0) frame = 1;

        if (Decompressors[t - 1] != null)
        {
          return Decompressors[t - 1];
        }

        EncapsulatedFrameSource source = Pixels as EncapsulatedFrameSource;
        Stream frameStream = null;

        if (source != null)
        {
          frameStream = source.OpenFrameStream(frame, this);
        }

        // A seekable stream whose length equals one raw frame is taken as uncompressed and gets a
        // FrameDecompressor instead of a codec.
        if (frameStream != null && frameStream.CanSeek && frameStream.Length == NativeFrameLength)
        {
          done = new FrameDecompressor();
        }
        else
        {
          done = CodecGlobal.CreateDecompressor(CodecOperation.Decompress, transferSyntax, decompress, frameStream, this, t);
        }

        if (done != null)
        {
          if (this[Keyword.NumberOfFrames].ExistsWithValue)
          {
            // The decoded count is capped by NumberOfFrames, and int.Parse throws if that value is
            // not an integer.
            DecodedFrameCount = Math.Min(done.CalculatedFrameCount(), int.Parse(this[Keyword.NumberOfFrames].String));
          }
          else
          {
            DecodedFrameCount = DecodedFrameCount;
          }
        }

        // A positive DiscardCodecs setting skips the cache, so every call builds a new
        // decompressor.
        if (DicomGlobal.GetRegWord("DiscardCodecs", 0) > 0)
        {
          return done;
        }

        Decompressors[t - 1] = done;
        return Decompressors[t - 1];
      }
    }
  }
}
