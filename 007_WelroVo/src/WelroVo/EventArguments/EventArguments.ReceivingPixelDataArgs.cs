namespace WelroVo.EventArguments
{
    /// <summary>
    /// Pixel or non-pixel data items are sent from main events on reception of data, where relevant. This object gives observers further details relevant to the current state of data
    /// </summary>
    public class ReceivingPixelDataArgs
    {
        readonly DicomAssociation _Asso;
        readonly DicomDataSet _ds;
        /// <summary>
        /// Both references are kept as passed; Dataset is the live object, not a copy.
        /// </summary>
        internal ReceivingPixelDataArgs(DicomAssociation Association, DicomDataSet Dataset)
        {
            this._Asso = Association;
            this._ds = Dataset;
        }
        /// <summary>
        /// Gets the association state of the association involved, which may be useful where multiple associations being observed
        /// </summary>
        public DicomAssociation Association
        {
            get
            {
                return _Asso;
            }
        }
        /// <summary>
        /// Gets the current dataset
        /// </summary>
        public DicomDataSet Dataset
        {
            get
            {
                return _ds;
            }
        }
        /// <summary>
        /// Writes the current dataset directly to disk
        /// </summary>
        /// <param name="FileName">File to write</param>
        public void ReceiveToDisk(string FileName)
        {
            // Saves the dataset as it stands at this point, so data not yet received is not
            // written; the file is overwritten or created by SaveAs.
            Dataset.SaveAs(FileName);
        }
    }
}
