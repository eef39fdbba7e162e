/*
 * Carries what is needed to decide on replacing a UID: the dataset, the reason, a proposed new
 * UID, a transfer syntax and an untyped quality value. Every property has a public setter, so any
 * holder of the object can change any of these values.
 */
using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    public class ChangeUidArgs
    {
        private DicomDataSet _dicomds;
        private ChangeUidReason _reason;
        private string _newuid;
        private bool _allowchange;
        private string _transfersyntax;
        private object _quality;

        /// <summary>
        /// Only code in this assembly can build it. NewUID is filled at once from
        /// DicomGlobal.NewUID, so it holds a usable value even if nobody sets it. AllowChange
        /// starts true, so the change is permitted unless it is set to false.
        /// </summary>
        internal ChangeUidArgs(DicomDataSet mydicomds, ChangeUidReason reason, string ts, object quality)
        {
            this.DataSet = mydicomds;
            this.Reason = reason ;
            this.NewUID = DicomGlobal.NewUID();
            this.AllowChange = true;
            this.TransferSyntax = ts;
            this.Quality = quality;
        }
        public DicomDataSet DataSet
        {
            get { return _dicomds; }
            set { _dicomds = value; }
        }

        public ChangeUidReason Reason
        {
            get { return _reason; }
            set { _reason = value; }
        }

        public string NewUID
        {
            get { return _newuid; }
            set { _newuid = value; }
        }
        
        public bool AllowChange
        {
            get { return _allowchange; }
            set { _allowchange = value; }
        }
        public string TransferSyntax
        {
            get { return _transfersyntax; }
            set { _transfersyntax = value; }
        }

        public object Quality
        {
            get { return _quality; }
            set { _quality = value; }
        }
    }
}
