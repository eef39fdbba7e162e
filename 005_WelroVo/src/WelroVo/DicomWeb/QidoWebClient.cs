/*
 * Runs a DICOMweb QIDO-RS search over HTTP GET and parses the reply into a dataset collection.
 * Query builds a URL path, scoped by study and series UIDs, and a query string. The level comes
 * from the Level argument or, when that is NONE, from the dataset's QueryRetrieveLevel value. Each
 * attribute becomes a name=value matching key, or an includefield request when it is empty.
 * Paging, includefield=all and fuzzy matching are appended from the instance settings.
 */
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace WelroVo.DicomWeb
{
    public class QidoWebClient : DicomWebClient
    {
        public QidoWebClient(string Destination) : base(Destination) { }

        bool jsonNames = true;
        public bool UseNamesInQuery { get => jsonNames; set => jsonNames = value; }

        int offset = 0;
        public int Offset { get => offset; set => offset = value; }

        /// <summary>
        /// int.MaxValue means no limit parameter is sent.
        /// </summary>
        int limit = int.MaxValue;
        public int Limit { get => limit; set => limit = value; }

        bool includeAll = true;
        public bool IncludeAll { get => includeAll; set => includeAll = value; }      

        bool fuzzy;
        public bool UseFuzzyMatching{ get => fuzzy; set => fuzzy = value; }

        public DicomDataSetCollection Query(DicomDataSet QueryDataSet, QueryLevel Level = QueryLevel.NONE)
        {
            var client = default(HttpClient);
            var queryStr = Destination;
            var queryParams = default(string);
            var keysToQuery = new List<Keyword>() { Keyword.QueryRetrieveLevel };

            if (Level == QueryLevel.NONE)
            {
                if (!Enum.TryParse(QueryDataSet[Keyword.QueryRetrieveLevel].ToString(), out Level))
                    throw new DicomException(999, "Missing Query Level");
            }

            // At study level the study UID stays out of the path and is sent as a query key
            // instead. At series level and below it scopes the path.
            if (!string.IsNullOrEmpty(QueryDataSet.StudyUID) && Level != QueryLevel.STUDY)
            {
                queryStr += $"/studies/{QueryDataSet.StudyUID}";
                keysToQuery.Add(Keyword.StudyInstanceUID);
            }

            // Compares the enum's underlying values, so only levels declared after SERIES nest
            // under /series/{uid}.
            if (!string.IsNullOrEmpty(QueryDataSet.SeriesUID) && Level > QueryLevel.SERIES)
            {
                queryStr += $"/series/{QueryDataSet.SeriesUID}";
                keysToQuery.Add(Keyword.SeriesInstanceUID);
            }

            queryStr += $"/{Request.GetLevel(Level)}";
            queryParams = "";

            QueryDataSet.ForEachAttribute(delegate (SequencePath Path)
            {
                // Skips only top-level attributes already carried by the path or the level. The
                // same keywords inside sequences are still sent.
                if (Path.ParentAttributes.Count == 1 && keysToQuery.Contains(Path.TargetAttribute.KeywordCode))
                    return;

                AddQueryPart(ref queryParams, QueryPart(Path));
            });

            if (Offset > 0)
                AddQueryPart(ref queryParams, $"offset={Offset}");

            if (Limit < int.MaxValue)
                AddQueryPart(ref queryParams, $"limit={Limit}");

            if (IncludeAll)
                AddQueryPart(ref queryParams, "includefield=all");

            if (UseFuzzyMatching)
                AddQueryPart(ref queryParams, "fuzzymatching=true");

            var response = default(DicomDataSetCollection);

            queryStr += queryParams;

            try
            {
                client = new HttpClient();
                SetupClient(client, DataSetConverter.DicomResponseOnly, null);
                // Blocks on the async GET. Assigning Result throws on a non-success status, before
                // the content is parsed.
                Result = client.GetAsync(queryStr).Result;
                response = new DataSetConverter(Result.Content).DataSets;
            }
            finally
            {
                client?.Dispose();
            }

            return response;
        }

        private void AddQueryPart(ref string query, string part)
        {
            var sep = "&";

            // The first part gets "?" and later parts get "&". For example, a=1 followed by
            // limit=5 gives ?a=1&limit=5.
            if (query == "")
                sep = "?";

            query += sep + part;
        }

        private string QueryPart(SequencePath Path)
        {
            string name;
            string value;

            // Sequence nesting is joined with dots. In hex mode each code is padded to eight
            // uppercase digits, so 0x0020000D gives 0020000D.
            if (UseNamesInQuery)
                name = string.Join(".", Path.ParentAttributes.Select(x => x.Keyword));
            else
                name = string.Join(".", Path.ParentAttributes.Select(x => ((uint)x.KeywordCode).ToString("X8")));

            // An attribute with no value asks the server to return that field rather than match on
            // it.
            if (!Path.TargetAttribute.ExistsWithValue)
                return "includefield=" + name;

            if (Path.TargetAttribute.vr1.isString)
                value = Path.TargetAttribute.String;
            else
                value = Path.TargetAttribute.Value.ToString();

            // Only the value is URI-escaped, and the name is inserted as it is.
            return name + "=" + Uri.EscapeDataString(value);
        }
    }
}
