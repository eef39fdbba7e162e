/*
 * Carries the association a response arrived on, together with a return status the handler can
 * set.
 */
namespace WelroVo.EventArguments
{
	public class ResponseReceivedArgs
	{
		#region Private members
		private WelroVo.DicomAssociation _association;
		private ushort _returnStatus;
		#endregion
		#region Constructors
		internal ResponseReceivedArgs(DicomAssociation association)
		{
			this._association = association;
		}
		#endregion
		#region Public properties
		public WelroVo.DicomAssociation Association
		{
			get { return this._association; }
		}

        /// <summary>
        /// Stored as a ushort, so values outside 0 to 65535 wrap: setting -1 reads back as 65535.
        /// </summary>
        public int ReturnStatus { get { return this._returnStatus; } set { this._returnStatus = (ushort)value; } }
		#endregion
	}
}
