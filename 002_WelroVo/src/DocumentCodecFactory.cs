/*
 * Routes encapsulated-document formats to a single codec type. For import and export it advertises
 * three format names, and Importer and Exporter each return a new EncapsulatedDocumentCodec
 * whatever format is asked for, while pixel compression and decompression throw.
 */
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using System;
using System.IO;

#nullable disable
internal class DocumentCodecFactory : CodecFactory
{
  public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation)
  {
    switch (Operation)
    {
      case WelroVo.Enums.CodecOperation.Export:
      case WelroVo.Enums.CodecOperation.Import:
        return new string[3]{ "PDF", "CDA", "STL" };
      default:
        // Compress, Decompress and any other operation get an empty list, which matches the two
        // throwing members below.
        return new string[0];
    }
  }

  public override IDecompressor Decompressor(
    string TransferSyntax,
    Stream Data,
    DicomDataSet DataSet,
    int Frame)
  {
    throw new NotSupportedException();
  }

  public override ICompressor Compressor(string TransferSyntax)
  {
    throw new NotSupportedException();
  }

  public override IImporter Importer(string Format)
  {
    return new EncapsulatedDocumentCodec();
  }

  public override IExporter Exporter(string Format)
  {
    return new EncapsulatedDocumentCodec();
  }
}
