/*
 * Answers DICOMweb metadata retrieval requests for a study, series or instance. The handler checks
 * for a study UID, picks a response content type from the Accept headers or the server's preferred
 * transfer syntax, and raises the server's WADO event so registered handlers can fill in results.
 * Handlers report back through WadoEventArgs: Results holds the data sets and ErrorResponse can
 * replace or qualify the reply. The data sets are then packed into a multipart response, and
 * Options answers CORS preflight requests.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using WelroVo.Enums;

namespace WelroVo.DicomWeb.Internal
{
    /// <summary>
    /// http://dicom.nema.org/medical/dicom/current/output/html/part18.html#sect_9.3
    /// http://dicom.nema.org/medical/dicom/current/output/html/part18.html#sect_9.4.2.2
    /// http://dicom.nema.org/medical/dicom/current/output/html/part18.html#sect_9.4.3.2
    /// </summary>
    public class WadoRSMetaDataController : RestfulController
    {

        /// <summary>
        /// Handles the metadata WADO request
        /// </summary>
        public HttpResponseMessage Get(int ServerIndex, string level, string studyuid, string seriesuid = null, string instanceuid = null, string frames = null)
        {
            // Runs the async handler on a thread-pool task and blocks on Result, so the caller
            // waits until the whole response is built.
            return System.Threading.Tasks.Task.Run(() => HandleWadoMetadataAsync(ServerIndex, level, studyuid, seriesuid, instanceuid, frames)).Result;
        }

        /// <summary>
        /// HandleWadoMetadataAsync - returns metadata for study/series/instance
        /// </summary>
        public async System.Threading.Tasks.Task<HttpResponseMessage> HandleWadoMetadataAsync(int ServerIndex, string level, string studyuid, string seriesuid = null, string instanceuid = null, string frames = null)
        {
            try
            {
                var server = DicomWebServer.GetServerById(ServerIndex);

                DicomHelpers.LogRequest(Request);

                HttpResponseMessage response = null;
                ContentType selectedContent = null;
                WadoEventArgs args = null;

                // A study UID is required at every level, so an empty one returns 400 before any
                // handler is raised.
                if (string.IsNullOrEmpty(studyuid))
                    return new HttpResponseMessage(HttpStatusCode.BadRequest);

                var supportedContent = ContentTypeList.ParseMediaTypes(ContentTypeProvider.DataSetMediaTypes(true, true));
                selectedContent = SelectContentType(supportedContent);

                // When no supported media type matches the request, the parsed Accept entries are
                // used instead; if that list is empty, First throws and the catch below returns
                // 500.
                if (selectedContent == null)
                {
                    var acceptedContent = ParseAcceptHeaders();

                    if (string.IsNullOrEmpty(server.WadoPreferredTransferSyntax))
                    {
                        selectedContent = acceptedContent.First();
                    }
                    else
                    {
                        // Find the first acceptable content type
                        var matchingContent = acceptedContent
                            .Where(sct =>
                                !sct.Type.Equals("*/*") &&
                                (string.IsNullOrEmpty(sct.TransferSyntax) || sct.TransferSyntax.Equals("*"))).FirstOrDefault();

                        if (matchingContent != null)
                        {
                            // This changes the parsed Accept entry itself, which then becomes the
                            // selected content.
                            matchingContent.TransferSyntax = server.WadoPreferredTransferSyntax;
                            selectedContent = matchingContent;
                        }
                    }
                }

                // Carries the chosen transfer syntax to handlers and marks the operation as
                // metadata-only; handlers set Results and ErrorResponse on this object.
                args = new WadoEventArgs(Request, level, selectedContent.TransferSyntax, true, studyuid, seriesuid, instanceuid, frames, null)
                {
                    WadoOperation = WADOOption.MetaDataOnly
                };

                // The useAsync flag decides whether handlers are awaited or raised synchronously.
                if (server.useAsync)
                    await server.InvokeWadoReceivedAsync(args);
                else
                    server.RaiseWadoReceived(args);

                // Any error response other than 200 or 206 is returned unchanged. With 206 the
                // results still go out, and that status is reused below.
                if (args.ErrorResponse != null &&
                    args.ErrorResponse.StatusCode != HttpStatusCode.OK &&
                    args.ErrorResponse.StatusCode != HttpStatusCode.PartialContent)
                {
                    return args.ErrorResponse;
                }

                var results = args.Results;

                // Outside pure metadata requests, and at image or frame level, each data set that
                // has Rows but no PixelData gets an empty PixelData element.
                if (!args.MetaDataOnly || args.Level == QueryLevel.IMAGE || args.Level == QueryLevel.FRAME)
                {
                    foreach (var dataSet in results)
                    {
                        if (!dataSet[Keyword.PixelData].Exists && dataSet[Keyword.Rows].Exists)
                            dataSet.Add(Keyword.PixelData, null);
                    }
                }

                HttpStatusCode statusCode = args.ErrorResponse != null ? args.ErrorResponse.StatusCode : HttpStatusCode.OK;

                // Part media types come from DataSetMediaTypes with pixel data included only when
                // MetaDataOnly is false. Every part uses selectedContent, and sequence paths
                // resolve through the server.
                response = CreateMultipartResponse(
                    results,
                    dataSet => ContentTypeList.FromTransferSyntaxes(ContentTypeProvider.DataSetMediaTypes(!args.MetaDataOnly, true)),
                    null,
                    contentTypes => selectedContent,
                    server.ResolveSequencePath,
                    statusCode,
                    true);

                return response;
            }
            catch (Exception exception)
            {
                // Any exception becomes a 500 whose text body holds the message and stack trace.
                return CreateTextResponse(HttpStatusCode.InternalServerError, exception.Message + Environment.NewLine + exception.StackTrace);
            }
        }


        /// <summary>
        /// Options
        /// </summary>
        public HttpResponseMessage Options()
        {
            // The preflight reply allows any origin and only GET, and it lets clients cache it for
            // 86400 seconds.
            return new HttpResponseMessage(HttpStatusCode.OK) { Headers = {
                { "Access-Control-Allow-Origin", "*" },
                { "Access-Control-Max-Age", "86400" },
                { "Access-Control-Allow-Methods", "GET" },
                { "Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers" } } };
        }
    }
}
