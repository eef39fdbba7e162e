/*
 * Carries one parsed WADO retrieve request (UIDs, frame numbers, query level, transfer syntax,
 * query string and viewport) to the code handling it, and holds that handler's answer. The handler
 * may call MakeQuery to turn the request into a DicomQuery. It then answers through one of the
 * ReturnData overloads or through ReturnError. Each of these only records its result in the
 * internal Results/FramesReduced, FilePaths or ErrorResponse members, where the creator of the
 * object reads it back.
 */
using WelroVo.DicomWeb.Internal;
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;

namespace WelroVo.DicomWeb
{
    public class WadoEventArgs
    {
        internal bool FramesReduced = false;
        internal IEnumerable<string> FilePaths { get; private set; }
        internal IEnumerable<DicomDataSet> Results = null;
        internal HttpResponseMessage ErrorResponse = null;
        public WADOOption WadoOperation { get; internal set; }
        public string StudyUID { get { return _studyUID; } }
        public string SeriesUID { get { return _seriesUID; } }
        public string InstanceUID { get { return _instanceUID; } }
        public int[] Frames { get { return _frames; } }
        public bool MetaDataOnly { get { return _metadataOnly; } }
        public QueryLevel Level { get { return _level; } }
        public string TransferSyntax { get; set; }
        public HttpRequestMessage Request { get; private set; }
        public List<ContentType> RequestedContentTypes { get; set; }
        public List<KeyValuePair<string, string>> QueryStrings { get { return _queryStrings; } }
        public ViewportParameters Viewport { get; set; }


        private readonly string _studyUID;
        private readonly string _seriesUID;
        private readonly string _instanceUID;
        private readonly int[] _frames  ;
        private readonly bool _metadataOnly;
        private readonly QueryLevel _level;
        private readonly List<KeyValuePair<string, string>> _queryStrings;

        internal WadoEventArgs(HttpRequestMessage Req, string Level, string TransferSyntax, bool MetadataOnly,
            string StudyUID, string SeriesUID = null, string InstanceUID = null, string FrameList = null, List<KeyValuePair<string, string>> QueryStrings = null)
        {
            Request = Req;
            _studyUID = StudyUID;
            _seriesUID = SeriesUID;
            _instanceUID = InstanceUID;
            _metadataOnly = MetadataOnly;
            if (!string.IsNullOrEmpty(FrameList))
                _frames = FrameList.Split(',').Select(int.Parse).ToArray();
            this.TransferSyntax = TransferSyntax;
            _level = ContentTypeProvider.Convert(Level);
            this._queryStrings = QueryStrings;
            // Viewport is null when there are no query strings. If strings exist but none has the
            // key "viewport" (matched case-insensitively), FirstOrDefault yields a default pair,
            // so FromQueryString receives null.
            Viewport = QueryStrings != null && QueryStrings.Count > 0 ? ViewportParameters.FromQueryString(QueryStrings.Where(kvp => kvp.Key.Equals("viewport", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Value) : null;
        }

        /// <summary>
        /// Formulates a query request from the web request
        /// </summary>
        /// <param name="UseInstanceRoot">Some Servers use series level
        /// query for retrieving from a specific frame as opposed to Composite Level root in the standard</param>
        public DicomQuery MakeQuery(bool UseInstanceRoot)
        {
            DicomQuery X = new DicomQuery()
            {
                Root = QueryRoot.Study,
                Level = Level,
                StudyUID = StudyUID,
                SeriesUID = SeriesUID,
                InstanceUID = InstanceUID,
            };

            // Only IMAGE and FRAME requests switch to the composite-instance root, and only when
            // the caller asks for it. Every other case keeps the study root with the request's own
            // level, and no frame list or NoBulkData flag is set.
            if (UseInstanceRoot && (Level == QueryLevel.IMAGE || Level == QueryLevel.FRAME))
            {
                X.Root = QueryRoot.CompositeInstance;

                // When frame numbers were requested, the query is forced to FRAME level and
                // carries them. Otherwise a metadata-only request asks the server to leave out
                // bulk data.
                if (Frames != null)
                {
                    X.Level = QueryLevel.FRAME;
                    X.SimpleFrameList = Frames;
                }
                else
                    X.NoBulkData = MetaDataOnly;
            }

            return X;
        }

        /// <summary>
        /// Return dicom data to the requestor
        /// </summary>
        public void ReturnData(IEnumerable<DicomDataSet> Results, bool FramesReduced)
        {
            // FilePaths is not touched here, so a path list set earlier stays in place alongside
            // these results.
            this.Results = Results;
            this.FramesReduced = FramesReduced;
        }

        /// <summary>
        /// Return Path to Files on disk
        /// </summary>
        public void ReturnData(IEnumerable<string> filePaths)
        {
            // Disk paths are accepted only for native DICOM retrieval. Results and FramesReduced
            // are then cleared so that an earlier dataset answer cannot be used together with the
            // files.
            if (WadoOperation != WADOOption.NativeDICOM)
                throw new DicomException(999, "Method is only allowed for handling RetrieveNativeDICOM web request");

            FilePaths = filePaths;
            Results = null;
            FramesReduced = false;
        }

        /// <summary>
        /// Return Error Code
        /// </summary>
        public void ReturnError(HttpStatusCode Code, string ErrorMessage)
        {
            // Builds a plain-text UTF-8 error reply with open CORS headers: any origin, GET only,
            // and a preflight cache of 86400 seconds (one day). The reply is only stored here, not
            // sent.
            HttpResponseMessage res = new HttpResponseMessage(Code);
            res.Headers.Add("Access-Control-Allow-Origin", "*");
            res.Headers.Add("Access-Control-Max-Age", "86400");
            res.Headers.Add("Access-Control-Allow-Methods", "GET");
            res.Headers.Add("Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers");            
            res.Content = new StringContent(ErrorMessage, System.Text.Encoding.UTF8, "text/plain");
            ErrorResponse = res;        
        }
    }
}
