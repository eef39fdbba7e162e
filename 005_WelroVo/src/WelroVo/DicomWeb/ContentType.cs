/*
 * Describes a DICOMweb media type as a main type plus optional quoted type and transfer-syntax
 * parameters, and turns it into an HTTP header value with those parameters attached.
 */
using System.Net.Http.Headers;

namespace WelroVo.DicomWeb
{
    public class ContentType
    {
        public string MainType, SubType, TransferSyntax;
        public ContentType(string MainType, string SubType)
        {
            this.MainType = MainType;
            this.SubType = SubType;
        }
        public ContentType(string MainType, string SubType, string TransferSyntax):this(MainType, SubType)
        {
            this.TransferSyntax = TransferSyntax;
        }
        public MediaTypeWithQualityHeaderValue ToMediaTypeWithQualityHeaderValue()
        {
            var mt = new MediaTypeWithQualityHeaderValue(MainType);
            // Empty or null parameters are skipped; for example MainType "multipart/related" with
            // SubType "application/dicom" yields multipart/related; type="application/dicom".
            if (!string.IsNullOrEmpty(SubType))
                mt.Parameters.Add(new NameValueHeaderValue("type", "\"" + SubType + "\""));
            if (!string.IsNullOrEmpty(TransferSyntax))
                mt.Parameters.Add(new NameValueHeaderValue("transfer-syntax", "\"" + TransferSyntax + "\""));
            return mt;
        }
    }
}
