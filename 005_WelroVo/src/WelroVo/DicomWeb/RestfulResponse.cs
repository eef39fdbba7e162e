/*
 * Parses DICOMweb HTTP responses into datasets and bulk data. A multipart body is split into its
 * parts, and each part is handled by media type. DICOM, XML, JSON and image parts become entries
 * in results, while octet-stream parts are kept by Content-Location. ResolveInternalUris later
 * merges those stored bulk parts into the datasets, so it should run after every AddContent call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Generic;

namespace WelroVo.DicomWeb
{
    public class RestfulResponse
    {
        /// <summary>
        /// Collects every dataset or image parsed from any added content.
        /// </summary>
        public DicomDataSetCollection results = new DicomDataSetCollection();
        /// <summary>
        /// Unread bulk parts keyed by their Content-Location, looked up during ResolveInternalUris.
        /// </summary>
        public Dictionary<Uri, HttpContent> BulkData = new Dictionary<Uri,HttpContent>();

        public RestfulResponse(HttpContent content)
        {
            AddContent(content);
        }

        public void AddContent(HttpContent content)
        {
            if (content.IsMimeMultipartContent())
            {
                MultipartMemoryStreamProvider multipartMemoryStreamProvider = null;
                // The multipart read runs on a long-running task and the caller blocks until all
                // parts are buffered in memory.
                Task.Factory.StartNew(() => multipartMemoryStreamProvider = content.ReadAsMultipartAsync().Result, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Wait();

                using (var enumerator = multipartMemoryStreamProvider.Contents.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        var current = enumerator.Current;
                        ProcessContent(current);
                    }
                }
            }
            else
                ProcessContent(content);
        }

        void ProcessContent(HttpContent content)
        {
            // A part without a Content-Type header throws here.
            switch (content.Headers.ContentType.MediaType)
            {
                case "application/dicom":
                    results.Add(new DicomDataSet(content.ReadAsStreamAsync().Result));
                    break;

                case "application/dicom+xml":
                    var tempResult = new DicomDataSet();
                    tempResult.ValidationTypes = Enums.ValidationTypes.None;
                    tempResult.ReadXml(content.ReadAsStreamAsync().Result);
                    results.Add(tempResult);

                    break;
                
                case "application/octet-stream":

                    // A repeated Content-Location makes Dictionary.Add throw, and a missing one
                    // throws on the null key.
                    BulkData.Add(content.Headers.ContentLocation, content);
                    break;

                case "application/json":
                    // JSON is read straight into results, which can add several datasets at once.
                    results.ReadJson(content.ReadAsStreamAsync().Result);
                    break;

                case "image/png":
                case "image/jpeg":
                    var img2 = new DicomImage(new System.Drawing.Bitmap(System.Drawing.Image.FromStream(content.ReadAsStreamAsync().Result)));
                    results.Add(img2);

                    break;

                default:
                    // Any other media type aborts processing of the remaining parts.
                    throw new Exception("unknown type");
            }
        }

        public void ResolveInternalUris(bool RequireAllData)
        {
            foreach (var o in results)
                o.MergeBulkData((Uri uri) =>
                {
                    // When RequireAllData is false, a URI with no stored part resolves to null
                    // instead of throwing.
                    if (!BulkData.ContainsKey(uri)){ 
                        if (RequireAllData)
                            throw new Exception("Missing Bulk Data: " + uri);
                        else
                            return null;
                    }

                    // The stored part is read fully and synchronously into a byte array for the
                    // merge.
                    Task<byte[]> rt = BulkData[uri].ReadAsByteArrayAsync();
                    rt.Wait();
                    return rt.Result;
                }, RequireAllData);
        }
    }
}
