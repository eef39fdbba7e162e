/*
 * Carries one QIDO query request to the handler that answers it and holds what that handler
 * returns. The constructor reads paging and fuzzy-matching options from the query-string pairs and
 * keeps the request, while the handler fills Results and Warnings and may change Limit and Offset.
 * QueryDataSet turns the same pairs into a query DicomDataSet validated for queries. It uses the
 * static per-level default field lists when the client asks for includefield=all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using WelroVo.DicomWeb.Internal;
using WelroVo.Enums;

namespace WelroVo.DicomWeb
{
	public class QidoEventArgs
	{
		private readonly List<string>                                 warnings   = new List<string>();
		private readonly List<KeyValuePair<string, string>>           queryStrings;
		private readonly QueryLevel                                   level;
		private static readonly Dictionary<QueryLevel, List<string>>  defaultFields;
		private DicomDataSetCollection                                results;
		private HttpRequestMessage                                    request;
		private int                                                   limit;
		private int                                                   offset;
		private readonly bool                                         fuzzyMatching;

		/// <summary>
		/// The Server argument is accepted but not stored. Limit and Offset get their starting
		/// values here and stay writable afterwards.
		/// </summary>
		internal QidoEventArgs (List<KeyValuePair<string, string>> QueryStrings, QueryLevel Level, DicomWebServer Server, HttpRequestMessage Request)
		{
			this.queryStrings   = QueryStrings;
			this.level          = Level;
			Limit               = ContentTypeCatalog.a(QueryStrings, "limit", int.MaxValue);
			Offset              = ContentTypeCatalog.a(QueryStrings, "offset", 0);
			// When no fuzzymatching pair is present, FirstOrDefault yields a default pair whose
			// Value is null, so the flag is false. The comparison is case-sensitive, so only the
			// exact value "true" enables it.
			this.fuzzyMatching  = QueryStrings.Where(pair => (pair.Key == "fuzzymatching")).FirstOrDefault().Value == "true";
			this.Request        = Request;
		}

		public List<KeyValuePair<string, string>> QueryStrings
		{
			get {return this.queryStrings;}
		}

		public QueryLevel Level
		{
			get {return this.level;}
		}

		public List<string> Warnings
		{
			get {return this.warnings;}
		}

		public DicomDataSetCollection Results
		{
			get {return this.results;}
			set {this.results = value;}
		}

		public HttpRequestMessage Request
		{
			get {return this.request;}
			private set {this.request = value;}
		}

		public int Limit
		{
			get {return this.limit;}
			set {this.limit = value;}
		}

		public int Offset
		{
			get {return this.offset;}
			set {this.offset = value;}
		}

		public bool FuzzyMatching
		{
			get {return this.fuzzyMatching;}
		}

		/// <summary>
		/// Each call builds a new data set from QueryStrings. A pair's key becomes a tag path with
		/// its value as the match value, while includefield pairs add an element with a null value.
		/// </summary>
		public DicomDataSet QueryDataSet ()
		{
			DicomDataSet query = new DicomDataSet();
			query.ValidationTypes = ValidationTypes.ForQuery;
			// Other levels use their enum name in upper case, so STUDY gives "STUDY". IMAGE is
			// written explicitly as "IMAGE".
			if (Level != QueryLevel.IMAGE) {
				query.Add(Keyword.QueryRetrieveLevel, Level.ToString().ToUpper());
			}
			else {
				query.Add(Keyword.QueryRetrieveLevel, "IMAGE");
			}
			if (QueryStrings != null)
			{
				foreach (KeyValuePair<string, string> pair in QueryStrings)
				{
					List<Keyword>  path;
					string         value;
					if (pair.Key == "includefield") {
						if (pair.Value == "all")
						{
							// The indexer needs an entry for Level, and only STUDY, SERIES and
							// IMAGE have one, so any other level throws KeyNotFoundException here.
							foreach (string field in defaultFields[Level])
							{
								RestfulController.AddElementAtPath(query, RestfulController.ParseTagPath(field), null);
							}
							continue;
						}
						else
						{
							path    = RestfulController.ParseTagPath(pair.Value);
							value   = null;
						}
					}
					else {
						// The key parsed here can also be limit, offset or fuzzymatching, because
						// those pairs are not skipped.
						path    = RestfulController.ParseTagPath(pair.Key);
						value   = pair.Value;
					}
					RestfulController.AddElementAtPath(query, path, value);
				}
			}
			return query;
		}

		/// <summary>
		/// Defines the fields that includefield=all adds at each level. Dotted entries are parsed
		/// by ParseTagPath like any other name.
		/// </summary>
		static QidoEventArgs ()
		{
			defaultFields = new Dictionary<QueryLevel, List<string>>()
			{{ QueryLevel.STUDY, new List<string>() {"StudyDate", "StudyTime", "AccessionNumber", "ModalitiesInStudy", "ReferringPhysicianName", "PatientName", "PatientID", "StudyInstanceUID", "StudyID"}}, 
			 { QueryLevel.SERIES, new List<string>() {"Modality", "StudyInstanceUID", "SeriesInstanceUID", "SeriesNumber", "Modality", "PerformedProcedureStepStartDate", "PerformedProcedureStepStartTime", "StudyInstanceUID", "StudyID", "REQUESTATTRIBUTESEQUENCE.SCHEDULEDPROCEDURESTEPID", "REQUESTATTRIBUTESEQUENCE.REQUESTEDPROCEDUREID"}}, 
			 { QueryLevel.IMAGE, new List<string>() {"StudyInstanceUID", "SeriesInstanceUID", "SOPClassUID", "SOPInstanceUID", "InstanceNumber"}}};
		}
	}
}
