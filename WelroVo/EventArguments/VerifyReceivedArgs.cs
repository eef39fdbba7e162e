/*
 * Builds event data for a verification request by passing C_ECHO and the given arguments to
 * OperationBaseArgs.
 */
using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    public class VerifyReceivedArgs : OperationBaseArgs
    {
        internal VerifyReceivedArgs(DicomAssociation association, DicomCommand command, int presentationContextId)
            : base(association, DicomOperation.C_ECHO, command, presentationContextId)
        {
        }
    }
}
