namespace WelroVo.EventArguments
{
    /// <summary>
    /// Information available to observers when a presentation state created or transmitted
    /// </summary>
    public class PSLabelCreatedArgs
    {
        /// <summary>
        /// All three properties have public setters and no checks, so any of them may be null or
        /// replaced by a handler.
        /// </summary>
        DicomLabel _label;
        DicomDataSet _presentationState;
        /// <summary>
        /// Holds the single item currently being sent, separate from the whole presentation state.
        /// </summary>
        DicomDataSet _presentationStateItem;
        /// <summary>
        /// The label information used to create the presentation state
        /// </summary>
        public DicomLabel Label
        {
            get
            {
                return _label;
            }
            set
            {
                _label = value;
            }
        }
        /// <summary>
        /// The current presentation state
        /// </summary>
        public DicomDataSet PresentationState
        {
            get
            {
                return _presentationState;
            }
            set
            {
                _presentationState = value;
            }
        }
        /// <summary>
        /// The current presentation state item being sent
        /// </summary>
        public DicomDataSet PresentationStateItem
        {
            get
            {
                return _presentationStateItem;
            }
            set
            {
                _presentationStateItem = value;
            }
        }
    }
}
