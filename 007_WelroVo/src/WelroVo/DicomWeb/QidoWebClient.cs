using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using WelroVo.Enums;

namespace WelroVo.DicomWeb
{
    public class QidoWebClient : DicomWebClient
    {
        private int offset = 0;
        // as 0 is no use here
        private int limit = int.MaxValue;

        private bool includeAll = true;
        private bool useFuzzyMatching = false;

        private bool useNamesInQuery = true;

        public QidoWebClient(string Destination) : base(Destination)
        {

        }

        /// <summary>
        /// Determine whether to use names (e.g. StudyDescription) or tags as keywords
        /// (e.g. 00081030) when specifying query keys
        /// </summary>
        public bool UseNamesInQuery
        {
            get { return this.useNamesInQuery; }
            set { this.useNamesInQuery = value; }
        }

        /// <summary>
        /// The offset to use when paging through results returned by the query
        /// </summary>
        public int Offset
        {
            get
            {
                return this.offset;
            }
            set
            {
                this.offset = value;
            }
        }

        /// <summary>
        /// The maximum number of query results to return
        /// </summary>
        public int Limit
        {
            get { return this.limit; }
            set
            {
                this.limit = value;
            }
        }

        /// <summary>
        /// include all attributes that are defined in DICOM PS3.4
        /// </summary>
        public bool IncludeAll
        {
            get { return this.includeAll; }
            set
            {
                this.includeAll = value;
            }
        }

        /// <summary>
        /// Indicates whether or not fuzzy matching should be used in the query (when RIS / PACS supports it)
        /// </summary>
        public bool UseFuzzyMatching
        {
            get { return this.useFuzzyMatching; }
            set { this.useFuzzyMatching = value; }
        }

        /// <summary>
        /// Queries the current server and returns the result set
        /// </summary>
        /// <param name="QueryDataSet"></param>
        /// <param name="Level">The Query Level onto which the RetrieveLevel will be added automatically if its not otherwise provided</param>
        public DicomDataSetCollection Query(DicomDataSet QueryDataSet, QueryLevel Level = QueryLevel.NONE)
        {
            HttpResponseMessage Result;
            string Url;
            List<Keyword> QueryKeywords;

            Url = BaseUrl;
            QueryKeywords = new List<Keyword>() { Keyword.QueryRetrieveLevel };

            if (Level == QueryLevel.NONE)
            {
                // When no level is passed, it must be parseable from the dataset's
                // QueryRetrieveLevel. Otherwise the query is refused.
                if (!System.Enum.TryParse(QueryDataSet[Keyword.QueryRetrieveLevel].ToString(), out Level))
                    throw new DicomException(999, "Missing Query Level");
            }

            // A study UID becomes a path segment only below study level. At study level it stays
            // in the dataset and is sent as a query parameter instead.
            if (!string.IsNullOrEmpty(QueryDataSet.StudyUID) && Level != QueryLevel.STUDY)
            {
                Url += "/studies/" + QueryDataSet.StudyUID;
                QueryKeywords.Add(Keyword.StudyInstanceUID);
            }

            // The series UID is only added to the path for levels deeper than series. QueryLevel
            // ordering is relied on here, so reordering the enum changes which URLs are built.
            if (!string.IsNullOrEmpty(QueryDataSet.SeriesUID) && Level > QueryLevel.SERIES)
            {
                Url += "/series/" + QueryDataSet.SeriesUID;
                QueryKeywords.Add(Keyword.SeriesInstanceUID);
            }

            // The resource segment is chosen from the resolved level by ContentTypeCatalog.a, so
            // it comes after any study or series path segments.
            Url += "/" + ContentTypeCatalog.a(Level);

            // now add all the parameters specified by the user
            string QueryString = "";
            QueryDataSet.ForEachAttribute(path =>
                {
                    // Only top-level attributes already encoded in the path, or the query level
                    // itself, are skipped. A nested attribute with the same tag is still sent.
                    if (path.ParentAttributes.Count == 1 && QueryKeywords.Contains(path.TargetAttribute.KeywordCode))
                        return;

                    AppendParameter(ref QueryString, BuildQueryParameter(path));
                }
            );

            // add a few more query parameters if needed
            if (Offset > 0)
                AppendParameter(ref QueryString, string.Format("offset={0}", Offset));

            // int.MaxValue stands for "no limit", so the limit parameter is only sent when it has
            // been lowered.
            if (Limit < int.MaxValue)
                AppendParameter(ref QueryString, string.Format("limit={0}", Limit));

            if (IncludeAll)
                AppendParameter(ref QueryString, "includefield=all");

            if (UseFuzzyMatching)
                AppendParameter(ref QueryString, "fuzzymatching=true");

            Url += QueryString;

            using (var client = new HttpClient())
            {
                this.ApplyAcceptHeaders(client, RestfulResponse.XMLResponseMultiPart, null);

                // This blocks on the asynchronous call.
                Result = client.GetAsync(Url).Result;

                return new RestfulResponse(Result.Content).results;
            }
        }

        private string BuildQueryParameter(SequencePath path)
        {
            string name;
            string value;

            if (UseNamesInQuery)
                name = string.Join(".", path.ParentAttributes.Select(att => att.Keyword));
            else
                name = string.Join(".", path.ParentAttributes.Select(att => ((int)att.KeywordCode).ToString("X8")));

            // An attribute with no value asks the server to return that field rather than match on
            // it.
            if (!path.TargetAttribute.ExistsWithValue)
                return "includefield=" + name;

            value = path.TargetAttribute.VRType.isString ?
                path.TargetAttribute.String : path.TargetAttribute.Value.ToString();

            return name + "=" + System.Uri.EscapeDataString(value);
        }

        private void AppendParameter(ref string query, string parameter)
        {
            // The first parameter starts the query string with '?' and the later ones are joined
            // with '&'.
            query += ((query == "") ? "?" : "&") + parameter;
        }
    }
}
