/*
 * Offers JPEG 2000 input for the Import operation only, under the single name JP2. Importer
 * returns a new Jpeg2000Importer for any name. SupportedTransferSyntaxes returns an empty array
 * for every other operation.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

class Jpeg2000CodecFactory2
: CodecFactory
{
    public Jpeg2000CodecFactory2()
        : base()
    {
    }

    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        if (Operation == CodecOperation.Import)
            return new string[1] {"JP2", };
        return new string[0];
    }

    public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame) {
        // Throws NotSupportedException, which matches the empty list returned for Decompress.
        throw new NotSupportedException();
    }

    public override ICompressor Compressor(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override IImporter Importer(string TransferSyntax) {
        return new Jpeg2000Importer();
    }

    public override bool CheckStart(Stream stream, string TransferSyntax) {
        throw new System.NotImplementedException();
    }

    public override IExporter Exporter(string TransferSyntax) {
        throw new System.NotImplementedException();
    }
}
