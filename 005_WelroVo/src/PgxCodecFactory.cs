/*
 * Lets PGC and PGX pixel files be imported. The Import operation lists those two names, and
 * Importer returns a new RawPixelImporter for any name. Every other operation lists nothing, and
 * requests for a compressor or decompressor throw NotSupportedException.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

class PgxCodecFactory
: WelroVo.DicomCodecs.CodecFactory
{
    public PgxCodecFactory()
        : base()
    {
    }

    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        if (Operation == CodecOperation.Import)
            return  new string[2] {"PGC", "PGX"};

        return new string[0];
    }

    public override IDecompressor Decompressor(string TransferSyntax,
        Stream data,
        DicomDataSet parent,
        int Frame)
    {
        throw new NotSupportedException();
    }

    public override ICompressor Compressor(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override IImporter Importer(string TransferSyntax)
    {
        return new RawPixelImporter();
    }

    public override bool CheckStart(Stream stream, string TransferSyntax)
    {
        throw new System.NotImplementedException();
    }

    public override IExporter Exporter(string TransferSyntax)
    {
        throw new System.NotImplementedException();
    }
}
