/*
 * Offers a TGA importer for the Import operation only. CheckStart returns true without reading the
 * stream, so any data offered under the TGA name is handed to TgaImporter.
 */
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using System.IO;

#nullable disable
internal class TgaCodecFactory : CodecFactory
{
  public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation)
  {
    if (Operation != WelroVo.Enums.CodecOperation.Import)
      return new string[0];
    return new string[1]{ "TGA" };
  }

  public override IImporter Importer(string TransferSyntax)
  {
    return new TgaImporter();
  }

  public override bool CheckStart(Stream stream, string TransferSyntax)
  {
    return true;
  }
}
