/*
 * Reads one encapsulated frame in default scan mode as a single block of aLength bytes, cleans it
 * and stores it as one fragment; other scan modes defer to the base reader. Cleaning strips
 * leading item headers, undoes 16-bit byte swapping and drops a trailing delimiter, after which
 * the leading bytes or first frame marker choose the transfer syntax.
 */
using System;

using WelroVo;
using DicomUIDs = WelroVo.DicomUIDs;

/// <summary>
/// Reads a single encapsulated JPEG frame and identifies its transfer syntax.
/// </summary>
internal class JpegFragmentReader : FragmentReaderBase
{
  /// <summary>
  /// Constructor.
  /// </summary>
  /// <param name="aTag">The tag represented by the buffer.</param>
  internal JpegFragmentReader(string aTag) : base(aTag)
  { }

  internal override uint ReadFrame(
    DataElementCodec aCodec,
    ScanMode         aMode,
    DicomDataSet     aDataSet,
    uint             aLength)
  {
    if (aMode != ScanMode.Default)
      return base.ReadFrame(aCodec, aMode, aDataSet, aLength);

    byte[] bytes = DicomHelpers.CreateByteArray(aLength);
    int    index = 0;
    uint   written = aCodec.WriteArray(aMode, bytes, ref index, aLength, TagKind.Default2, GetFrameLength(aDataSet));

    // strip leading item headers, including short offset tables
    while (bytes.Length >= 8 && bytes[0] == 0xFE && bytes[1] == 0xFF)
    {
      // The header is 8 bytes, with the length in bytes 4 to 7; FE FF 00 E0 04 00 00 00 skips 12
      // bytes, dropping a short offset table whole, while longer items lose only their header.
      uint itemLength = BitConverter.ToUInt32(bytes, 4);
      uint skip = 8;
      if (itemLength <= 4)
        skip += itemLength;

      byte[] stripped = new byte[bytes.Length - skip];
      Array.Copy(bytes, skip, stripped, 0L, bytes.Length - skip);
      bytes = stripped;
    }

    // byte-swapped JPEG
    if (bytes.Length >= 2 && bytes[0] != 0xFF && bytes[1] == 0xFF)
    {
      for (int byteIndex = 0; byteIndex + 1 < bytes.Length; byteIndex += 2)
        DicomHelpers.Swap(ref bytes[byteIndex], ref bytes[byteIndex+1]);
    }

    // trailing delimiter
    if (bytes.Length >= 8 && bytes[bytes.Length-8] == 0xFE && bytes[bytes.Length-7] == 0xFF)
      Array.Resize(ref bytes, bytes.Length - 8);

    // FF 4F is the JPEG 2000 start-of-codestream marker.
    if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0x4F)
    {
      TransferSyntax = (string)DicomUIDs.TransferSyntaxes.JPEG2000Lossy;
    }
    else
    {
      JpegCodec.JpegMarker? marker = JpegCodec.FindMarker(bytes);
      if (!marker.HasValue)
      {
        // Without a frame marker the transfer syntax stays unchanged and isCached is set.
        isCached = true;
      }
      else
      {
        JpegCodec.JpegMarker value = marker.Value;
        // Markers other than these three leave the transfer syntax unchanged.
        if (value == JpegCodec.JpegMarker.StartOfFrameBaseline)
          TransferSyntax = (string)DicomUIDs.TransferSyntaxes.JPEGBaseline;
        else if (value == JpegCodec.JpegMarker.StartOfFrameExtended)
          TransferSyntax = (string)DicomUIDs.TransferSyntaxes.JPEGExtended;
        else if (value == JpegCodec.JpegMarker.StartOfFrameLossless)
          TransferSyntax = (string)DicomUIDs.TransferSyntaxes.JPEGLossless;
      }
    }

    // The returned count is what the codec wrote, not the stripped length.
    AddFragmentBytes(bytes);
    return written;
  }
}
