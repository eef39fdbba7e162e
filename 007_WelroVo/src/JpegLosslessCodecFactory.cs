/*
 * Hands out a new JpegLossless for both lossless JPEG syntaxes on every Decompressor or Compressor
 * call, regardless of the syntax, frame or data passed. Importer and Exporter throw
 * NotImplementedException, matching the empty lists returned for those operations.
 */
using System;
using WelroVo;
using WelroVo.DicomCodecs;
using System.IO;
using WelroVo.Enums;

/// <summary>
/// Both lossless JPEG syntaxes are listed for compress and decompress; export and import return an
/// empty list.
/// </summary>
class JpegLosslessCodecFactory : CodecFactory
{
	public override string[] SupportedTransferSyntaxes(CodecOperation Operation) {
		switch (Operation) {
			case CodecOperation.Compress:
			case CodecOperation.Decompress:
				return new string[] { DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder,
										DicomUIDs.TransferSyntaxes.JPEGLossless };
			default:
				return new string[0];
		}
	}

	public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame) {
		return new JpegLossless();
	}

	public override ICompressor Compressor(string TransferSyntax) {
		return new WelroVo.DicomCodecs.JpegLossless();
	}

	public override IImporter Importer(string TransferSyntax) {
		switch(TransferSyntax) {
			default:
				throw new NotImplementedException();
		}
	}

	public override IExporter Exporter(string TransferSyntax)
	{
		switch (TransferSyntax) {
			default:
				throw new NotImplementedException();
		}
	}

	/// <summary>
	/// This does not rewind, so the FF D8 start-of-image check reads from the stream's current
	/// position and advances it by up to two bytes.
	/// </summary>
	public override bool CheckStart(Stream stream, string TransferSyntax) {
		return stream.ReadByte() == 0xFF && stream.ReadByte() == 0xD8;
	}
}
