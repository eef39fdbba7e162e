/*
 * Builds one fixed set of shared ContentType values in the static constructor, for code that picks
 * a response format. Each value pairs a main media type with a sub type and a transfer syntax UID.
 * The JSON single-part entry is the only one with a null sub type. The JSON, DICOM, XML and
 * octet-stream multipart entries share one transfer syntax, and the image and text entries carry
 * an empty one. The fields are public and writable, so a change to one is seen by every later
 * user.
 */
using WelroVo;

namespace WelroVo.DicomWeb
{
  public static class ContentTypes
  {
    public static ContentType JsonSinglePart;
    public static ContentType JsonMultiPart;
    public static ContentType NativeDicom;
    public static ContentType DicomXML;
    public static ContentType OctetStream;
    public static ContentType Image_JPEG;
    public static ContentType Image_PNG;
    public static ContentType Image_GIF;
    public static ContentType Text_HTML;
    public static ContentType Text_Plain;

    static ContentTypes()
    {
      ContentTypes.JsonSinglePart = new ContentType("application/json", (string) null, "1.2.840.10008.1.2.1");
      ContentTypes.JsonMultiPart = new ContentType("multipart/related", "application/json", "1.2.840.10008.1.2.1");
      ContentTypes.NativeDicom = new ContentType("multipart/related", "application/dicom", "1.2.840.10008.1.2.1");
      ContentTypes.DicomXML = new ContentType("multipart/related", "application/dicom+xml", "1.2.840.10008.1.2.1");
      ContentTypes.OctetStream = new ContentType("multipart/related", "application/octet-stream", "1.2.840.10008.1.2.1");
      ContentTypes.Image_JPEG = new ContentType("multipart/related", "image/jpeg", "");
      ContentTypes.Image_PNG = new ContentType("multipart/related", "image/png", "");
      ContentTypes.Image_GIF = new ContentType("multipart/related", "image/gif", "");
      ContentTypes.Text_HTML = new ContentType("multipart/related", "text/html", "");
      ContentTypes.Text_Plain = new ContentType("multipart/related", "text/plain", "");
    }
  }
}
