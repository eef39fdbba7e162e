/*
 * Moves a whole document file into and out of a DICOM dataset. Import reads the stream into the
 * Encapsulated Document element and sets a new SOP Instance UID, then picks the SOP class and MIME
 * type from the input syntax name. Export writes that element's raw bytes back out.
 */
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

internal class EncapsulatedDocumentCodec : IImporter, ICodecBase, IExporter
{
	private const int UnsupportedDocumentMessage = 722;

	public EncapsulatedDocumentCodec()
	{
	}

	public void Export(CompressionArguments args)
	{
		// Throws only when the SOP class is none of the three encapsulated classes and the element
		// is also absent, so either condition alone lets the export go on.
		if (args.DataSet.SOPClass != WelroVo.DicomUIDs.SOPClasses.EncapsulatedPDF
			&& args.DataSet.SOPClass != WelroVo.DicomUIDs.SOPClasses.EncapsulatedCDA
			&& args.DataSet.SOPClass != WelroVo.DicomUIDs.SOPClasses.EncapsulatedSTL
			&& !args.DataSet[Keyword.EncapsulatedDocument].Exists)
		{
			throw new DicomException(null, UnsupportedDocumentMessage);
		}
		byte[] document = (byte[])args.DataSet[Keyword.EncapsulatedDocument].RawData;
		args.DestinationStream.Write(document, 0, document.Length);
	}

	public object LockObject()
	{
		return this;
	}

	public bool Import(ImportArguments args)
	{
		args.SourceStream.Seek(0L, SeekOrigin.Begin);
		byte[] document = DicomHelpers.CreateByteArray(args.SourceStream.Length);
		args.SourceStream.Read(document, 0, (int)args.SourceStream.Length);
		args.DataSet.Add(0x0042, 0x0011, document);
		args.DataSet.Add(0x0008, 0x0018, DicomGlobal.NewUID());
		// The comparison is case-sensitive; any other syntax name adds no SOP class or MIME type,
		// and Import still returns true.
		if (args.InputTransferSyntax == "PDF")
		{
			args.DataSet.Add(0x0008, 0x0016, WelroVo.DicomUIDs.SOPClasses.EncapsulatedPDF);
			args.DataSet.Add(0x0042, 0x0012, "application/pdf");
		}
		else if (args.InputTransferSyntax == "CDA")
		{
			args.DataSet.Add(0x0008, 0x0016, WelroVo.DicomUIDs.SOPClasses.EncapsulatedCDA);
			args.DataSet.Add(0x0042, 0x0012, "text/XML");
		}
		else if (args.InputTransferSyntax == "STL")
		{
			args.DataSet.Add(0x0008, 0x0016, WelroVo.DicomUIDs.SOPClasses.EncapsulatedSTL);
			args.DataSet.Add(0x0042, 0x0012, "model/stl");
		}
		return true;
	}
}
