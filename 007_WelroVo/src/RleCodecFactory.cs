using System;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Exceptions;
using WelroVo.Macros;
using WelroVo.Enums;

/// <summary>
/// Factory for run-length data: it lists RLELossless only for Decompress and Compress and hands out a
/// new RleCodec for both decompression and compression requests.
/// </summary>
internal class RleCodecFactory : CodecFactory
{
    #region Factory Methods

    #region SupportedTransferSyntaxes

    public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation)
    {
        switch (Operation)
        {
            // Decompress and Compress name the same single syntax; Export and Import get empty
            // lists rather than null.
            case CodecOperation.Import: return new string[0];
            case CodecOperation.Compress: return new string[] { DicomUIDs.TransferSyntaxes.RLELossless };
            case CodecOperation.Export: return new string[0];
            case CodecOperation.Decompress: return new string[] { DicomUIDs.TransferSyntaxes.RLELossless }; 
            default: return new string[0];
        }
    }

    #endregion

    #region Decompressor

    public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame)
    {
        return new RleCodec();
    }

    #endregion

    #region Compressor

    public override ICompressor Compressor(string TransferSyntax)
    {
        return new RleCodec();
    }
    #endregion

    #region Importer
    public override IImporter Importer(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    #endregion

    #region CheckStart

    /// <summary>
    /// Byte 0 is never read. Bytes 1 to 7 must equal 0,0,0,64,0,0,0 in that order. A stream shorter
    /// than eight bytes fails, because ReadByte returns -1 at the end. Setting Position needs a
    /// seekable stream and moves the caller's stream.
    /// </summary>
    public override bool CheckStart(Stream stream, string TransferSyntax)
    {
        stream.Position = 1;
        if (stream.ReadByte() != 0) return false;
        if (stream.ReadByte() != 0) return false;
        if (stream.ReadByte() != 0) return false;
        if (stream.ReadByte() != 64) return false;
        if (stream.ReadByte() != 0) return false;
        if (stream.ReadByte() != 0) return false;
        return stream.ReadByte() == 0;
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
