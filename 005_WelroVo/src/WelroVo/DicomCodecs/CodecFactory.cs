/*
 * Defines the contract each codec factory fills in. SupportedTransferSyntaxes reports which names
 * a factory handles for a given operation. The other members create a decompressor, compressor,
 * importer or exporter for a name, or test a stream's leading bytes.
 */
using System.IO;
using WelroVo.Enums;

namespace WelroVo.DicomCodecs
{
	/// <summary>
	/// Summary description for CodecFactory.
	/// </summary>
	public abstract class CodecFactory
    {
        public abstract string[] SupportedTransferSyntaxes(
			CodecOperation Operation);

        public abstract IDecompressor Decompressor(
			string TransferSyntax,
			Stream Data,
            DicomDataSet DataSet,
            int Frame);

        public abstract ICompressor Compressor(
			string TransferSyntax);

        public abstract IImporter Importer(string Format);

        public abstract IExporter Exporter(string Format);
		public abstract bool CheckStart(Stream stream, string TransferSyntax);
    }
}
