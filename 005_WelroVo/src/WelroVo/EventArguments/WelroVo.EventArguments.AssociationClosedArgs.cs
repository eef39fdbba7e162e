namespace WelroVo.EventArguments
{
    /// <summary>
    /// Event data raised once an association has been closed.
    /// </summary>
    public class AssociationClosedArgs
    {
        private readonly DicomAssociation _Association;
        /// <summary>
        /// Used internally to signal Association is closed
        /// </summary>
        internal AssociationClosedArgs(DicomAssociation A)
        {
            // The closed association is held for the handler to inspect.
            _Association = A;
        }
        /// <summary>
        /// Provides a reference to the association which has been closed
        /// </summary>
        public DicomAssociation Association { get { return _Association; } }
    }
}
