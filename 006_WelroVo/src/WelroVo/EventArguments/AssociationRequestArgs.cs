using System;
using System.ComponentModel;
using WelroVo;

namespace WelroVo.EventArguments
{
	/// <summary>Provides information regarding an Association request</summary>
	public class AssociationRequestArgs : EventArgs
	{
		private readonly DicomAssociation assoc;
		private bool rejected;
		private byte reason;
        private byte source;
		private byte result;

		/// <summary>
		/// Every request starts as accepted, with result, source and reason all zero. Only a Reject
		/// call changes these values.
		/// </summary>
		internal AssociationRequestArgs(DicomAssociation assoc)
		{
			this.assoc = assoc;
			this.Reason = 0;
            this.Source = 0;
			this.Result = 0;
			this.Rejected = false;
		}

		/// <summary>The Association that is requested</summary>
		public DicomAssociation Association { get { return assoc; } }

		/// <summary>The contexts agreed during Association negotiation</summary>
		public DicomContextCollection Contexts { get { return this.Association.AgreedContexts; } }

		/// <summary>
		/// The setter is private, so a handler can mark the request rejected only through Reject.
		/// </summary>
		internal bool Rejected { get { return rejected; } private set { rejected = value; } }

		/// <summary>The Reason for rejecting an Association</summary>
		internal byte Reason { get { return reason; } private set { reason = value; } }

        /// <summary>The Source for rejecting an Association</summary>
        internal byte Source { get { return source; } private set { source = value; } }

		/// <summary>The Result for rejecting an Association</summary>
		internal byte Result { get { return result; } private set { result = value; } }

		/// <summary>Rejects the Association - reason as per the standard</summary>
		/// <param name="Reason">The rejection reason</param>
		[EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Please use Overload with 3 parameters for more accurate reporting")]
        public void Reject(byte Reason)
        {
            this.Reason = Reason;
            this.Source = 1; // User
            this.Result = 1; // Rejected
            this.Rejected = true;
        }

        /// <summary>Rejects the Association - reason as per the standard</summary>
        /// <param name="Result">The rejection result</param>
        /// <param name="Source">The rejection source</param>
        /// <param name="Reason">The rejection reason</param>
		public void Reject(byte Result, byte Source, byte Reason)
		{
			// The three codes are stored exactly as given. No range check is made here, so the
			// caller must supply values from the standard.
			this.Rejected = true;
			this.Reason = Reason;
            this.Source = Source;
			this.Result = Result;
		}
	}
}
