namespace WelroVo.EventArguments
{
    /// <summary>
    /// ReceivingPixelData is a custom event arguments class, to return the details of the current pixeldata stream, when using the DicomStreamData
    /// native event to implement a custom pixel data stream handler.
    /// </summary>
    public class ReceivingPixelDataArgs
    {
        private WelroVo.DicomAssociation _Association;
        private DicomDataSet m_Dataset;

        /// <summary>
        /// The DicomAssociation to which the pixel data stream belongs
        /// </summary>
        public WelroVo.DicomAssociation Association { get { return this._Association; } private set { this._Association = value; } }

        /// <summary>
        /// The dataset format of the pixeldata stream.  For compression, this will be a single frame, and then the individual frame tags.
        /// For normal data, this will be a single empty explicit tag, containing the total sum of the pixel data stream length.
        /// </summary>
        public DicomDataSet Dataset { get { return this.m_Dataset; } private set { this.m_Dataset = value; } }
        
        /// <summary>
        /// Both values are set once here; the setters are private, so handlers can read the stream
        /// layout but not replace it.
        /// </summary>
        internal ReceivingPixelDataArgs(WelroVo.DicomAssociation association, DicomDataSet dataset)
        {
            Association = association;
            Dataset = dataset;

        }
             
    }
}
