/*
 * Builds and sends a DICOMweb QIDO-RS search from a query data set and returns the parsed matches.
 * Query works out the level, puts any study and series UIDs into the URL path, and turns the
 * remaining attributes plus the paging, include and fuzzy settings into query arguments through
 * QueryArg and AppendQuery. It then issues a blocking GET with the inherited headers and
 * certificate settings and parses the multipart XML reply into a collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WelroVo.Annotations;
using WelroVo.Enums;
using System.Net.Http.Headers;
using WelroVo.Exceptions;

namespace WelroVo.DicomWeb
{
    public class QidoWebClient : DicomWebClient
    {
        /// <summary>
        /// Destination is passed to the base class, which supplies BaseAddress as the root of every
        /// query URL.
        /// </summary>
        public QidoWebClient([NotNull] string Destination) : base(Destination) { }

        public bool UseNamesInQuery
        {
            get => _UseNamesInQuery;
            set => _UseNamesInQuery = value;
        }

        public int Offset
        {
            get => _Offset;
            set => _Offset = value;
        }

        /// <summary>
        /// Left at Int32.MaxValue, no limit argument is sent.
        /// </summary>
        public int Limit
        {
            get => _Limit;
            set => _Limit = value;
        }

        public bool IncludeAll
        {
            get => _IncludeAll;
            set => _IncludeAll = value;
        }

        public bool UseFuzzyMatching
        {
            get => _UseFuzzyMatching;
            set => _UseFuzzyMatching = value;
        }

        /// <summary>
        /// A Level of NONE is read from the data set's QueryRetrieveLevel; the call throws
        /// DicomException if that value doesn't parse as a QueryLevel.
        /// </summary>
        public DicomDataSetCollection Query([NotNull] DicomDataSet QueryDataSet, QueryLevel Level = QueryLevel.NONE)
        {
            string QueryUrl = BaseAddress;
            // Keywords listed here are not sent as query arguments, because they are already
            // expressed by the level segment or the URL path.
            List<Keyword> VetoQueryKeywords = new List<Keyword>() { Keyword.QueryRetrieveLevel };

            if (Level == QueryLevel.NONE)
            {
                if (!System.Enum.TryParse(QueryDataSet[Keyword.QueryRetrieveLevel].ToString(), out Level))
                    throw new DicomException(DicomExceptionCode.RoutingQueryRetrieveNoMatch, "Missing Query Level");
            }

            HttpClientHandler Handler = null;
            DicomDataSetCollection DataSetCollection;

            // A custom TLS 1.2 handler is only built for https URLs; plain http uses a default
            // HttpClient.
            if (QueryUrl.StartsWith("https"))
            {
                Handler = new HttpClientHandler
                {
                    SslProtocols = SslProtocols.Tls12,
                    ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                };

                if (!string.IsNullOrEmpty(CertFile))
                {
                    Handler.ClientCertificates.Add(new X509Certificate2(CertFile, CertPassword));
                    Handler.CheckCertificateRevocationList = false;
                    Handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }

            if (!string.IsNullOrEmpty(QueryDataSet.StudyUID) && Level != QueryLevel.STUDY)
            {
                QueryUrl += "/studies/" + QueryDataSet.StudyUID;
                VetoQueryKeywords.Add(Keyword.StudyInstanceUID);
            }

            // This relies on the enum's numeric order, so only levels declared after SERIES are
            // scoped under a series.
            if (!string.IsNullOrEmpty(QueryDataSet.SeriesUID) && Level > QueryLevel.SERIES)
            {
                QueryUrl += "/series/" + QueryDataSet.SeriesUID;
                VetoQueryKeywords.Add(Keyword.SeriesInstanceUID);
            }

            QueryUrl += "/" + Level.ToQidoString();

            string QueryString = "";

            QueryDataSet.ForEachAttribute(a =>
            {
                // Only top-level attributes are vetoed; the same keyword nested inside a sequence
                // still becomes an argument.
                if (a.ParentAttributes.Count == 1 && VetoQueryKeywords.Contains(a.TargetAttribute.KeywordCode))
                    return;

                AppendQuery(ref QueryString, QueryArg(a));
            });

            if (Offset > 0)
                AppendQuery(ref QueryString, $"offset={Offset}");

            if (Limit < System.Int32.MaxValue)
                AppendQuery(ref QueryString, $"limit={Limit}");

            if(IncludeAll)
                AppendQuery(ref QueryString, "includefield=all");

            if (UseFuzzyMatching)
                AppendQuery(ref QueryString, "fuzzymatching=true");

            QueryUrl += QueryString;

            using (var HttpClient = Handler != null ? new HttpClient(Handler) : new HttpClient())
            {
                // The registry word defaults to 1, so by default every "localhost" text in the URL
                // becomes 127.0.0.1.
                int MapLocalhost = DicomGlobal.GetRegWord("ResolveLocalhost", 1);
                if (MapLocalhost > 0)
                    QueryUrl = QueryUrl.Replace("localhost", "127.0.0.1");

                if (ExtraHeaders.Any())
                {
                    foreach (var ExtraHeader in ExtraHeaders)
                    {
                        HttpClient.DefaultRequestHeaders.Add(ExtraHeader.Key, ExtraHeader.Value);
                    }
                }

                ConfigureAcceptHeaders(HttpClient, RestfulResponse.XMLResponseMultiPart, null);

                DicomGlobal.Log("QIDO-Query url: " + QueryUrl);

                // Blocks on the async call, and keeps the response in Result so it can be
                // inspected after Query returns.
                Result = HttpClient.GetAsync(QueryUrl).Result;

                DataSetCollection = new RestfulResponse(Result.Content).results;
            }
            return DataSetCollection;
        }

        private void AppendQuery(ref string Query, string Argument)
        {
            // The first argument opens the query string with "?" and later ones use "&", e.g.
            // "?limit=10&includefield=all".
            Query += (Query == "" ? "?" : "&") + Argument;
        }

        private string QueryArg(SequencePath Path)
        {
            string Key;
            string Value;

            Key = QueryArgName(Path);

            // An attribute with no value asks the server to return that field instead of matching
            // on it.
            if (!Path.TargetAttribute.ExistsWithValue)
                return "includefield=" + Key;

            if (Path.TargetAttribute.VRType.IsString)
                Value = Path.TargetAttribute.String;
            else
                Value = Path.TargetAttribute.Value.ToString();

            // The value is percent-escaped so that characters such as spaces, "&" and "=" can't
            // break the query string.
            return Key + "=" + Uri.EscapeDataString(Value);
        }

        private string QueryArgName(SequencePath Path)
        {
            if (UseNamesInQuery)
                return string.Join(".", Path.ParentAttributes.Select(x => x.Keyword));

            // Each tag code is written as eight upper-case hex digits, e.g. 0x0020000D gives
            // "0020000D", and nested levels are joined with dots.
            return string.Join(".", Path.ParentAttributes.Select(x => ((uint)x.KeywordCode).ToString("X8")));
        }

        private bool _UseNamesInQuery = true;
        private bool _UseFuzzyMatching = false;
        /// <summary>
        /// Int32.MaxValue is treated as "no limit" by Query.
        /// </summary>
        private int _Limit = Int32.MaxValue;
        private int _Offset;
        private bool _IncludeAll = true;
    }
}
