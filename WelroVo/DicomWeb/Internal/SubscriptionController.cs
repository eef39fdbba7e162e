/*
 * Exposes HTTP endpoints that subscribe, unsubscribe or suspend a subscriber's interest in a
 * workitem or worklist resource. Each public action runs its private async worker on the thread
 * pool and waits for the result. The worker logs the request, looks up the server by index,
 * classifies the resource string and fills a WorklistEventArgs with the operation and subscriber
 * title. The server's worklist handler then runs, awaited or raised directly depending on
 * server.useAsync, and the ResponseDataSet, Status and Warnings it leaves on the event arguments
 * become the multipart reply. An OPTIONS action answers cross-origin preflight checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using WelroVo;
using WelroVo.DicomWeb;
using WelroVo.DicomWeb.Internal;
using WelroVo.Enums;

namespace WelroVo.DicomWeb.Internal
{
    public class SubscriptionController : RestfulController
    {
        [HttpPost]
        public HttpResponseMessage SubscribeWorkItem(int ServerIndex, string resource, string subcriberAETitle)
        {
            // Runs the async worker on a thread-pool thread and blocks on Result, so the action
            // returns a finished response. An exception thrown outside the worker's try block
            // would arrive here wrapped in an AggregateException.
            return Task.Run(() => DoSubscribeWorkItem(ServerIndex, resource, subcriberAETitle)).Result;
        }
        private async Task<HttpResponseMessage> DoSubscribeWorkItem(int ServerIndex, string resource, string subcriberAETitle)
        {

            HttpResponseMessage response = null;
            // Logging and the server lookup sit outside the try block, so failures here are not
            // turned into the 500 text response below.
            DicomHelpers.LogRequest(Request);
            DicomWebServer server = DicomWebServer.GetServerById(ServerIndex);

            try
            {
                List<KeyValuePair<string, string>> queryStrings = Request.GetQueryNameValuePairs().ToList();
                // The key match is exact and case-sensitive. When no pair matches, FirstOrDefault
                // yields a default pair whose Value is null.
                var deletionLock = queryStrings.FirstOrDefault(KeyValuePair => KeyValuePair.Key.Equals("deletionlock"));

                SubscribeTargetResource subscribeTargetResource = SubscribeTargetResource.Workitem;
                string resourceToLower = resource.ToLower();
                // Two fixed resource values select a worklist-level target. Anything else, for
                // example "1.2.3", is treated as the UID of a single workitem. A null resource
                // throws here and ends in the 500 response.
                if (resourceToLower == "1.2.840.10008.5.1.4.34.5")
                    subscribeTargetResource = SubscribeTargetResource.Worklist;
                else if (resourceToLower == "1.2.840.10008.5.1.4.34.5.1")
                    subscribeTargetResource = SubscribeTargetResource.FilteredWorklist;
                else
                    subscribeTargetResource = SubscribeTargetResource.Workitem;

                WorklistEventArgs e = new WorklistEventArgs(WorkItemOperation.Subscribe);
                e.SubscribeTargetResource = subscribeTargetResource;
                // An absent or empty value means no lock. A present value must parse as true or
                // false in any letter case; otherwise Convert.ToBoolean throws and the request
                // gets the 500 response.
                e.DeletionLock = !string.IsNullOrEmpty(deletionLock.Value) && Convert.ToBoolean(deletionLock.Value);
                e.SubscriberAETitle = subcriberAETitle;
                // The full query list is handed on unchanged, with deletionlock included.
                e.QueryStrings = queryStrings;

                switch (subscribeTargetResource)
                {
                    // Only a single workitem carries its UID. For Worklist and FilteredWorklist,
                    // WorkItemUID is left unset.
                    case SubscribeTargetResource.Workitem:
                        e.WorkItemUID = resource;
                        break;
                }


                // The handler must fill ResponseDataSet, Status and Warnings before this step
                // finishes, since the reply is built from them right after.
                if (server.useAsync)
                {
                    await server.InvokeWorklistReceivedAsync(e);
                }
                else
                {
                    server.RaiseWorklistReceived(e);
                }

                DicomDataSetCollection ds = new DicomDataSetCollection();
                ds.Add(e.ResponseDataSet);
                // The collection holds just the handler's one dataset, and e.Status is passed
                // along as the status for the reply.
                response = CreateMultipartResponse(ds, dataSet => ContentTypeList.FromKnownTypes(), null, SelectContentType, null, e.Status, true);
                RestfulController.AddWarnings(response, e.Warnings);
            }
            catch (Exception ex)
            {
                // The exception message is echoed to the client together with the resource and the
                // subscriber AE title.
                response = CreateTextResponse(HttpStatusCode.InternalServerError, "Error processing Subscribe request for " + resource + " from " + subcriberAETitle + " - " + ex.Message);
            }
            return response;
        }


        /// <summary>
        /// Based on (Table CC.2.5.5-1. Subscribe/Unsubscribe Service Parameters)
        /// </summary>
        [HttpDelete]
        [ActionName("UnsubscribeWorkitem")]
        public HttpResponseMessage UnsubscribeWorkitem(int ServerIndex, string resource, string subcriberAETitle)
        {
            return Task.Run(() => DoUnsubscribeWorkitem(ServerIndex, resource, subcriberAETitle)).Result;
        }
        /// <summary>
        /// Unlike subscribe, this passes neither the query strings nor a deletion lock to the
        /// handler.
        /// </summary>
        private async Task<HttpResponseMessage> DoUnsubscribeWorkitem(int ServerIndex, string resource, string subcriberAETitle)
        {
            HttpResponseMessage response = null;
            DicomHelpers.LogRequest(Request);
            DicomWebServer server = DicomWebServer.GetServerById(ServerIndex);
            try
            {

                SubscribeTargetResource subscribeTargetResource = SubscribeTargetResource.Workitem;
                string resourceToLower = resource.ToLower();
                if (resourceToLower == "1.2.840.10008.5.1.4.34.5")
                    subscribeTargetResource = SubscribeTargetResource.Worklist;
                else if (resourceToLower == "1.2.840.10008.5.1.4.34.5.1")
                    subscribeTargetResource = SubscribeTargetResource.FilteredWorklist;
                else
                    subscribeTargetResource = SubscribeTargetResource.Workitem;


                WorklistEventArgs e = new WorklistEventArgs(WorkItemOperation.Unsubscribe);
                e.SubscribeTargetResource = subscribeTargetResource;
                e.SubscriberAETitle = subcriberAETitle;
                // A worklist-level target leaves WorkItemUID unset, the same as subscribe.
                if (subscribeTargetResource == SubscribeTargetResource.Workitem)
                    e.WorkItemUID = resource;
                if (server.useAsync)
                {
                    await server.InvokeWorklistReceivedAsync(e);
                }
                else
                {
                    server.RaiseWorklistReceived(e);
                }

                DicomDataSetCollection ds = new DicomDataSetCollection();
                ds.Add(e.ResponseDataSet);
                // The reply is built the same way as for subscribe: one dataset, with the
                // handler's status and warnings.
                response = CreateMultipartResponse(ds, dataSet => ContentTypeList.FromKnownTypes(), null, SelectContentType, null, e.Status, true);
                RestfulController.AddWarnings(response, e.Warnings);

            }
            catch (Exception ex)
            {
                response = CreateTextResponse(HttpStatusCode.InternalServerError, "Error processing Unsubscribe request for " + resource + " from " + subcriberAETitle + " - " + ex.Message);
            }
            return response;
        }

        [HttpPost]
        public HttpResponseMessage SuspendSubscribeWorkitem(int ServerIndex, string resource, string suspendAETitle)
        {
            // Blocks on the worker the same way as the subscribe action.
            return Task.Run(() => DoSuspendSubscribeWorkitem(ServerIndex, resource, suspendAETitle)).Result;
        }

        private async Task<HttpResponseMessage> DoSuspendSubscribeWorkitem(int ServerIndex, string resource, string suspendAETitle)
        {
            HttpResponseMessage response = null;
            DicomHelpers.LogRequest(Request);
            DicomWebServer server = DicomWebServer.GetServerById(ServerIndex);

            try
            {
                SubscribeTargetResource subscribeTargetResource = SubscribeTargetResource.Workitem;
                string resourceToLower = resource.ToLower();
                // Suspension only applies to the two worklist-level targets. A workitem UID is
                // rejected by throwing, and the catch below reports it as a 500 that contains the
                // invalid value.
                if (resourceToLower == "1.2.840.10008.5.1.4.34.5")
                    subscribeTargetResource = SubscribeTargetResource.Worklist;
                else if (resourceToLower == "1.2.840.10008.5.1.4.34.5.1")
                    subscribeTargetResource = SubscribeTargetResource.FilteredWorklist;
                else
                    throw new Exception("Invalid Target Resource: " + resource);

                // No WorkItemUID, deletion lock or query strings are set for a suspension; the
                // handler sees only the target and the AE title.
                WorklistEventArgs e = new WorklistEventArgs(WorkItemOperation.SuspendGlobalSubscription);
                e.SubscribeTargetResource = subscribeTargetResource;
                e.SubscriberAETitle = suspendAETitle;

                if (server.useAsync)
                {
                    await server.InvokeWorklistReceivedAsync(e);
                }
                else
                {
                    server.RaiseWorklistReceived(e);
                }

                DicomDataSetCollection ds = new DicomDataSetCollection();
                ds.Add(e.ResponseDataSet);
                response = CreateMultipartResponse(ds, dataSet => ContentTypeList.FromKnownTypes(), null, SelectContentType, null, e.Status, true);
                RestfulController.AddWarnings(response, e.Warnings);
            }
            catch (Exception ex)
            {
                // The message says "Suspend" so a client can tell which of the three operations
                // failed.
                response = CreateTextResponse(HttpStatusCode.InternalServerError, "Error processing Suspend request for " + resource + " from " + suspendAETitle + " - " + ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Answers preflight requests from any origin. The allowed methods cover the POST and
        /// DELETE verbs used by the actions above.
        /// </summary>
        [HttpOptions]
        public HttpResponseMessage Options()
        {
            HttpResponseMessage response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            response.Headers.Add("Access-Control-Allow-Origin", "*");
            response.Headers.Add("Access-Control-Max-Age", "86400"); //Cache for 1 day
            response.Headers.Add("Access-Control-Allow-Methods", "POST,DELETE");
            response.Headers.Add("Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers");
            return response;
        }

    }
}
