/*
 * Serves a WADO-RS retrieve. After requiring a study UID, it negotiates a transfer syntax from the
 * Accept header and passes the request to the server's wado handler through an event. The
 * handler's datasets are streamed back as multipart content.
 */
using WelroVo.Enums;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System;
using System.Linq;
using System.Collections.Generic;

namespace WelroVo.DicomWeb.Internal {
    public class WadoRSController : RestfulController {
        internal string TransferSyntax { get; private set; }
        public HttpResponseMessage Get(int ServerIndex, string level, string studyuid, string seriesuid = null, string instanceuid = null, string frames = null) {
            IEnumerable<DicomDataSet> responseDatasets;
            DicomWebServer Server = DicomWebServer.FindServer(ServerIndex);

            if (String.IsNullOrEmpty(studyuid)) {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            var supported = ContentTypeList.ExpandWithSubTypes(ContentTypeCatalog.DicomTypes(true, true));
            ContentTypeList sop_classes = new ContentTypeList(supported);
            // Bulk data types are added only for negotiation, so an Accept header that names a
            // bulk type can still be matched; the per-dataset filtering below uses the DICOM list
            // without them.
            sop_classes.AddRange(ContentTypeCatalog.BulkDataTypes());

            WadoEventArgs Event = new WadoEventArgs(Request, level, SelectContentType(sop_classes).TransferSyntax, false, studyuid, seriesuid, instanceuid, frames);
            Event.RequestedContentTypes = GetAcceptedContentTypes().ToList();
            Event.WadoOperation = WADOOption.NativeDICOM;
            Server.RaiseWadoReceived(Event);
            responseDatasets = Event.Results;
            // The syntax is read back from the event after the handler runs, because the handler
            // may change the one chosen during negotiation.
            TransferSyntax = Event.TransferSyntax;

            return CreateMultipartResponse(responseDatasets, dataset => supported.FilterForDataSet(dataset), (flag, type) => ContentTypeCatalog.BulkDataTypes(), SelectContentType, Server.ResolveBulkPath);
        }
    }
}
