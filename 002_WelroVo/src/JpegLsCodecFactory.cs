using System;
using System.IO;
using WelroVo.Enums;
using WelroVo.DicomCodecs;
using WelroVo;

/// <summary>
/// JPEG-LS handler built on JpegLsCodec for both directions.
/// </summary>
class JpegLsCodecFactory : CodecFactory
{
    #region Abstract Functions

    // return the supported transfer sintaxes
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        // Lossless and near-lossless JPEG-LS are listed for both directions; other operations get
        // an empty array.
        switch(Operation)
        {
            case CodecOperation.Decompress:
                return new string[] { DicomUIDs.TransferSyntaxes.JPEGLSLossless, DicomUIDs.TransferSyntaxes.JPEGLSLossy };

            case CodecOperation.Compress:
                return new string[] { DicomUIDs.TransferSyntaxes.JPEGLSLossless, DicomUIDs.TransferSyntaxes.JPEGLSLossy };

            default:
                return Array.Empty<string>();
        }
    }


    // return a new decompressor
    public override IDecompressor Decompressor(string TransferSyntax, Stream Data, DicomDataSet DataSet, int Frame)
    {
        return new JpegLsCodec();
    }


    // return a new compressor for the given syntax
    public override ICompressor Compressor(string TransferSyntax)
    {
        return new JpegLsCodec();
    }


    // return a new importer or exporter for the given format
    public override IImporter Importer(string TransferSyntax)
    {
        throw new NotImplementedException();
    }
    public override IExporter Exporter(string TransferSyntax)
    {
        throw new NotImplementedException();
    }


    // check that the codec is really supported
    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
    {
        // Accepts every stream without reading it, so the stream position is left unchanged and a
        // mismatched stream surfaces only when decoding.
        return true;
    }

    #endregion
}
