/*
 * Event data for a received verification request, passed on to the shared operation base.
 */
using WelroVo;
using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    public class VerifyReceivedArgs : OperationBaseArgs
    {
        /// <summary>
        /// The operation is always DicomOperation.C_ECHO; the internal constructor keeps creation
        /// inside the assembly.
        /// </summary>
        internal VerifyReceivedArgs(DicomAssociation association, CommandDescriptor command, int presentationContextId) : base(association, DicomOperation.C_ECHO, command, presentationContextId)
        {
        }
    }
}
