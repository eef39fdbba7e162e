/*
 * Handles a STOW-style upload. The request body is parsed into DICOM datasets, and each dataset's
 * study UID is checked against the one in the route. The datasets then go to the server's stow
 * handler through an event. The handler fills the event's response dataset and status, which are
 * returned as a single-dataset multipart response.
 */
using WelroVo.Enums;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace WelroVo.DicomWeb.Internal {
    public class StowController : RestfulController {
        public HttpResponseMessage Post(int ServerIndex, string studyuid = null) {
            DicomWebServer Server = DicomWebServer.FindServer(ServerIndex);

            var current = Request.Content;

            HttpResponseMessage httpResponse = new HttpResponseMessage();
            RestfulResponse s = new RestfulResponse(current);
            s.ResolveInternalUris(true);
            DicomDataSetCollection results = s.results;

            foreach (DicomDataSet dicomDataSet in results) {
                // When the route gives a study UID, every uploaded instance must belong to that
                // study; the first mismatch returns 409 before the handler runs.
                if (!String.IsNullOrEmpty(studyuid) && dicomDataSet.StudyUID != studyuid) {
                    return CreateTextResponse(HttpStatusCode.Conflict, "Study Instance UID mismatch: UID specified - " + studyuid + ". Mismatching UID in Instance - " + dicomDataSet.StudyUID);
                }
            }


            StowEventArgs e = new StowEventArgs(results, Server, Request);
            Server.RaiseStowReceived(e);

            // RetrieveURL is added only when all instances share one study. With no instances,
            // Distinct gives a count of 0, so results[0] is never read.
            if (results.Select(a => a.StudyUID).Distinct().Count() == 1) {
                e.ResponseDataset.Add(Keyword.RetrieveURL, e.WadoBaselUrl + "/studies/" + results[0].StudyUID);
            }
            httpResponse.StatusCode = e.GetStatusCode();
            DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection();
            dicomDataSetCollection.Add(e.ResponseDataset);
            httpResponse = CreateMultipartResponse(dicomDataSetCollection, dataset => ContentTypeList.CreateFromDefaultStrings(), null, SelectContentType, null);
            // The status is set on the message that CreateMultipartResponse returns, so the
            // handler's outcome is the status the client sees.
            httpResponse.StatusCode = e.GetStatusCode();
            return httpResponse;
        }
    }
}
