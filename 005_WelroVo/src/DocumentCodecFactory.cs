/*
 * Supplies the codec for importing and exporting the document formats named PDF, CDA and STL.
 * Importer and Exporter both return a new EncapsulatedDocumentCodec whatever name is passed, so
 * SupportedTransferSyntaxes is the only place these formats are listed. Pixel compression and
 * decompression are not offered.
 */
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

class DocumentCodecFactory
: WelroVo.DicomCodecs.CodecFactory
{
    public DocumentCodecFactory()
        : base()
    {
    }

    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        // Every other operation, including Compress and Decompress, gets an empty array rather
        // than null.
        if (Operation == CodecOperation.Import || Operation == CodecOperation.Export)
            return new string[3] {"PDF", "CDA", "STL"};
        return new string[0];

    }

    public override IDecompressor Decompressor(string TransferSyntax,
        Stream data,
        DicomDataSet parent,
        int Frame) {
        throw new System.NotSupportedException();
    }

    public override ICompressor Compressor(string TransferSyntax) {
        throw new System.NotSupportedException();
    }

    public override IImporter Importer(string TransferSyntax) {
        return new EncapsulatedDocumentCodec();
    }

    public override bool CheckStart(Stream stream, string TransferSyntax) {
        throw new System.NotImplementedException();
    }

    public override IExporter Exporter(string TransferSyntax) {
        return new EncapsulatedDocumentCodec();
    }
}
