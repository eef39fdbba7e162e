namespace WelroVo.DicomWeb
{
public static class ContentTypes
{
    public static readonly ContentType JsonSinglePart;

    public static readonly ContentType JsonMultiPart;

    public static readonly ContentType NativeDicom;

    public static readonly ContentType DicomXML;

    public static readonly ContentType OctetStream;

    public static readonly ContentType Image_JPEG;

    public static readonly ContentType Image_PNG;

    public static readonly ContentType Image_GIF;

    public static readonly ContentType Text_HTML;

    public static readonly ContentType Text_Plain;

    static ContentTypes()
    {
        // The first argument is the outer media type and the second the per-part type; this one
        // alone has a null part type, so it describes a single non-multipart body. The others pass
        // a null quality to reach the constructor that sets Type and Multi, and repeat the two
        // types in MainType and SubType, which the accept lists and clients read.
        JsonSinglePart = new ContentType("application/dicom+json", null, "1.2.840.10008.1.2.1");
        JsonMultiPart = new ContentType("multipart/related", "application/dicom+json", "1.2.840.10008.1.2.1", null) { MainType = "multipart/related", SubType = "application/dicom+json" };
        NativeDicom = new ContentType("multipart/related", "application/dicom", "1.2.840.10008.1.2.1", null) { MainType = "multipart/related", SubType = "application/dicom" };
        DicomXML = new ContentType("multipart/related", "application/dicom+xml", "1.2.840.10008.1.2.1", null) { MainType = "multipart/related", SubType = "application/dicom+xml" };
        OctetStream = new ContentType("multipart/related", "application/octet-stream", "1.2.840.10008.1.2.1", null) { MainType = "multipart/related", SubType = "application/octet-stream" };
        // Image and text types pass an empty transfer syntax, unlike the DICOM and JSON types
        // above, which all name the same one.
        Image_JPEG = new ContentType("multipart/related", "image/jpeg", "", null) { MainType = "multipart/related", SubType = "image/jpeg" };
        Image_PNG = new ContentType("multipart/related", "image/png", "", null) { MainType = "multipart/related", SubType = "image/png" };
        Image_GIF = new ContentType("multipart/related", "image/gif", "", null) { MainType = "multipart/related", SubType = "image/gif" };
        Text_HTML = new ContentType("multipart/related", "text/html", "", null) { MainType = "multipart/related", SubType = "text/html" };
        Text_Plain = new ContentType("multipart/related", "text/plain", "", null) { MainType = "multipart/related", SubType = "text/plain" };
    }
}
}
