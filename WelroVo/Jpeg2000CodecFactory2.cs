/*
 * Provides Jpeg2000Codec instances for JPEG 2000 import, export, compression and decompression,
 * with each operation advertising its own list of format names and transfer-syntax UIDs. It
 * recognises JPEG 2000 data by the FF 4F start-of-codestream marker.
 */
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using System.IO;
using DicomUIDs = WelroVo.DicomUIDs;

#nullable disable
internal class Jpeg2000CodecFactory2 : CodecFactory
{
  public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation)
  {
    switch (Operation)
    {
      case WelroVo.Enums.CodecOperation.Import:
        return new string[5]
        {
          "JPC",
          "J2K",
          "JPP",
          (string) DicomUIDs.TransferSyntaxes.JPEG2000Lossless,
          (string) DicomUIDs.TransferSyntaxes.JPEG2000Lossy
        };
      case WelroVo.Enums.CodecOperation.Export:
        return new string[3]{ "JPC", "J2K", "JP2" };
      case WelroVo.Enums.CodecOperation.Compress:
      case WelroVo.Enums.CodecOperation.Decompress:
        return new string[2]
        {
          (string) DicomUIDs.TransferSyntaxes.JPEG2000Lossless,
          (string) DicomUIDs.TransferSyntaxes.JPEG2000Lossy
        };
      default:
        return new string[0];
    }
  }

  public override IDecompressor Decompressor(
    string TransferSyntax,
    Stream data,
    DicomDataSet parent,
    int Frame)
  {
    // Only decompression hands the stream and the parent data set to the codec; TransferSyntax and
    // Frame are not used.
    return new Jpeg2000Codec(data, parent);
  }

  public override ICompressor Compressor(string TransferSyntax)
  {
    return new Jpeg2000Codec();
  }

  public override IImporter Importer(string TransferSyntax)
  {
    return new Jpeg2000Codec();
  }

  public override IExporter Exporter(string TransferSyntax)
  {
    return new Jpeg2000Codec();
  }

  public override bool CheckStart(Stream stream, string TransferSyntax)
  {
    stream.Position = 0L;
    int current = stream.ReadByte();
    // When the SkipJ2KDefinedBoxes setting read through GetRegWord is above zero (default 0), the
    // marker may appear anywhere, for example after leading boxes. If the scan reaches the end of
    // the stream, current is -1 and the check below returns false.
    if (DicomGlobal.GetRegWord("SkipJ2KDefinedBoxes", 0) > 0)
    {
      // scan forward for a start-of-codestream marker (FF 4F)
      while (current != -1)
      {
        if (current == 255 && stream.ReadByte() == 79)
          return true;
        current = stream.ReadByte();
      }
    }
    if (current != 255)
      return false;
    return stream.ReadByte() == 79;
  }
}
