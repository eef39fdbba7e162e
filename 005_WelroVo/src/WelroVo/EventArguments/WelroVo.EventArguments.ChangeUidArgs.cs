using System;
using WelroVo.Enums;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// Event data raised before a dataset's UID is replaced, letting a handler supply its own UID
    /// or veto the change.
    /// </summary>
    public class ChangeUidArgs
    {
        private DicomDataSet _DataSet;
        private ChangeUidReason _Reason;
        private string _NewUID;
        private bool _AllowChange;
        private string _TransferSyntax;
        private Object _Quality;
        /// <summary>
        /// Provides data when the UID of a dataset is about to be changed
        /// </summary>
        /// <param name="dataSet">
        /// Dataset to have UID changed
        /// </param>
        /// <param name="reason">
        /// Reason UID is being changed
        /// </param>
        /// <param name="transferSyntax">
        /// Transfer syntax dataset is being examined for 
        /// </param>
        /// <param name="quality">
        /// Quality profile
        /// </param>
        internal ChangeUidArgs(DicomDataSet dataSet, ChangeUidReason reason, string transferSyntax, Object quality)
        {
            // The dataset, reason, transfer syntax and quality are stored as given, with no null
            // checks.
            DataSet = dataSet;
            Reason = reason;
            // A fresh UID is allocated up front, so a handler only needs to set NewUID to
            // substitute its own value.
            NewUID = DicomGlobal.NewUID();
            // The change goes ahead by default; a handler must set AllowChange to false to prevent
            // it.
            AllowChange = true;
            TransferSyntax = transferSyntax;
            Quality = quality;
           
        }
        /// <summary>
        /// Provides access to the dataset being examined for a change in UID
        /// </summary>
        public DicomDataSet DataSet { get { return _DataSet; } set { _DataSet = value; } }
        /// <summary>
        /// Describes the reason the UID is being changed
        /// </summary>
        public ChangeUidReason Reason { get { return _Reason; } set { _Reason = value; } }
        /// <summary>
        /// Gets or sets the new UID allocated
        /// </summary>
        public string NewUID { get { return _NewUID; } set { _NewUID = value; } }
        /// <summary>
        /// Set to false, what is to happen is not to take place
        /// </summary>
        public bool AllowChange { get { return _AllowChange; } set { _AllowChange = value; } }

        /// <summary>
        /// Gets or sets the transfer syntax UID being examined
        /// </summary>
        public string TransferSyntax { get { return _TransferSyntax; } set { _TransferSyntax = value; } }
        /// <summary>
        /// Get or sets profile quality
        /// </summary>
        public Object Quality { get { return _Quality; } set { _Quality = value; } }


    }
}
