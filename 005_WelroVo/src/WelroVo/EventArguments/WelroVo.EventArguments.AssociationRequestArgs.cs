using System;
using System.ComponentModel;
namespace WelroVo.EventArguments
{
    /// <summary>
    /// Event data for an incoming association request; a handler may reject it through Reject.
    /// </summary>
    public class AssociationRequestArgs : EventArgs
    {
        private readonly DicomAssociation _Association;
        private bool _Rejected;
        private byte _Reason;
        private byte _Source;
        private byte _Result;

        /// <summary>
        /// Provides information when an association is requested
        /// </summary>
        internal AssociationRequestArgs(DicomAssociation A)
        {
            _Association = A;
            // All rejection fields start at zero and Rejected false, so the request is accepted
            // unless a handler rejects it.
            Reason = 0;
            Source = 0;
            Result = 0;
            Rejected = false;
        }

        /// <summary>
        /// current association
        /// </summary>
        public DicomAssociation Association { get { return _Association; } }
        
        /// <summary>
        /// Supported presentation contexts
        /// </summary>
        public DicomContextCollection Contexts { get { return Association.AgreedContexts; } }

        /// <summary>
        /// Rejection status
        /// </summary>
        internal bool Rejected { get { return _Rejected; } private set { _Rejected = value; } }
        /// <summary>
        /// Rejection reason
        /// </summary>
        internal byte Reason { get { return _Reason; } private set { _Reason = value; } }
        /// <summary>
        /// Rejection source reported when the request is rejected.
        /// </summary>
        internal byte Source { get { return _Source; } private set { _Source = value; } }
        /// <summary>
        /// Rejection result reported when the request is rejected.
        /// </summary>
        internal byte Result { get { return _Result; } private set { _Result = value; } }

        /// <summary>
        /// This overload marks the request rejected and fills in Source and Result as 1.
        /// </summary>
        [Obsolete("Please use Overload with 3 parameters for more accurate reporting")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Reject(byte Reason)
        {
            Rejected = true;
            this.Reason = Reason;
            Source = 1;
            Result = 1;
        }

        /// <summary>
        /// Marks the request rejected and records result, source and reason; a later call
        /// overwrites an earlier one.
        /// </summary>
        public void Reject(byte Result, byte Source, byte Reason)
        {
            Rejected = true;
            this.Reason = Reason;
            this.Source = Source;
            this.Result = Result;
        }
    }
}
