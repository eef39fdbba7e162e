using System;
using System.IO;
using WelroVo.Enums;
using WelroVo.DicomCodecs;
using WelroVo;

/// <summary>
/// PGC and PGX import-only handler; decode and encode are not supported.
/// </summary>
class PgxCodecFactory : CodecFactory
{
    #region Abstract Functions

    // return the supported format
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        switch (Operation)
        {
            case CodecOperation.Import:
                // Import is the only operation listed; all others return an empty array.
                return new string[] { "PGC", "PGX" };

            default:
                return new string[0];
        }
    }


    // return a new decompressor
    public override IDecompressor Decompressor(string TransferSyntax, Stream Data, DicomDataSet DataSet, int Frame)
    {
        throw new NotSupportedException();
    }


    // return a new compressor for the given syntax
    public override ICompressor Compressor(string TransferSyntax)
    {
        throw new NotSupportedException();
    }


    // return a new importer or exporter for the given format
    public override IImporter Importer(string Format)
    {
        // Both formats get the same importer; the format argument is ignored.
        return new GrayscaleImporter();
    }
    public override IExporter Exporter(string Format)
    {
        throw new NotImplementedException();
    }


    // check that the codec is really supported
    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
    {
        // Throws instead of checking, so this handler's stream check must not be called.
        throw new NotImplementedException();
    }

    #endregion
}
