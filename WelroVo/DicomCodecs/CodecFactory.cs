/*
 * Declares the abstract codec factory contract and several concrete factories, each mapping
 * transfer syntax UIDs or file-format names to codec objects. A caller asks a factory which
 * identifiers it handles for a given CodecOperation through SupportedTransferSyntaxes. It then
 * requests a decompressor, compressor, importer or exporter, or tests a stream's leading bytes
 * with CheckStart. An operation a factory lacks shows up as an empty identifier list, and the
 * matching method throws NotSupportedException. Every creation method builds a new codec object on
 * each call, so factories hold no state and share none.
 */
using System;

/// <summary>
/// Factory for baseline and extended JPEG, where the one JpegCodec2 type serves compression,
/// decompression and import.
/// </summary>
class JpegCodecFactory : WelroVo.DicomCodecs.CodecFactory
{
    public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation)
    {
        switch (Operation)
        {
        // Compress falls through to Decompress, so both operations report the same two transfer
        // syntax UIDs.
        case WelroVo.Enums.CodecOperation.Compress:
        case WelroVo.Enums.CodecOperation.Decompress:
            return (new string[] {WelroVo.DicomUIDs.TransferSyntaxes.JPEGBaseline, WelroVo.DicomUIDs.TransferSyntaxes.JPEGExtended});
        case WelroVo.Enums.CodecOperation.Import:
            // Import accepts two file-extension names, a GUID string and the two JPEG transfer
            // syntax UIDs, so a lookup by any of these identifiers reaches this factory's
            // importer.
            return (new string[] {"JPG", "JPEG", "b96b3cae-0728-11d3-9d7b-0000f81ef32e", WelroVo.DicomUIDs.TransferSyntaxes.JPEGBaseline, WelroVo.DicomUIDs.TransferSyntaxes.JPEGExtended});
        default:
            // Export and any other operation get a fresh empty array rather than null, so callers
            // can iterate the result without a null check.
            return (new string[0]);
        }
    }

    public override WelroVo.DicomCodecs.IDecompressor Decompressor(
        string TransferSyntax, 
        System.IO.Stream data, 
        WelroVo.DicomDataSet parent, 
        int Frame)
    {
        // None of the parameters are used, and each call returns a new parameterless JpegCodec2.
        return (new JpegCodec2());
    }

    public override WelroVo.DicomCodecs.ICompressor Compressor(string TransferSyntax)
    {
        // Only the compressor receives the requested transfer syntax, which ties that codec object
        // to one syntax, unlike the decompressor and importer.
        return (new JpegCodec2(TransferSyntax));
    }

    public override WelroVo.DicomCodecs.IImporter Importer(string TransferSyntax)
    {
        return (new JpegCodec2());
    }

    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
    {
        // Rewinds first, so the stream must be seekable and the result does not depend on earlier
        // reads. Bytes 255, 216 (0xFF 0xD8) are the JPEG start-of-image marker, and ReadByte
        // returns -1 at end of stream, so a stream shorter than two bytes yields false.
        stream.Position = 0;
        if (stream.ReadByte() != 255)
        {
            return false;
        }

        return (stream.ReadByte() == 216);
    }

    public override WelroVo.DicomCodecs.IExporter Exporter(string TransferSyntax)
    {
        // JPEG has no export path, which matches Export getting an empty list from
        // SupportedTransferSyntaxes.
        throw new NotSupportedException();
    }
}

namespace WelroVo.DicomCodecs
{
    /// <summary>
    /// Base contract for codec factories. Identifiers are plain strings: transfer syntax UIDs for
    /// Compress and Decompress, and for Import and Export also format names, as the concrete
    /// factories show.
    /// </summary>
    public abstract class CodecFactory
    {
        public abstract string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation);
        /// <summary>
        /// Receives the encoded data stream, the owning data set and a frame index, although
        /// implementations may ignore any of them.
        /// </summary>
        public abstract WelroVo.DicomCodecs.IDecompressor Decompressor(
            string TransferSyntax, 
            System.IO.Stream Data, 
            WelroVo.DicomDataSet DataSet, 
            int Frame);
        public abstract WelroVo.DicomCodecs.ICompressor Compressor(string TransferSyntax);
        public abstract WelroVo.DicomCodecs.IImporter Importer(string Format);
        public abstract WelroVo.DicomCodecs.IExporter Exporter(string Format);
        /// <summary>
        /// Reports whether the leading bytes of the stream look like data this factory's codecs
        /// handle. Implementations may move the stream position or throw NotSupportedException.
        /// </summary>
        public abstract bool CheckStart(System.IO.Stream stream, string TransferSyntax);
    }

}
/// <summary>
/// Import-only factory for the "JP2" format. Every other member throws, CheckStart included, so
/// this factory cannot be probed by content.
/// </summary>
class Jpeg2000CodecFactory : WelroVo.DicomCodecs.CodecFactory
{
    public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation)
    {
        if (Operation != WelroVo.Enums.CodecOperation.Import)
        {
            return (new string[0]);
        }

        // Compress, Decompress and Export all fall into the empty-array branch above.
        return (new string[] {"JP2"});
    }

    public override WelroVo.DicomCodecs.IDecompressor Decompressor(
        string TransferSyntax, 
        System.IO.Stream data, 
        WelroVo.DicomDataSet parent, 
        int Frame)
    {
        throw new NotSupportedException();
    }

    public override WelroVo.DicomCodecs.ICompressor Compressor(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override WelroVo.DicomCodecs.IImporter Importer(string TransferSyntax)
    {
        return (new Jpeg2000Importer());
    }

    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override WelroVo.DicomCodecs.IExporter Exporter(string TransferSyntax)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Factory for the two JPIP referenced transfer syntaxes, offering compression and decompression
/// only.
/// </summary>
class JpipCodecFactory : WelroVo.DicomCodecs.CodecFactory
{
    public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation)
    {
        if (Operation == WelroVo.Enums.CodecOperation.Decompress || Operation == WelroVo.Enums.CodecOperation.Compress)
        {
            return (new string[] {WelroVo.DicomUIDs.TransferSyntaxes.JPIPReferenced, WelroVo.DicomUIDs.TransferSyntaxes.JPIPReferencedDeflate});
        }

        return (new string[0]);
    }

    public override WelroVo.DicomCodecs.IDecompressor Decompressor(
        string TransferSyntax, 
        System.IO.Stream data, 
        WelroVo.DicomDataSet parent, 
        int Frame)
    {
        // The data stream is ignored, and the loader is built from the parent data set and the
        // frame index instead.
        return (new JpipPixelLoader(parent, null, Frame));
    }

    public override WelroVo.DicomCodecs.ICompressor Compressor(string TransferSyntax)
    {
        return (new JpipCompressor());
    }

    public override WelroVo.DicomCodecs.IImporter Importer(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override WelroVo.DicomCodecs.IExporter Exporter(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
    {
        // Bytes 255, 79 (0xFF 0x4F) form the JPEG 2000 codestream start marker.
        stream.Position = 0;
        if (stream.ReadByte() != 255)
        {
            return false;
        }

        return (stream.ReadByte() == 79);
    }
}

/// <summary>
/// Import-only factory for the "PGC" and "PGX" formats, handled by RawPixelImporter.
/// </summary>
class PgxCodecFactory : WelroVo.DicomCodecs.CodecFactory
{
    public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation)
    {
        if (Operation != WelroVo.Enums.CodecOperation.Import)
        {
            return (new string[0]);
        }

        return (new string[] {"PGC", "PGX"});
    }

    public override WelroVo.DicomCodecs.IDecompressor Decompressor(
        string TransferSyntax, 
        System.IO.Stream data, 
        WelroVo.DicomDataSet parent, 
        int Frame)
    {
        throw new NotSupportedException();
    }

    public override WelroVo.DicomCodecs.ICompressor Compressor(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override WelroVo.DicomCodecs.IImporter Importer(string TransferSyntax)
    {
        return (new RawPixelImporter());
    }

    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override WelroVo.DicomCodecs.IExporter Exporter(string TransferSyntax)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Factory for the two lossless JPEG transfer syntaxes, with one JpegLossless class acting as both
/// decompressor and compressor.
/// </summary>
class JpegLosslessCodecFactory : WelroVo.DicomCodecs.CodecFactory
{
    public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation)
    {
        if (Operation == WelroVo.Enums.CodecOperation.Decompress || Operation == WelroVo.Enums.CodecOperation.Compress)
        {
            return (
                new string[] {WelroVo.DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder, WelroVo.DicomUIDs.TransferSyntaxes.
                            JPEGLossless});
        }

        return (new string[0]);
    }

    public override WelroVo.DicomCodecs.IDecompressor Decompressor(
        string TransferSyntax, 
        System.IO.Stream data, 
        WelroVo.DicomDataSet parent, 
        int Frame)
    {
        return (new WelroVo.DicomCodecs.JpegLossless());
    }

    public override WelroVo.DicomCodecs.ICompressor Compressor(string TransferSyntax)
    {
        return (new WelroVo.DicomCodecs.JpegLossless());
    }

    public override WelroVo.DicomCodecs.IImporter Importer(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override WelroVo.DicomCodecs.IExporter Exporter(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
    {
        // Checks the two bytes at the stream's current position for 255, 216 (0xFF 0xD8), the JPEG
        // start-of-image marker.
        if (stream.ReadByte() != 255)
        {
            return false;
        }

        return (stream.ReadByte() == 216);
    }
}

/// <summary>
/// Factory for the JPEG-LS lossless and near-lossless transfer syntaxes, backed by JpegLSCodec2 in
/// both directions.
/// </summary>
class JpegLsCodecFactory : WelroVo.DicomCodecs.CodecFactory
{
    public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation)
    {
        if (Operation == WelroVo.Enums.CodecOperation.Decompress || Operation == WelroVo.Enums.CodecOperation.Compress)
        {
            return (new string[] {WelroVo.DicomUIDs.TransferSyntaxes.JPEGLSLossless, WelroVo.DicomUIDs.TransferSyntaxes.JPEGLSLossy});
        }

        return (new string[0]);
    }

    public override WelroVo.DicomCodecs.IDecompressor Decompressor(
        string TransferSyntax, 
        System.IO.Stream data, 
        WelroVo.DicomDataSet parent, 
        int Frame)
    {
        return (new JpegLSCodec2());
    }

    public override WelroVo.DicomCodecs.ICompressor Compressor(string TransferSyntax)
    {
        return (new JpegLSCodec2());
    }

    public override WelroVo.DicomCodecs.IImporter Importer(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override WelroVo.DicomCodecs.IExporter Exporter(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
    {
        // Requires four bytes, 0xFF 0xD8 and then 0xFF 0xF7. The second marker is the JPEG-LS
        // start-of-frame, which sets these streams apart from other JPEG data that also begin with
        // 0xFF 0xD8.
        stream.Position = 0;
        if (stream.ReadByte() != 255)
        {
            return false;
        }

        if (stream.ReadByte() != 216)
        {
            return false;
        }

        if (stream.ReadByte() != 255)
        {
            return false;
        }

        return (stream.ReadByte() == 247);
    }
}

/// <summary>
/// Factory for encapsulated documents, where a single EncapsulatedDocumentCodec type serves both
/// import and export.
/// </summary>
class DocumentCodecFactory : WelroVo.DicomCodecs.CodecFactory
{
    public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation)
    {
        if (Operation == WelroVo.Enums.CodecOperation.Import)
        {
            // Both "PDF" and "CDA" can be imported, but Export below lists only "PDF".
            return (new string[] {"PDF", "CDA"});
        }

        if (Operation == WelroVo.Enums.CodecOperation.Export)
        {
            return (new string[] {"PDF"});
        }

        return (new string[0]);
    }

    public override WelroVo.DicomCodecs.IDecompressor Decompressor(
        string TransferSyntax, 
        System.IO.Stream data, 
        WelroVo.DicomDataSet parent, 
        int Frame)
    {
        throw new NotSupportedException();
    }

    public override WelroVo.DicomCodecs.ICompressor Compressor(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override WelroVo.DicomCodecs.IImporter Importer(string TransferSyntax)
    {
        return (new EncapsulatedDocumentCodec());
    }

    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override WelroVo.DicomCodecs.IExporter Exporter(string TransferSyntax)
    {
        return (new EncapsulatedDocumentCodec());
    }
}

/// <summary>
/// Factory for RLE lossless, with RleCodec used for both directions.
/// </summary>
class RleCodecFactory : WelroVo.DicomCodecs.CodecFactory
{
    public override string[] SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation Operation)
    {
        if (Operation == WelroVo.Enums.CodecOperation.Decompress || Operation == WelroVo.Enums.CodecOperation.Compress)
        {
            return (new string[] {WelroVo.DicomUIDs.TransferSyntaxes.RLELossless});
        }

        return (new string[0]);
    }

    public override WelroVo.DicomCodecs.IDecompressor Decompressor(
        string TransferSyntax, 
        System.IO.Stream data, 
        WelroVo.DicomDataSet parent, 
        int Frame)
    {
        return (new RleCodec());
    }

    public override WelroVo.DicomCodecs.ICompressor Compressor(string TransferSyntax)
    {
        return (new RleCodec());
    }

    public override WelroVo.DicomCodecs.IImporter Importer(string TransferSyntax)
    {
        throw new NotSupportedException();
    }

    public override bool CheckStart(System.IO.Stream stream, string TransferSyntax)
    {
        // Starts at position 1, skipping byte 0. Read as two little-endian 32-bit values, the
        // first 8 bytes of a DICOM RLE header hold the segment count and the first segment's
        // offset. Requiring bytes 1–3 to be zero keeps the count below 256, and bytes 4–7 equal to
        // 64, 0, 0, 0 mean the first offset is 64. For example, 3,0,0,0,64,0,0,0 passes.
        stream.Position = 1;
        if (stream.ReadByte() != 0)
        {
            return false;
        }

        if (stream.ReadByte() != 0)
        {
            return false;
        }

        if (stream.ReadByte() != 0)
        {
            return false;
        }

        if (stream.ReadByte() != 64)
        {
            return false;
        }

        if (stream.ReadByte() != 0)
        {
            return false;
        }

        if (stream.ReadByte() != 0)
        {
            return false;
        }

        // Reaching this line means six bytes already matched, so only byte 7 remains and a stream
        // shorter than 8 bytes fails through ReadByte's -1.
        return stream.ReadByte() == 0;
    }

    public override WelroVo.DicomCodecs.IExporter Exporter(string TransferSyntax)
    {
        throw new NotSupportedException();
    }
}
