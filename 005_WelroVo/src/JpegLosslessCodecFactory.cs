/*
 * Exposes the two lossless JPEG transfer syntaxes for compression and decompression. Either
 * direction returns a new JpegLossless, whatever syntax name, dataset or frame is given. No import
 * names are listed.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

class JpegLosslessCodecFactory
: CodecFactory
{
	public JpegLosslessCodecFactory()
		: base()
	{
	}

	public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
	{
		if (Operation == CodecOperation.Decompress || Operation == CodecOperation.Compress)
			return  new string[2] {DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder,
									  DicomUIDs.TransferSyntaxes.JPEGLossless};

		return new string[0];
	}

	public override IDecompressor Decompressor(string TransferSyntax,
		Stream data,
        DicomDataSet parent,
        int Frame) {
		return new JpegLossless();
	}

	public override ICompressor Compressor(string TransferSyntax)
	{
		return new JpegLossless();
	}

	public override IImporter Importer(string TransferSyntax)
	{
		throw new System.NotImplementedException();
	}

	public override bool CheckStart(Stream stream, string TransferSyntax) {
		// This method does not rewind the stream. The 0xFF 0xD8 check applies to the two bytes at
		// the current position, and the stream is left one or two bytes further on.
		if (stream.ReadByte() != (int) byte.MaxValue)
			return false;
		return stream.ReadByte() == 216;
	}

	public override IExporter Exporter(string TransferSyntax)
	{
		throw new System.NotImplementedException();
	}
}
