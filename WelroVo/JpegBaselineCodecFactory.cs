/*
 * Registers JpegCodec2 for the JPEG baseline and extended transfer syntaxes, covering
 * decompression, compression and import but not export. Each factory call builds a new codec
 * instance.
 */
using System;
using System.IO;
using WelroVo.Enums;
using WelroVo.DicomCodecs;
using WelroVo;
using DicomUIDs = WelroVo.DicomUIDs;

class JpegBaselineCodecFactory : CodecFactory
{
    #region Abstract Functions

    // return the supported transfer syntaxes
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        // Decompress and Compress share the same two syntaxes, Import adds file-format names and a
        // fixed identifier string, and any other operation gets an empty array.
        switch (Operation)
        {
            case CodecOperation.Decompress:
                return new string[] { DicomUIDs.TransferSyntaxes.JPEGBaseline, DicomUIDs.TransferSyntaxes.JPEGExtended };

            case CodecOperation.Compress:
                return new string[] { DicomUIDs.TransferSyntaxes.JPEGBaseline, DicomUIDs.TransferSyntaxes.JPEGExtended };

            case CodecOperation.Import:
                return new string[] { "JPG", "JPEG", "b96b3cae-0728-11d3-9d7b-0000f81ef32e", DicomUIDs.TransferSyntaxes.JPEGBaseline, DicomUIDs.TransferSyntaxes.JPEGExtended };

            default:
                return new string[0];
        }
    }


    // return a new decompressor
    public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame)
    {
        // The stream, data set and frame arguments are not used here.
        return new JpegCodec2();
    }


    // return a new compressor for the given syntax
    public override ICompressor Compressor(string TransferSyntax)
    {
        // Only the compressor receives the requested syntax in its constructor.
        return new JpegCodec2(TransferSyntax);
    }


    // return a new importer or exporter for the given format
    public override IImporter Importer(string TransferSyntax)
    {
        return new JpegCodec2();
    }
    public override IExporter Exporter(string TransferSyntax)
    {
        throw new NotImplementedException();
    }


    // check that the codec is really supported (jpeg)
    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
    {
        // Rewinding requires a seekable stream; the check then looks for the JPEG start-of-image
        // marker 0xFF 0xD8, reading the second byte only when the first matches.
        stream.Position = 0;
        if (stream.ReadByte() == 0xFF && stream.ReadByte() == 0xD8) return true;

        return false;
    }

    #endregion
}
