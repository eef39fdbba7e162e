using WelroVo.Enums;
using WelroVo.DicomCodecs;
using System;
using System.IO;
using WelroVo;


namespace WelroVo
{
    namespace DicomCodecs
    {
        /// <summary>
        /// Base for every pluggable handler. Each subclass lists what it handles per operation and
        /// returns a coder or importer for it; operations it does not list are expected to throw or
        /// go unused.
        /// </summary>
        abstract public class CodecFactory 
        {                                               
            // return the supported transfer syntax
            public abstract string[] SupportedTransferSyntaxes(CodecOperation Operation);

            // return a new decompressor
            public abstract IDecompressor Decompressor(string TransferSyntax, Stream Data, DicomDataSet DataSet, int Frame);

            // return a new compressor for the given syntax
            public abstract ICompressor Compressor(string TransferSyntax);

            // return a new importer or exporter for the given format
            public abstract IImporter Importer(string Format);
            public abstract IExporter Exporter(string Format);

            // check that the codec is really supported
            public abstract bool CheckStart(System.IO.Stream stream, string TransferSyntax);

        }
    }
}

/// <summary>
/// JPEG lossless handler: decodes and encodes the first-order and general lossless syntaxes with
/// the same JpegLossless coder.
/// </summary>
class JpegLosslessCodecFactory : CodecFactory
{
    #region Abstract Functions

    // return thr supported transfer sintaxes
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        // Compress and decompress list the same two syntaxes; import, export and any other
        // operation get an empty array, so no caller should ask this handler for them.
        switch (Operation)
        {
            case CodecOperation.Decompress:
                return new string[] { DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder, DicomUIDs.TransferSyntaxes.JPEGLossless };

            case CodecOperation.Compress:
                return new string[] { DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder, DicomUIDs.TransferSyntaxes.JPEGLossless };

            default:
                return new string[0];
        }
    }

    // return a new decompressor
    public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame)
    {
        // The syntax, stream, data set and frame are ignored; one coder type serves both lossless
        // syntaxes.
        return new JpegLossless();
    }


    // return a new compressor for the given syntax
    public override ICompressor Compressor(string TransferSyntax)
    {
        return new JpegLossless();
    }


    // return a new importer or exporter for the given format
    public override IImporter Importer(string TransferSyntax)
    {
        // Import is not listed above, so this is reached only if a caller skips that list.
        throw new NotImplementedException();
    }
    public override IExporter Exporter(string TransferSyntax)
    {
        throw new NotImplementedException();
    }


    // check that the codec is really supported
    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
    {
        // Reads from the current position without rewinding, unlike the other handlers, so the
        // caller must place the stream at the start. The && short-circuits: if the first byte is
        // not 0xFF, the second is never read. Any JPEG start-of-image passes, not only lossless.
        if (stream.ReadByte() == 0xFF && stream.ReadByte() == 0xD8) return true;

        return false;
    }

    #endregion
}
