using WelroVo.Enums;
using System;


namespace WelroVo.EventArguments
{
    /// <summary>
    /// OperationBaseArgs is a base class for most of the DICOM operation event args. 
    /// It contains relevant, common properties to each of the DICOM services.
    /// </summary>
    public class OperationBaseArgs
    {
        private CommandMessage m_incoming;
        private DicomAssociation m_RequestAssociation;
        private DicomOperation m_Operation;
        private int m_Status;
        private DicomDataSet m_ResultDataSet;
        private DicomDataSet m_Errors;

        /// <summary>
        /// Errors always starts as an empty dataset created with ValidationTypes.None, so handlers
        /// can add to it without a null check.
        /// </summary>
        internal OperationBaseArgs(DicomAssociation RequestAssociation, DicomOperation Operation, CommandMessage incoming, int Status)
        {
            this.Status = Status;
            this.RequestAssociation = RequestAssociation;
            this.Operation = Operation;
            this.Incoming = incoming;
            this.Errors = new DicomDataSet(ValidationTypes.None);
        }

        /// <summary>
        /// Request, Command and PresentationContextId all read through this message, so they throw
        /// if it is null.
        /// </summary>
        internal CommandMessage Incoming { get { return this.m_incoming; } set { this.m_incoming = value; } }

        /// <summary>
        /// The Presentation Context ID agreed for this DICOM operation
        /// </summary>
        public byte PresentationContextId { get { return this.Incoming.Priority; } }

        /// <summary>
        /// The DicomAssociation of the requesting Application Entity 
        /// </summary>
        public DicomAssociation RequestAssociation { get { return this.m_RequestAssociation; } private set { this.m_RequestAssociation = value; } }

        /// <summary>
        /// The DicomDataSet that contains the request from the DICOM peer.
        /// </summary>
        public DicomDataSet Request { get { return this.Incoming.CommandSet.IdentifierSet; } }

        /// <summary>
        /// The DicomDataSet that contains only the Command Data elements (Group 0x0000) for the received DICOM operation.
        /// </summary>
        public DicomDataSet Command { get { return this.Incoming.CommandSet; } }

        /// <summary>
        /// DicomAssociation of the requesting Application Entity 
        /// </summary>
        /// <remarks>Replaced by RequestAssociation</remarks>
        [Obsolete("Please use RequestAssociation instead")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public DicomAssociation Association { get { return this.RequestAssociation; } }

        /// <summary>
        /// The Operation Type of the current DICOM operation
        /// </summary>
        public WelroVo.Enums.DicomOperation Operation { get { return this.m_Operation; } private set { this.m_Operation = value; } }

        /// <summary>
        /// The current status of the DICOM operation
        /// </summary>
        public int Status { get { return this.m_Status; } set { this.m_Status = value; } }

        /// <summary>
        /// A bespoke response dataset for this operation, created empty on first access.
        /// </summary>
        public DicomDataSet ResultDataSet
        {
            // Lazily creates an empty dataset on first read, so reading this property alone makes
            // it non-null; assigning null resets it to be recreated on the next read.
            get
            {
                if (this.m_ResultDataSet == null)
                    this.m_ResultDataSet = new DicomDataSet();
                return this.m_ResultDataSet;
            }
            set { this.m_ResultDataSet = value; }
        }

        /// <summary>
        /// Explains any soft failures if the returned status was PendingWarning
        /// </summary>
        public DicomDataSet Errors { get { return this.m_Errors; } private set { this.m_Errors = value; } }
    }
}
