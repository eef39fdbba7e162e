namespace WelroVo.EventArguments
{
    /// <summary>
    /// Information supplied to observers when a new TDicomImage control is created with MakeControl. Technical.
    /// </summary>
    public class MakeControlArgs
    {
        /// <summary>
        /// Nothing is set here, so Image stays null until a handler assigns it.
        /// </summary>
        DicomImage _image;
        /// <summary>
        /// Sets the Image parameter of the new TDicomImage control
        /// </summary>
        public DicomImage Image
        {
            get
            {
                return _image;
            }
            set
            {
                // No validation; the handler's value is what the new control receives.
                _image = value;
            }
        }
    }
}
