/*
 * Carries one WADO retrieve request. The internal constructor records the study, series and
 * instance UIDs, the metadata-only flag, the transfer syntax, an optional frame list and a level
 * derived from the content type. MakeQuery turns these into a DicomQuery, and ReturnData stores
 * the retrieved datasets and a frames-reduced flag in internal fields that code in the same
 * assembly can read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using WelroVo.DicomWeb.Enums;
using WelroVo.Enums;

namespace WelroVo.DicomWeb
{
    public class WadoEventArgs
    {
        private string _studyUID;
        private string _seriesUID;
        private string _instanceUID;
        private int[] _frames;
        private bool _metaDataOnly;
        private QueryLevel _level;
        internal IEnumerable<DicomDataSet> _results;
        internal bool _isFramesReduced;
        private string _transferSyntax;

        public string StudyUID
        {
            get { return this._studyUID; }
            private set { this._studyUID = value; }
        }

        public string SeriesUID
        {
            get { return this._seriesUID; }
            private set { this._seriesUID = value; }
        }

        public string InstanceUID
        {
            get { return this._instanceUID; }
            private set { this._instanceUID = value; }
        }

        public int[] Frames
        {
            get { return this._frames; }
            private set { this._frames = value; }
        }

        public bool MetaDataOnly
        {
            get { return this._metaDataOnly; }
            private set { this._metaDataOnly = value; }
        }

        public QueryLevel Level
        {
            get { return this._level; }
            private set { this._level = value; }
        }

        /// <summary>
        /// Starts from a study-root query at the request's own level. It switches to the
        /// composite-instance root only when UseInstanceRoot is true and the level is IMAGE or
        /// FRAME.
        /// </summary>
        public DicomQuery MakeQuery(bool UseInstanceRoot)
        {
            var query = new DicomQuery()
            {
                Root = QueryRoot.Study,
                Level = this.Level,
                StudyUID = this.StudyUID,
                SeriesUID = this.SeriesUID,
                InstanceUID = this.InstanceUID
            };
                    if (UseInstanceRoot && (this.Level == QueryLevel.IMAGE || this.Level == QueryLevel.FRAME))
                    {
                        query.Root = QueryRoot.CompositeInstance;
                        // On the instance root, a frame list forces FRAME level and becomes
                        // SimpleFrameList; without frames, MetaDataOnly becomes NoBulkData. On the
                        // study root, neither frames nor MetaDataOnly is copied into the query.
                        if (this.Frames != null)
                        {
                            query.Level = QueryLevel.FRAME;
                            query.SimpleFrameList = this.Frames;
                        }
                        else
                        {
                            query.NoBulkData = MetaDataOnly;
                        }
                    }
                    return query;
        }

        /// <summary>
        /// Overwrites any results stored earlier, keeping the frames-reduced flag alongside them.
        /// </summary>
        public void ReturnData(IEnumerable<DicomDataSet> Results, bool FramesReduced)
        {
            this._results = Results;
            this._isFramesReduced = FramesReduced;
        }

        public string TransferSyntax
        {
            get { return this._transferSyntax;}
            private set { _transferSyntax = value; }
        }

         internal WadoEventArgs(string contentType, string transferSyntax, bool metaDataOnly, string studyUID, string seriesUID = null, string instanceUID = null, string frames = null)
        {
            this.StudyUID = studyUID;
            this.SeriesUID = seriesUID;
            this.InstanceUID = instanceUID;
            this.MetaDataOnly = metaDataOnly;
            this.TransferSyntax = transferSyntax;
            // A comma-separated list such as "1,3,5" becomes [1,3,5], and int.Parse throws
            // FormatException on an empty item such as "1,,3" or on non-numeric text. A null or
            // empty string leaves Frames null, which MakeQuery reads as no frame request.
            if (!string.IsNullOrEmpty(frames)) { this.Frames = frames.Split(new char[] { ',' }).Select(int.Parse).ToArray(); }
            // Level comes from the content type through Common.ParseContentType, not from which
            // UIDs were supplied.
            this.Level = Common.ParseContentType(contentType); ;
        }
    }
}
