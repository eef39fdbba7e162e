/*
 * Turns an HTTP response body into DICOM datasets plus bulk-data parts. The constructor sends the
 * body through ForEachPart, which yields each part of a multipart body or the body itself, and
 * hands each part to ProcessOld. ProcessOld reads the part by its media type, adding datasets to
 * results or keeping the raw part in BulkData under its Content-Location. ResolveInternalUris is
 * meant to run after construction, so each dataset can fetch its bulk data back from BulkData
 * through GetUri.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.IO;
using WelroVo.Enums;

namespace WelroVo.DicomWeb
{
    public class RestfulResponse
    {

        public static bool XMLResponseMultiPart = true;

        /// <summary>
        /// Keyed by each part's Content-Location URI; a second part with the same location makes
        /// Add throw.
        /// </summary>
        public Dictionary<Uri, HttpContent> BulkData = new Dictionary<Uri, HttpContent>();
        public DicomDataSetCollection results = new DicomDataSetCollection();

        public RestfulResponse(HttpContent content)
        {

            ForEachPart(content, c =>
            {

                ProcessOld(c);
            });


        }




        /// <summary>
        /// Reads every part fully into memory, blocking on each read, and keys the bytes by that
        /// part's own header object, so parts with identical header values still get separate
        /// entries.
        /// </summary>
        static internal Dictionary<HttpContentHeaders, byte[]> CollectHeaderBytes(HttpContent content)
        {

            Dictionary<HttpContentHeaders, byte[]> headers = new Dictionary<HttpContentHeaders, byte[]>();

            ForEachPart(content, c =>
            {
                byte[] bytes = c.ReadAsByteArrayAsync().Result;
                headers.Add(c.Headers, bytes);

            });

            return headers;

        }

        static internal void ForEachPart(HttpContent httpContent, Action<HttpContent> action)
        {
            if (httpContent.IsMimeMultipartContent())
            {
                MultipartMemoryStreamProvider streamProvider = null;

                // The multipart read blocks on .Result inside a long-running task, so the blocking
                // happens on another thread rather than the caller's; a failed read surfaces from
                // Wait as an AggregateException.
                Task.Factory.StartNew(() => {
                    return streamProvider = httpContent.ReadAsMultipartAsync().Result;
                    }, 
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Wait();

                // Wait has returned by this point, so streamProvider is already assigned.
                foreach (HttpContent cx in streamProvider.Contents)
                {
                    action(cx);
                }
            }
            else
            {
                action(httpContent);
            }


        }

        internal RestfulResponse() { }

        private void ProcessContent(HttpContent content)
        {
          
            switch (content.Headers.ContentType.MediaType)
            {

                case "application/dicom":
                    DicomDataSet d1 = new DicomDataSet(content.ReadAsStreamAsync().Result);
                    results.Add(d1);
                    break;

                case "application/dicom+xml":
                   
                    DicomDataSet xx = new DicomDataSet();
                    xx.ValidationTypes = ValidationTypes.None;
                    xx.ReadXml(content.ReadAsStreamAsync().Result);

                    results.Add(xx);
                    break;

                case "application/octet-stream":
                    BulkData.Add(content.Headers.ContentLocation, content);
                    break;

                case "application/json":
                    results.ReadJson(content.ReadAsStreamAsync().Result);
                    break;

                case "image/png":
                case "image/jpeg":

                    System.Drawing.Image image = System.Drawing.Image.FromStream(content.ReadAsStreamAsync().Result);
                    System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(image);

                    DicomImage img = new DicomImage(bitmap);
                    results.Add(img);
                    break;


                default:
                    throw new Exception("unknown type");
            }

        }

        private void ProcessOld(HttpContent content)
        {Stream stream;

            int firstByte;
            // Later cases use contentType.TransferSyntax, so the header is wrapped rather than
            // read through MediaType.
            ContentType contentType = new ContentType(content.Headers.ContentType);

            string type = contentType.Type;

            switch (type)
            {

                case "application/dicom":
                    // The whole part stream is parsed as one binary dataset.
                    DicomDataSet d1 = new DicomDataSet(content.ReadAsStreamAsync().Result);
                    results.Add(d1);
                    return;

                case "application/dicom+xml":
                    DicomDataSet xx = new DicomDataSet();
                    xx.ValidationTypes = ValidationTypes.None;
                    xx.ReadXml(content.ReadAsStreamAsync().Result, contentType.TransferSyntax);
                    results.Add(xx);
                    return;

                case "application/dicom+json":
                    using (stream = content.ReadAsStreamAsync().Result)
                    {
                        // The JSON is copied into a seekable buffer so its first character can be
                        // inspected and the buffer rewound before parsing.
                        MemoryStream temp = new MemoryStream();

                        stream.CopyTo(temp);

                        temp.Position = 0;

                        // Skips leading whitespace; a body that is empty or only whitespace
                        // reaches -1 and throws. For " [{…}]" the loop stops at '['.
                        while (true)
                        {
                            firstByte = temp.ReadByte();
                            if (firstByte == -1) throw new DicomException(999, "DICOM Json appears to be empty");

                            if (Char.IsWhiteSpace((Char)firstByte)) continue;

                            // Rewinds so the reader sees the body from its start, whitespace
                            // included.
                            temp.Position = 0;
                            break;
                        }
                        // 0x5b is '[', a top-level array, which is read as a whole collection of
                        // datasets; anything else is read as a single dataset object.
                        if (firstByte == 0x5b)
                        {
                            results.ReadJson(temp, contentType.TransferSyntax);
                            return;
                        }

                        DicomDataSet data = new DicomDataSet();
                        data.ReadJson(temp);
                        results.Add(data);
                        return;
                    }



                default:
                    break;
            }

            // Parts of any other type are kept only when they carry a Content-Location; otherwise
            // they are dropped without error.
            if (content.Headers.ContentLocation != null)
            {
                BulkData.Add(content.Headers.ContentLocation, content);
                return;
            }

        }


        /// <summary>
        /// RequireAllData is passed unchanged to every dataset's merge.
        /// </summary>
        public void ResolveInternalUris(bool RequireAllData)
        {
            foreach (DicomDataSet ds in results)
            {
                ds.MergeBulkData(this.GetUri, RequireAllData);
            }

        }

        /// <summary>
        /// Lookup callback for MergeBulkData; acceptType is ignored, and a URI not in BulkData
        /// gives null.
        /// </summary>
        private HttpContent GetUri(Uri uri, string acceptType)
        {
            if (BulkData.ContainsKey(uri))
                return BulkData[uri];
            return null;
        }
    }
}
