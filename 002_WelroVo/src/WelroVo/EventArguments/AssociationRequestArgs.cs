/*
 * Event payload for an incoming association request. Handlers can inspect the association and its
 * agreed contexts, and can call Reject to record a refusal. The rejection flag and the result,
 * source and reason codes have internal getters and private setters, so handlers can set them only
 * through Reject and only code inside the assembly can read them.
 */
using System;
using System.ComponentModel;

namespace WelroVo.EventArguments
{
	public class AssociationRequestArgs : EventArgs
	{
		private readonly DicomAssociation association;
		private bool rejected;
		private byte reason;
		private byte source;
		private byte result;

		internal AssociationRequestArgs(DicomAssociation association)
		{
			this.association = association;
			// Every code starts at zero and Rejected starts false, so a request that no handler
			// rejects keeps these defaults.
			Reason = 0;
			Source = 0;
			Result = 0;
			Rejected = false;
		}

		public DicomAssociation Association
		{
			get { return association; }
		}

		public DicomContextCollection Contexts
		{
			get { return Association.AgreedContexts; }
		}

		internal bool Rejected
		{
			get { return rejected; }
			private set { rejected = value; }
		}

		internal byte Reason
		{
			get { return reason; }
			private set { reason = value; }
		}

		internal byte Source
		{
			get { return source; }
			private set { source = value; }
		}

		internal byte Result
		{
			get { return result; }
			private set { result = value; }
		}

		[Obsolete("Please use Overload with 3 parameters for more accurate reporting", false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void Reject(byte Reason)
		{
			// The one-argument form fixes Source and Result at 0x01 and takes only the caller's
			// Reason.
			Rejected = true;
			this.Reason = Reason;
			this.Source = 0x01;
			this.Result = 0x01;
		}

		public void Reject(byte Result, byte Source, byte Reason)
		{
			// Calling Reject again overwrites the earlier codes, and nothing here sets Rejected
			// back to false.
			Rejected = true;
			this.Reason = Reason;
			this.Source = Source;
			this.Result = Result;
		}

	}
}
