/*
 * Carries one QIDO search request and its answer. The constructor stores the parsed query-string
 * pairs and the query level, and reads limit, offset and fuzzymatching from those pairs. Limit and
 * Offset can still be set afterwards, and Results and Warnings are open for the consumer to fill.
 * QueryDataSet turns the pairs into a query dataset through the RestfulController helpers:
 * includefield pairs add keys with no value, and every other pair adds a key with its matching
 * value. For includefield=all, the keys come from a static per-level table that the static
 * constructor fills.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using WelroVo.DicomWeb.Internal;
using WelroVo.Enums;
using System.Collections.Concurrent;

namespace WelroVo.DicomWeb
{
    public class QidoEventArgs
    {
        private List<KeyValuePair<string, string>> _queryStrings;
        private QueryLevel _level;
        private DicomDataSetCollection _results;
        private int _limit;
        private int _offset;
        private bool _fuzzyMatching;
        /// <summary>
        /// Default return keys for each level, used for includefield=all. The static constructor
        /// fills this once, so it is ready before any instance calls QueryDataSet. Only STUDY,
        /// SERIES and IMAGE have entries.
        /// </summary>
        private static Dictionary<QueryLevel, List<string>> _defaultQueryMatches;

        internal QidoEventArgs(List<KeyValuePair<string, string>> queryStrings, QueryLevel level, DicomWebServer server)
        {
            this.QueryStrings = queryStrings;
            this.Level = level;
            // The second argument is the default handed to IntValue: int.MaxValue for limit and 0
            // for offset.
            this.Limit = queryStrings.IntValue("limit",int.MaxValue);
            this.Offset = queryStrings.IntValue("offset", 0);
            // FirstOrDefault on a KeyValuePair gives a pair with a null Value when the key is
            // absent, so a missing parameter reads as false. Only the exact lowercase key with the
            // exact value "true" turns matching on, and if the key repeats, the first pair wins.
            this.FuzzyMatching = queryStrings.Where(q => q.Key == "fuzzymatching").FirstOrDefault().Value == "true";
        }

        /// <summary>
        /// Created once per instance and exposed without a setter, so callers add to this same list
        /// rather than replace it.
        /// </summary>
        readonly List<string> _warnings = new List<string>();

        public List<KeyValuePair<string,string>> QueryStrings
        {
            get { return this._queryStrings; }
            private set { this._queryStrings = value; }
        }

        public QueryLevel Level
        {
            get { return this._level; }
            private set { this._level = value; }
        }

        public List<string> Warnings
        {
            get { return _warnings; }
        }

        public DicomDataSetCollection Results
        {
            get
            {
                return this._results;
            }

            set
            {
                this._results = value;
            }
        }

        public int Limit
        {
            get { return this._limit; }
            set { this._limit = value; }
        }

        public int Offset
        {
            get { return this._offset; }
            set { this._offset = value; }
        }

        public bool FuzzyMatching
        {
            get { return this._fuzzyMatching; }
            private set { this._fuzzyMatching = value; }
        }

        public DicomDataSet QueryDataSet()
        {
            var ds = new DicomDataSet() {ValidationTypes = ValidationTypes.ForQuery};
            // IMAGE is written as the literal "IMAGE", while other levels use the upper-cased enum
            // name, e.g. QueryLevel.SERIES gives "SERIES".
            ds.Add(Keyword.QueryRetrieveLevel, this.Level==QueryLevel.IMAGE ? "IMAGE":this.Level.ToString().ToUpper());
            if (this.QueryStrings != null)
            {
                foreach (var queryString in this.QueryStrings)
                {
                    if (queryString.Key == "includefield")
                    {
                        List<Keyword> keys;
                        string value = null;
                        // includefield=all expands to every default key for the current level,
                        // each added with a null value. A level with no entry in the table makes
                        // the dictionary lookup throw KeyNotFoundException.
                        if (queryString.Value == "all")
                        {
                            foreach (var key in _defaultQueryMatches[this.Level].Select(k => RestfulController.MakeKeyword(k)))
                            {
                                RestfulController.AddKeyString(ds, key, null);
                            }
                            continue;
                        }
                        else
                        {
                            // Any other includefield value is converted to keywords and added with
                            // no matching value, the same way the defaults are.
                            keys = RestfulController.MakeKeyword(queryString.Value);
                            value = null;
                        }
                        RestfulController.AddKeyString(ds, keys, value);
                        continue;
                    }
                    // Each remaining pair is treated as a filter: the key becomes keywords and the
                    // query value is the matching value, e.g. PatientID=123 adds PatientID with
                    // 123.
                    List<Keyword> key2 = RestfulController.MakeKeyword(queryString.Key);
                    string value2 = queryString.Value;
                    RestfulController.AddKeyString(ds, key2, value2);
                }
            }

            return ds;
        }

        static QidoEventArgs()
        {
            _defaultQueryMatches = new Dictionary<QueryLevel, List<string>>()
            {
                {
                    QueryLevel.STUDY,
                    new List<string>() {"StudyDate", "StudyTime", "AccessionNumber", "ModalitiesInStudy", "ReferringPhysicianName", "PatientName", "PatientID", "StudyInstanceUID","StudyID" }
                },
                {
                    QueryLevel.SERIES,
                    new List<string>() { "Modality", "StudyInstanceUID", "SeriesInstanceUID", "SeriesNumber", "Modality", "PerformedProcedureStepStartDate", "PerformedProcedureStepStartTime",
                        "StudyInstanceUID","StudyID","REQUESTATTRIBUTESEQUENCE.SCHEDULEDPROCEDURESTEPID","REQUESTATTRIBUTESEQUENCE.REQUESTEDPROCEDUREID"}
                },
                {
                    QueryLevel.IMAGE,
                    new List<string> {"StudyInstanceUID", "SeriesInstanceUID", "SOPClassUID", "SOPInstanceUID", "InstanceNumber"}
                }
            };
        }
    }
}
