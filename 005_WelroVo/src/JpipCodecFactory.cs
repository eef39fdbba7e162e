/*
 * Covers the two JPIP referenced transfer syntaxes for compression and decompression. Each
 * Decompressor call builds a new JpipDecompressor from the parent dataset and the frame number, so
 * one is created per dataset and frame. Compressor returns a new JpipCompressor built without
 * arguments.
 */
using System.IO;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo;

class JpipCodecFactory
: WelroVo.DicomCodecs.CodecFactory {
    public JpipCodecFactory()
        : base() {
    }

    public override string[] SupportedTransferSyntaxes(CodecOperation Operation) {
        if (Operation == CodecOperation.Decompress || Operation == CodecOperation.Compress)
            return new string[2] { DicomUIDs.TransferSyntaxes.JPIPReferenced, DicomUIDs.TransferSyntaxes.JPIPReferencedDeflate };

        return new string[0];
    }

    public override IDecompressor Decompressor(string TransferSyntax,
        Stream data,
        DicomDataSet parent,
        int Frame) {
        return new JpipDecompressor(parent, null, Frame);
    }

    public override ICompressor Compressor(string TransferSyntax) {
        return new JpipCompressor();
    }

    public override IImporter Importer(string TransferSyntax) {
        throw new System.NotImplementedException();
    }

    public override IExporter Exporter(string TransferSyntax) {
        throw new System.NotImplementedException();
    }

    public override bool CheckStart(Stream stream, string TransferSyntax) {
        // Rewinds, then accepts only streams whose first two bytes are 0xFF and then 0x4F (79). A
        // first byte other than 0xFF returns false without reading further.
        stream.Position = 0;
        if (stream.ReadByte() != 255)
            return false;
        return stream.ReadByte() == 79;
    }
}
