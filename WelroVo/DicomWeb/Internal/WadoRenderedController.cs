/*
 * Serves rendered WADO retrieval for a study, series, instance or frame list at the requested
 * level. A synchronous action runs the async pipeline and waits for it. The pipeline raises the
 * server's WADO handler, either awaited or synchronously, and treats no results as 204. It then
 * picks a content type from those built for the first dataset and emits every dataset as a part
 * with CORS headers.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using WelroVo.DicomWeb;
using WelroVo.Enums;
using System.Web.Http;

namespace WelroVo.DicomWeb.Internal {
	public class WadoRenderedController : RestfulController
	{
		public HttpResponseMessage Get(int ServerIndex, string level, string studyuid, string seriesuid = null, string instanceuid = null, string frames = null)
		{
			// Runs the async pipeline on a thread-pool thread and blocks on its result, so the
			// action itself stays synchronous.
			return Task.Run(() => GetRendered(ServerIndex, level, studyuid, seriesuid, instanceuid, frames)).Result;
		}

		private async Task<HttpResponseMessage> GetRendered(int ServerIndex, string level, string studyuid, string seriesuid = null, string instanceuid = null, string frames = null)
		{
			try
			{
				DicomWebServer server = DicomWebServer.GetServerById(ServerIndex);
				DicomHelpers.LogRequest(Request);

				// Only the study UID is required; the other identifiers may be null depending on
				// level.
				if (string.IsNullOrEmpty(studyuid))
					return new HttpResponseMessage(HttpStatusCode.BadRequest);

				WadoEventArgs WadoEvent = new WadoEventArgs(Request, level, null, false, studyuid, seriesuid, instanceuid, frames, null);
				WadoEvent.WadoOperation = WADOOption.Rendered;

				// The useAsync flag picks between the awaited handler and the synchronous event;
				// both fill the same WadoEvent.
				if (server.useAsync)
					await server.InvokeWadoReceivedAsync(WadoEvent);
				else
					server.RaiseWadoReceived(WadoEvent);

				// A 200 or 206 handler response falls through, and its status code is reused for
				// the final response.
				if (WadoEvent.ErrorResponse != null && WadoEvent.ErrorResponse.StatusCode != HttpStatusCode.OK && WadoEvent.ErrorResponse.StatusCode != HttpStatusCode.PartialContent)
					return WadoEvent.ErrorResponse;

				IEnumerable<DicomDataSet> datasets = WadoEvent.Results;

				// Both a null and an empty result set give 204 with an empty body.
				if (datasets == null)
					return CreateTextResponse(HttpStatusCode.NoContent, "");

				if (!datasets.Any())
					return CreateTextResponse(HttpStatusCode.NoContent, "");

				ContentType PreferredContentType;

				// Supported types come from the first dataset only, and that choice is applied to
				// every dataset.
				ContentTypeList supportedTypes = BuildContentTypes(datasets.First(), true, true);
				PreferredContentType = SelectContentType(supportedTypes);

				// With no negotiated match, the first supported type is kept if it is PDF or XML,
				// otherwise JPEG is used; the last argument is true when more than one dataset was
				// returned.
				if (PreferredContentType == null)
				{
					if (supportedTypes.FirstOrDefault().Type.Equals("application/pdf"))
						PreferredContentType = new ContentType(supportedTypes.FirstOrDefault().Type, null, null, datasets.Count() > 1);
					else if (supportedTypes.FirstOrDefault().Type.Equals("text/xml"))
						PreferredContentType = new ContentType(supportedTypes.FirstOrDefault().Type, null, null, datasets.Count() > 1);
					else
						PreferredContentType = new ContentType("image/jpeg", null, null, datasets.Count() > 1);
				}

				WebContent result = new WebContent();
				result.AddDataSetParts(datasets, ds => PreferredContentType);

				// The CORS headers here match those sent by Options.
				return new HttpResponseMessage(WadoEvent.ErrorResponse != null ? WadoEvent.ErrorResponse.StatusCode : HttpStatusCode.OK) { Content = RestfulRequest.BuildContent(result), Headers = { { "Access-Control-Allow-Origin", "*" }, { "Access-Control-Max-Age", "86400" }, { "Access-Control-Allow-Methods", "GET" }, { "Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers" } } };
			}
			catch (Exception Ex)
			{
				return CreateTextResponse(HttpStatusCode.InternalServerError, Ex.Message);
			}
		}

		public HttpResponseMessage Options()
		{
			return new HttpResponseMessage(HttpStatusCode.OK) { Headers = { { "Access-Control-Allow-Origin", "*" }, { "Access-Control-Max-Age", "86400" }, { "Access-Control-Allow-Methods", "GET" }, { "Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers" } } };
		}
	}
}
