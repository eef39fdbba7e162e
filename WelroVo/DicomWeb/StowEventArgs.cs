/*
 * Records the per-instance outcome of a STOW request and turns it into a DICOM response dataset
 * and an HTTP status. A handler receives the datasets and the request, and calls SetSuccess or
 * SetFailed for each instance. BuildResponseStatus then reads the success and failure sequences
 * and the optional user status code to fill ResponseDataset and pick the status.
 */
using System;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using WelroVo.Enums;
using Keyword = WelroVo.Enums.Keyword;
using System.Web.Http;
using System.Linq;

namespace WelroVo.DicomWeb
{
    public class StowEventArgs
    {
        /// <summary>
        /// The received instances. BuildResponseStatus compares the success and failure counts
        /// against this collection's count.
        /// </summary>
        private readonly DicomDataSetCollection _DataSets;
        private string _WadoBaselUrl;
        private readonly DicomDataSet _ResponseDataset = new DicomDataSet();
        private readonly DicomDataSetCollection _OK_SOP_Sequence = new DicomDataSetCollection();
        private readonly DicomDataSetCollection _Failed_SOP_Sequence = new DicomDataSetCollection();
        public DicomDataSetCollection DataSets => _DataSets;
        internal string WadoBaselUrl { get => _WadoBaselUrl; set => _WadoBaselUrl = value; }
        internal DicomDataSet ResponseDataset => _ResponseDataset;
        internal DicomDataSetCollection OK_SOP_Sequence => _OK_SOP_Sequence;
        internal DicomDataSetCollection Failed_SOP_Sequence => _Failed_SOP_Sequence;

        /// <summary>
        /// Stays null until the HttpStatusCode overload of SetFailed runs. Once set,
        /// BuildResponseStatus returns it at once and does not add either sequence to
        /// ResponseDataset.
        /// </summary>
        private HttpStatusCode? _UserFailedStatusCode;
        internal HttpStatusCode? UserFailedStatusCode
        {
            get { return _UserFailedStatusCode; }
            set { _UserFailedStatusCode = value; }
        }
        private HttpRequestMessage _Request;

        public HttpRequestMessage Request
        {
            get { return _Request; }
            private set { _Request = value; }
        }

        public void SetFailed(DicomDataSet DataSet, int Reason)
        {
            DicomDataSet failedDataset = new DicomDataSet()
            {
                { Keyword.ReferencedSOPClassUID, DataSet.SOPClass },
                { Keyword.ReferencedSOPInstanceUID, DataSet.InstanceUID },
                { Keyword.FailureReason, Reason }
            };
            Failed_SOP_Sequence.Add(failedDataset);
        }
        /// <summary>
        /// Adds the same failure entry as the int overload and also records the status code. If it
        /// is called more than once, the last code is the one returned.
        /// </summary>
        public void SetFailed(DicomDataSet DataSet, HttpStatusCode Reason)
        {
            DicomDataSet failedDataset = new DicomDataSet()
            {
                { Keyword.ReferencedSOPClassUID, DataSet.SOPClass },
                { Keyword.ReferencedSOPInstanceUID, DataSet.InstanceUID },
                { Keyword.FailureReason, Reason }
            };
            Failed_SOP_Sequence.Add(failedDataset);
            UserFailedStatusCode = Reason;
        }
        public void SetSuccess(DicomDataSet DataSet)
        {
            DicomDataSet SuccesConent = new DicomDataSet();
            SuccesConent.Add(Keyword.ReferencedSOPClassUID, DataSet.SOPClass);
            SuccesConent.Add(Keyword.ReferencedSOPInstanceUID, DataSet.InstanceUID);
            // With a base URL B, study 1.2, series 1.3 and instance 1.4, this builds
            // B/studies/1.2/series/1.3/instances/1.4.
            SuccesConent.Add(Keyword.RetrieveURL, WadoBaselUrl + "/studies/" + DataSet.StudyUID + "/series/" + DataSet.SeriesUID + "/instances/" +DataSet.InstanceUID);

            OK_SOP_Sequence.Add(SuccesConent);
        }
        /// <summary>
        /// Worked cases: with 3 datasets, 2 successes and 1 failure return Accepted, and 3 failures
        /// return Conflict. With an empty DataSets collection, both counts are zero, so the result
        /// is Conflict.
        /// </summary>
        internal HttpStatusCode BuildResponseStatus()
        {
            // Return User set type failed-status, if any
            if (UserFailedStatusCode != null) 
                return UserFailedStatusCode.Value;

            // Report the successful instances, if any
            if (OK_SOP_Sequence.Count > 0)
                ResponseDataset.Add(Keyword.ReferencedSOPSequence, OK_SOP_Sequence);

            // Report the failed instances, if any
            if (Failed_SOP_Sequence.Count > 0)
                ResponseDataset.Add(Keyword.FailedSOPSequence, Failed_SOP_Sequence);

            // Conflict: every instance failed
            if (Failed_SOP_Sequence.Count == DataSets.Count)
                return HttpStatusCode.Conflict;

            // OK: every instance succeeded
            if (OK_SOP_Sequence.Count == DataSets.Count)
                return HttpStatusCode.OK;

            // Accepted: some instances failed or were not reported
            return HttpStatusCode.Accepted;
        }

        /// <summary>
        /// The base URL for retrieve links is copied from the server once, at construction, so
        /// SetSuccess uses that value unless WadoBaselUrl is reassigned.
        /// </summary>
        internal StowEventArgs(DicomDataSetCollection dicomfiles, DicomWebServer server, HttpRequestMessage request)
        {
            _DataSets = dicomfiles;
            WadoBaselUrl = server.WadoUrlForStow;
            Request = request;                         
        }
    }
}
