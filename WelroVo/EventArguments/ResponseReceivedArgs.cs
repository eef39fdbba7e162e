/*
 * Gives a handler the association and a settable status for a received response.
 */
using System;

namespace WelroVo.EventArguments
{
    public class ResponseReceivedArgs : EventArgs
    {
        private ushort returnStatus;
        private readonly DicomAssociation association;

        internal ResponseReceivedArgs(DicomAssociation association)
        {
            this.association = association;
        }

        public DicomAssociation Association
        {
            get
            {
                return this.association;
            }
        }

        public int ReturnStatus
        {
            get
            {
                return this.returnStatus;
            }
            // The int is cast to ushort, so in an unchecked context 65537 becomes 1 and -1 becomes
            // 65535, and the getter returns that stored value.
            set
            {
                this.returnStatus = (ushort)value;
            }
        }
    }
}
