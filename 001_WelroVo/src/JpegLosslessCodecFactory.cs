/*
 * Maps codec operations to the two JPEG lossless transfer syntaxes and returns JpegLossless
 * instances for compression and decompression, with no import or export support. CheckStart tests
 * whether a buffer opens with the JPEG start-of-image marker.
 */
using WelroVo.DicomCodecs;
using WelroVo.DicomUIDs;
using WelroVo.Enums;
using System;
using System.IO;
 
internal class JpegLosslessCodecFactory : CodecFactory
{
    public override string[] TransferSyntaxes(CodecOperation Operation)
    {
        switch (Operation)
        {
            // Import and export list no syntaxes, which matches Importer and Exporter throwing.
            case CodecOperation.Import: return new string[] { };
            case CodecOperation.Export: return new string[] { };
            case CodecOperation.Compress:
                return new string[]
                        {
                            WelroVo.DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder,
                            WelroVo.DicomUIDs.TransferSyntaxes.JPEGLossless                                
                        };
            // Any other operation, decompression included, gets the same syntaxes as Compress.
            default:
                return new string[]
                        {
                            WelroVo.DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder,
                            WelroVo.DicomUIDs.TransferSyntaxes.JPEGLossless                                
                        };
        }
    }

    public override IDecompressor Decompressor(string TransferSyntax, Stream data, WelroVo.DicomDataSet parent, int Frame)
    {
        // The arguments are unused, so each call returns a new JpegLossless.
        return new JpegLossless();
    }

    public override ICompressor Compressor(string TransferSyntax)
    {
        return new JpegLossless();
    }

    public override IImporter Importer(string TransferSyntax)
    {
        throw new NotImplementedException();
    }

    public override IExporter Exporter(string TransferSyntax)
    {
        throw new NotImplementedException();
    }

    public override bool CheckStart(byte[] data, string TransferSyntax)
    {
        // Checks for the marker bytes FF D8 and reads the first two bytes, so the buffer must hold
        // at least two.
        if (data[0] == 0xFF)
            return data[1] == 0xD8;
        return false;
    }
}
