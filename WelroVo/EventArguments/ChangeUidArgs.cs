using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    /// <summary>Provides information regarding a change uid operation</summary>
    public class ChangeUidArgs
    {
        private DicomDataSet dataset;
        private ChangeUidReason reason;
        private string newUID;
        private bool allowChange;
        private string transferSyntax;
        private object quality;

        /// <summary>
        /// Quality is typed as object, so its runtime type is whatever the caller passed.
        /// TransferSyntax and Quality are only carried here and never examined.
        /// </summary>
        internal ChangeUidArgs(DicomDataSet DataSet, ChangeUidReason Reason, string TransferSyntax, object Quality) 
        {
            this.DataSet = DataSet;
            this.Reason = Reason;
            // A fresh UID is generated for every instance. This happens even if a handler later
            // replaces it or sets AllowChange to false.
            this.NewUID = DicomGlobal.NewUID();
            // The change goes ahead by default, so a handler must set this to false to stop it.
            this.AllowChange = true;
            this.TransferSyntax = TransferSyntax;
            this.Quality = Quality;
        }

        /// <summary>The dataset to apply the change to. ChangeUid by default does a deep traverse 
        /// of the dataset and any child datasets</summary>
        public DicomDataSet DataSet 
        { 
            get { return dataset; } 
            set { dataset = value; } 
        }

        /// <summary>The reason for the change operation</summary>
        public ChangeUidReason Reason 
        { 
            get { return reason; } 
            set { reason = value; } 
        }

        /// <summary>The new uid to substitute. Generated internally</summary>
        public string NewUID 
        { 
            get { return newUID; }
            // Nothing is checked on assignment, so a null or malformed UID from a handler is
            // stored as given.
            set { newUID = value; }
        }

        /// <summary>Set this to false to prevent the operation continuing</summary>
        public bool AllowChange 
        { 
            get { return allowChange; } 
            set { allowChange = value; } 
        }

        /// <summary>The transfer syntax associated with a DICOM image</summary>
        public string TransferSyntax 
        { 
            get { return transferSyntax; } 
            set { transferSyntax = value; } 
        }

        /// <summary>The object quality associated with a DICOM image - normally jpeg quality</summary>
        public object Quality 
        {
            get { return quality; }
            set { quality = value; }
        }
    }
}
