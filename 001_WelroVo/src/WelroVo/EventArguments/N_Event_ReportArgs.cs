using System;
using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// N_Event_ReportArgs is a custom event argument class to return the details of the current N_EVENT_REPORT event.
    /// In addition to the standard reporting details of the OperationBaseArgs class, it allows the user to inspect the event report parameters, and
    /// generate a 'bespoke' return dataset if configured to do so.
    /// </summary>
    public class N_Event_ReportArgs : OperationBaseArgs
    {
        private int _eventID;

        /// <summary>
        /// Operation is always N_EVENT_REPORT. The event ID is stored separately from the command
        /// message and cannot change after construction.
        /// </summary>
        internal N_Event_ReportArgs(DicomAssociation RequestAssociation, int eventID, CommandMessage incoming, int Status)
            : base(RequestAssociation, DicomOperation.N_EVENT_REPORT, incoming, Status)
        {
            this._eventID = eventID;
        }

        /// <summary>
        /// Gets to the event identifier of the N_EVENT_REPORT request
        /// </summary>
        public int EventID { get { return this._eventID; } }
        
        /// <summary>
        /// Gets to the dataset contained within the N_EVENT_REPORT request.
        /// </summary>
        /// <remarks>Please use Request instead</remarks>
        [Obsolete("Please use Request instead")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public DicomDataSet Data { get { return this.Request; } }
    }
}
