/*
 * Answers QIDO searches at study, series or instance level by raising a query event on the indexed
 * server. The request's query pairs, plus any study or series UID taken from the path, form the
 * query that handlers see. The handler fills Results, Limit, Offset and Warnings, and Get returns
 * only one page of results, with each warning sent as a Warning header.
 */
using WelroVo.Internal;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Web.Http;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using static System.Environment;

namespace WelroVo.DicomWeb.Internal
{
    public class QidoController : RestfulController
    {
        public HttpResponseMessage Get(int ServerIndex, string level, string studyuid = null, string seriesuid = null)
        {
            DicomWebServer server = DicomWebServer.FromIndex(ServerIndex);
            try
            {
                var qids = new List<KeyValuePair<string, string>>(Request.GetQueryNameValuePairs());
                var qidoLevel = Enums.QueryLevel.NONE;

                // The level matches case-insensitively, and any other value leaves the level as
                // NONE for the handler to deal with.
                if (level.ToLower() == "studies") qidoLevel = Enums.QueryLevel.STUDY;
                else if (level.ToLower() == "series") qidoLevel = Enums.QueryLevel.SERIES;
                else if (level.ToLower() == "instances") qidoLevel = Enums.QueryLevel.IMAGE;

                // UIDs from the path are added as ordinary query pairs, so the handler treats them
                // like query parameters.
                if (!string.IsNullOrWhiteSpace(studyuid)) qids.Add(new KeyValuePair<string, string>("STUDYINSTANCEUID", studyuid));
                if (!string.IsNullOrWhiteSpace(seriesuid)) qids.Add(new KeyValuePair<string, string>("SERIESINSTANCEUID", seriesuid));

                QidoEventArgs e = new QidoEventArgs(qids, qidoLevel, server);
                server.RaiseEvent(e);

                // For 150 results with offset 0 and limit 100, 150 > 100 adds the warning and the
                // page holds results 1 to 100.
                if (e.Results.Count > e.Limit + e.Offset) e.Warnings.Add("The number of results exceeded the maximum supported by the server. Additional results can be requested.");
                var resultsPage = new DicomDataSetCollection() { e.Results.Skip(e.Offset).Take(e.Limit) };
                // 204 No Content is returned when the offset is past the end or no result matched.
                if (resultsPage.Count == 0) return Error(HttpStatusCode.NoContent, "No Results Found");

                #region prepare response
                var ret = CreateResponse(resultsPage, ds => MediaTypeList.ForQuery(), null, SelectMediaType, null);
                // Each warning uses code 299 and its text wrapped in double quotes, as the Warning
                // header format requires.
                foreach (var warning in e.Warnings) ret.Headers.Warning.Add(new WarningHeaderValue(299, "SERVICE", "\"" + warning + "\""));
                return ret;
                #endregion
            }
            catch (Exception e)
            {
                // Any failure, including one raised by a handler, is reported as 400 with a
                // general message.
                return Error(HttpStatusCode.BadRequest, "The search request could not be processed.");
            }
        }
    }
}
