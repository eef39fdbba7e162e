/*
 * Serves rendered WADO-RS output by raising a retrieve event with no transfer syntax and wrapping
 * the results in multipart content. The first result decides whether every part is built in
 * preview mode.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Web.Http;
using WelroVo.Internal;

namespace WelroVo.DicomWeb.Internal
{
    public class WadoRenderedController: RestfulController
    {
        public HttpResponseMessage Get(int ServerIndex, string level, string studyuid, string seriesuid = null, string instanceuid = null, string frames = null)
        {
            DicomWebServer server = DicomWebServer.FromIndex(ServerIndex);
            if (string.IsNullOrEmpty(studyuid)) return new HttpResponseMessage(HttpStatusCode.BadRequest);
            WadoEventArgs e = new WadoEventArgs(level, null, false, studyuid, seriesuid, instanceuid, frames);
            server.RaiseEvent(e);
            IEnumerable<DicomDataSet> results = e.ResultDataSets;
            // The first dataset is offered the media types with both flags set. If the chosen type
            // is a preview, every part, the first included, is built with the flags (false, true);
            // otherwise every part is built with (true, false).
            MediaTypeInfo firstType = results.Any() ? SelectMediaType(MediaTypesFor(results.First(), true, true)) : null;
            var preview = results.Any() && (firstType != null && firstType.IsPreview);
            MultipartBuilder multipart = new MultipartBuilder();
            multipart.Add(results, ds => SelectMediaType(MediaTypesFor(ds, !preview, preview)));
            // An empty result still returns 200, with a multipart body that has no parts.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = MultipartContentFactory.Create(multipart) };
        }
    }
}
