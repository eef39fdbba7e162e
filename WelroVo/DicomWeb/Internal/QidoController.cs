/*
 * Answers a QIDO-style search. The URL level is mapped to a query level, route UIDs are added to
 * the query string as match keys, and the server's qido handler fills the event's results. The
 * controller then pages the results by the handler's Offset and Limit, returns 204 for an empty
 * page, and adds each handler warning as a 299 Warning header. Any exception, including one from a
 * null level, produces a generic 400.
 */
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;

namespace WelroVo.DicomWeb.Internal {
    public class QidoController : RestfulController {
        public HttpResponseMessage Get(int ServerIndex, string level, string studyuid = null, string seriesuid = null) {
            DicomWebServer Server = DicomWebServer.GetServerById(ServerIndex);
            try {
                List<KeyValuePair<string, string>> array = new List<KeyValuePair<string, string>>(Request.GetQueryNameValuePairs());
                QueryLevel querylevel = QueryLevel.NONE;
                // Level names match case-insensitively; any other value leaves the level as NONE,
                // which is passed on unchanged.
                if (level.ToLower() == "studies") {
                    querylevel = QueryLevel.STUDY;
                } else if (level.ToLower() == "series") {
                    querylevel = QueryLevel.SERIES;
                } else if (level.ToLower() == "instances") {
                    querylevel = QueryLevel.IMAGE;
                }
                if (!string.IsNullOrWhiteSpace(studyuid)) {
                    array.Add(new KeyValuePair<string, string>("STUDYINSTANCEUID", studyuid));
                }
                if (!string.IsNullOrWhiteSpace(seriesuid)) {
                    array.Add(new KeyValuePair<string, string>("SERIESINSTANCEUID", seriesuid));
                }

                QidoEventArgs Event = new QidoEventArgs(array, querylevel, Server, Request);
                Server.RaiseQidoReceived(Event);

                // Example: 120 results with Offset 0 and Limit 100 exceed 100, so a warning is
                // added and 100 results are returned. With Offset 100 the sum is 200, so there is
                // no warning and the last 20 results are returned.
                if (Event.Results.Count > Event.Limit + Event.Offset) {
                    Event.Warnings.Add("The number of results exceeded the maximum supported by the server. Additional results can be requested.");
                }

                DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection {
                    Event.Results.Skip(Event.Offset).Take(Event.Limit)
                };
                if (dicomDataSetCollection.Count == 0) {
                    return CreateTextResponse(HttpStatusCode.NoContent, "");
                }
                var response = CreateMultipartResponse(dicomDataSetCollection, (DicomDataSet e) => { return ContentTypeList.CreateDefault(); }, null, SelectContentType, null);
                foreach (var warn in Event.Warnings) {
                    response.Headers.Warning.Add(new WarningHeaderValue(299, "SERVICE", "\"" + warn + "\""));
                }
                return response;
            } catch (Exception e) {
                return CreateTextResponse(HttpStatusCode.BadRequest, "The search request could not be processed.");
            }
        }
    }
}
