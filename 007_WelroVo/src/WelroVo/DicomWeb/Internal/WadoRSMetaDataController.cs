/*
 * Serves WADO-RS metadata requests through the same handler event as retrieve, marked as
 * metadata-only. The resulting datasets are returned as multipart content whose types depend on
 * whether the handler kept the metadata flag.
 */
using WelroVo.Enums;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System;

namespace WelroVo.DicomWeb.Internal {
    public class WadoRSMetaDataController : RestfulController {
        public HttpResponseMessage Get(int ServerIndex, string level, string studyuid, string seriesuid = null, string instanceuid = null, string frames = null) {
            DicomWebServer Server = DicomWebServer.FindServer(ServerIndex);

            if (String.IsNullOrEmpty(studyuid)) {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            var supported = ContentTypeList.ExpandWithSubTypes(ContentTypeCatalog.DicomTypes(true, true));
            WadoEventArgs Event = new WadoEventArgs(Request, level, SelectContentType(supported).TransferSyntax, true, studyuid, seriesuid, instanceuid, frames);
            Event.WadoOperation = WADOOption.MetaDataOnly;
            Server.RaiseWadoReceived(Event);

            var responseDatasets = Event.Results;

            // For full content, or at instance and frame level, any image dataset (one that has
            // Rows) but lacks PixelData gets an empty PixelData element, so the element is present
            // in the output.
            if (!Event.MetaDataOnly || Event.Level == QueryLevel.IMAGE || Event.Level == QueryLevel.FRAME) {
                foreach (DicomDataSet ds in responseDatasets) {
                    if (!ds[Keyword.PixelData].Exists && ds[Keyword.Rows].Exists) {
                        ds.Add(Keyword.PixelData, null);
                    }
                }
            }

            // Pixel content types are offered only when the handler cleared MetaDataOnly.
            return CreateMultipartResponse(responseDatasets, dataset => ContentTypeList.CreateAcceptTypes(ContentTypeCatalog.DicomTypes(!Event.MetaDataOnly, true)), null, SelectContentType, Server.ResolveBulkPath);
        }
    }
}
