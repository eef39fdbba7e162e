namespace WelroVo.EventArguments
{
	/// <summary>
	/// Provides the information required by the <see cref="E:WelroVo.DicomServer.AssociationClosed"/> event.
	/// </summary>
	public class AssociationClosedArgs
	{
		private readonly DicomAssociation association;

		/// <summary>
		/// Only the library creates these arguments, when an association has closed.
		/// </summary>
		internal AssociationClosedArgs( DicomAssociation closedAssociation )
		{
			association = closedAssociation;
		}

		/// <summary>
		/// Gets the DicomAssociation that has been closed.
		/// </summary>
		public DicomAssociation Association
		{
			get { return association; }
		}
	}
}
