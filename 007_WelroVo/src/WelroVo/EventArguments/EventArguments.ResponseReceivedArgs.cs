using System;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// Information supplied to observers when response received from a DICOM association
    /// </summary>
    public class ResponseReceivedArgs : EventArgs
    {
        DicomAssociation _cmd;
        /// <summary>
        /// Stored as ushort; the setter truncates, so 65536 becomes 0 and -1 becomes 65535.
        /// </summary>
        ushort status;
        internal ResponseReceivedArgs(DicomAssociation Association)
        {
            this._cmd = Association;
        }
        /// <summary>
        /// The association on which the response arrived
        /// </summary>
        public DicomAssociation Association
        {
            get
            {
                return _cmd;
            }
        }
        /// <summary>
        /// Return status of the response, 0 is success
        /// </summary>
        public int ReturnStatus
        {
            get
            {
                // Widened back to int, so reads are always in the range 0 to 65535.
                return status;
            }
            set
            {
                status = (ushort)value;
            }
        }
    }
}
