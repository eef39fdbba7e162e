/*
 * Collects the per-instance outcome of a STOW store request and turns it into the response data
 * set and HTTP status. The handler calls SetSuccess or SetFailed for each received data set.
 * GetStatusCode should then be called afterwards: it attaches the two sequences to ResponseDataset
 * and compares their counts with DataSets.Count.
 */
using System;
using System.Net;
using System.Net.Http;
using WelroVo.Enums;

namespace WelroVo.DicomWeb
{
	public class StowEventArgs
	{
		private readonly DicomDataSetCollection    dataSets;
		private readonly DicomDataSet              responseDataset     = new DicomDataSet();
		private readonly DicomDataSetCollection    okSopSequence       = new DicomDataSetCollection();
		private readonly DicomDataSetCollection    failedSopSequence   = new DicomDataSetCollection();
		private string                             wadoBaseUrl;
		private HttpRequestMessage                 request;

		internal StowEventArgs (DicomDataSetCollection DataSets, DicomWebServer Server, HttpRequestMessage Request)
		{
			this.dataSets  = DataSets;
			WadoBaselUrl   = Server.WadoUrlForStow;
			this.Request   = Request;
		}

		public DicomDataSetCollection DataSets
		{
			get {return this.dataSets;}
		}

		internal string WadoBaselUrl
		{
			get {return this.wadoBaseUrl;}
			set {this.wadoBaseUrl = value;}
		}

		internal DicomDataSet ResponseDataset
		{
			get {return this.responseDataset;}
		}

		internal DicomDataSetCollection OK_SOP_Sequence
		{
			get {return this.okSopSequence;}
		}

		internal DicomDataSetCollection Failed_SOP_Sequence
		{
			get {return this.failedSopSequence;}
		}

		public HttpRequestMessage Request
		{
			get {return this.request;}
			private set {this.request = value;}
		}

		/// <summary>
		/// Adds a failed-SOP item holding the instance's class UID, instance UID and the given
		/// integer failure reason.
		/// </summary>
		public void SetFailed (DicomDataSet DataSet, int Reason)
		{
			DicomDataSet  item = new DicomDataSet();
			item.Add(Keyword.ReferencedSOPClassUID, DataSet.SOPClass);
			item.Add(Keyword.ReferencedSOPInstanceUID, DataSet.InstanceUID);
			item.Add(Keyword.FailureReason, Reason);
			Failed_SOP_Sequence.Add(item);
		}

		public void SetSuccess (DicomDataSet DataSet)
		{
			DicomDataSet item = new DicomDataSet();
			item.Add(Keyword.ReferencedSOPClassUID, DataSet.SOPClass);
			item.Add(Keyword.ReferencedSOPInstanceUID, DataSet.InstanceUID);
			// For a base B the result is
			// B/wado/studies/{study}/series/{series}/instances/{instance}, built from the data
			// set's own UIDs.
			item.Add(Keyword.RetrieveURL, WadoBaselUrl+"/wado/studies/"+DataSet.StudyUID+"/series/"+DataSet.SeriesUID+"/instances/"+DataSet.InstanceUID);
			OK_SOP_Sequence.Add(item);
		}

		/// <summary>
		/// Empty sequences are left out of the response rather than added empty.
		/// </summary>
		internal HttpStatusCode GetStatusCode ()
		{
			if (OK_SOP_Sequence.Count > 0) {
				ResponseDataset.Add(Keyword.ReferencedSOPSequence, OK_SOP_Sequence);
			}
			if (Failed_SOP_Sequence.Count > 0) {
				ResponseDataset.Add(Keyword.FailedSOPSequence, Failed_SOP_Sequence);
			}
			// Example: with 3 data sets, all 3 failed gives 409, all 3 succeeded gives 200, and 2
			// succeeded plus 1 failed gives 202. An empty DataSets makes 0 == 0, so it returns
			// Conflict.
			if (Failed_SOP_Sequence.Count == DataSets.Count) {
				return HttpStatusCode.Conflict;
			}
			if (OK_SOP_Sequence.Count == DataSets.Count) {
				return HttpStatusCode.OK;
			}
			return HttpStatusCode.Accepted;
		}
	}
}
