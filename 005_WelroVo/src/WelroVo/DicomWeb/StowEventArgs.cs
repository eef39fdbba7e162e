/*
 * Collects per-instance results for a batch of received DICOM data sets and turns them into a
 * response data set and an HTTP status. A handler calls SetSuccess or SetFailed for each incoming
 * data set, and each call appends a small reference record to Successes or Failures. GetHttpCode
 * then attaches the non-empty lists as sequences to DataSet and picks the status by comparing
 * their counts with the number of data sets received.
 */
using System.Net;
using WelroVo.Enums;

namespace WelroVo.DicomWeb
{
    using System;

    public class StowEventArgs
    {
        DicomDataSetCollection dataSets;
        string path;
        DicomDataSet dataSet = new DicomDataSet();
        DicomDataSetCollection successes = new DicomDataSetCollection();
        DicomDataSetCollection failures = new DicomDataSetCollection();

        /// <summary>
        /// The server's Path is kept as the base for the retrieve URLs built in SetSuccess.
        /// </summary>
        internal StowEventArgs(DicomDataSetCollection pDataSets, DicomWebServer Response)
        {
            this.DataSets = pDataSets;
            this.Path = Response.Path;
        }

        public DicomDataSetCollection DataSets
        {
            get { return this.dataSets; }
            private set { this.dataSets = value; }
        }

        internal string Path
        {
            get { return this.path; }
            set { this.path = value; }
        }

        internal DicomDataSet DataSet
        {
            get { return this.dataSet; }
            private set { this.dataSet = value; }
        }

        internal DicomDataSetCollection Successes
        {
            get { return this.successes; }
            private set { this.successes = value; }
        }

        internal DicomDataSetCollection Failures
        {
            get { return this.failures; }
            private set { this.failures = value; }
        }

        /// <summary>
        /// The record holds only the class and instance references plus Reason, which is stored
        /// unchanged.
        /// </summary>
        public void SetFailed(DicomDataSet DataSet, int Reason)
        {
            DicomDataSet setFailed = new DicomDataSet();
            setFailed.Add(Keyword.ReferencedSOPClassUID, DataSet.SOPClass);
            setFailed.Add(Keyword.ReferencedSOPInstanceUID, DataSet.InstanceUID);
            setFailed.Add(Keyword.FailureReason, Reason);
            this.Failures.Add(setFailed);
        }

        public void SetSuccess(DicomDataSet DataSet)
        {
            DicomDataSet setSuccess = new DicomDataSet();
            setSuccess.Add(Keyword.ReferencedSOPClassUID, DataSet.SOPClass);
            setSuccess.Add(Keyword.ReferencedSOPInstanceUID, DataSet.InstanceUID);
            // For example, if Path is "/dicom", the study is 1, the series is 2 and the instance
            // is 3, the URL is "/dicom/wado/studies/1/series/2/instances/3".
            setSuccess.Add(Keyword.RetrieveURL, $"{this.Path}/wado/studies/{DataSet.StudyUID}/series/{DataSet.SeriesUID}/instances/{DataSet.InstanceUID}");
            this.Successes.Add(setSuccess);
        }

        /// <summary>
        /// Call this after every result has been recorded, because it attaches the lists as they
        /// stand at the time of the call.
        /// </summary>
        internal HttpStatusCode GetHttpCode()
        {
            if (this.Successes.Count > 0)
            {
                this.DataSet.Add(Keyword.ReferencedSOPSequence, this.Successes);
            }

            if (this.Failures.Count > 0)
            {
                this.DataSet.Add(Keyword.FailedSOPSequence, this.Failures);
            }

            // Failures are checked before successes, so an empty DataSets with no recorded results
            // returns Conflict. With 3 data sets, 2 successes and 1 failure, neither test matches
            // and the result is Accepted.
            if (this.Failures.Count == this.DataSets.Count)
            {
                return HttpStatusCode.Conflict;
            }

            if (this.Successes.Count == this.DataSets.Count)
            {
                return HttpStatusCode.OK;
            }

            return HttpStatusCode.Accepted;
        }
    }
}
