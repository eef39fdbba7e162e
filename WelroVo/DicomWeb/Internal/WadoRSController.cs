/*
 * Answers WADO-RS GET requests by choosing a response content type from the request's Accept
 * headers and the server's preferred transfer syntax, passing the request to the server's WADO
 * handler inside a WadoEventArgs, and building the reply from what the handler filled in. File
 * paths from the handler are streamed as multipart/related DICOM; without them, dataset results
 * become a multipart response, or the handler's error response is returned. Any exception becomes
 * a 500 text response, and Options answers CORS preflight requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;

namespace WelroVo.DicomWeb.Internal
{
    public class WadoRSController: RestfulController
    {
        string transferSyntax;
        /// <summary>
        /// Holds the transfer syntax the handler reported; it is assigned only when a results
        /// response is built, so other paths leave the previous value.
        /// </summary>
        internal string TransferSyntax
        {
            private set
            {
                transferSyntax = value;
            }
            get
            {
                return transferSyntax;
            }
        }

        public HttpResponseMessage Get(int ServerIndex, string level, string studyuid, string seriesuid = null, string instanceuid = null, string frames = null)
        {
            // Blocks on the async method through Result; exceptions raised inside it are caught
            // there and turned into responses.
            return doGetMiltipartStream(ServerIndex, level, studyuid, seriesuid, instanceuid, frames).Result;
        }

        async Task<HttpResponseMessage> doGetMiltipartStream(int ServerIndex, string level, string studyuid, string seriesuid = null, string instanceuid = null, string frames = null)
        {
            WadoEventArgs weArgs = null;
            HttpResponseMessage resp;
            try
            {
                DicomHelpers.LogRequest(Request);

                var server = DicomWebServer.GetServerById(ServerIndex);
                ContentTypeList acceptableReadContentTypes = ContentTypeList.ParseMediaTypes(ContentTypeProvider.DataSetMediaTypes(true, true));

                // Expect to accept multipart or json or something sensible
                ContentTypeList ac = new ContentTypeList(acceptableReadContentTypes);
                // Bulk data types are offered alongside the dataset media types, so an Accept
                // header naming either can be matched.
                ac.AddRange(ContentTypeProvider.BulkDataTypes());
                var readContentType = SelectContentType(ac);

                if (readContentType == null)
                {
                    // Reached only when nothing in the Accept headers matched the combined list.
                    IEnumerable<ContentType> recognisedContentTypes = ParseAcceptHeaders();

                    // check the accept header is sensible
                    if (string.IsNullOrEmpty(server.WadoPreferredTransferSyntax))
                    {
                        // With no server preference the first recognised type is used as it
                        // stands; if none were recognised, First throws and the catch below
                        // returns 500.
                        readContentType = recognisedContentTypes.First();
                    }
                    else
                    {
                        var writeContentType = recognisedContentTypes.Where(
                            sf => {
                                if (sf.Type.Equals("*/*"))
                                {
                                    return false;
                                }
                                else if (!string.IsNullOrEmpty(sf.TransferSyntax))
                                {
                                    return sf.TransferSyntax.Equals("*");
                                }
                                else
                                {
                                    return true;
                                }
                            }).FirstOrDefault();

                        if (writeContentType != null)
                        {
                            writeContentType.TransferSyntax = server.WadoPreferredTransferSyntax;
                            readContentType = writeContentType;
                        }
                    }
                }

                if (readContentType == null)
                    throw new DicomException(999, "No suitable Content-Type found for Wado Request");

                string requestedTransferSyntax;
                // A wildcard transfer syntax is passed to the handler as an empty string.
                if (readContentType.TransferSyntax.Equals("*"))
                    requestedTransferSyntax = "";
                else
                    requestedTransferSyntax = readContentType.TransferSyntax;

                weArgs = new WadoEventArgs(Request, level, requestedTransferSyntax, false, studyuid, seriesuid, instanceuid, frames, null)
                {
                    RequestedContentTypes = ParseAcceptHeaders().ToList(),
                    WadoOperation = WADOOption.NativeDICOM
                };

                // The server's useAsync flag chooses between awaiting the async handler and
                // raising the synchronous event.
                if (server.useAsync)
                {
                    await server.InvokeWadoReceivedAsync(weArgs);
                }
                else
                {
                    server.RaiseWadoReceived(weArgs);
                }

                // File paths take precedence, and Results and ErrorResponse are read only when
                // none were supplied.
                if (null == weArgs.FilePaths || !weArgs.FilePaths.Any())
                {
                    // An ErrorResponse with status OK or PartialContent still lets results
                    // through, and its status becomes the multipart response status, for example
                    // 206.
                    if ((weArgs.ErrorResponse == null
                         || weArgs.ErrorResponse.StatusCode == HttpStatusCode.OK
                         || weArgs.ErrorResponse.StatusCode == HttpStatusCode.PartialContent)
                        && weArgs.Results != null)
                    {
                        TransferSyntax = weArgs.TransferSyntax;
                        // The content-type selector ignores its list and always returns the type
                        // chosen above.
                        resp = CreateMultipartResponse(weArgs.Results,
                            (DicomDataSet ds) => acceptableReadContentTypes.ForDataSet(ds),
                            (bool multiple, string type) => ContentTypeProvider.BulkDataTypes(),
                            (ContentTypeList list) => readContentType,
                            server.ResolveSequencePath,
                            weArgs.ErrorResponse != null ? weArgs.ErrorResponse.StatusCode : HttpStatusCode.OK,
                            true);
                    }
                    else
                    {
                        // A handler that supplied neither usable results nor an error response
                        // gets this 500 explanation.
                        resp = weArgs.ErrorResponse ?? CreateTextResponse(HttpStatusCode.InternalServerError, "Error in user code, call ReturnData with valid results or call ReturnError.");
                    }
                }
                else
                {
                    // Format "N" gives 32 hex digits with no hyphens, so each response gets its
                    // own boundary that is safe inside a quoted header parameter.
                    var boundary = "dicom_" + Guid.NewGuid().ToString("N");
                    resp = new HttpResponseMessage(HttpStatusCode.OK);
                    // The body is written while the response is sent, after this method has
                    // returned. The finally block closes the stream even if writing fails, so the
                    // client sees the response end.
                    resp.Content = new PushStreamContent(async (stream, content, context) =>
                    {
                        try
                        {
                            await MultipartWriter.WriteMultipartAsync(stream, weArgs.FilePaths, boundary).ConfigureAwait(false);
                        }
                        finally
                        {
                            stream.Close();
                        }
                    });
                    resp.Content.Headers.ContentType = new MediaTypeHeaderValue("multipart/related");
                    // Parameter values are quoted, as the header syntax needs for a value
                    // containing a slash.
                    resp.Content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("type", "\"application/dicom\""));
                    resp.Content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("boundary", '"' + boundary + '"'));
                }
            }
            catch (Exception e)
            {
                // The exception message and stack trace are sent to the client in the body.
                resp = CreateTextResponse(HttpStatusCode.InternalServerError, e.Message + Environment.NewLine + e.StackTrace);
            }
            return resp;
        }

        public HttpResponseMessage Options()
        {
            // The preflight reply allows any origin, only GET, and the listed request headers,
            // cacheable for 86400 seconds (one day).
            var resp =
                new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Headers = { { "Access-Control-Allow-Origin", "*" },
                { "Access-Control-Max-Age", "86400" }, 
                { "Access-Control-Allow-Methods", "GET" },
                { "Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers"} 
                }
                };
            return resp;
        }
    }
}
