using System;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// AssociationRequestArgs is a custom event argument class for an incoming association request, which may be rejected
    /// </summary>
    public class AssociationRequestArgs
    {
        private byte m_reason;
        private byte m_source;
        private byte m_result;
        private Boolean m_Rejected;
        private WelroVo.DicomAssociation m_association;

        /// <summary>
        /// Starts out not rejected, with Result, Source and Reason all zero; these only change
        /// through a Reject call.
        /// </summary>
        internal AssociationRequestArgs(DicomAssociation association)
        {
            m_association = association;
            m_reason = 0;
            m_source = 0;
            m_result = 0;
            this.m_Rejected = false;
        }

        /// <summary>
        /// The current Association to which the event belongs
        /// </summary>
        public DicomAssociation Association
        {
            get { return this.m_association; }
        }


        /// <summary>
        /// The agreed DicomContextCollection of the Association to which the event belongs.
        /// </summary>
        public DicomContextCollection Contexts { get { return m_association.AgreedContexts; } }

        /// <summary>
        /// Causes the generation of a DicomReject message to be returned to the requesting AE.
        /// </summary>
        /// <param name="Reason">The byte to be reported in the Reject message in the final transmission
        /// to the requesting AE</param>
        ///<remarks>This method has been replaced by Reject( Result,Source,Reason)  </remarks>
        [System.Obsolete("Please use Overload with 3 parameters for more accurate reporting")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void Reject(byte Reason)
        {
            this.m_Rejected = true;
            this.m_reason = Reason;
            this.m_source = 1;
            this.m_result = 1;
        }

        /// <summary>
        /// Causes the generation of a DicomReject message to be returned to the requesting AE.
        /// </summary>
        /// <param name="Result">The Result byte to be reported in the Reject message in the final transmission</param>
        /// <param name="Source">The Source byte to be reported in the Reject message in the final transmission</param>
        /// <param name="Reason">The Reason byte to be reported in the Reject message in the final transmission</param>
        public void Reject(byte Result, byte Source, byte Reason)
        {
            // Only this overload sets Rejected. Calling it again overwrites all three bytes, so
            // the last call wins.
            this.m_Rejected = true;
            this.m_reason = Reason;
            this.m_source = Source;
            this.m_result = Result;
        }

        internal Boolean Rejected { get { return this.m_Rejected; } }

        internal byte Reason { get { return this.m_reason; } }

        internal byte Source { get { return this.m_source; } }

        internal byte Result { get { return this.m_result; } }
    }
}
