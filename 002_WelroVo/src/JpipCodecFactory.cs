using System;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

/// <summary>
/// JPIP handler: data is fetched by reference rather than read from the stream.
/// </summary>
class JpipCodecFactory : CodecFactory
{
    #region Abstract Functions

    // return the supported format
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        switch(Operation)
        {
            case CodecOperation.Decompress:
            case CodecOperation.Compress:
                return new string[] { DicomUIDs.TransferSyntaxes.JPIPReferenced, DicomUIDs.TransferSyntaxes.JPIPReferencedDeflate };

            default:
                return new string[0];
        }

    }


    // return a new decompressor
    public override IDecompressor Decompressor(string TransferSyntax, Stream Data, DicomDataSet DataSet, int Frame)
    {
        // Builds the loader from the data set and frame; the stream argument is not used.
        return new JpipPixelLoader(DataSet, null, Frame);
    }


    // return a new compressor for the given syntax
    public override ICompressor Compressor(string TransferSyntax)
    {
        return new JpipCompressor();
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


    // check that the codec is really supported
    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
    {
        // Rewinds before reading, so the stream must support seeking.
        stream.Position = 0;
        // Tests two leading bytes, 0xFF then 0x4F; stops after the first byte if it does not
        // match.
        if(stream.ReadByte() == 0xFF && stream.ReadByte() == 0x4F) return true;

        return false;
    }

    #endregion
}
