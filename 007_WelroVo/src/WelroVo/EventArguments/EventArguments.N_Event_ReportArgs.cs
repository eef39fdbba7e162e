using System.ComponentModel;
using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// Argument for N_EVENT_REPORT return from remote association
    /// </summary>
    public class N_Event_ReportArgs : OperationBaseArgs
    {
        /// <summary>
        /// Kept separately because the base class is not given the event ID.
        /// </summary>
        readonly int _eventID;
        internal N_Event_ReportArgs(DicomAssociation Association, int EventID, AssociationOutcome AP, int MessageID)
            : base(Association, DicomOperation.N_EVENT_REPORT, AP, MessageID)
        {
            // Stored as received; no range is enforced on the ID.
            this._eventID = EventID;
        }
        /// <summary>
        /// Event type ID for those N Events that specify an ID, eg. for NormalisedReport (DefaultService=EDefaultService.N_Normalised)
        /// </summary>
        public int EventID
        {
            get
            {
                return _eventID;
            }
        }
        /// <summary>
        /// Returns the normalized notification request. Deprecated - Use Request method instead
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [System.Obsolete("Please use Request instead")]
        public DicomDataSet Data
        {
            get
            {
                // Returns the same dataset as Request, so both see the same object and changes
                // through either are shared.
                return base.Request;
            }
        }
    }
}
