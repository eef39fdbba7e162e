/*
 * Serves the single RLE lossless transfer syntax, giving a new RleCodec for both compression and
 * decompression.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

class RleCodecFactory
: CodecFactory
{
	public RleCodecFactory()
		: base()
	{
	}

	public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
	{
		if (Operation == CodecOperation.Decompress || Operation == CodecOperation.Compress)
			return  new string[1] {DicomUIDs.TransferSyntaxes.RLELossless};

		return new string[0];

	}

	public override IDecompressor Decompressor(string TransferSyntax,
		Stream data,
        DicomDataSet parent,
        int Frame)
	{
		return new RleCodec();
	}

	public override ICompressor Compressor(string TransferSyntax)
	{
		return new RleCodec();
	}

	public override IImporter Importer(string TransferSyntax)
	{
		throw new System.NotImplementedException();
	}

	public override bool CheckStart(Stream stream, string TransferSyntax) {
		// Read as little-endian 32-bit values, bytes 1 to 3 being zero means the first value is
		// below 256, because byte 0 is skipped. Bytes 4 to 7 reading 64, 0, 0, 0 means the second
		// value is exactly 64. Example: 02 00 00 00 40 00 00 00 passes, while a first value of 256
		// fails on byte 1.
		stream.Position = 1;
		if (stream.ReadByte() != 0 || stream.ReadByte() != 0 || stream.ReadByte() != 0)
			return false;
		if (stream.ReadByte() != 64)
			return false;
		if (stream.ReadByte() != 0 || stream.ReadByte() != 0)
			return false;
		return stream.ReadByte() == 0;
	}

	public override IExporter Exporter(string TransferSyntax)
	{
		throw new System.NotImplementedException();
	}
}
