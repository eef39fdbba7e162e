/*
 * Holds shared, preset ContentType values for DICOMweb requests and responses, built once by the
 * static constructor. Every entry except the JSON single-part one pairs "multipart/related" with
 * an inner media type. The DICOM ones all carry the same transfer syntax UID string, while the
 * image and text ones pass an empty string.
 */
using System.Net.Http.Headers;

namespace WelroVo.DicomWeb
{
  public static class ContentTypes // shorthand
  {
    public static ContentType JsonSinglePart;
    public static ContentType JsonMultiPart;
    public static ContentType NativeDicom;
    public static ContentType DicomXML;
    public static ContentType OctetStream; // needed for bulk data
    public static ContentType Image_JPEG;
    public static ContentType Image_PNG;
    public static ContentType Image_GIF;
    public static ContentType Text_HTML;
    public static ContentType Text_Plain;
    /// <summary>
    /// Runs once, before any field is first read, so readers never see a null field unless code
    /// assigns one; the fields are public and writable, so such an assignment changes the value
    /// every caller sees.
    /// </summary>
    static ContentTypes()
      {
      // Only this entry passes null as the second argument.
      JsonSinglePart = new ContentType("application/dicom+json", null, "1.2.840.10008.1.2.1");
      JsonMultiPart = new ContentType("multipart/related", "application/dicom+json", "1.2.840.10008.1.2.1");
      NativeDicom = new ContentType("multipart/related", "application/dicom", "1.2.840.10008.1.2.1");
      DicomXML = new ContentType("multipart/related", "application/dicom+xml", "1.2.840.10008.1.2.1");
      OctetStream = new ContentType("multipart/related", "application/octet-stream", "1.2.840.10008.1.2.1");
      Image_JPEG = new ContentType("multipart/related", "image/jpeg", "");
      Image_PNG = new ContentType("multipart/related", "image/png", "");
      Image_GIF = new ContentType("multipart/related", "image/gif", "");
      Text_HTML = new ContentType("multipart/related", "text/html", "");
      Text_Plain = new ContentType("multipart/related", "text/plain", "");
      }
  }



}
