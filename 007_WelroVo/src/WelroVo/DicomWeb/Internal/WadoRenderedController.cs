/*
 * Handles a rendered-retrieval request. It rejects a missing study UID, then raises the server's
 * WADO event marked as a rendered operation. The datasets that handlers put in the event's results
 * are built into one response, with a content type chosen for each dataset.
 */
using System.Linq; 
using System.Net;
using System.Net.Http;
using WelroVo;

namespace WelroVo.DicomWeb.Internal
{
    /// <summary>
    /// Controller for WADO-RS requests
    /// </summary>
    public class WadoRenderedController : RestfulController
    {
        #region methods

        /// <summary>
        /// Supports retrieving a rendered instance resource or rendered frame(s) of a referenced instance resource
        /// </summary>
        public HttpResponseMessage Get(
            int ServerIndex, string level,
            string studyuid, string seriesuid = null, string instanceuid = null, string frames = null
            )
        {
            DicomWebServer server = DicomWebServer.FindServer(ServerIndex);

            // The study UID is required, but series, instance and frames may stay null.
            if (string.IsNullOrEmpty(studyuid))
                return new HttpResponseMessage(HttpStatusCode.BadRequest);

            //send WADO event

            var e = new WadoEventArgs(Request, level, null, false, studyuid, seriesuid, instanceuid, frames);
            e.WadoOperation = WADOOption.Rendered;
            server.RaiseWadoReceived(e);

            if (e.Results == null || !e.Results.Any())
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            var ds = e.Results.First();
            var destContentType = SelectContentType(BuildContentList(ds, true, true));
            // The response is multi-part whenever handlers return more than one dataset. With one
            // dataset it follows the negotiated content type, or is false if nothing matched.
            var multi = e.Results.Count() > 1 ? true : destContentType == null ? false : destContentType.Multi;
            var content = new WebContent();
            content.AddDataSetParts(e.Results, dataSet => SelectContentType(BuildContentList(dataSet, !multi, multi)));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = RestfulRequest.BuildContent(content) };
        }

        #endregion
    }
}
