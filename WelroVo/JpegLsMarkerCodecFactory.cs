using System;
using System.IO;
using WelroVo.Enums;
using WelroVo.DicomCodecs;
using WelroVo;
using DicomUIDs = WelroVo.DicomUIDs;

/// <summary>
/// Second JPEG-LS handler built on JpegLSCodec2; unlike JpegLsCodecFactory, it checks the stream's
/// leading markers.
/// </summary>
class JpegLsMarkerCodecFactory : CodecFactory
{
    #region Abstract Functions

    // return thr supported transfer sintaxes
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        switch (Operation)
        {
            // Compress falls through to decompress, so both get the same two syntaxes.
            case CodecOperation.Compress:
            case CodecOperation.Decompress:
                return new string[] { DicomUIDs.TransferSyntaxes.JPEGLSLossless, DicomUIDs.TransferSyntaxes.JPEGLSLossy };

            default:
                return new string[0];
        }
    }

    // return a new decompressor
    public override IDecompressor Decompressor(string TransferSyntax, Stream Data, DicomDataSet DataSet, int Frame)
    {
        return new JpegLSCodec2();
    }

    // return a new compressor for the given syntax
    public override ICompressor Compressor(string TransferSyntax)
    {
        return new JpegLSCodec2();
    }

    // return a new importer or exporter for the given format
    public override IImporter Importer(string Format)
    {
        throw new NotImplementedException();
    }
    public override IExporter Exporter(string Format)
    {
        throw new NotImplementedException();
    }

    // check that the codec is really supported (jpeg-ls start of frame marker)
    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
    {
        // Rewinds first so the check sees the first bytes whatever was read before; the stream
        // must be seekable. The position is left after the bytes read.
        stream.Position = 0;
        // Needs start-of-image followed at once by the JPEG-LS start-of-frame marker. A stream
        // with any other segment before that frame marker is rejected.
        if (stream.ReadByte() == 0xFF && stream.ReadByte() == 0xD8 && stream.ReadByte() == 0xFF && stream.ReadByte() == 0xF7) return true;

        return false;
    }

            #endregion
}
