using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// Normalised Event reports are the same as Attribute Event reports, only with simplified messages. Technical.
    /// </summary>
    public class NormalisedReceivedArgs : OperationBaseArgs
    {
        /// <summary>
        /// Unlike N_Event_ReportArgs, the operation type is passed in by the caller rather than
        /// fixed.
        /// </summary>
        internal NormalisedReceivedArgs(DicomAssociation Association, int MessageID, DicomOperation tOper, AssociationOutcome AP)
            : base(Association, tOper, AP, MessageID)
        {
        }
    }
}
