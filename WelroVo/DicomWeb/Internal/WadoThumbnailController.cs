/*
 * Serves WADO thumbnail requests and CORS preflight for them. Get blocks on GetThumbnail, which
 * checks the level and study UID, packs the request and its query pairs into WadoEventArgs, and
 * raises the server's WadoReceived handler. The handler fills in Results or ErrorResponse, and
 * GetThumbnail turns that into a multipart or error response. Options returns the same CORS
 * headers that a successful Get sends.
 */
namespace WelroVo.DicomWeb.Internal
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;

    public class WadoThumbnailController : RestfulController
    {
        public HttpResponseMessage Get(int ServerIndex, string level, string studyuid, string seriesuid = null, string instanceuid = null, string frames = null)
        {
            // ConfigureAwait(false) lets the async work resume off the request's context, so
            // blocking here with GetResult does not wait on itself.
            return GetThumbnail(ServerIndex, level, studyuid, seriesuid, instanceuid, frames).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        private async Task<HttpResponseMessage> GetThumbnail(int ServerIndex, string level, string studyuid, string seriesuid = null, string instanceuid = null, string frames = null)
        {
            WadoEventArgs eventArgs;
            IEnumerable<DicomDataSet> instances;
            HttpResponseMessage response;

            try
            {
                // The lookup sits inside the try, so any exception from here on becomes a 500
                // response.
                var server = DicomWebServer.GetServerById(ServerIndex);
                DicomHelpers.LogRequest(Request);

                if (String.IsNullOrEmpty(level))
                    return CreateTextResponse(HttpStatusCode.BadRequest, "Level is required and cannot be null or empty.");

                if (String.IsNullOrEmpty(studyuid))
                    return CreateTextResponse(HttpStatusCode.BadRequest, "StudyUID is required and cannot be null or empty.");

                // Query pairs are copied into a list so the handler receives them along with the
                // path parts.
                var query = new List<KeyValuePair<string, string>>(Request.GetQueryNameValuePairs());
                eventArgs = new WadoEventArgs(Request, level, null, false, studyuid, seriesuid, instanceuid, frames, query);
                eventArgs.WadoOperation = WADOOption.Thumbnail;

                // The server's useAsync flag chooses whether the handler is awaited or raised
                // synchronously.
                if (server.useAsync)
                    await server.InvokeWadoReceivedAsync(eventArgs);
                else
                    server.RaiseWadoReceived(eventArgs);

                // A handler may set an ErrorResponse of 200 or 206 and still return data. Such a
                // response is treated as success, and its status is used for the reply.
                if (eventArgs.ErrorResponse == null || eventArgs.ErrorResponse.StatusCode == HttpStatusCode.OK || eventArgs.ErrorResponse.StatusCode == HttpStatusCode.PartialContent)
                {
                    instances = eventArgs.Results;

                    // Both null and empty results produce 204 No Content.
                    if (instances == null || !instances.Any())
                    {
                        response = CreateTextResponse(HttpStatusCode.NoContent, "");
                    }
                    else
                    {
                        // The type is chosen from the first instance only. If none is selected,
                        // image/jpeg is used, and the last argument is true when there is more
                        // than one instance; for example, 3 instances give true.
                        ContentType contentType = SelectContentType(BuildContentTypes(instances.First(), true, true))
                            ?? new ContentType("image/jpeg", null, null, instances.Count() > 1);

                        WebContent content = new WebContent();
                        // Every data set part gets the same content type.
                        content.AddDataSetParts(instances, dataset => contentType);

                        var statusCode = eventArgs.ErrorResponse != null ? eventArgs.ErrorResponse.StatusCode : HttpStatusCode.OK;

                        // Any origin may call this endpoint, and browsers may cache the preflight
                        // for 86400 seconds.
                        response = new HttpResponseMessage(statusCode)
                        {
                            Content = RestfulRequest.BuildContent(content),
                            Headers =
                            {
                                { "Access-Control-Allow-Origin", "*" },
                                { "Access-Control-Max-Age", "86400" },
                                { "Access-Control-Allow-Methods", "GET" },
                                { "Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers" }
                            }
                        };
                    }
                }
                else
                {
                    // A non-success error response from the handler is returned as it is.
                    response = eventArgs.ErrorResponse ?? CreateTextResponse(HttpStatusCode.InternalServerError, "Error in user code, call ReturnData with valid results or call ReturnError.");
                }
            }
            catch (Exception ex)
            {
                // The exception message and stack trace go back to the client in the body.
                response = CreateTextResponse(HttpStatusCode.InternalServerError, ex.Message + Environment.NewLine + ex.StackTrace);
            }

            return response;
        }

        /// <summary>
        /// Answers the browser preflight request with the CORS headers and no body.
        /// </summary>
        public HttpResponseMessage Options()
        {
            return new HttpResponseMessage(HttpStatusCode.OK)
            {

                Headers =
                {
                    { "Access-Control-Allow-Origin", "*" },
                    { "Access-Control-Max-Age", "86400" },
                    { "Access-Control-Allow-Methods", "GET" },
                    { "Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers" }
                }
            };
        }
    }
}
