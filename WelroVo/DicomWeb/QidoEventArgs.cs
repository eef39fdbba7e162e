/*
 * Holds one QIDO-RS query for DicomWebServer code to answer. The constructor takes the parsed
 * query-string pairs, reads limit, offset and fuzzymatching from them, and keeps the HTTP request.
 * Whoever handles the query can build a query data set with QueryDataSet. It then answers either
 * by passing results to ReturnData or by passing a status and text to ReturnError, which stores a
 * finished response in errorResponse. A static table of keywords per query level decides what
 * "includefield=all" adds; all instances share it, and AddQueryLevelParameter extends it under a
 * lock.
 */
namespace WelroVo.DicomWeb
{
    using WelroVo;
    using WelroVo.DicomWeb.Internal;
    using WelroVo.Enums;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text;

    public class QidoEventArgs
    {
        /// <summary>
        /// AddQueryLevelParameter takes this lock around its check and change of the shared keyword
        /// table.
        /// </summary>
        private static readonly object SyncLock;
        private List<string> characterSets;
        /// <summary>
        /// Holds the keywords per level that "includefield=all" turns into return keys. Entries may
        /// be dotted paths of a sequence keyword and a nested keyword, which ParseKeywordPath
        /// splits. FRAME has no entry.
        /// </summary>
        private static readonly Dictionary<QueryLevel, List<string>> queryLevelParameters;
        private readonly List<KeyValuePair<string, string>> queryStrings;
        private readonly QueryLevel level;
        private readonly List<string> warnings = new List<string>();
        /// <summary>
        /// Left null unless ReturnError is called. It is internal so other code in the assembly can
        /// read the prepared response.
        /// </summary>
        internal HttpResponseMessage errorResponse;
        private DicomDataSetCollection results;
        private HttpRequestMessage request;
        private int limit;
        private int offset;
        private readonly bool fuzzyMatching;

        static QidoEventArgs()
        {
            SyncLock = new object();
            queryLevelParameters = new Dictionary<QueryLevel, List<string>> { { 
                QueryLevel.PATIENT, new List<string> {
                "PatientName", "PatientID", "IssuerOfPatientID", "IssuerOfPatientIDQualifiersSequence", "ReferencedPatientSequence", "ReferencedSOPClassUID", "ReferencedSOPInstanceUID", "PatientBirthDate", "PatientBirthTime", "PatientSex",
                "OtherPatientIDs", "OtherPatientIDsSequence", "OtherPatientNames", "EthnicGroup", "PatientComments", "NumberOfPatientRelatedStudies", "NumberOfPatientRelatedSeries", "NumberOfPatientRelatedInstances"
                }
            }, { 
                QueryLevel.STUDY, new List<string> {
                "StudyDate", "StudyTime", "AccessionNumber", "ModalitiesInStudy", "ReferringPhysicianName", "PatientName", "PatientID", "StudyInstanceUID", "StudyID"
                }
            }, { 
                QueryLevel.SERIES, new List<string> {
                "Modality", "StudyInstanceUID", "SeriesInstanceUID", "SeriesNumber", "Modality", "PerformedProcedureStepStartDate", "PerformedProcedureStepStartTime", "StudyInstanceUID", "StudyID", "REQUESTATTRIBUTESEQUENCE.SCHEDULEDPROCEDURESTEPID",
                "REQUESTATTRIBUTESEQUENCE.REQUESTEDPROCEDUREID"
                }
            }, { 
                QueryLevel.IMAGE, new List<string> { "StudyInstanceUID", "SeriesInstanceUID", "SOPClassUID", "SOPInstanceUID", "InstanceNumber" }
            } };
        }

        /// <summary>
        /// Returns without change for level 0, FRAME, a null or empty keyword, or a name that is
        /// not a Keyword member (matched ignoring case). It throws ArgumentException for a level
        /// missing from the table. The duplicate test compares the string as given, so "patientsex"
        /// is added beside "PatientSex". A dotted path never parses as a single Keyword, so this
        /// method cannot add one.
        /// </summary>
        public static void AddQueryLevelParameter(QueryLevel level, string keyword)
        {
            Keyword parsedKeyword;
            if (level == 0)
            {
                return;
            }
            if (level == QueryLevel.FRAME)
            {
                return;
            }
            if (string.IsNullOrEmpty(keyword))
            {
                return;
            }
            if (!Enum.TryParse<Keyword>(keyword, true, out parsedKeyword))
            {
                return;
            }
            lock (SyncLock)
            {
                if (!queryLevelParameters.ContainsKey(level))
                {
                    throw new ArgumentException(string.Format("The QueryLevel '{0}' is not supported by QIDO-RS.", level), "level");
                }
                if (!queryLevelParameters[level].Contains(keyword))
                {
                    queryLevelParameters[level].Add(keyword);
                }
            }
        }

        internal QidoEventArgs(List<KeyValuePair<string, string>> queryStrings, QueryLevel level, DicomWebServer Server, HttpRequestMessage aRequest)
        {
            this.queryStrings = queryStrings;
            this.level = level;
            // If the key is absent, GetValue receives int.MaxValue (0x7fffffff) as the default
            // limit and 0 as the default offset.
            this.Limit = ContentTypeProvider.GetValue(queryStrings, "limit", 0x7fffffff);
            this.Offset = ContentTypeProvider.GetValue(queryStrings, "offset", 0);
            // The key must be exactly "fuzzymatching" and the value exactly "true". If the key is
            // missing, FirstOrDefault yields a default pair with a null Value, so the result is
            // false, as it is for "True".
            this.fuzzyMatching = queryStrings.FirstOrDefault<KeyValuePair<string, string>>(pair => pair.Key == "fuzzymatching").Value == "true";
            this.Request = aRequest;
        }

        public List<KeyValuePair<string, string>> QueryStrings
        {
            get
            {
                return this.queryStrings;
            }
        }

        public QueryLevel Level
        {
            get
            {
                return this.level;
            }
        }

        public List<string> Warnings
        {
            get
            {
                return this.warnings;
            }
        }

        /// <summary>
        /// ReturnData writes this same property, so either route leaves the results here.
        /// </summary>
        [Obsolete("Call ReturnData instead")]
        public DicomDataSetCollection Results
        {
            get
            {
                return this.results;
            }
            set
            {
                this.results = value;
            }
        }

        internal List<string> CharacterSets
        {
            get
            {
                return this.characterSets;
            }
            set
            {
                this.characterSets = value;
            }
        }

        public void ReturnData(DicomDataSetCollection results)
        {
            this.Results = results;
        }

        /// <summary>
        /// Only builds and stores the response; nothing is sent here. A second call replaces the
        /// first response. The CORS headers allow any origin, GET only, and a preflight cache of
        /// 86400 seconds.
        /// </summary>
        public void ReturnError(HttpStatusCode Code, string ErrorMessage)
        {
            HttpResponseMessage message = new HttpResponseMessage(Code);
            message.Headers.Add("Access-Control-Allow-Origin", "*");
            message.Headers.Add("Access-Control-Max-Age", "86400");
            message.Headers.Add("Access-Control-Allow-Methods", "GET");
            message.Headers.Add("Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers");
            message.Content = new StringContent(ErrorMessage, Encoding.UTF8, @"text/plain");
            this.errorResponse = message;
        }

        public System.Net.Http.HttpRequestMessage Request
        {
            get
            {
                return this.request;
            }
            private set
            {
                this.request = value;
            }
        }

        public int Limit
        {
            get
            {
                return this.limit;
            }
            set
            {
                this.limit = value;
            }
        }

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

        public bool FuzzyMatching
        {
            get
            {
                return this.fuzzyMatching;
            }
        }

        /// <summary>
        /// Builds a DICOM query from the request. QueryRetrieveLevel comes from the level name in
        /// upper case, e.g. STUDY gives "STUDY". Each query-string pair then adds an element: a
        /// matching value for ordinary keys, or an empty return key for includefield. For
        /// "PatientID=123&amp;includefield=StudyDate" the set gets PatientID "123" and an empty
        /// StudyDate.
        /// </summary>
        public DicomDataSet QueryDataSet()
        {
            DicomDataSet set = new DicomDataSet {
                ValidationTypes = ValidationTypes.ForQuery
            };
            if (this.Level == QueryLevel.IMAGE)
            {
                set.Add(Keyword.QueryRetrieveLevel, "IMAGE");
            }
            else
            {
                set.Add(Keyword.QueryRetrieveLevel, this.Level.ToString().ToUpper());
            }
            // With no query strings, the set holds only QueryRetrieveLevel.
            if (this.QueryStrings == null)
            {
                return set;
            }
            foreach (KeyValuePair<string, string> current in this.QueryStrings)
            {
                // The key is compared ignoring case, but the value "all" must be lower case. Any
                // other value is treated as a single keyword path.
                if (current.Key.ToLower() == "includefield")
                {
                    if (current.Value == "all")
                    {
                        // Adds every keyword listed for this level as an empty element, so each
                        // comes back in the results.
                        foreach (List<Keyword> keys in queryLevelParameters[this.Level].Select(s => Internal.RestfulController.ParseKeywordPath(s)))
                        {
                            Internal.RestfulController.SetElementValue(set, keys, null);
                        }
                    }
                    else
                    {
                        List<Keyword> group = Internal.RestfulController.ParseKeywordPath(current.Value);
                        Internal.RestfulController.SetElementValue(set, group, null);
                    }
                    continue;
                }
                List<Keyword> keywords = Internal.RestfulController.ParseKeywordPath(current.Key);
                Internal.RestfulController.SetElementValue(set, keywords, current.Value);
            }
            // Validation is lowered to Basic only while SpecificCharacterSet is added, then set
            // back to ForQuery for any later changes to the set. Nothing is added when
            // CharacterSets is null or empty.
            if (CharacterSets != null && CharacterSets.Any<string>())
            {
                set.ValidationTypes = ValidationTypes.Basic;
                set.Add(Keyword.SpecificCharacterSet, CharacterSets);
                set.ValidationTypes = ValidationTypes.ForQuery;
            }
            return set;
        }
    }
}
