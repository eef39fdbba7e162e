/*
 * Base for the DICOMweb clients. It holds the destination URL, the bulk-data handler and a weight
 * for each response format. SetupClient builds the Accept header a subclass sends with each
 * request, and every response is checked as it is assigned to Result, throwing a DicomException
 * with code 999 on any non-success status.
 */
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;

namespace WelroVo.DicomWeb
{
    public abstract class DicomWebClient
    {
        internal string Destination;
        internal DicomWebClient(string destination)
        {
            Destination = destination;
        }
        BulkDataHandler bulkData = new BulkDataHandler("cid:", 2000);
        internal BulkDataHandler BulkData { get { return bulkData; } set { bulkData = value; } }

        float jsonWeight = 1f;
        public float JsonResponseWeight { get { return jsonWeight; } set { jsonWeight = value; } }

        float xmlWeight = 1f;
        public float XmlResponseWeight { get { return xmlWeight; } set { xmlWeight = value; } }

        internal void EvaluateResult(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode) return;

            throw new DicomException(999, $"Web call failed.\r\nCode is: {response.StatusCode}\r\nError message is: {response.ReasonPhrase}");
        }

        private HttpResponseMessage result;
        /// <summary>
        /// A failed response throws before the field is updated, so Result keeps the previous
        /// response in that case.
        /// </summary>
        public HttpResponseMessage Result { get => result; internal set { EvaluateResult(value); result = value; } }

        internal void SetupClient(HttpClient client, bool DICOMResponseOnly = false, List<string> ResponseTypes = null)
        {
            var types = new HttpAcceptTypes();

            // A list holding one null entry makes the loop run once, adding JSON and XML types
            // with no response-type parameter.
            if (ResponseTypes == null || ResponseTypes.Count == 0) ResponseTypes = new List<string> { null };

            foreach (var responseType in ResponseTypes)
            {
                // A weight of zero or less leaves that format out of the Accept header.
                if (JsonResponseWeight > 0)
                    types.Add(new HttpAcceptType(DicomMediaTypes.Json, responseType, JsonResponseWeight, false));

                if (XmlResponseWeight > 0)
                    types.Add(new HttpAcceptType(DicomMediaTypes.Xml, responseType, XmlResponseWeight, DICOMResponseOnly));
            }

            // Existing Accept entries are cleared only when something replaces them, so with both
            // weights at or below zero the client's headers stay as they were.
            if (types.Any())
            {
                client.DefaultRequestHeaders.Accept.Clear();
                types.AddTo(client);
            }
        }
    }
}
