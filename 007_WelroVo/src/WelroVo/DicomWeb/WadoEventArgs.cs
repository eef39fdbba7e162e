using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace WelroVo.DicomWeb
{
    /// <summary>
    /// Create WADO implementation by handling this event and passing the results to the ReturnData method of the event argument.
    /// </summary>
    public class WadoEventArgs
    {
        /// <summary>
        /// This is set only through ReturnData and stays null if the handler never calls it.
        /// </summary>
        internal IEnumerable<DicomDataSet> Results;

        /// <summary>
        /// Event argument class for WADO events
        /// </summary>
        /// <param name="request">The HTTP request message</param>
        /// <param name="instanceOrFrames">"instance" or "frame"</param>
        /// <param name="transferSyntax">3.10 uid</param>
        /// <param name="studyUID">requested study</param>
        /// <param name="seriesUID">requested series</param>
        /// <param name="instanceUID">requested instance</param>
        /// <param name="frames">requested frames - ignored if instanceOrFrames is "instance"</param>
        /// <param name="metaDataOnly">whether rendered images/bulk data should be omitted in queries</param>
        internal WadoEventArgs(HttpRequestMessage request, string instanceOrFrames, string transferSyntax,
            bool metaDataOnly, string studyUID, string seriesUID = null, string instanceUID = null, string frames = null
            )
        {
            Request = request;
            StudyUID = studyUID;
            SeriesUID = seriesUID;
            InstanceUID = instanceUID;
            MetaDataOnly = metaDataOnly;
            TransferSyntax = transferSyntax;
            // A null or empty frame list leaves Frames null, and MakeQuery treats that as "no
            // frames requested".
            if (!string.IsNullOrEmpty(frames))
            {
                // Each comma-separated entry is parsed on its own, so "1,3,5" gives {1, 3, 5}. An
                // empty or non-numeric entry, as in "1,,3", makes int.Parse throw a
                // FormatException while the event argument is being built.
                Frames = (from string s in frames.Split(',') select int.Parse(s)).ToArray();
            }

            // The "instance" or "frame" path segment decides the query level.
            Level = instanceOrFrames.ToQueryLevel();
        }

        /// <summary>
        /// GET Metadata("metadata"), GET Rendered ("rendered"), GET Bulkdata ("bulkdata")
        /// </summary>
        public WADOOption WadoOperation { get; internal set; }

        /// <summary>
        /// The UID of the DICOM study being referenced
        /// </summary>
        public string StudyUID { get; }

        /// <summary>
        /// The UID of the DICOM series being referenced
        /// </summary>
        public string SeriesUID { get; }

        /// <summary>
        /// The UID of the DICOM instance being referenced
        /// </summary>
        public string InstanceUID { get; }

        /// <summary>
        /// Requested frames, parsed from a comma delimited list. Null when no frames were requested.
        /// </summary>
        public int[] Frames { get; }

        /// <summary>
        /// Whether the request is for metadata only, bulkdata and rendered frames are then omitted
        /// </summary>
        public bool MetaDataOnly { get; }

        /// <summary>
        /// The level of the request
        /// </summary>
        public Enums.QueryLevel Level { get; }

        /// <summary>
        /// The transfer syntax of the result
        /// </summary>
        public string TransferSyntax { get; set; }
        /// <summary>
        /// The received HttpRequestMessage object
        /// </summary>
        public HttpRequestMessage Request { get; private set; }

        /// <summary>
        /// The content types in the request, which have been validated
        /// </summary>
        public List<ContentType> RequestedContentTypes { get; set; }

        /// <summary>
        /// Make a query to the DICOM store according to the parameters of the request
        /// </summary>
        /// <returns>A DicomQuery object populated from the request</returns>
        public DicomQuery MakeQuery(bool UseInstanceRoot)
        {
            // By default the query uses the study root at the request's own level, with whichever
            // UIDs were supplied. Absent UIDs stay null.
            var query = new DicomQuery
            {
                Root = Enums.QueryRoot.Study,
                Level = Level,
                StudyUID = StudyUID,
                SeriesUID = SeriesUID,
                InstanceUID = InstanceUID
            };
            if (UseInstanceRoot)
            {
                // The composite instance root is used only for IMAGE or FRAME level. Study and
                // series requests keep the study root even when UseInstanceRoot is true.
                if (Level == Enums.QueryLevel.IMAGE || Level == Enums.QueryLevel.FRAME)
                {
                    query.Root = Enums.QueryRoot.CompositeInstance;
                    // Only a non-null frame list switches the query to FRAME level, even when
                    // Level is already FRAME.
                    if (Frames != null)
                    {
                        query.Level = Enums.QueryLevel.FRAME;
                        // The requested frames go to the query as given, so the store can return
                        // only those frames.
                        query.SimpleFrameList = Frames;
                    }
                    else
                    {
                        // The metadata-only flag is applied only on this path. Study-root queries
                        // and frame queries never set NoBulkData.
                        query.NoBulkData = MetaDataOnly;
                    }
                }
            }

            return query;
        }
        /// <summary>
        /// Pass the collection of WelroVo fetched according to the request..
        /// </summary>
        /// <param name="Results">The WelroVo to return</param>
        /// <param name="FramesReduced">Whether the results already contain only the requested frames</param>
        public void ReturnData(IEnumerable<DicomDataSet> Results, bool FramesReduced)
        {
            this.Results = Results;
            // When this is false, the caller still has to cut the results down to the requested
            // frames.
            this.FramesReduced = FramesReduced;
        }
        internal bool FramesReduced;
    }
}
