using System;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// Event Arguments for when a Response is received
    /// </summary>
    public class ResponseReceivedEventArgs : EventArgs
    {
        // readonly fields
        private readonly DicomAssociation assocHandle;
        /// <summary>
        /// Starts at 0 and is writable by any handler, so the value seen depends on handler order.
        /// </summary>
        int returnStatusField;

        internal ResponseReceivedEventArgs(DicomAssociation association) => assocHandle = association;

        /// <summary>
        /// The handle of the association on which the Response was received
        /// </summary>
        public DicomAssociation Association => assocHandle;

        /// <summary>
        /// The status returned in the response
        /// </summary>
        public int ReturnStatus
        {
            get => returnStatusField;
            // Any int is accepted. No check is made against the status values a response can
            // carry.
            set => returnStatusField = value;
        }
    }
}
