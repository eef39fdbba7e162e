/*
 * Fetches DICOM studies, series or instances from the WADO paths under Destination, as native
 * data, metadata, rendered images or bulk data. Each public call builds its URL with MakeWadoUrl
 * and opens its own HttpClient. It sets Accept headers, partly from TransferSyntaxes, then blocks
 * on the GET and stores the response in Result. The content then goes to DicomContentRetriever for
 * parsing. AppendBulkData fetches bulk data once for a set of datasets and merges it into each one
 * by URI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;

namespace WelroVo.DicomWeb
{
	public class WadoWebClient : DicomWebClient
	{
		/// <summary>
		/// Order matters: MakeProxyMediaTypes gives earlier entries higher quality values.
		/// </summary>
		private List<string> m_TransferSyntaxes = new List<string>() { "1.2.840.10008.1.2.1" };

		public List<string> TransferSyntaxes
		{
			get { return m_TransferSyntaxes; }
			set { m_TransferSyntaxes = value; }
		}

		public WadoWebClient(string Destination) : base(Destination) { }

		public IEnumerable<DicomDataSet> RetrieveNative(DicomDataSet RetrieveDataSet) 
				=> RetrieveNative(RetrieveDataSet.StudyUID, RetrieveDataSet.SeriesUID, RetrieveDataSet.InstanceUID);

		public IEnumerable<DicomDataSet> RetrieveNative(string StudyUID, string SeriesUID = null, string InstanceUID = null)
		{
			string url = MakeWadoUrl(StudyUID, SeriesUID, InstanceUID);

			using (var proxyclient = new System.Net.Http.HttpClient())
			{
				MakeProxyMediaTypes().AddTo(proxyclient);

				// Blocking on .Result waits for the whole response; a failed request surfaces as
				// an AggregateException here.
				this.Result = proxyclient.GetAsync(url).Result;

				var retriever = new DicomContentRetriever(this.Result.Content);
				return retriever.DataSets;
			}
		}

		public DicomDataSetCollection RetrieveMetaData(string StudyUID, string SeriesUID = null, string InstanceUID = null)
		{
			string url = MakeWadoUrl(StudyUID, SeriesUID, InstanceUID);

			using (var proxyclient = new System.Net.Http.HttpClient())
			{
				AddAcceptHeaders(proxyclient, DicomContentRetriever.MetaDataMediaTypes, TransferSyntaxes);
				
				// The metadata suffix goes after the most specific level in the URL, so it applies
				// to a study, series or instance alike.
				this.Result = proxyclient.GetAsync(url + "/metadata").Result;

				var retriever = new DicomContentRetriever(this.Result.Content);
				return retriever.DataSets;
			}
		}

		public Dictionary<HttpContentHeaders, byte[]> RetrieveRendered(string StudyUID, string SeriesUID = null, string InstanceUID = null, IEnumerable<int> Frames = null)
		{
			string url = MakeWadoUrl(StudyUID, SeriesUID, InstanceUID, Frames);

			using (var proxyclient = new System.Net.Http.HttpClient())
			{
				// Any request other than "multipart/..." will give us rendered images.  We must explicitly declare multipart otherwise.
				proxyclient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
				

				this.Result = proxyclient.GetAsync(url + "/rendered").Result;

				return DicomContentRetriever.ReadBulkData(this.Result.Content);
			}
		}

		public void AppendBulkData(DicomDataSetCollection DataSets)
		{
			// Insure that all DataSets are form the same study
			IEnumerable<string> studyuids = DataSets.Select(ds => ds.StudyUID).Distinct();
			// An empty collection has zero distinct study UIDs and also throws here.
			if (studyuids.Count() != 1)
				throw new DicomException(999, "AppendBulkData is only suitable for instances within a single study");
			string StudyUID = studyuids.First();

			// Careful here -- if there are datasets of several different series/instances, the distinct count will be greater than 1.  
			// This is tricky because we need StudyUID regardless, so separate the two.
			IEnumerable<string> serieses = DataSets.Select(ds => ds.SeriesUID).Distinct();
			// A series or instance UID is used only when every dataset shares it. For example, two
			// instances of one series keep SeriesUID and leave InstanceUID null, so the request
			// covers the whole series.
			string SeriesUID = serieses.Count() == 1 ? serieses.First() : null;

			IEnumerable<string> instances = DataSets.Select(ds => ds.InstanceUID).Distinct();
			string InstanceUID = instances.Count() == 1 ? instances.First() : null;

			string url = MakeWadoUrl(StudyUID, SeriesUID, InstanceUID);

			using (var proxyclient = new System.Net.Http.HttpClient())
			{
				// Only bulk-data media types that have a listed transfer syntax, or none at all,
				// go into the Accept header.
				new DicomWebMediaTypes(DicomWebMediaTypeDefaults.BulkDataMediaTypes().Where(IsAcceptableMediaType)).AddTo(proxyclient);

				this.Result = proxyclient.GetAsync(url).Result;

				var retriever = new DicomContentRetriever(this.Result.Content);

				foreach (var ds in DataSets)
				{
					// A URI missing from the response maps to null instead of throwing a
					// KeyNotFoundException.
					ds.MergeBulkData((uri, name) => retriever.BulkDataContent.ContainsKey(uri) ? retriever.BulkDataContent[uri] : null, true);
				}
			}
		}

		private DicomWebMediaTypes MakeProxyMediaTypes()
		{
			var dts = new DicomWebMediaTypes();

			for (int i = 0; i < TransferSyntaxes.Count; i++)
			{
				// Lower ranks for reduced quality;
				dts.Add(new DicomWebMediaType(DicomWebContentElements.ProxyContentType, TransferSyntaxes[i], 1.0f - i / 20.0f, true));
			}

			return dts;
		}

		private string MakeWadoUrl(string StudyUID, string SeriesUID = null, string InstanceUID = null, IEnumerable<int> Frames = null)
		{
			string url = Destination + "/studies/" + StudyUID;

			if (!string.IsNullOrWhiteSpace(SeriesUID))
				url += "/series/" + SeriesUID;

			if (!string.IsNullOrWhiteSpace(InstanceUID))
				url += "/instances/" + InstanceUID;

			if (Frames != null)
				url += "/frames/" + string.Join(",", Frames.Select(frame => frame.ToString()));

			return url;
		}

		private bool IsAcceptableMediaType(DicomWebMediaType MediaType)
		{
			// Media types without a transfer syntax are kept whatever the list holds.
			return TransferSyntaxes.Contains(MediaType.TransferSyntax) || string.IsNullOrEmpty(MediaType.TransferSyntax);
		}

	}
}
