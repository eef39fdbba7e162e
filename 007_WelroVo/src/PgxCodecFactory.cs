/*
 * Imports files in the PGC and PGX formats, the only names advertised, and only for Import.
 * Importer gives a new PgxImporter for those and for any other format. Compression and
 * decompression throw NotSupportedException. CheckStart and Exporter throw
 * NotImplementedException, so content-based detection is unavailable here.
 */
using System;
using WelroVo;
using WelroVo.DicomCodecs;
using System.IO;
using WelroVo.Enums;

class PgxCodecFactory : CodecFactory
{
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        switch (Operation)
        {
            case CodecOperation.Import:
                return new string[] { "PGC", "PGX" };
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
    /// The named cases and the default return the same type, so the format string never changes the
    /// result.
    /// </summary>
    public override IImporter Importer(string TransferSyntax)
    {
        switch (TransferSyntax)
        {
            case "PGC":
            case "PGX":
                return new PgxImporter();

            default:
                return new PgxImporter();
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
