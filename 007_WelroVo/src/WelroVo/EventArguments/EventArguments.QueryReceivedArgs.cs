using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// Information available to observers when Query operation received
    /// </summary>
    public class QueryReceivedArgs : OperationBaseArgs
    {
        /// <summary>
        /// Counters are internal so the library can update them directly; the Number properties
        /// expose the same fields to handlers.
        /// </summary>
        internal int failed;
        internal int warnings;
        internal int remaining;
        internal int completed;
        /// <summary>
        /// Starts false; nothing in this class sets it, so a caller must assign it to record that
        /// modifications were made.
        /// </summary>
        bool done;
        RetrieveType _RetrieveType;
        DicomAssociation _cmd;
        readonly QueryRoot _root;
        readonly QueryLevel _level;
        internal QueryReceivedArgs(DicomAssociation Association, QueryRoot Root, QueryLevel Level, DicomOperation tOper, RetrieveType tRetType, AssociationOutcome AP, int MessageID)
            : base(Association, tOper, AP, MessageID)
        {
            // InstanceAssociation starts as the requesting association but is settable, so a
            // handler can retrieve over another one.
            InstanceAssociation = Association;
            _root = Root;
            _level = Level;
            RetrieveType = tRetType;
        }
        /// <summary>
        /// Has this event already been called once?
        /// </summary>
        public bool ModificationsDone
        {
            get
            {
                return done;
            }
            set
            {
                done = value;
            }
        }
        /// <summary>
        /// If this Query/Retrieve, returns the AE title of destination C-Move transfer
        /// </summary>
        public string Destination
        {
            get
            {
                // Reads the Move Destination from the incoming command; this is meaningful only
                // for a move request, because a command without it yields no destination.
                return Incoming.Command.GetAttributeByKeyword(Keyword.MoveDestination).String;
            }
        }
        /// <summary>
        /// Information received with attribute "Retrieve AE Title" (0008,0054) from CMove/CGet
        /// </summary>
        public RetrieveType RetrieveType
        {
            get
            {
                return _RetrieveType;
            }
            set
            {
                _RetrieveType = value;
            }
        }
        /// <summary>
        /// The association used to retrieve, which may be a local one
        /// </summary>
        public DicomAssociation InstanceAssociation
        {
            get
            {
                return _cmd;
            }
            set
            {
                _cmd = value;
            }
        }
        /// <summary>
        /// QueryRoot type of requested action
        /// </summary>
        public QueryRoot Root
        {
            get
            {
                return _root;
            }
        }
        /// <summary>
        /// QueryLevel of requested action
        /// </summary>
        public QueryLevel Level
        {
            get
            {
                return _level;
            }
        }
        /// <summary>
        /// Deprecated. This attribute has been replaced by ResultDataSet, as future uses include also successes
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [System.Obsolete("This attribute has been replaced by ResultDataSet, as future uses include also successes")]
        public DicomDataSet Failures
        {
            get
            {
                // Same object as ResultDataSet, so the failure list built by RecordFailedInstance
                // is visible here too.
                return base.ResultDataSet;
            }
        }
        /// <summary>
        /// Number of results remaining
        /// </summary>
        public int NumberRemaining
        {
            get
            {
                return remaining;
            }
            set
            {
                remaining = value;
            }
        }
        /// <summary>
        /// Number of results failed
        /// </summary>
        public int NumberFailed
        {
            get
            {
                return failed;
            }
            set
            {
                failed = value;
            }
        }
        /// <summary>
        /// Number of results with warning status
        /// </summary>
        public int NumberWarning
        {
            get
            {
                return warnings;
            }
            set
            {
                warnings = value;
            }
        }
        /// <summary>
        /// Number of results completed
        /// </summary>
        public int NumberCompleted
        {
            get
            {
                return completed;
            }
            set
            {
                completed = value;
            }
        }
        /// <summary>
        /// Send a response to incoming query/retrieve request, plus status code
        /// </summary>
        /// <param name="Data">The response to send</param>
        /// <param name="Status">The status code to send</param>
        public void SendResponse(IEnumerable<DicomDataSet> Data, int Status)
        {
            // Sends the whole set against the same incoming request with one final status.
            RequestAssociation.SendResponseSet(Incoming, Data, Status);
        }
        /// <summary>
        /// Send a response to incoming query/retrieve request, plus status code
        /// </summary>
        /// <param name="Data">The response to send</param>
        /// <param name="Status">The status code to send</param>
        public void SendResponse(DicomDataSet Data, int Status)
        {
            RequestAssociation.SendSingleResponse(Incoming, Data, Status);
        }
        /// <summary>
        /// Send a response to incoming query/retrieve request with status code 0xff00 to indicate further responses pending
        /// </summary>
        public void SendPending()
        {
            // 65280 is 0xFF00, the pending status; no dataset is attached.
            RequestAssociation.SendStatusResponse(65280, Incoming, null, null);
        }
        internal void RecordFailedInstance(DicomUid Destination)
        {
            // Fetched before validation is relaxed; its value is read below to append to.
            DicomAttribute fl = ResultDataSet.GetAttributeByKeyword(Keyword.FailedSOPInstanceUIDList);
            ValidationTypes vt = ResultDataSet.ValidationTypes;
            // Validation is switched off while the UID list grows, then restored, so the stored
            // list is never checked.
            ResultDataSet.ValidationTypes = ValidationTypes.None;
            // The first failure is stored alone; later ones are appended with a backslash, for
            // example "1.2" then "1.2\1.3".
            if (!fl.ExistsWithValue)
                ResultDataSet.SetString(Keyword.FailedSOPInstanceUIDList, DicomUid.AsString(Destination));
            else
                ResultDataSet.SetString(Keyword.FailedSOPInstanceUIDList, fl.String + "\\" + DicomUid.AsString(Destination));
            // Restores the caller's validation setting; an exception above would skip this and
            // leave validation off.
            ResultDataSet.ValidationTypes = vt;
        }
    }
}
