using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// For C-Echo, no response needs to be sent as they are handled in the background; therefore this parameter merely informs observers that a C-Echo has been received.
    /// </summary>
    public class VerifyReceivedArgs : OperationBaseArgs
    {
        /// <summary>
        /// Always reports C_ECHO as its operation; no response is expected from handlers.
        /// </summary>
        internal VerifyReceivedArgs(DicomAssociation Association, AssociationOutcome AP, int MessageID) : base(Association, DicomOperation.C_ECHO, AP, MessageID) { }
    }
}
