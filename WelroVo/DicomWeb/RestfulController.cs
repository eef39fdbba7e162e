/*
 * Base for Web API controllers that answer DICOMweb requests. BestFormat matches offered types
 * against the request's Accept header. FormatAndSendResults packs a data set collection in the
 * chosen type into an OK response through RestfulRequest.PackDICOM.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using WelroVo.DicomWeb;
using WelroVo;
using WelroVo.DicomUIDs;

namespace WelroVo.DicomWeb
{
  public abstract class RestfulController : ApiController
  {
    protected ContentType BestFormat(List<ContentType> list)
    {
      // List order sets the preference: the first entry the Accept header admits wins, and with no
      // match the first entry is used, so the list needs at least one entry.
      foreach (ContentType contentType in list)
      {
        if (MediaTypeExtensions.AcceptsContentType(this.Request.Headers.Accept, contentType))
          return contentType;
      }
      return list[0];
    }

    protected HttpResponseMessage FormatAndSendResults(WelroVo.DicomDataSetCollection DicomData, List<ContentType> Formats, bool BulkDataItems, Func<SequencePath, Uri> HandleBulkData)
    {
      ContentType contentType = this.BestFormat(Formats);
      // A single data set is sent without a multipart wrapper. For example, multipart/related with
      // application/dicom becomes main type application/dicom with an empty sub type.
      if (DicomData.Count == 1 && contentType.MainType == "multipart/related")
      {
        contentType.MainType = contentType.SubType;
        contentType.SubType = "";
      }
      if (contentType == null)
        return new HttpResponseMessage(HttpStatusCode.UnsupportedMediaType);
      if (contentType.SubType == "application/octet-stream")
        BulkDataItems = true;
      if (contentType.SubType == "application/dicom")
        HandleBulkData = null;
      return new HttpResponseMessage(HttpStatusCode.OK)
      {
        Content = RestfulRequest.PackDICOM(new WebContent(DicomData, contentType, (string) TransferSyntaxes.ImplicitVRLittleEndian, BulkDataItems, HandleBulkData))
      };
    }
  }
}
