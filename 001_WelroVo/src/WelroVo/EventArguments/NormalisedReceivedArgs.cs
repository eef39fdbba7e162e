using WelroVo.Enums;


namespace WelroVo.EventArguments
{
    /// <summary>
    /// The NormalisedReceivedArgs class carries the details of a received normalised DICOM operation.
    /// </summary>
    public class NormalisedReceivedArgs : OperationBaseArgs
    {
        /// <summary>
        /// Status comes before Operation here, unlike the base constructor, so the arguments are
        /// reordered in the base call.
        /// </summary>
        internal NormalisedReceivedArgs(DicomAssociation RequestAssociation, int Status,DicomOperation Operation, CommandMessage incoming)
            :base(RequestAssociation, Operation, incoming, Status)
        {
        }
    }
}
