/*
 * Handles encapsulated documents: import and export advertise PDF, CDA and STL, while compression
 * and decompression advertise nothing and throw NotSupportedException. Importer and Exporter each
 * return a fresh EncapsulatedDocumentCodec whatever format string arrives, so one class serves
 * both directions.
 */
using System;
using WelroVo;
using WelroVo.DicomCodecs;
using System.IO;
using WelroVo.Enums;

class DocumentCodecFactory : CodecFactory
{
	public override string[] SupportedTransferSyntaxes(CodecOperation Operation) {
		switch (Operation) {
			case CodecOperation.Import:
			case CodecOperation.Export:
				return new string[]{"PDF", "CDA", "STL"};
			default:
				return new string[0];
		}
	}

	public override IDecompressor Decompressor(string TransferSyntax, Stream data, DicomDataSet parent, int Frame) {
		switch(TransferSyntax) {
			default:
				throw new NotSupportedException();
		}
	}

	public override ICompressor Compressor(string TransferSyntax) {
		switch (TransferSyntax) {
			default:
				throw new NotSupportedException();
		}
	}

	/// <summary>
	/// The BIN case and the default return the same type, so an unlisted format such as PDF still
	/// gets a codec rather than an exception.
	/// </summary>
	public override IImporter Importer(string TransferSyntax) {
		switch(TransferSyntax) {
			case "BIN":
				return new EncapsulatedDocumentCodec();
			default:
				return new EncapsulatedDocumentCodec();
		}
	}

	public override bool CheckStart(Stream stream, string TransferSyntax) {
		throw new NotImplementedException();
	}


	public override IExporter Exporter(string TransferSyntax) {
		switch (TransferSyntax) {
			case "BIN":
				return new EncapsulatedDocumentCodec();
			default:
				return new EncapsulatedDocumentCodec();
		}
	}
}
