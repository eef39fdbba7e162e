/*
 * Turns pixel values supplied by a caller, or read from a codec stream, into per-frame arrays that
 * subclasses keep through four abstract hooks. Notify flattens two- and three-dimensional arrays
 * with the first index varying fastest, then hands them to SetFramesFromArray. SetFramesFromArray
 * checks the total size against the dataset's expanded or native frame length and splits the data
 * into frames. GetEncodedLength works out the padded pixel length, may accept short data, and in
 * the first phase reads each frame with an element type chosen by BitsAllocated. The hooks run in
 * a fixed order: AllocateFrames first, then SetFrame for each frame, then DecodeFrames only when
 * expansion is needed.
 */
using System;
using System.Runtime.InteropServices;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal abstract class PixelDataDecoder2 : PixelDecoderBase, IStatusSink
{
  protected abstract void AllocateFrames(int x, DicomDataSet ds);
  protected abstract void SetFrame(Array x, int fn, DicomDataSet ds);
  protected abstract void DecodeFrames(DicomDataSet ds);    
  protected abstract void SetAllFrames(Array[] x, DicomDataSet ds);

  public void Notify(object value, string compression, DicomDataSet ds, bool check)
  {

    if (value is byte[,])
    {
      byte[,] rgbyte = value as byte[,];
      byte[] areb = ImageUtilities.NewByteArray(rgbyte.Length);
      uint offset_rb = 0;


      // The first index runs innermost, so a [2,3] array is copied as [0,0], [1,0], [0,1], [1,1]
      // and so on.
      for (int j = rgbyte.GetLowerBound(1); j <= rgbyte.GetUpperBound(1); j++)
      {
        for (int i = rgbyte.GetLowerBound(0); i <= rgbyte.GetUpperBound(0); i++)
        {
          areb[offset_rb++] = rgbyte[i, j];
        }
      }
      SetFramesFromArray(areb, ds);      
      return;
 
    }


    if (value is byte[, ,])
    {
      byte[, ,] rgbyte = value as byte[, ,];
      byte[] areb = ImageUtilities.NewByteArray(rgbyte.Length);
      uint offset_rb = 0;


      // The third index is outermost, so each k-slice is copied whole, in the same column order as
      // the two-dimensional case.
      for (int k = rgbyte.GetLowerBound(2); k <= rgbyte.GetUpperBound(2); ++k)
      {
        for (int j = rgbyte.GetLowerBound(1); j <= rgbyte.GetUpperBound(1); j++)
        {
          for (int i = rgbyte.GetLowerBound(0); i <= rgbyte.GetUpperBound(0); i++)
          {
            areb[offset_rb++] = rgbyte[i, j, k];
          }
        }
      }
      SetFramesFromArray(areb, ds);
      return;

    }

    if (value is ushort[,])
    {
      ushort[,] rgus = value as ushort[,];
      ushort[] aren = ImageUtilities.NewUShortArray(rgus.Length);
      uint offset_n = 0;
      for (int j = rgus.GetLowerBound(1); j <= rgus.GetUpperBound(1); j++)
      {
        for (int i = rgus.GetLowerBound(0); i <= rgus.GetUpperBound(0); i++)
        {
          aren[offset_n++] = rgus[i, j];
        }
      }
      SetFramesFromArray(aren, ds);
      return;
    }

    if (value is ushort[, ,])
    {
      ushort[, ,] rgus = value as ushort[, ,];
      ushort[] aren = ImageUtilities.NewUShortArray(rgus.Length);
      uint offset_n = 0;
      for (int k = rgus.GetLowerBound(2); k <= rgus.GetUpperBound(2); ++k)
      {
        for (int j = rgus.GetLowerBound(1); j <= rgus.GetUpperBound(1); j++)
        {
          for (int i = rgus.GetLowerBound(0); i <= rgus.GetUpperBound(0); i++)
          {
            aren[offset_n++] = rgus[i, j, k];
          }
        }
      }
      SetFramesFromArray(aren, ds);
      return;
    }

    if (value is uint[,])
    {
      uint[,] rgui = value as uint[,];
      uint[] aren = ImageUtilities.NewUIntArray(rgui.Length);
      uint offset_n = 0;
      for (int j = rgui.GetLowerBound(1); j <= rgui.GetUpperBound(1); j++)
      {
        for (int i = rgui.GetLowerBound(0); i <= rgui.GetUpperBound(0); i++)
        {
          aren[offset_n++] = rgui[i, j];
        }
      }
      SetFramesFromArray(aren, ds);
      return;
    }

    if (value is uint[, ,])
    {
      uint[, ,] rgui = value as uint[, ,];
      uint[] aren = ImageUtilities.NewUIntArray(rgui.Length);
      uint offset_n = 0;
      for (int k = rgui.GetLowerBound(2); k <= rgui.GetUpperBound(2); ++k)
      {
        for (int j = rgui.GetLowerBound(1); j <= rgui.GetUpperBound(1); j++)
        {
          for (int i = rgui.GetLowerBound(0); i <= rgui.GetUpperBound(0); i++)
          {
            aren[offset_n++] = rgui[i, j, k];
          }
        }
      }
      SetFramesFromArray(aren, ds);
      return;
    }
    // An array of frames must hold exactly one entry per frame
    if (value is Array[])
    {
      Array[] rga = value as Array[];
      int frame_count = ds.FrameCount;
      if (rga.Length == frame_count)
      {
        SetAllFrames(rga, ds);
        return;
      }
      throw new DicomException((FragmentedValueCodec)null, 503);
    }

    if (value is byte[])
    {
      byte[] areb = value as byte[];
      // When check is set, the byte input is copied first, so stored frames do not share the
      // caller's array. The ushort and uint arrays below are passed on as given.
      if (check)
      {
        byte[] copy = ImageUtilities.NewByteArray(areb.Length);
        Array.Copy(areb, copy, areb.Length);
        areb = copy;
      }
      SetFramesFromArray(areb, ds);
      return;
    }

    if (value is ushort[])
    {
      ushort[] aren = value as ushort[];
      SetFramesFromArray(aren, ds);
      return;
    }


    if (value is uint[])
    {
      uint[] aren = value as uint[];
      SetFramesFromArray(aren, ds);
      return;
    }

    // Any other type ends here, and so does null, because every type test fails for it.
    throw new DicomException((FragmentedValueCodec)null, 26);
     
  }


  /// <summary>
  /// No frame can be supplied in a requested format by this store
  /// </summary>
  /// <param name="frameNumber">The one-based frame number</param>
  /// <param name="result">Always null</param>
  /// <param name="required">The required transformations</param>
  /// <param name="ds">The referring dataset</param>
  /// <returns>Always false</returns>
  internal override bool TryGetFrame(int frameNumber, out PixelImageData result, PixelRequest required, DicomDataSet ds)
  {
    result = null;
    return false;
  }

  
  internal virtual void WriteFrameView(PixelImageData src, int fn, int nrOfFrames,  DicomDataSet ds, PixelRequest mask)
  {
    // fn is one-based, while SetFrame takes a zero-based index.
    SetFrame(src.RawArray(), fn - 1, ds);
  }


  internal virtual void SetFramesFromArray<T>(T[] value, DicomDataSet ds) where T: struct
  {
    uint native_length = ds.NativeFrameLength;
    uint expanded_length = ds.ExpandedFrameLength;
    int frame_count = ds.FrameCount;
    int elem_size = Marshal.SizeOf(typeof(T));
    uint frame_length;
    bool needs_decoding;
    // Both byte counts are rounded up to even before comparing, so a one-byte pad still matches.
    // For example, 3 frames of 5 expanded bytes is 15, rounded to 16, which matches a 16-byte
    // array.
    bool matches = ((frame_count * (long)expanded_length + 1L) & -2L) == ((value.Length * elem_size + 1) & -2);
    if (matches)
    {
      frame_length = expanded_length;
      needs_decoding = false;
    }
    else
    {
      // If the expanded size does not fit, the data must fit the native length and is expanded
      // afterwards by DecodeFrames.
      matches = ((frame_count * (long)native_length + 1L) & -2L) == ((value.Length * elem_size + 1) & -2);
      frame_length = native_length;
      needs_decoding = true;
    }
    if (!matches)
      throw new DicomException(501);

    AllocateFrames(frame_count, ds);
    if (frame_count == 1)
    {
      // A single frame is stored as the input array itself, without a copy.
      SetFrame(value, 0, ds);
    }
    else
    {
      for (int i = 0; i < frame_count; i++)
      {
        // frame_length counts bytes, so it is divided by the element size. A 512-byte frame of
        // ushort values gives 256 elements, taken from offset i*256.
        T[] temp = ImageUtilities.NewArray<T>((long)frame_length / elem_size);
        Array.Copy(value, i * (long)frame_length / elem_size, temp, 0, (long)frame_length / elem_size);
        SetFrame(temp, i, ds);
      }
    }
    // Decoding runs only after every frame is set, since it works over all frames at once.
    if (needs_decoding)
      DecodeFrames(ds);
  }

  internal override uint GetEncodedLength(FragmentedValueCodec ds, Phase options, DicomDataSet dataset, uint expected_bytes)
  {
    uint extracted_bytes = 0;
    uint total_length;
    bool shouldBe422 = dataset.ShouldBe422;

    uint frame_length = dataset.NativeFrameLength;
    int nrOfFrames = dataset.FrameCount;
        
    if (dataset.BitsAllocated <= 1)
    {
      // For 1-bit data the bit count is rounded up to whole bytes and then down to even. For
      // example, 3 frames of 10 bits gives (30+15)/8=5, which becomes 4.
      total_length = (uint)((((long)dataset.BasicExpandedFrameLengthInBits * nrOfFrames) + 15L) / 8L & -2L);
    }
    else
    {
      // For other bit depths the total byte count is rounded up to even.
      total_length = (uint)(((long)frame_length * nrOfFrames + 1L) & -2L);
    }
    
    if (expected_bytes < total_length)
    {
      // Short data throws when validation is enabled and the codec reports no positive stream
      // offset. Otherwise it logs a warning and is read as one frame of expected_bytes.
      isLoaded = true;
      if (DicomGlobal.GetRegWord("ValidatePixelLength", 1) != 0 && ds.GetStreamOffset() <= 0)
        throw new DicomException(502);
      Logger.LogMessage(ds, LogLevel.L_WARN, "Pixel data appears short");
      frame_length = expected_bytes;
      nrOfFrames = 1;
    }

    if (options == Phase.First)
    {
      AllocateFrames(nrOfFrames, dataset);
      for (int i = 0; i < nrOfFrames; i++)
      {
        // BitsAllocated picks the element type: byte for up to 8, ushort for up to 16, and uint
        // above that.
        if (dataset.BitsAllocated <= 8)
        {
          byte[] b_array = null;
          extracted_bytes += ds.ReadByteArrayDispatch(options, ref b_array,
            frame_length, TagKind.Default2, GetSampleSize(dataset));
          SetFrame(b_array, i, dataset);
        }
        else if (dataset.BitsAllocated <= 16)
        {
          ushort[] w_array = null;
          extracted_bytes += ds.ReadUInt16ArrayDispatch(options, ref w_array, 
            frame_length, TagKind.Default2);
          SetFrame(w_array, i, dataset);
        }
        else
        {
          uint[] l_array = null;
          extracted_bytes += ds.ReadUInt32ArrayDispatch(options, 
            ref l_array, frame_length, TagKind.Default2);
          SetFrame(l_array, i, dataset);
        }
      }
      // Bytes past the frames, such as the even-length pad, are read into an array that is then
      // dropped. This keeps extracted_bytes equal to the full expected length; for example, 3
      // frames of 5 bytes with 16 expected reads one pad byte.
      if ((long)frame_length * nrOfFrames < (long)expected_bytes)
      {
        byte[] padding = null;
        extracted_bytes += ds.ReadByteArrayDispatch(options, ref padding,
          (uint)((long)expected_bytes - (long)frame_length * nrOfFrames), TagKind.Default2, 1u);
      }
      // Data flagged ShouldBe422 is expanded only once all frames are in.
      if (shouldBe422)
        DecodeFrames(dataset);
    }
    else if (options == Phase.Second || options == Phase.Last)
    {
      // Later phases hand the reading to ReadPixels.
      extracted_bytes += ReadPixels(ds, options, dataset);
    }
    else
    {
      // Any other phase reports the expected length as consumed, without reading anything.
      extracted_bytes += expected_bytes;
    }

    return extracted_bytes;
  }
}
