using WelroVo.DicomWeb.ResourceClasses;
using WelroVo.DicomWeb.Rs;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Threading.Tasks;

namespace WelroVo.DicomWeb.WebClient
{
    public partial class WadoWebClient : DicomWebClient
    {
        List<String> transferSyntaxes = new List<string> { "1.2.840.10008.1.2.1" };

        public WadoWebClient(string Destination) : base(Destination)
        {
            
        }

        /// <summary>
        /// The list of transfer syntaxes to request when retrieving native representations 
        /// Defaults to Explicit VR Little Endian (1.2.840.10008.1.2.1)
        /// </summary>
        public List<String> TransferSyntaxes { get { return transferSyntaxes; } set { transferSyntaxes = value; } }

        /// <summary>
        /// Retrieve a native representation of a designated resource 
        /// </summary>
        /// <param name="RetrieveDataSet">A DicomDataSet containing StudyUID, SeriesUID and InstanceUID attributes</param>
        /// <returns>The ultimate result of the task is an IEnumerable of DicomDataSets</returns>
        public IEnumerable<DicomDataSet> RetrieveNative(
            DicomDataSet RetrieveDataSet
        )
        {
            // The three UIDs are read from the data set. Frames are never passed, so the whole
            // resource is requested.
            return RetrieveNative(
                RetrieveDataSet.StudyUID,
                RetrieveDataSet.SeriesUID,
                RetrieveDataSet.InstanceUID
                );
        }

        /// <summary>
        /// Retrieve a native representation of a designated resource 
        /// </summary>
        /// <param name="RetrieveDataSet">A DicomDataSet containing StudyUID, SeriesUID and InstanceUID attributes</param>
        /// <returns>The ultimate result of the task is an IEnumerable of DicomDataSets</returns>
        public Task<IEnumerable<DicomDataSet>> RetrieveNativeAsync(
            DicomDataSet RetrieveDataSet
        )
        {
            return RetrieveNativeAsync(
                RetrieveDataSet.StudyUID,
                RetrieveDataSet.SeriesUID,
                RetrieveDataSet.InstanceUID
                );
        }

        /// <summary>
        /// Retrieve a native representation of a designated resource 
        /// </summary>
        /// <param name="StudyUID">Study UID of the resource to be retrieved (optional). If provided SeriesUID also required</param>
        /// <param name="SeriesUID">Series UID of the resource to be retrieved (optional)</param>
        /// <param name="InstanceUID">Instance UID of the resource to be retrieved (optional)</param>
        /// <param name="Frames">Integer frame numbers to be retrieved (optional)</param>
        /// <returns>The ultimate result of the task is an IEnumerable of DicomDataSets</returns>
        public IEnumerable<DicomDataSet> RetrieveNative(
            string StudyUID,
            string SeriesUID = null,
            string InstanceUID = null,
            Int32[] Frames = null
        )
        {
            // Blocks the caller until the async retrieval completes. Any failure surfaces wrapped
            // in an AggregateException.
            return RetrieveNativeAsync(StudyUID, SeriesUID, InstanceUID, Frames).Result;
        }

        public DicomDataSetCollection RetrieveMetaData(
            string StudyUID,
            string SeriesUID = null,
            string InstanceUID = null
            )
        {
            return RetrieveMetaDataAsync(
                StudyUID,
                SeriesUID,
                InstanceUID
            ).Result;
        }

        /// <summary>
        /// Retrieve a rendered representation of a set of DICOM retrieded DICOM instances
        /// </summary>
        /// <param name="StudyUID">Studyuid of the object being rendered (optional but must be supplied if SeriesUID supplied)</param>
        /// <param name="SeriesUID">SeriesUid of the object being rendered (optional)</param>
        /// <param name="InstanceUID">InstanceUid of the object being rendered (optional)</param>
        /// <param name="Frames">List of Frames of interest (optional)</param>
        /// <returns>A Dictionary of byte arrays containing the rendered images along with the content type headers</returns>
        public Dictionary<HttpContentHeaders, byte[]> RetrieveRendered(
            string StudyUID,
            string SeriesUID = null,
            string InstanceUID = null,
            IEnumerable<Int32> Frames = null
            )
        {
            return RetrieveRenderedAsync(
                StudyUID,
                SeriesUID,
                InstanceUID,
                Frames
            ).Result;
        }

        /// <summary>
        /// Retrieve a rendered thumbnail view of a set of DICOM retrieded DICOM instances
        /// </summary>
        /// <param name="Viewport">Optional Viewport of the requested thumbnail</param>
        /// <param name="Area">Optional Area of the requested thumbnail</param>
        /// <param name="StudyUID">Studyuid of the object being rendered (optional but must be supplied if SeriesUID supplied)</param>
        /// <param name="SeriesUID">SeriesUid of the object being rendered (optional)</param>
        /// <param name="InstanceUID">InstanceUid of the object being rendered (optional)</param>
        /// <param name="Frames">List of Frames of interest (optional)</param>
        /// <returns>A Dictionary of byte arrays containing the rendered images along with the content type headers</returns>
        public Dictionary<HttpContentHeaders, byte[]> RetrieveThumbnail(
            Size? Viewport,
            Rectangle? Area,
            string StudyUID,
            string SeriesUID = null,
            string InstanceUID = null,
            IEnumerable<Int32> Frames = null
            )
        {
            // Only the synchronous path checks StudyUID. The async method builds the URL with
            // whatever value it receives.
            if (String.IsNullOrEmpty(StudyUID)) throw new ArgumentNullException("StudyUID cannot be null or empty");

            return RetrieveThumbnailAsync(
                Viewport,
                Area,
                StudyUID,
                SeriesUID,
                InstanceUID,
                Frames
            ).Result;
        }

        /// <summary>
        /// Retrieve a rendered thumbnail view of a set of DICOM retrieded DICOM instances
        /// </summary>
        /// <param name="Viewport">Optional Viewport of the requested thumbnail</param>
        /// <param name="Area">Optional Area of the requested thumbnail (only used together with a Viewport)</param>
        /// <param name="StudyUID">Studyuid of the object being rendered (optional but must be supplied if SeriesUID supplied)</param>
        /// <param name="SeriesUID">SeriesUid of the object being rendered (optional)</param>
        /// <param name="InstanceUID">InstanceUid of the object being rendered (optional)</param>
        /// <param name="Frames">List of Frames of interest (optional)</param>
        /// <returns>A Dictionary of byte arrays containing the rendered images along with the content type headers</returns>
        public async Task< Dictionary<HttpContentHeaders, byte[]>> RetrieveThumbnailAsync(
            Size? Viewport,
            Rectangle? Area,
            string StudyUID,
            string SeriesUID = null,
            string InstanceUID = null,
            IEnumerable<Int32> Frames = null
            )
        {
            // The thumbnail suffix goes after any frames segment, so a frames request yields
            // ".../frames/1,2/thumbnail".
            string url = BuildUrl(StudyUID, SeriesUID, InstanceUID, Frames) + "/thumbnail";

            if (Viewport.HasValue)
            {
                var vp = Viewport.GetValueOrDefault();

                // The viewport is sent as "width,height". An Area is only added inside this
                // branch, so it is ignored without a Viewport. For example, 128x128 with area
                // (0,0,64,64) gives "viewport=128,128,0,0,64,64".
                string query = "viewport=" + string.Format("{0},{1}", vp.Width, vp.Height);

                if (Area.HasValue)
                {
                    var ar = Area.GetValueOrDefault();

                    query += string.Format(",{0},{1},{2},{3}", ar.X, ar.Y, ar.Width, ar.Height);
                }

                url += "?" + query;
            }

            HttpClientHandler hndlr = null;

            // The TLS handler and client certificate apply only to https URLs. Plain http uses a
            // default client.
            if (url.StartsWith("https"))
            {
                hndlr = new HttpClientHandler()
                {
                    SslProtocols = SslProtocols.Tls12,
                    ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                };

                if (!string.IsNullOrEmpty(CertFile))
                {
                    hndlr.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    // Revocation checking is turned off only when a client certificate file is
                    // configured.
                    hndlr.CheckCertificateRevocationList = false;
                    hndlr.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }

            using (var client = hndlr != null ? new HttpClient(hndlr) : new HttpClient())
            {
                foreach (var header in ExtraHeaders) client.DefaultRequestHeaders.Add(header.Key, header.Value);

                DicomGlobal.Log(string.Concat("WADO-RetrieveThumbnail URL: ", url));

                // ConfigureAwait(false) avoids resuming on a captured context. This matters
                // because the synchronous wrapper blocks on .Result.
                Result = await client.GetAsync(url).ConfigureAwait(false);

                // Failure is logged and reported as an empty dictionary, not as an exception.
                if (!Result.IsSuccessStatusCode)
                {
                    LogResponse(Result);
                    return new Dictionary<HttpContentHeaders, byte[]>();
                }

                return RestfulResponse.CollectHeaderBytes(Result.Content);
            }
        }

        /// <summary>
        /// This uses a multipart retrieval to retrieve the complete set of bulk data attributes  (those documented by metadata uri=... and inline binary) for a set of Datasets
        /// </summary>
        public void AppendBulkData(DicomDataSetCollection DataSets)
        {
            // All data sets must share one study, because the request URL can only name one. An
            // empty collection also fails this check.
            var Studies = DataSets.Select(x => x.StudyUID).Distinct();

            if (Studies.Count() != 1) throw new DicomException(999, "AppendBulkData is only suitable for instances within a single study");

            string StudyUID = Studies.First();
            var SeriesUIDs = DataSets.Select(x => x.SeriesUID).Distinct();
            // The URL is narrowed to a series or instance only when every data set agrees on it.
            // Otherwise the request covers the whole study, or the whole series, and the response
            // may hold more than is needed.
            string SeriesUID = SeriesUIDs.Count() == 1 ? SeriesUIDs.First() : null;
            var InstanceUIDs = DataSets.Select(x => x.InstanceUID).Distinct();
            string InstanceUID = InstanceUIDs.Count() == 1 ? InstanceUIDs.First() : null;

            string url = BuildUrl(StudyUID, SeriesUID, InstanceUID, null);
            HttpClientHandler hndlr = null;

            if (url.StartsWith("https"))
            {
                hndlr = new HttpClientHandler()
                {
                    SslProtocols = SslProtocols.Tls12,
                    ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                };

                if (!string.IsNullOrEmpty(CertFile))
                {
                    hndlr.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    hndlr.CheckCertificateRevocationList = false;
                    hndlr.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }

            using (HttpClient client = hndlr != null ? new HttpClient(hndlr) : new HttpClient())
            {
                foreach (var header in ExtraHeaders) client.DefaultRequestHeaders.Add(header.Key, header.Value);

                // The registry setting defaults to 1, so octet-stream Accept headers are sent
                // unless the setting is set to zero or below.
                if (DicomGlobal.GetRegWord("AppendBulkDataUsingOctetStream", 1) > 0)
                {
                    // The first known type whose transfer syntax is in the requested list wins. A
                    // type with no transfer syntax also matches, so list order in the provider
                    // decides which is sent.
                    var contentType = ContentTypeProvider.GetKnownTypes().Where(x => TransferSyntaxes.Contains(x.TransferSyntax) || String.IsNullOrEmpty(x.TransferSyntax)).FirstOrDefault();

                    // The "*" wildcard only takes effect when no specific match was found. The
                    // octet-stream type is then labelled "*" so the Accept header asks for any
                    // syntax.
                    if (contentType == null && TransferSyntaxes.Contains("*"))
                    {
                        var transferSyntaxType = (from x in ContentTypeProvider.GetKnownTypes() where x.Type.Equals("application/octet-stream") select x).FirstOrDefault();

                        if (transferSyntaxType != null)
                        {
                            // This sets the property on the instance returned by the provider, so
                            // the "*" label stays on that object after this call.
                            transferSyntaxType.TransferSyntax = "*";
                            contentType = transferSyntaxType;
                        }
                    }

                    new ContentTypeList(contentType).AddAcceptHeaders(client);
                }

                // This blocks on the request. A failed response that the Result setter lets
                // through (ThrowExceptionOnNonSuccessHttpStatusCode = 0) is logged and nothing is
                // merged, as RetrieveThumbnail does.
                Result = client.GetAsync(url).Result;

                if (!Result.IsSuccessStatusCode)
                {
                    LogResponse(Result);
                    return;
                }

                RestfulResponse response = new RestfulResponse(Result.Content);

                foreach(var ds in DataSets)
                {
                    // Every data set reads the same first bulk part, so each is given the transfer
                    // syntax of that one part rather than of its own data.
                    var bulkUrl = response.BulkData.FirstOrDefault();

                    var transferSyntax = bulkUrl.Value == null ? null : (from x in bulkUrl.Value.Headers.ContentType.Parameters where x.Name.Equals("transfer-syntax") select x.Value).FirstOrDefault();

                    // With no transfer-syntax parameter, the first configured syntax is assumed.
                    // When one is present, its surrounding quotes are removed before it is stored.
                    if (String.IsNullOrEmpty(transferSyntax))
                        transferSyntax = TransferSyntaxes.First();
                    else
                        transferSyntax = transferSyntax.Replace("\"", "");

                    ds.transferSyntax = transferSyntax;

                    // Bulk URIs present in the multipart response are served from memory. Any
                    // other URI falls back to a separate fetch through the data set itself.
                    ds.MergeBulkData((uri, ts) => response.BulkData.ContainsKey(uri) ? response.BulkData[uri] : ds.FetchBulkData(uri, ts), true);
                }
            }
        }

        private ContentTypeList NativeContentTypes()
        {
            var list = new ContentTypeList();

            // Quality values fall by 0.05 per position so the server prefers earlier syntaxes:
            // index 0 gets q=1.0, index 1 gets 0.95, index 4 gets 0.8. From the 21st entry on, q
            // reaches zero or goes negative.
            for (int i = 0; i < TransferSyntaxes.Count; i++)
                list.Add(new ContentType(ContentTypes.NativeDicom.SubType, TransferSyntaxes[i], 1f - i / 20f, true));

            return list;
        }

        private string BuildUrl(string StudyUID, string SeriesUID, string InstanceUID, IEnumerable<Int32> Frames)
        {
            // SeriesUID and InstanceUID segments are skipped when null or whitespace. StudyUID is
            // always appended, even when empty.
            string url = BaseAddress + "/studies/" + StudyUID;

            if (!string.IsNullOrWhiteSpace(SeriesUID))
                url = url + "/series/" + SeriesUID;

            if (!string.IsNullOrWhiteSpace(InstanceUID))
                url = url + "/instances/" + InstanceUID;

            // An empty frame list still adds "/frames/" with nothing after it. Only null leaves
            // the segment out.
            if (Frames != null)
                url = url + "/frames/" + string.Join(",", Frames.Select(x => x.ToString()));

            return url;
        }
    }
}
