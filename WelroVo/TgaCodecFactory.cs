/*
 * Exposes a TGA importer to the codec framework and refuses every other operation.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Exceptions;
using WelroVo.Enums;

internal class TgaCodecFactory : CodecFactory
{
    #region Factory Methods

    #region SupportedTransferSyntaxes
    public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation)
    {
        switch (Operation)
        {
            // Only Import lists anything, the string "TGA"; every other operation, unknown ones
            // included, gets a new empty array.
            case CodecOperation.Import: return new string[] { "TGA" };
            case CodecOperation.Compress: return new string[] { };
            case CodecOperation.Export: return new string[] { };
            case CodecOperation.Decompress: return new string[] { };
            default: return new string[] { };
        }
    }

    #endregion

    #region Decompressor
    public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame)
    {
        // Decompressor, Compressor and Exporter throw NotSupportedException, matching their empty
        // lists above.
        throw new NotSupportedException();
    }

    #endregion

    #region Compressor
    public override ICompressor Compressor(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    #endregion

    #region Importer

    public override IImporter Importer(string TransferSyntax)
    {
        return new TgaCodec();
    }
    #endregion

    #region CheckStart

    public override bool CheckStart(Stream stream, string TransferSyntax)
    {
        // Accepts any stream without reading it or moving its position, so the content of a stream
        // never causes a rejection here.
        return true;
    }

    #endregion

    #region Exporter
    public override IExporter Exporter(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    #endregion

    #endregion
}
