/*
 * Plugs a JPEG 2000 codec into the codec framework: it lists the file formats and DICOM transfer
 * syntaxes each operation accepts, returns a new Jpeg2000Codec for every role, and recognizes data
 * by its leading marker.
 */
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Utility.Messages;
using System.IO;

internal class Jpeg2000CodecFactory2 : CodecFactory
{
	public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
	{
        // Any operation not listed gets an empty array rather than null.
        switch (Operation)
        {
            case CodecOperation.Import:
                return new string[5]
                {
                    "JPC",
                    "J2K",
                    "JPP",
                    DicomUIDs.TransferSyntaxes.JPEG2000Lossless,
                    DicomUIDs.TransferSyntaxes.JPEG2000Lossy
                };
            case CodecOperation.Export:
                return new string[3]
                {
                    "JPC",
                    "J2K",
                    "JP2"
                };
            case CodecOperation.Compress:
            case CodecOperation.Decompress:
                return new string[2]
                {
                    DicomUIDs.TransferSyntaxes.JPEG2000Lossless,
                    DicomUIDs.TransferSyntaxes.JPEG2000Lossy
                };
            default:
                return new string[0];
        }
    }

	/// <summary>
	/// TransferSyntax and Frame are ignored; the codec is built from the stream and its owning data
	/// set alone.
	/// </summary>
	public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame)
	{
		return new Jpeg2000Codec(data, parent);
	}

	public override ICompressor Compressor(string TransferSyntax)
	{
		return new Jpeg2000Codec();
	}

	public override IImporter Importer(string TransferSyntax)
	{
		return new Jpeg2000Codec();
	}

	public override IExporter Exporter(string TransferSyntax)
	{
		return new Jpeg2000Codec();
	}

	public override bool CheckStart(Stream stream, string TransferSyntax)
	{
		// Rewinds first, so the stream must be seekable; afterwards it is left two bytes in, or
		// one if the first byte does not match.
		stream.Position = 0L;
		if (stream.ReadByte() == 255)
		{
			// Bytes 0xFF 0x4F are the JPEG 2000 start-of-codestream marker.
			return stream.ReadByte() == 79;
		}
		return false;
	}
}
