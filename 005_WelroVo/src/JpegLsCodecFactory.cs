/*
 * Provides the JPEG-LS lossless and lossy transfer syntaxes. It returns a new JpegLsCodec2 for
 * both compressing and decompressing, whatever syntax name is requested. CheckStart recognises a
 * stream by its first four marker bytes.
 */
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

class JpegLsCodecFactory
: WelroVo.DicomCodecs.CodecFactory
{
    public JpegLsCodecFactory()
        : base()
    {
    }

    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        if (Operation == CodecOperation.Decompress || Operation == CodecOperation.Compress)
            return new string[2] {DicomUIDs.TransferSyntaxes.JPEGLSLossless, DicomUIDs.TransferSyntaxes.JPEGLSLossy };

        return new string[0];

    }

    public override IDecompressor Decompressor(string TransferSyntax,
        Stream data,
        DicomDataSet parent,
        int Frame)
    {
        return new JpegLsCodec2();
    }

    public override ICompressor Compressor(string TransferSyntax)
    {
        return new JpegLsCodec2();
    }

    public override IImporter Importer(string TransferSyntax)
    {
        throw new System.NotImplementedException();
    }

    public override IExporter Exporter(string TransferSyntax)
    {
        throw new System.NotImplementedException();
    }

    public override bool CheckStart(Stream stream, string TransferSyntax) {
        // Rewinds first, then needs these four bytes in order: 0xFF 0xD8, then 0xFF 0xF7 (247).
        // For example, a stream starting FF D8 FF E0 passes the first pair but fails on 0xE0.
        // Reading stops at the first mismatch, so the position after a false result varies.
        stream.Position = 0;
        if (stream.ReadByte() != (int) byte.MaxValue || stream.ReadByte() != 216)
            return false;
        if (stream.ReadByte() != (int) byte.MaxValue)
            return false;
        return stream.ReadByte() == 247;
    }
}
