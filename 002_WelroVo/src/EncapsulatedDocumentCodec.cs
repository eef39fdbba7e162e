/*
 * Moves an encapsulated document between a raw byte stream and a DICOM data set. Export writes the
 * stored document bytes out unchanged. Import reads the whole input stream into the data set,
 * gives it a new instance UID, and sets SOP class and MIME type from the input transfer syntax
 * name.
 */
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

internal class EncapsulatedDocumentCodec : IImporter, ICodecBase, IExporter
{
    public void Export(CompressionArguments args)
    {
        // Throws only when the SOP class matches none of the three encapsulated classes and there
        // is also no EncapsulatedDocument element, so an element present under any other class is
        // still exported.
        if (args.DataSet.SOPClass != (string)DicomUIDs.SOPClasses.EncapsulatedPDF
            && args.DataSet.SOPClass != (string)DicomUIDs.SOPClasses.EncapsulatedCDA
            && args.DataSet.SOPClass != (string)DicomUIDs.SOPClasses.EncapsulatedSTL
            && !args.DataSet[Keyword.EncapsulatedDocument].Exists)
            throw new DicomException(null, ExceptionMessage.UnsupportedEncapsulatedTransferSyntax);

        var data = (byte[])args.DataSet[Keyword.EncapsulatedDocument].RawData;
        args.DestinationStream.Write(data, 0, data.Length);
    }

    public bool Import(ImportArguments args)
    {
        // Rewinds first, so the whole stream is read even if the caller left its position
        // elsewhere.
        args.SourceStream.Seek(0, System.IO.SeekOrigin.Begin);
        byte[] data = DicomHelpers.CreateByteArray(args.SourceStream.Length);
        args.SourceStream.Read(data, 0, (int)args.SourceStream.Length);
        args.DataSet.Add<byte[]>(Keyword.EncapsulatedDocument, data);
        args.DataSet.Add(Keyword.SOPInstanceUID, DicomGlobal.NewUID());

        // Any value other than "PDF", "STL" or "CDA" falls through, leaving SOP class and MIME
        // type unset while still returning true.
        switch (args.InputTransferSyntax)
        {
            case "PDF":
                args.DataSet.Add<string>(Keyword.SOPClassUID, DicomUIDs.SOPClasses.EncapsulatedPDF);
                args.DataSet.Add<string>(Keyword.MIMETypeOfEncapsulatedDocument, "application/pdf");
                break;
            case "STL":
                args.DataSet.Add<string>(Keyword.SOPClassUID, DicomUIDs.SOPClasses.EncapsulatedSTL);
                args.DataSet.Add<string>(Keyword.MIMETypeOfEncapsulatedDocument, "model/stl");
                break;
            case "CDA":
                args.DataSet.Add<string>(Keyword.SOPClassUID, DicomUIDs.SOPClasses.EncapsulatedCDA);
                args.DataSet.Add<string>(Keyword.MIMETypeOfEncapsulatedDocument, "text/XML");
                break;
        }

        return true;
    }

    public object LockObject()
    {
        // Returns the codec instance itself, so callers that lock on this object serialize against
        // every other use of the same instance.
        return this;
    }
}
