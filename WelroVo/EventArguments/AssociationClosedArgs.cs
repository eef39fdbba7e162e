namespace WelroVo.EventArguments
{
    /// <summary>
    /// AssociationClosedArgs is a custom event arguments class, to return the association that has now closed down
    /// </summary>
    public class AssociationClosedArgs
    {
        private WelroVo.DicomAssociation _association;

        /// <summary>
        /// The DicomAssociation of the recently closed conversation.
        /// </summary>
        public WelroVo.DicomAssociation Association { get { return this._association; } }

        /// <summary>
        /// Only holds the association reference; the getter gives the same object that was closed,
        /// not a copy of its state.
        /// </summary>
        internal AssociationClosedArgs(DicomAssociation association)
        {
            this._association = association;

        }

    }
}
