using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// The InstanceReceived class is generated when a DicomScp has parsed a C_STORE-RQ command.
    /// </summary>
    public class InstanceReceivedArgs : OperationBaseArgs
    {
        /// <summary>
        /// Operation is always C_STORE for this type. Instance is only another name for Request, so
        /// both return the same dataset.
        /// </summary>
        internal InstanceReceivedArgs(DicomAssociation RequestAssociation, CommandMessage incoming, int Status)
            : base(RequestAssociation, DicomOperation.C_STORE, incoming, Status)
        {
        }

        /// <summary>
        /// The DicomDataSet that contains the request C_STORE-RQ dataset from the DICOM peer.
        /// </summary>
        public DicomDataSet Instance { get { return this.Request; } }

    }
}
