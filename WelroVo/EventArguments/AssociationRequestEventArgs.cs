using System;
using System.ComponentModel;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// Event arguments for the <see cref="DicomAssociation.AssociationRequestReceived"/> event.
    /// The event is raised when WelroVo is an SCP and an  association is requested. 
    /// </summary>
    public class AssociationRequestEventArgs : EventArgs
    {
        private readonly DicomAssociation assocHandle;
        private bool rejected;
        private byte reasonField;
        private byte sourceField;
        private byte resultField;

        /// <summary>
        /// A new request starts accepted, with Result, Source and Reason all 0. The Rejected flag,
        /// not these bytes, records whether Reject was called.
        /// </summary>
        internal AssociationRequestEventArgs(DicomAssociation association)
        {
            assocHandle = association;
            Reason = 0;
            Source = 0;
            Result = 0;
            Rejected = false;
        }

        /// <summary>
        /// The <see cref="DicomAssociation"/> relating to the request.
        /// </summary>
        public DicomAssociation Association
        {
            get
            {
                return assocHandle;
            }
        }

        /// <summary>
        /// The <see cref="DicomContextCollection"/> that will be negotiated once the Association is accepted.
        /// </summary>
        public DicomContextCollection Contexts
        {
            get
            {
                // This reads the association's AgreedContexts each time, so it reflects whatever
                // the association currently holds.
                return Association.AgreedContexts;
            }
        }

        internal bool Rejected
        {
            get
            {
                return rejected;
            }
            private set
            {
                rejected = value;
            }   

        }
        internal byte Reason
        {
            get
            {
                return reasonField;
            }
            private set
            {
                reasonField = value;
            }
        }

        internal byte Source
        {
            get
            {
                return sourceField;
            }
            private set
            {
                sourceField = value;
            }
        }

        internal byte Result
        {
            get
            {
                return resultField;
            }
            private set
            {
                resultField = value;
            }
        }

        /// <summary>
        /// Rejects an association.
        /// </summary>
        /// <param name="Reason"> 0 - Reason-no-reason-given 1 - Application-context-name-not-supported 2 - Calling-AE-title-not-recognized 7 - Called-AE-title-not-recognized</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Please use Overload with 3 parameters for more accurate reporting")]
        public void Reject(byte Reason)
        {
            // This obsolete overload sets Result and Source to 1 and marks the request as
            // rejected.
            Rejected = true;
            this.Reason = Reason;
            Source = 1;
            Result = 1;
        }
        /// <summary>
        /// Rejects an association.
        /// </summary>
        /// <param name="Result">1- Rejected permanently 2- Rejected temporarily</param>
        /// <param name="Source">1- DICOM UL service User 2- DICOM UL service-provider (ACSE related function) 3- DICOM UL service-provider (Presentation related function)</param>
        /// <param name="Reason">For Source=service-user:, 1 - no-reason-given 2 - application-context-name-not-supported 3 - calling-AE-title-not-recognized 7 - Called-AE-title-not-recognized
        ///For Source=ACSE-related function:, 1 - no-reason-given 2 - protocol-version-not-supported
        ///For Source=Presentation-related function:, 1 - temporary-congestion 2 - local-limit-exceeded </param>
        public void Reject(byte Result, byte Source, byte Reason)
        {
            // Rejected is what marks the request as refused. Result, Source and Reason are stored
            // as given, with no range check against the documented codes.
            Rejected = true;
            this.Reason = Reason;
            this.Source = Source;
            this.Result = Result;
        }

    }
}
