/*
 * Specializes OperationBaseArgs for the C_STORE operation. The received dataset is the base
 * Request, and the file name is read from that dataset's filePath each time it is asked for.
 */
using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    public class InstanceReceivedArgs : OperationBaseArgs
    {
        internal InstanceReceivedArgs(DicomAssociation association, DicomCommand command, int index) : base(association, DicomOperation.C_STORE, command, index)
        {
        }

        public DicomDataSet Instance
        {
            get { return base.Request; }
        }
        public string ReceivedFilename
        {
            get { return this.Instance.filePath; }
        }
    }
}
