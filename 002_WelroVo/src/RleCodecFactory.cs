/*
 * Supplies RleCodec instances for compressing and decompressing the RLE Lossless transfer syntax,
 * and recognises RLE data by the fixed layout of its header bytes.
 */
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using System.IO;

#nullable disable
internal class RleCodecFactory : CodecFactory
{
  public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation)
  {
    switch (Operation)
    {
      case WelroVo.Enums.CodecOperation.Compress:
      case WelroVo.Enums.CodecOperation.Decompress:
        return new string[1]{ (string) DicomUIDs.TransferSyntaxes.RLELossless };
      default:
        return new string[0];
    }
  }

  public override IDecompressor Decompressor(
    string TransferSyntax,
    Stream Data,
    DicomDataSet DataSet,
    int Frame)
  {
    return new RleCodec();
  }

  public override ICompressor Compressor(string TransferSyntax)
  {
    return new RleCodec();
  }

  public override bool CheckStart(Stream stream, string TransferSyntax)
  {
    // RLE header: segment count (low byte only), then first segment offset of 64
    stream.Position = 1L;
    for (int index = 0; index < 3; ++index)
    {
      if (stream.ReadByte() != 0)
        return false;
    }
    if (stream.ReadByte() != 64)
      return false;
    if (stream.ReadByte() != 0 || stream.ReadByte() != 0)
      return false;
    return stream.ReadByte() == 0;
  }
}
