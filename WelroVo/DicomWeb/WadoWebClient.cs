/*
 * Implements a client for retrieving studies, series, instances or frames over HTTP, as native
 * datasets, metadata, rendered content or bulk data merged into existing datasets. Every public
 * retrieval builds a resource path with BuildPath, creates its own HttpClient, sets Accept
 * headers, blocks on the GET and stores the response in the inherited Result before parsing its
 * content. The TransferSyntaxes list is shared state: it drives the weighted Accept list for
 * native retrieval, is passed along for metadata, and filters which bulk data content types are
 * requested.
 */
namespace WelroVo.DicomWeb
{
    using WelroVo;
    using WelroVo.DicomWeb;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;

    public class WadoWebClient : DicomWebClient
    {
        /// <summary>
        /// Starts with a single default entry; list order matters because BuildAcceptList weights
        /// earlier entries higher.
        /// </summary>
        private List<string> atz = new List<string> { "1.2.840.10008.1.2.1" };

        public WadoWebClient(string Destination) : base(Destination)
        {
        }

        public List<string> TransferSyntaxes
        {
            get
            {
                return this.atz;
            }
            // Replaces the list reference itself, so later changes to the assigned list affect
            // subsequent requests.
            set
            {
                this.atz = value;
            }
        }

        /// <summary>
        /// Narrows the request to whatever study, series and instance UIDs the dataset carries;
        /// frames are never requested through this overload.
        /// </summary>
        public IEnumerable<DicomDataSet> RetrieveNative(DicomDataSet RetrieveDataSet)
        {
            string studyUID = RetrieveDataSet.StudyUID;
            string seriesUID = RetrieveDataSet.SeriesUID;
            string insuid = RetrieveDataSet.InstanceUID;
            return this.RetrieveNative(studyUID, seriesUID, insuid);
        }
        
        public IEnumerable<DicomDataSet> RetrieveNative(string StudyUID, string SeriesUID = null, string InstanceUID = null, int[] Frames = null)
        {
            IEnumerable<DicomDataSet> results = null;
            string sPath = this.BuildPath(StudyUID, SeriesUID, InstanceUID, Frames);
            using (HttpClient response = new HttpClient())
            {
                this.BuildAcceptList().AddAcceptHeaders(response);
                // Blocks synchronously on the request; Result keeps the last response after the
                // client is disposed.
                Result = response.GetAsync(sPath).Result;
                results = new RestfulResponse(Result.Content).results;
            }
            return results;
        }

        public DicomDataSetCollection RetrieveMetaData(string StudyUID, string SeriesUID = null, string InstanceUID = null)
        {
            DicomDataSetCollection results = null;
            string sPath = this.BuildPath(StudyUID, SeriesUID, InstanceUID, null);
            using (HttpClient response = new HttpClient())
            {
                // Metadata is requested as a multipart XML response, with the transfer syntax list
                // passed along.
                this.ConfigureAcceptHeaders(response, WelroVo.DicomWeb.RestfulResponse.XMLResponseMultiPart, this.TransferSyntaxes);
                Result = response.GetAsync(sPath + "/metadata").Result;
                results = new RestfulResponse(Result.Content).results;
            }
            return results;
        }

        public Dictionary<System.Net.Http.Headers.HttpContentHeaders, byte[]> RetrieveRendered(string StudyUID, string SeriesUID = null, string InstanceUID = null, IEnumerable<int> Frames = null)
        {
            Dictionary<System.Net.Http.Headers.HttpContentHeaders, byte[]> results = null;
            string sPath = this.BuildPath(StudyUID, SeriesUID, InstanceUID, Frames);
            using (HttpClient response = new HttpClient())
            {
                // Accepts any media type, so the server chooses the rendered format; the results
                // map each part's content headers to its bytes.
                response.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("*/*"));
                Result = response.GetAsync(sPath + "/rendered").Result;
                results = WelroVo.DicomWeb.RestfulResponse.CollectHeaderBytes(Result.Content);
            }
            return results;
        }
        
        public void AppendBulkData(DicomDataSetCollection DataSets)
        {
            string str2;
            IEnumerable<string> source;
            string str;
            IEnumerable<string> source2;
            string str4;
            string str3;
            IEnumerable<string> source3;
            // Exactly one distinct study UID is required; an empty collection gives a count of
            // zero and also throws.
            source3 = Enumerable.Distinct<string>(Enumerable.Select<DicomDataSet, string>(DataSets, d => d.StudyUID));

            if (Enumerable.Count<string>(source3) != 1)
            {
                throw new DicomException(0x3e7, "AppendBulkData is only suitable for instances within a single study");
            }
            str4 = Enumerable.First<string>(source3);
            source = Enumerable.Distinct<string>(Enumerable.Select<DicomDataSet, string>(DataSets, d => d.SeriesUID));
            // The path is narrowed to series or instance level only when all datasets agree; for
            // example, two instances of one series yield a series-level path with no instance
            // segment.
            if (Enumerable.Count<string>(source) == 1)
            {
                str2 = Enumerable.First<string>(source);
            }
            else
            {
                str2 = null;
            }
            source2 = Enumerable.Distinct<string>(Enumerable.Select<DicomDataSet, string>(DataSets, d => d.InstanceUID));
            if (Enumerable.Count<string>(source2) == 1)
            {
                str = Enumerable.First<string>(source2);
            }
            else
            {
                str = null;
            }
            str3 = str;

            string sPath = this.BuildPath(str4, str2, str3, null);
            using (HttpClient response = new HttpClient())
            {
                BulkDataHolder holder = new BulkDataHolder();
                // Only bulk data content types whose transfer syntax is in TransferSyntaxes, or
                // which carry no transfer syntax, are advertised as acceptable.
                new ContentTypeList(Enumerable.Where<ContentType>(ContentTypeProvider.BulkDataTypes(), new Func<ContentType, bool>(this.IsAcceptedTransferSyntax))).AddAcceptHeaders(response);
                Result = response.GetAsync(sPath).Result;
                holder.Response = new RestfulResponse(Result.Content);
                IEnumerator<DicomDataSet> enumerator = DataSets.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        // Each dataset resolves its bulk data references through the holder, which
                        // looks them up in the single parsed response.
                        enumerator.Current.MergeBulkData(holder.FindBulkData, true);
                    }
                }
                finally
                {
                    if (enumerator != null)
                    {
                        enumerator.Dispose();
                    }
                }
            }
        }

        private ContentTypeList BuildAcceptList()
        {
            ContentTypeList list = new ContentTypeList();
            int index = 0;
            while (index < this.TransferSyntaxes.Count)
            {
                // Quality drops by 0.05 per position: with three syntaxes the weights are 1.0,
                // 0.95 and 0.9, so the server is asked to prefer the first.
                list.Add(new ContentType(ContentTypes.NativeDicom.SubType, TransferSyntaxes[index], new float?(1f - index / 20f), true));
                index = index + 1;
            }

            return list;
        }

        private string BuildPath(string studyUid, string seriesUid, string instanceUid, IEnumerable<int> frames)
        {
            // Series, instance and frames segments are each appended independently when present; a
            // blank series UID with an instance UID gives studies/…/instances/… directly.
            string sPath = BaseAddress + "/studies/" + studyUid;
            if (!string.IsNullOrWhiteSpace(seriesUid))
            {
                sPath = sPath + "/series/" + seriesUid;
            }
            if (!string.IsNullOrWhiteSpace(instanceUid))
            {
                sPath = sPath + "/instances/" + instanceUid;
            }
            if (frames != null)
            {
                // Frame numbers are joined with commas, so frames 1 and 3 produce "/frames/1,3".
                sPath = sPath + "/frames/" + string.Join(",", Enumerable.Select<int, string>(frames, d => d.ToString()));
            }
            return sPath;
        }

        private bool IsAcceptedTransferSyntax(ContentType contentType)
        {
            // A content type with a null or empty transfer syntax is accepted even though it is
            // not in the list.
            if (!TransferSyntaxes.Contains(contentType.TransferSyntax))
            {
                return string.IsNullOrEmpty(contentType.TransferSyntax);
            }
            return true;
        }
        
        /// <summary>
        /// Holds the parsed response so its lookup can be handed to MergeBulkData as a delegate.
        /// </summary>
        private sealed class BulkDataHolder
        {
            public RestfulResponse Response;

            public HttpContent FindBulkData(Uri uri, string transferSyntax)
            {
                // A URI absent from the response yields null rather than an exception; the
                // transfer syntax argument is not consulted.
                if (!this.Response.BulkData.ContainsKey(uri))
                {
                    return null;
                }
                return this.Response.BulkData[uri];
            }
        }
    }
}
