using System;
using System.ComponentModel;
using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// Event Arguments for an incoming N_EVENT_REPORT request
    /// </summary>
    public class NEventReportArgs : OperationBaseArgs
    {
        // readonly fields
        private readonly int EventTypeIDField;

        /// <summary>
        /// The event type id is stored unchanged. The operation is fixed as N_EVENT_REPORT for the
        /// base class.
        /// </summary>
        internal NEventReportArgs(DicomAssociation association, int eventTypeId, MessageHeader header, int contextId) : base(association, DicomOperation.N_EVENT_REPORT, header, contextId) => EventTypeIDField = eventTypeId;


        /// <summary>
        /// The Event ID as published in the Management SOPs
        /// </summary>
        public int EventID => EventTypeIDField;


        /// <summary>
        /// The report data sent from the peer.  Changed to Request in V8.4
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Please use Request instead")]
        public DicomDataSet Data => Request;
    }
}
