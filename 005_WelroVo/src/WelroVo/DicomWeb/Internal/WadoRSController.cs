/*
 * Serves WADO-RS retrieval of studies, series or instances by raising a retrieve event on the
 * indexed server. The transfer syntax of the selected media type is passed to the handler, and the
 * returned datasets are sent back in media types taken from the request's accepted list.
 */
using System.Web.Http;
using System.Net.Http;
using System.Net;
using System.Collections.Generic;
using WelroVo.Internal;

namespace WelroVo.DicomWeb.Internal
{
    public class WadoRSController : RestfulController
    {
        public HttpResponseMessage Get(int ServerIndex, string level, string studyuid, string seriesuid = null, string instanceuid = null, string frames = null)
        {
            DicomWebServer server = DicomWebServer.FromIndex(ServerIndex);
            // A study UID is required at every level.
            if (string.IsNullOrEmpty(studyuid)) return new HttpResponseMessage(HttpStatusCode.BadRequest);
            MediaTypeList metaTypes = MediaTypeList.Accepted(SupportedMediaTypes.Requested(true, true));
            // The default types are added after a copy of the accepted list, so selection falls
            // back to them while metaTypes keeps only the client's types for the per-dataset
            // choice.
            var requestTypes = new MediaTypeList(metaTypes);
            requestTypes.AddRange(SupportedMediaTypes.Default());
            WadoEventArgs e = new WadoEventArgs(level, SelectMediaType(requestTypes).TransferSyntax, false, studyuid, seriesuid, instanceuid, frames);
            server.RaiseEvent(e);
            IEnumerable<DicomDataSet> dsc2 = e.ResultDataSets;
            return CreateResponse(dsc2, ds => metaTypes.ForDataSet(ds), (ts, txfr) => SupportedMediaTypes.Default(), SelectMediaType, server.BulkDataUri);
        }
    }
}
