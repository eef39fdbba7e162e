/*
 * Covers baseline and extended JPEG, advertising both syntaxes for compress and decompress. Import
 * also accepts JPG, JPEG, a GUID string and the two syntax UIDs. Every factory method except
 * Exporter returns a fresh JpegCodec2.
 */
using System;
using WelroVo;
using WelroVo.DicomCodecs;
using System.IO;
using WelroVo.Enums;

class JpegCodecFactory : CodecFactory
{
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        switch (Operation)
        {
            case CodecOperation.Compress:
                return new string[]{DicomUIDs.TransferSyntaxes.JPEGBaseline, DicomUIDs.TransferSyntaxes.JPEGExtended};
            case CodecOperation.Decompress:
                return new string[]{DicomUIDs.TransferSyntaxes.JPEGBaseline, DicomUIDs.TransferSyntaxes.JPEGExtended};
            case CodecOperation.Import:
                return new string[] {"JPG", "JPEG", "b96b3cae-0728-11d3-9d7b-0000f81ef32e",
									 DicomUIDs.TransferSyntaxes.JPEGBaseline, DicomUIDs.TransferSyntaxes.JPEGExtended};
            default:
                return new string[0];
        }
    }

    public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame)
    {
        return new JpegCodec2();
    }

    /// <summary>
    /// Only this constructor receives the syntax; Decompressor and Importer use the parameterless
    /// one and ignore their arguments.
    /// </summary>
    public override ICompressor Compressor(string TransferSyntax)
    {
        return new JpegCodec2(TransferSyntax);
    }

    public override IImporter Importer(string TransferSyntax)
    {
        return new JpegCodec2();
    }

    /// <summary>
    /// Rewinds to the start, which needs a seekable stream, then checks for the JPEG start-of-image
    /// marker FF D8. The &amp;&amp; stops after the first byte when it is not FF, and an empty
    /// stream reads -1 and returns false.
    /// </summary>
    public override bool CheckStart(Stream stream, string TransferSyntax)
    {
        stream.Position = 0;
        return stream.ReadByte() == 0xFF && stream.ReadByte() == 0xD8;
    }

    public override IExporter Exporter(string TransferSyntax)
    {
        throw new NotImplementedException();
    }
}
