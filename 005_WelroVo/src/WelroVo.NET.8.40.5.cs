/// <summary>
/// Declares JPEG 2000 support to the codec framework by listing the transfer syntaxes or format
/// labels for each codec operation. It returns a new Jpeg2000Codec for each role whatever syntax is
/// asked for, and recognises a codestream by its first two bytes.
/// </summary>
internal class Jpeg2000CodecFactory : WelroVo.DicomCodecs.CodecFactory {
    public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation) {
        switch (Operation) {
        // Any operation without its own case gets an empty list.
        default:
            return new string[0];
        case WelroVo.Enums.CodecOperation.Import:
            return new string[] { "JPC", "J2K", "JPP", WelroVo.DicomUIDs.TransferSyntaxes.JPEG2000Lossless, WelroVo.DicomUIDs.TransferSyntaxes.JPEG2000Lossy };
        case WelroVo.Enums.CodecOperation.Compress:
            return new string[] { WelroVo.DicomUIDs.TransferSyntaxes.JPEG2000Lossless, WelroVo.DicomUIDs.TransferSyntaxes.JPEG2000Lossy };
        case WelroVo.Enums.CodecOperation.Export:
            return new string[] { "JPC", "J2K", "JP2" };
        case WelroVo.Enums.CodecOperation.Decompress:
            return new string[] { WelroVo.DicomUIDs.TransferSyntaxes.JPEG2000Lossless, WelroVo.DicomUIDs.TransferSyntaxes.JPEG2000Lossy };
        }
    }

    /// <summary>
    /// Only decompression passes the stream and parent data set to the codec; TransferSyntax and
    /// Frame go unused.
    /// </summary>
    public override WelroVo.DicomCodecs.IDecompressor Decompressor(string TransferSyntax, System.IO.Stream data, WelroVo.DicomDataSet parent, int Frame) {
        return new Jpeg2000Codec(data, parent);
    }

    public override WelroVo.DicomCodecs.ICompressor Compressor(string TransferSyntax) {
        return new Jpeg2000Codec();
    }

    public override WelroVo.DicomCodecs.IImporter Importer(string TransferSyntax) {
        return new Jpeg2000Codec();
    }

    public override WelroVo.DicomCodecs.IExporter Exporter(string TransferSyntax) {
        return new Jpeg2000Codec();
    }

    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax) {
        // Rewinds the stream, so it must be seekable; the position is left after the bytes read.
        stream.Position = 0;
        // FF 4F is the JPEG 2000 start-of-codestream marker; a JP2 file, which opens with a
        // signature box, returns false.
        if (stream.ReadByte() == 0xFF) { if (stream.ReadByte() == 0x4F) return true; }
        return false;
    }
}
