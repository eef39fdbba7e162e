/*
 * Carries the association and the status of a received response to event handlers.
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
			get { return association; }
		}

		/// <summary>
		/// The status is stored as a ushort, so in an unchecked context a set of -1 reads back as
		/// 65535 and 65536 reads back as 0.
		/// </summary>
		public int ReturnStatus
		{
			get { return returnStatus; }
			set { returnStatus = (ushort)value; }
		}
	}
}
