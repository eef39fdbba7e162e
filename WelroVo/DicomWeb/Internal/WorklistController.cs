/*
 * Serves a DICOM worklist over Web API, covering creating, searching, changing the state of,
 * updating, retrieving and requesting cancellation of workitems, plus a CORS preflight reply. Each
 * public action waits synchronously on a private async method that does the work. Each async
 * method logs the request, looks up the server by index and, where there is a body, parses and
 * checks it. It then wraps the request in WorklistEventArgs tagged with an operation kind. The
 * server's handler, awaited or raised depending on useAsync, fills in the response dataset or
 * results, the status and the warnings, and these become a multipart reply.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.PerformanceData;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using WelroVo.DicomWeb.Internal;

namespace WelroVo.DicomWeb.Internal
{
    public class WorklistController : RestfulController
    {
        /// <summary>
        /// Create a new target Workitem.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage CreateWorkItem(int ServerIndex)
        {
            // Reads Result on the task, so the request thread waits until the async work has built
            // the reply.
            return CreateWorkItemAsync(ServerIndex).Result;
        }

        private async Task<HttpResponseMessage> CreateWorkItemAsync(int ServerIndex)
        {
            // The server is looked up before any validation, but it is only used once the payload
            // has passed the checks below.
            var webserver = DicomWebServer.GetServerById(ServerIndex);
            DicomHelpers.LogRequest(Request);

            // Starts as an empty collection and is replaced by the parsed results inside the try
            // block.
            DicomDataSetCollection inputDataSets = new DicomDataSetCollection();
            DicomDataSet ds;
            try
            {
                // The body is parsed into datasets and ResolveInternalUris(true) runs before
                // results is read. Any exception from either step becomes a 400 reply that carries
                // the exception message.
                RestfulResponse response = new RestfulResponse(Request.Content);
                response.ResolveInternalUris(true);
                inputDataSets = response.results;
            }
            catch (Exception ex)
            {
                return CreateTextResponse(HttpStatusCode.BadRequest, "Error processing payload - " + ex.Message);
            }

            // Exactly one dataset is accepted: an empty payload and a payload with two or more
            // datasets are both rejected with 400.
            if (!inputDataSets.Any()) return CreateTextResponse(HttpStatusCode.BadRequest, "No WorkItem found in payload");

            if (inputDataSets.Count > 1) return CreateTextResponse(HttpStatusCode.BadRequest, "Only a single WorkItem is allowed");

            ds = inputDataSets.First();

            // The dataset's own InstanceUID identifies the new workitem and is passed to the
            // handler, so a null or empty UID is rejected here.
            if (string.IsNullOrEmpty(ds.InstanceUID)) return CreateTextResponse(HttpStatusCode.BadRequest, "WorkItem UID missing");

            WorklistEventArgs requestArgs = new WorklistEventArgs(global::WelroVo.Enums.WorkItemOperation.Create, ds, Request, ds.InstanceUID);

            // Whichever path runs, the reply below is built only from what the handler set on
            // requestArgs.
            if (webserver.useAsync) await webserver.InvokeWorklistReceivedAsync(requestArgs);
            else webserver.RaiseWorklistReceived(requestArgs);

            // The handler's single ResponseDataSet is wrapped in a one-item list, and the HTTP
            // status comes from requestArgs.Status.
            HttpResponseMessage returnMessage = CreateMultipartResponse(new SingleItemList<DicomDataSet>(requestArgs.ResponseDataSet), x => ContentTypeList.FromKnownTypes(), null, SelectContentType, null, requestArgs.Status, true);
            AddWarnings(returnMessage, requestArgs.Warnings);

            return returnMessage;
        }

        /// <summary>
        /// Get information for all Workitems.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage GetWorkitems(int ServerIndex)
        {
            return GetWorkitemsAsync(ServerIndex).Result;
        }

        private async Task<HttpResponseMessage> GetWorkitemsAsync(int ServerIndex)
        {
            WorklistEventArgs requestArgs;
            DicomDataSetCollection ds;

            try
            {
                DicomHelpers.LogRequest(Request);

                // Every query string pair is passed to the handler unchanged as search input, with
                // the query root set to unified procedure step and the level to IMAGE.
                List<KeyValuePair<string, string>> queryNameValuePairs = Request.GetQueryNameValuePairs().ToList();
                var webserver = DicomWebServer.GetServerById(ServerIndex);

                requestArgs = new WorklistEventArgs(global::WelroVo.Enums.WorkItemOperation.Search, queryNameValuePairs, global::WelroVo.Enums.QueryRoot.UnifiedProcedureStep, global::WelroVo.Enums.QueryLevel.IMAGE, Request);

                if (webserver.useAsync) await webserver.InvokeWorklistReceivedAsync(requestArgs);
                else webserver.RaiseWorklistReceived(requestArgs);

                // Paging is applied here after the handler returns all matches. With Limit 10,
                // Offset 0 and 25 results, 25 > 10 adds the warning and the first 10 are returned.
                // With Offset 20, 25 > 30 is false, so no warning is added and 5 results are
                // returned.
                if (requestArgs.Results.Count > requestArgs.Limit + requestArgs.Offset)
                    requestArgs.Warnings.Add("The number of results exceeded the maximum supported by the server. Additional results can be requested.");

                ds = new DicomDataSetCollection { requestArgs.Results.Skip(requestArgs.Offset).Take(requestArgs.Limit) };
                // A page with no results, including an offset past the end, gives 204 with an
                // empty body.
                if (ds.Count == 0) return CreateTextResponse(HttpStatusCode.NoContent, "");

                // This search reply uses ContentTypeList.CreateDefault, while the other operations
                // use FromKnownTypes.
                HttpResponseMessage returnMessage = CreateMultipartResponse(ds, x => ContentTypeList.CreateDefault(), null, SelectContentType, null, requestArgs.Status, true);
                AddWarnings(returnMessage, requestArgs.Warnings);
                return returnMessage;
            }
            catch (Exception e)
            {

                // Any exception in the search, including one thrown by the handler, becomes this
                // fixed 400 message without the exception details.
                return CreateTextResponse(HttpStatusCode.BadRequest, "The search request could not be processed.");
            }
        }

        /// <summary>
        /// Change the state of a Workitem.
        /// </summary>
        [HttpPut]
        public HttpResponseMessage ChangeWorkitemState(int ServerIndex, string transactionUID)
        {
            return ChangeWorkitemStateAsync(ServerIndex, transactionUID).Result;
        }

        private async Task<HttpResponseMessage> ChangeWorkitemStateAsync(int ServerIndex, string transactionUID)
        {
            DicomHelpers.LogRequest(Request);
            var webserver = DicomWebServer.GetServerById(ServerIndex);
            DicomDataSetCollection inputDataSets;
            try
            {
                RestfulResponse response = new RestfulResponse(Request.Content);
                response.ResolveInternalUris(true);
                inputDataSets = response.results;
            }
            catch (Exception ex)
            {
                return CreateTextResponse(HttpStatusCode.BadRequest, "Error processing payload - " + ex.Message);
            }

            if (!inputDataSets.Any()) return CreateTextResponse(HttpStatusCode.BadRequest, "No payload found");

            if (inputDataSets.Count > 1) return CreateTextResponse(HttpStatusCode.BadRequest, "Only a single WorkItem is allowed to change state");

            var ds = inputDataSets.First();

            // The payload must carry ProcedureStepState with a value, because that is the state
            // being requested.
            if (!ds[global::WelroVo.Enums.Keyword.ProcedureStepState].ExistsWithValue) return CreateTextResponse(HttpStatusCode.BadRequest, "ProcedureStepState missing");

            // A transaction UID has to come from the URL, the payload or both.
            if (string.IsNullOrEmpty(transactionUID) && !ds[global::WelroVo.Enums.Keyword.TransactionUID].ExistsWithValue)
                return CreateTextResponse(HttpStatusCode.BadRequest, "TransactionUID missing");

            // When the payload's TransactionUID has no value, the URL value is used. When
            // both are given they must match exactly, using an ordinal, case-sensitive comparison.
            string keyTransactionUID = ds[global::WelroVo.Enums.Keyword.TransactionUID]?.Value?.ToString();
            if (string.IsNullOrEmpty(keyTransactionUID))
                keyTransactionUID = transactionUID;
            // With URL "1.2.3" and no payload value, the key becomes "1.2.3" and passes. With URL
            // "1.2.3" and payload "1.2.4", the request fails with the same "TransactionUID
            // missing" text. With an empty URL value this check is skipped.
            if (!string.IsNullOrEmpty(transactionUID) &&
                !string.Equals(transactionUID, keyTransactionUID))
                return CreateTextResponse(HttpStatusCode.BadRequest, "TransactionUID missing");

            // When only the URL carries the UID, it is copied into the dataset so the handler
            // finds it there. The event args are still given the URL parameter, which is empty
            // when only the payload carried the UID.
            if (!ds[global::WelroVo.Enums.Keyword.TransactionUID].ExistsWithValue && !string.IsNullOrEmpty(transactionUID)) ds.Add(global::WelroVo.Enums.Keyword.TransactionUID, transactionUID);

            WorklistEventArgs requestArgs = new WorklistEventArgs(global::WelroVo.Enums.WorkItemOperation.ChangeState, ds, Request, transactionUID);
            if (webserver.useAsync) await webserver.InvokeWorklistReceivedAsync(requestArgs);
            else webserver.RaiseWorklistReceived(requestArgs);

            // The handler's ResponseDataSet becomes the single part of the reply, with
            // requestArgs.Status as the HTTP status.
            HttpResponseMessage returnMessage = CreateMultipartResponse(new DicomDataSetCollection { requestArgs.ResponseDataSet }, x => ContentTypeList.FromKnownTypes(), null, SelectContentType, null, requestArgs.Status, true);
            AddWarnings(returnMessage, requestArgs.Warnings);

            return returnMessage;
        }

        /// <summary>
        /// Update an existing Workitem with supplied payload.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage UpdateWorkitemState(int ServerIndex, string transactionUID)
        {
            return UpdateWorkitemStateAsync(ServerIndex, transactionUID).Result;
        }

        private async Task<HttpResponseMessage> UpdateWorkitemStateAsync(int ServerIndex, string transactionUID)
        {
            DicomHelpers.LogRequest(Request);

            // For updates the URL transaction UID is mandatory and is checked before the server
            // lookup and before the body is read. The payload is not checked for its own
            // TransactionUID.
            if (string.IsNullOrEmpty(transactionUID)) return CreateTextResponse(HttpStatusCode.BadRequest, "TransactionUID missing");

            var webserver = DicomWebServer.GetServerById(ServerIndex);
            DicomDataSetCollection inputDataSets;

            try
            {
                RestfulResponse response = new RestfulResponse(Request.Content);
                response.ResolveInternalUris(true);
                inputDataSets = response.results;
            }
            catch (Exception ex)
            {
                return CreateTextResponse(HttpStatusCode.BadRequest, "Error processing payload - " + ex.Message);
            }
            if (!inputDataSets.Any()) return CreateTextResponse(HttpStatusCode.BadRequest, "No payload found");

            if (inputDataSets.Count > 1) return CreateTextResponse(HttpStatusCode.BadRequest, "Only a single payload is allowed to update target Workitem");

            var ds = inputDataSets.First();

            // A dataset with no elements would change nothing on the target, so at least one
            // element is required.
            if (ds.Count == 0) return CreateTextResponse(HttpStatusCode.BadRequest, "Payload must contain at least 1 element that is to be modified on target WorkItem");

            WorklistEventArgs requestArgs = new WorklistEventArgs(global::WelroVo.Enums.WorkItemOperation.Update, ds, Request, transactionUID);

            if (webserver.useAsync) await webserver.InvokeWorklistReceivedAsync(requestArgs);
            else webserver.RaiseWorklistReceived(requestArgs);

            HttpResponseMessage returnMessage = CreateMultipartResponse(new DicomDataSetCollection { requestArgs.ResponseDataSet }, x => ContentTypeList.FromKnownTypes(), null, SelectContentType, null, requestArgs.Status, true);
            AddWarnings(returnMessage, requestArgs.Warnings);

            return returnMessage;
        }


        /// <summary>
        /// Retrieve information for a Workitem.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage RetrieveWorkitem(int ServerIndex, string workitemUID)
        {
            return RetrieveWorkitemAsync(ServerIndex, workitemUID).Result;
        }

        private async Task<HttpResponseMessage> RetrieveWorkitemAsync(int ServerIndex, string workitemUID)
        {
            DicomHelpers.LogRequest(Request);
            var webserver = DicomWebServer.GetServerById(ServerIndex);

            // This check runs after the server lookup, but nothing is sent to the handler without
            // a UID.
            if (string.IsNullOrEmpty(workitemUID)) return CreateTextResponse(HttpStatusCode.BadRequest, "WorkItem UID missing");

            // Dataset media types, with flags both true, form the base list, and bulk data types
            // are added to a separate copy. SelectContentType picks from the combined list, and
            // only the transfer syntax of its choice is given to the handler.
            var dataSetContentTypes = ContentTypeList.ParseMediaTypes(ContentTypeProvider.DataSetMediaTypes(true, true));
            var returnContentTypes = new ContentTypeList(dataSetContentTypes);
            returnContentTypes.AddRange(ContentTypeProvider.BulkDataTypes());

            WorklistEventArgs requestArgs = new WorklistEventArgs(global::WelroVo.Enums.WorkItemOperation.Retreive, workitemUID, SelectContentType(returnContentTypes).TransferSyntax, Request);

            // The parsed Accept headers are also handed to the handler, so it can see every type
            // the client asked for and not just the chosen one.
            requestArgs.RequestedContentTypes = ParseAcceptHeaders().ToList();

            // The Results the handler fills are sent with a content type chosen by ForDataSet for
            // each dataset. Bulk data parts use the bulk data types, and the server's
            // ResolveSequencePath handles sequence paths.
            if (webserver.useAsync) await webserver.InvokeWorklistReceivedAsync(requestArgs);
            else webserver.RaiseWorklistReceived(requestArgs);

            // The reply uses the Status set by the handler, as the other operations do.
            HttpResponseMessage returnMessage = CreateMultipartResponse(requestArgs.Results, x => dataSetContentTypes.ForDataSet(x), (x, y) => ContentTypeProvider.BulkDataTypes(), SelectContentType, webserver.ResolveSequencePath, requestArgs.Status, true);
            AddWarnings(returnMessage, requestArgs.Warnings);

            return returnMessage;
        }

        /// <summary>
        /// Cancel a targeted Workitem.
        /// </summary>
        /// <param name="ServerIndex">Index of server processing this request</param>
        /// <param name="workItemUID">UID of the target Workitem</param>
        [HttpPost]
        public HttpResponseMessage CancelWorkItem(int ServerIndex, string workItemUID)
        {
            return CancelWorkItemAsync(ServerIndex, workItemUID).Result;
        }

        private async Task<HttpResponseMessage> CancelWorkItemAsync(int ServerIndex, string workItemUID)
        {
            DicomHelpers.LogRequest(Request);

            // The workitem UID is taken from the URL and checked before the server lookup or body
            // parsing.
            if (string.IsNullOrEmpty(workItemUID)) return CreateTextResponse(HttpStatusCode.BadRequest, "WorkItem UID missing");

            var webserver = DicomWebServer.GetServerById(ServerIndex);
            DicomDataSetCollection inputDataSets;

            try
            {
                RestfulResponse response = new RestfulResponse(Request.Content);
                response.ResolveInternalUris(true);
                inputDataSets = response.results;
            }
            catch (Exception ex)
            {
                return CreateTextResponse(HttpStatusCode.BadRequest, "Error processing payload - " + ex.Message);
            }

            // A cancellation request needs a body with exactly one dataset; an empty or missing
            // payload gives 400.
            if (!inputDataSets.Any()) return CreateTextResponse(HttpStatusCode.BadRequest, "No payload found");

            if (inputDataSets.Count > 1) return CreateTextResponse(HttpStatusCode.BadRequest, "Multiple payload not allowed to request cancellation for targeted Workitem");

            // After the two checks above exactly one dataset remains. Unlike create, its own UID
            // is not checked, and the URL UID is what identifies the target.
            var ds = inputDataSets.FirstOrDefault();

            WorklistEventArgs requestArgs = new WorklistEventArgs(global::WelroVo.Enums.WorkItemOperation.RequestCancellation, ds, Request, workItemUID);

            if (webserver.useAsync) await webserver.InvokeWorklistReceivedAsync(requestArgs);
            else webserver.RaiseWorklistReceived(requestArgs);

            HttpResponseMessage returnMessage = CreateMultipartResponse(new DicomDataSetCollection { requestArgs.ResponseDataSet }, x => ContentTypeList.FromKnownTypes(), null, SelectContentType, null, requestArgs.Status, true);
            AddWarnings(returnMessage, requestArgs.Warnings);

            return returnMessage;
        }

        /// <summary>
        /// Answers CORS preflight requests for any origin and lets the browser cache the answer for
        /// 86400 seconds, which is one day. The allowed methods are fixed to GET, POST and DELETE,
        /// and the allowed request headers are a fixed list.
        /// </summary>
        [HttpOptions]
        public HttpResponseMessage Options()
        {
            var resp = new HttpResponseMessage(HttpStatusCode.OK);
            resp.Headers.Add("Access-Control-Allow-Origin", "*");
            resp.Headers.Add("Access-Control-Max-Age", "86400");
            resp.Headers.Add("Access-Control-Allow-Methods", "GET, POST, DELETE");
            resp.Headers.Add("Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers");
            return resp;
        }
    }
}
