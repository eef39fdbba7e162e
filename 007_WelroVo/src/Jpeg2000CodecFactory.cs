/*
 * Supplies JPEG 2000 file import only: JP2 is advertised for Import, and every other operation
 * gets an empty list. Importer returns a new Jpeg2000Importer for any format string. Decompression
 * and compression throw NotSupportedException, while start detection and export throw
 * NotImplementedException.
 */
using System;
using WelroVo;
using WelroVo.DicomCodecs;
using System.IO;
using WelroVo.Enums;

class Jpeg2000CodecFactory : CodecFactory
{
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        switch (Operation)
        {
            case CodecOperation.Import:
                return new string[] {"JP2"};
            default:
                return new string[0];
        }
    }

    public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame)
    {
        switch (TransferSyntax)
        {
            default:
                throw new NotSupportedException();
        }
    }

    public override ICompressor Compressor(string TransferSyntax)
    {
        switch (TransferSyntax)
        {
            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A format other than JP2 still receives a Jpeg2000Importer, because the default branch
    /// matches the JP2 branch.
    /// </summary>
    public override IImporter Importer(string TransferSyntax)
    {
        switch (TransferSyntax)
        {
            case "JP2":
                return new Jpeg2000Importer();

            default:
                return new Jpeg2000Importer();
        }
    }

    public override bool CheckStart(Stream stream, string TransferSyntax)
    {
        throw new NotImplementedException();
    }

    public override IExporter Exporter(string TransferSyntax)
    {
        throw new NotImplementedException();
    }
}
