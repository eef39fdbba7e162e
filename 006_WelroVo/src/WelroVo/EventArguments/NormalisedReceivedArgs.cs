/*
 * Packages a received normalised operation for event handlers, passing its association, command
 * ID, operation and descriptor to OperationBaseArgs.
 */
using WelroVo;

namespace WelroVo.EventArguments
{
    /// <summary>Provides information regarding a received normalised operation</summary>
    public class NormalisedReceivedArgs : OperationBaseArgs
    {
        /// <summary>
        /// The base constructor takes the command ID last, so the parameters are passed on in a
        /// different order.
        /// </summary>
        internal NormalisedReceivedArgs(DicomAssociation Association, int CommandID, Enums.DicomOperation Command, CommandDescriptor Descriptor) :
            base(Association, Command, Descriptor, CommandID) { }
    }
}
