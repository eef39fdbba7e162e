/*
 * Event arguments for a received verification request, with the operation fixed to C_ECHO.
 */
using WelroVo.Enums;

namespace WelroVo.EventArguments
{
	public class VerifyReceivedArgs : OperationBaseArgs
	{
		internal VerifyReceivedArgs(DicomAssociation association, DicomCommand command, int contextId) : base(association, DicomOperation.C_ECHO, command, contextId)
		{
		}
	}
}
