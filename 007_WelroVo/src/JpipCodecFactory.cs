/*
 * Builds JPIP codecs for the referenced transfer syntaxes. Each Decompressor call yields a
 * JpipDecompressor bound to the parent data set and frame number, and each Compressor call yields
 * a new JpipCompressor, whatever syntax is named. Import and export throw NotImplementedException.
 */
using System;
using WelroVo;
using WelroVo.DicomCodecs;
using System.IO;
using WelroVo.Enums;

/// <summary>
/// Compress and decompress list both JPIP referenced syntaxes, plain and deflated; import and
/// export are not advertised.
/// </summary>
class JpipCodecFactory : CodecFactory
{
	public override string[] SupportedTransferSyntaxes(CodecOperation Operation)
	{
		switch (Operation)
		{
			case CodecOperation.Decompress:
			case CodecOperation.Compress:
				return new string[] { DicomUIDs.TransferSyntaxes.JPIPReferenced,
									  DicomUIDs.TransferSyntaxes.JPIPReferencedDeflate };
			default:
				return new string[0];
		}
	}

	/// <summary>
	/// The data stream argument is not used; the decompressor is built from the data set and frame,
	/// with null as its second argument.
	/// </summary>
	public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame)
	{
		switch (TransferSyntax)
		{
			default:
				return new JpipDecompressor(parent, null, Frame);
		}
	}

	public override ICompressor Compressor(string TransferSyntax)
	{
		switch (TransferSyntax)
		{
			default:
				return new JpipCompressor();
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
	/// Rewinds and checks for FF 4F, the JPEG 2000 codestream start marker, returning false as soon
	/// as a byte differs.
	/// </summary>
	public override bool CheckStart(Stream stream, string TransferSyntax)
	{
		stream.Position = 0;
		return stream.ReadByte() == 0xFF && stream.ReadByte() == 0x4F;
	}
}
