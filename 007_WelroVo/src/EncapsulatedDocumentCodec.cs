/*
 * Moves a whole document file between a raw stream and a DICOM dataset's EncapsulatedDocument
 * element. Import stores the stream's bytes there with a new SOP instance UID and, for PDF, CDA or
 * STL input, the matching SOP class and MIME type; Export writes the stored bytes back out.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

class EncapsulatedDocumentCodec : IImporter, ICodecBase, IExporter
{
    public void Export(CompressionArguments args)
    {
        // Error 722 is raised only when the SOP class is none of the three encapsulated types and
        // the EncapsulatedDocument element is also absent.
        if (args.DataSet.SOPClass != DicomUIDs.SOPClasses.EncapsulatedPDF
            && args.DataSet.SOPClass != DicomUIDs.SOPClasses.EncapsulatedCDA
            && args.DataSet.SOPClass != DicomUIDs.SOPClasses.EncapsulatedSTL
            && !args.DataSet[Keyword.EncapsulatedDocument].Exists)
            throw new DicomException((DicomDataCodec)null, 722);

        byte[] bytes = (byte[])args.DataSet[Keyword.EncapsulatedDocument].RawData;
        args.DestinationStream.Write(bytes, 0, bytes.Length);
    }

    public Object LockObject()
    {
        return this;
    }

    public bool Import(ImportArguments args)
    {
        // Rewinding first makes the read start at byte 0, sized to the full stream length,
        // whatever the stream's prior position.
        args.SourceStream.Seek(0L, SeekOrigin.Begin);
        byte[] data = DicomUtilities.CreateByteArray(args.SourceStream.Length);
        args.SourceStream.Read(data, 0, (int)args.SourceStream.Length);
        args.DataSet.Add(Keyword.EncapsulatedDocument, data);
        args.DataSet.Add(Keyword.SOPInstanceUID, DicomGlobal.NewUID());

        // Any other input string leaves SOP class and MIME type unset, yet the import still
        // returns true.
        if (args.InputTransferSyntax == "PDF")
        {
            args.DataSet.Add(Keyword.SOPClassUID, DicomUIDs.SOPClasses.EncapsulatedPDF);
            args.DataSet.Add(Keyword.MIMETypeOfEncapsulatedDocument, "application/pdf");
        }
        else if (args.InputTransferSyntax == "CDA")
        {
            args.DataSet.Add(Keyword.SOPClassUID, DicomUIDs.SOPClasses.EncapsulatedCDA);
            args.DataSet.Add(Keyword.MIMETypeOfEncapsulatedDocument, "text/XML");
        }
        else if (args.InputTransferSyntax == "STL")
        {
            args.DataSet.Add(Keyword.SOPClassUID, DicomUIDs.SOPClasses.EncapsulatedSTL);
            args.DataSet.Add(Keyword.MIMETypeOfEncapsulatedDocument, "application/stl");
        }
        return true;
    }
}
