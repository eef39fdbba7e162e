/*
 * Routes both JPEG-LS transfer syntaxes to JpegLSCodec2, creating a new instance for each
 * Decompressor or Compressor call whatever syntax is named. Import and export are neither
 * advertised nor built and throw NotImplementedException. CheckStart recognises JPEG-LS data by
 * its first four bytes.
 */
using System;
using WelroVo;
using WelroVo.DicomCodecs;
using System.IO;
using WelroVo.Enums;

/// <summary>
/// Both JPEG-LS syntaxes, lossless and near-lossless, are listed for compress and decompress only.
/// </summary>
class JpegLsCodecFactory : CodecFactory
{
    public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
    {
        switch (Operation)
        {
            case CodecOperation.Compress:
            case CodecOperation.Decompress:
                return new string[] { DicomUIDs.TransferSyntaxes.JPEGLSLossless,
										DicomUIDs.TransferSyntaxes.JPEGLSLossy };
            default:
                return new string[0];
        }
    }

    public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame)
    {
        switch (TransferSyntax)
        {
            default:
                return new JpegLSCodec2();
        }
    }

    public override ICompressor Compressor(string TransferSyntax)
    {
		switch (TransferSyntax) {
			default:
                return new JpegLSCodec2();
		}
    }

    public override IImporter Importer(string TransferSyntax)
    {
        switch (TransferSyntax)
        {
            default:
                throw new NotImplementedException();
        }
    }

    public override IExporter Exporter(string TransferSyntax)
    {
        switch (TransferSyntax)
        {
            default:
                throw new NotImplementedException();
        }
    }

	/// <summary>
	/// JPEG-LS data starts with the FF D8 start-of-image marker followed by FF F7, the JPEG-LS
	/// start-of-frame marker. A plain JPEG beginning FF D8 FF E0 therefore fails on the fourth
	/// byte, and any earlier mismatch stops reading at once.
	/// </summary>
	public override bool CheckStart(Stream stream, string TransferSyntax) {
		stream.Position = 0;
		return stream.ReadByte() == 0xFF && stream.ReadByte() == 0xD8
			&& stream.ReadByte() == 0xFF && stream.ReadByte() == 0xF7;
	}
}
