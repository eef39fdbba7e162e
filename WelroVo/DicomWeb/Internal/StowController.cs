/*
 * Accepts DICOMweb store requests: the POST body is parsed into results, each result's study UID
 * is checked against the optional route UID, and a StowEventArgs is handed to the server's
 * handler. The handler's response dataset and status then become a multipart response. OPTIONS
 * answers CORS preflight for POST.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using WelroVo.Enums;

namespace WelroVo.DicomWeb.Internal
{
	public class StowController : RestfulController
    {
		public HttpResponseMessage Post(int ServerIndex, string studyuid = null)
		{
			// Blocks on the async handler; its own catch already turns failures into 500
			// responses.
			return this.HandleStowAsync(ServerIndex, studyuid).Result;
		}

		public async Task<HttpResponseMessage> HandleStowAsync(int ServerIndex, string studyuid = null)
		{
			try
			{
				// Log the request
				DicomHelpers.LogRequest(Request);

				// Get server and Content
				var server = DicomWebServer.GetServerById(ServerIndex);
				var content = Request.Content;
				var response = new HttpResponseMessage();

				// Get roots
				var restapath = new RestfulResponse(content);
				restapath.ResolveInternalUris(true);
				var results = restapath.results;
				foreach (var result in results)
                {
					// A null or empty studyuid skips this check; the first mismatch returns 409
					// before any handler runs.
					if (!string.IsNullOrEmpty(studyuid) && result.StudyUID != studyuid)
						return this.CreateTextResponse(HttpStatusCode.Conflict, "Study Instance UID mismatch: UID specified - " + studyuid + ". Mismatching UID in Instance - " + result.StudyUID);
				}
				StowEventArgs args = new StowEventArgs(results, server, Request);

				// Either path finishes before args is read, so the handler's changes reach the
				// response.
				if (server.useAsync)
				{
					await server.InvokeStowReceivedAsync(args);
				}
				else
				{
					server.RaiseStowReceived(args);
				}

				// Only when all results share one study, e.g. two instances of study A give
				// .../studies/A; zero results skip this, so results[0] is never read on empty
				// input.
				if (results.Select(x => x.StudyUID).Distinct().Count() == 1)
					args.ResponseDataset.Add(Keyword.RetrieveURL, args.WadoBaselUrl + @"/studies/" + results[0].StudyUID);
				response.StatusCode = args.BuildResponseStatus();
				response = CreateMultipartResponse(new SingleItemList<DicomDataSet>(args.ResponseDataset), x => ContentTypeList.FromKnownTypes(), null, SelectContentType, null, response.StatusCode, false);

                return response;
			}
			catch (Exception ex)
			{
				// Any failure returns 500 with message and stack trace as text.
				return this.CreateTextResponse(HttpStatusCode.InternalServerError, ex.Message + Environment.NewLine + ex.StackTrace);
			}

		}

		public HttpResponseMessage Options()
		{
			HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
			response.Headers.Add(@"Access-Control-Allow-Origin", @"*");
			// Browsers may cache this preflight for 86400 seconds, one day.
			response.Headers.Add(@"Access-Control-Max-Age", @"86400");
			response.Headers.Add(@"Access-Control-Allow-Methods", @"POST");
			response.Headers.Add(@"Access-Control-Allow-Headers", @"Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers");
			return response;
		}

	}
}
