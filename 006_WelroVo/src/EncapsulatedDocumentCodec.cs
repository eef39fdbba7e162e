/*
 * Wraps a standalone document stream in a DICOM data set and writes it back out. Import reads the
 * whole source stream into the data set and assigns a new instance UID. It also sets the SOP class
 * and MIME type from the input syntax name. Export accepts only encapsulated-PDF data sets and
 * copies the stored bytes to the destination stream.
 */
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

internal class EncapsulatedDocumentCodec : IImporter, ICodecBase, IExporter
{
	public void Export(CompressionArguments args)
	{
		if (args.DataSet.SOPClass != DicomUIDs.SOPClasses.EncapsulatedPDF)
		{
			// Any other SOP class fails here, before anything is written.
			throw new DicomException((FragmentedValueCodec)null, 722);
		}
		// When the element is absent, nothing is written and the call returns normally.
		if (args.DataSet[Keyword.EncapsulatedDocument].Exists)
		{
			byte[] array = (byte[])args.DataSet[Keyword.EncapsulatedDocument].RawData;
			args.DestinationStream.Write(array, 0, array.Length);
		}
	}

	public object LockObject()
	{
		return this;
	}

	public bool Import(ImportArguments args)
	{
		// Rewinds first, so the whole stream is read wherever its position was left.
		args.SourceStream.Seek(0L, SeekOrigin.Begin);
		byte[] value = ImageUtilities.NewByteArray(args.SourceStream.Length);
		args.SourceStream.Read(value, 0, (int)args.SourceStream.Length);
		args.DataSet.Add(66, 17, value);
		args.DataSet.Add(8, 24, DicomGlobal.NewUID());
		// Syntax names other than "PDF" and "CDA" leave the SOP class and MIME type unset, yet
		// Import still returns true.
		if (args.InputTransferSyntax == "PDF")
		{
			args.DataSet.Add(8, 22, DicomUIDs.SOPClasses.EncapsulatedPDF);
			args.DataSet.Add(66, 18, "application/pdf");
		}
		else if (args.InputTransferSyntax == "CDA")
		{
			args.DataSet.Add(8, 22, DicomUIDs.SOPClasses.EncapsulatedCDA);
			args.DataSet.Add(66, 18, "text/XML");
		}
		return true;
	}
}
