using System;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

/// <summary>
/// JPEG 2000 handler used only to import JP2 files; it neither decodes nor encodes transfer
/// syntaxes.
/// </summary>
class Jpeg2000CodecFactory : CodecFactory
{
    #region Abstract Functions

    // return the supported format
    public override string[] SupportedTransferSyntaxes(CodecOperation operation)
    {
        // Only import is listed, which is why the coder methods below throw.
        if (operation == CodecOperation.Import) return new string[] { "JP2"};

        return new string[0];
    }


    // return a new decompressor
    public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame)
    {
        throw new NotSupportedException();
    }


    // return a new compressor for the given syntax
    public override ICompressor Compressor(string TransferSyntax)
    {
        throw new NotSupportedException();
    }


    // return a new importer or exporter for the given format
    public override IImporter Importer(string TransferSyntax)
    {
        // The format argument is ignored; every listed import format gets the same importer.
        return new Jpeg2000Importer();
    }
    public override IExporter Exporter(string TransferSyntax)
    {
        throw new NotImplementedException();
    }


    // check that the codec is really supported
    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
    {
        // Throws rather than returning false, so callers must not probe this handler's marker
        // check.
        throw new NotImplementedException();
    }

    #endregion
}
