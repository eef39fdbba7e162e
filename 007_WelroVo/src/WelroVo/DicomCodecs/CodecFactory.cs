/*
 * Defines the contract every codec factory fills: report which syntaxes or formats it handles per
 * operation, build the matching codec object on request, and test a stream's leading bytes.
 */
using System.IO.Compression;
using System.IO;
using WelroVo.Enums;

namespace WelroVo.DicomCodecs
{
	public abstract class CodecFactory
	{
		public abstract string[] SupportedTransferSyntaxes(CodecOperation Operation);
		public abstract IDecompressor Decompressor(string TransferSyntax, Stream Data, DicomDataSet DataSet, int Frame);

		public abstract ICompressor Compressor(string TransferSyntax);

		public abstract IImporter Importer(string Format);

		public abstract IExporter Exporter(string Format);

		public abstract bool CheckStart(Stream stream, string TransferSyntax);
	}
}
