using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// The VerifyReceivedArgs class is generated when a DicomScp has parsed a C_ECHO_RQ command
    /// </summary>
    public class VerifyReceivedArgs : OperationBaseArgs
    {
        /// <summary>
        /// Simple constructor for a C_ECHO event
        /// </summary>
        /// <param name="RequestAssociation"></param>
        /// <param name="incoming"></param>
        /// <param name="Status"></param>
        internal VerifyReceivedArgs(DicomAssociation RequestAssociation, CommandMessage incoming, int Status)
            : base(RequestAssociation,DicomOperation.C_ECHO,incoming,Status)
        {
        }
    }
}
