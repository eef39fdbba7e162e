/*
 * Handles JPEG baseline and extended data, both as a DICOM transfer syntax codec and as an import
 * source. Every factory method that succeeds returns a new JpegCodec. Only Compressor passes the
 * requested transfer syntax name into it.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

class JpegBaselineCodecFactory
: CodecFactory
{
    public JpegBaselineCodecFactory()
        : base()
    {
    }

    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        if (Operation == CodecOperation.Decompress || Operation == CodecOperation.Compress)
            return  new string[2] {DicomUIDs.TransferSyntaxes.JPEGBaseline, DicomUIDs.TransferSyntaxes.JPEGExtended};
        
        // Import accepts the names JPG and JPEG, one further identifier string, and the same two
        // transfer syntax UIDs listed for compression.
        if (Operation == CodecOperation.Import)
            return  new string[5] {"JPG", "JPEG", "b96b3cae-0728-11d3-9d7b-0000f81ef32e",
				DicomUIDs.TransferSyntaxes.JPEGBaseline, DicomUIDs.TransferSyntaxes.JPEGExtended};

        return new string[0];
    }

    public override IDecompressor Decompressor(string TransferSyntax,
        Stream data,
        DicomDataSet parent,
        int Frame)
    {
        return new JpegCodec();
    }

    public override ICompressor Compressor(string TransferSyntax)
    {

        return new JpegCodec(TransferSyntax);
    }

    public override IImporter Importer(string TransferSyntax)
    {
        return new JpegCodec();
    }

    public override bool CheckStart(Stream stream, string TransferSyntax) {
        // Rewinds to the start, then requires the bytes 0xFF and 0xD8 (byte.MaxValue and 216), the
        // JPEG start of image marker. The && stops after a wrong first byte. On a stream shorter
        // than two bytes, ReadByte yields -1 and the result is false.
        stream.Position = 0;
        return stream.ReadByte() == byte.MaxValue && stream.ReadByte() == 216;
    }

    public override IExporter Exporter(string TransferSyntax) {
        throw new System.NotImplementedException();
    }
}
