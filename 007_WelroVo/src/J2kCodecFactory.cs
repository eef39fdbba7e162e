/*
 * Supplies JPEG 2000 codec objects to the codec framework and lists, per operation, the transfer
 * syntaxes and file-type strings it accepts. Each factory method returns a new Jpeg2000Codec,
 * while CheckStart judges a stream by its leading bytes.
 */
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Exceptions;
using WelroVo.Macros;
using WelroVo.Enums;

internal class J2kCodecFactory : CodecFactory
{
    #region Factory Methods

    #region SupportedTransferSyntaxes

    public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation)
    {
        switch (Operation)
        {
            // Import accepts JPP while Export offers JP2 instead; unknown operations get an empty
            // array.
            case CodecOperation.Import: return new string[] { "JPC", "J2K", "JPP", DicomUIDs.TransferSyntaxes.JPEG2000Lossless, DicomUIDs.TransferSyntaxes.JPEG2000Lossy };
            case CodecOperation.Compress: return new string[] { DicomUIDs.TransferSyntaxes.JPEG2000Lossless, DicomUIDs.TransferSyntaxes.JPEG2000Lossy };
            case CodecOperation.Export: return new string[] { "JPC", "J2K", "JP2" };
            case CodecOperation.Decompress: return new string[] { DicomUIDs.TransferSyntaxes.JPEG2000Lossless, DicomUIDs.TransferSyntaxes.JPEG2000Lossy };
            default: return new string[0];
        }
    }

    #endregion

    #region Decompressor

    public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame)
    {
        // TransferSyntax and Frame are ignored; only the stream and parent data set reach the
        // codec.
        return new Jpeg2000Codec(data, parent);
    }

    #endregion

    #region Compressor

    public override ICompressor Compressor(string TransferSyntax)
    {
        return new Jpeg2000Codec();
    }


    #endregion

    #region Importer
    public override IImporter Importer(string TransferSyntax)
    {
        return new Jpeg2000Codec();
    }

    #endregion

    #region Exporter
    public override IExporter Exporter(string TransferSyntax)
    {
        return new Jpeg2000Codec();
    }

    #endregion

    #region CheckStart

    public override bool CheckStart(Stream stream, string TransferSyntax)
    {
        // Rewinds to the start, so the caller's position is lost; a match needs byte 255 directly
        // followed by 79.
        stream.Position = 0;
        int x = stream.ReadByte();
        // With SkipJ2KDefinedBoxes above zero the whole stream is scanned for that pair, so bytes
        // 0,255,79 match here but not otherwise; a failed scan leaves x at -1, which the check
        // below rejects.
        if (DicomGlobal.GetRegWord("SkipJ2KDefinedBoxes", 0) > 0)
        {
            while (x != -1)
            {
                if (x == 255 && stream.ReadByte() == 79)
                    return true;
                x = stream.ReadByte();
            }
        }
        if (x != 255)
            return false;
        return stream.ReadByte() == 79;
    }

    #endregion

    #endregion
}
