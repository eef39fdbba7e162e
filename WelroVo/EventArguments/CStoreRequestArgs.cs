/*
 * Collects the fields of a C-STORE request command together with the DicomAssociation it arrived
 * on. Code in this assembly creates it with only the association and then fills each command field
 * through the internal setters. Outside code can only read these fields. Any field left unset
 * keeps its default of null or zero.
 */
using System;
using System.Net.Security;
using WelroVo.Enums;
using WelroVo;

namespace WelroVo.EventArguments
{
    public class CStoreRequestArgs : EventArgs
    {
        private string _AffectedSOPClassUID;
        private ushort _Command;
        private ushort _MessageID;
        private ushort _Priority;
        private ushort _CommondDataSetType;

        private string _AffectedSOPInstanceUID;
        /// <summary>
        /// In the DICOM standard, the move originator title and message ID identify the C-MOVE
        /// requester when this store is one of its sub-operations. If they are not assigned, they
        /// stay null and 0.
        /// </summary>
        private string _MoveOriginatorAET;
        private ushort _MoveOriginatorMessageID;
        /// <summary>
        /// Readonly, so the association is fixed at construction, unlike the command fields, which
        /// can still be assigned later.
        /// </summary>
        private readonly DicomAssociation _eAss;
        
        public string AffectedSOPClassUID
        {
            get { return _AffectedSOPClassUID; }
            internal set { _AffectedSOPClassUID = value; }
        }

        public ushort Command
        {
            get { return _Command; }
            internal set { _Command = value; }
        }

        public ushort MessageID
        {
            get { return _MessageID; }
            internal set { _MessageID = value; }
        }

        public ushort Priority
        {
            get { return _Priority; }
            internal set { _Priority = value; }
        }

        public ushort CommondDataSetType
        {
            get { return _CommondDataSetType; }
            internal set { _CommondDataSetType = value; }
        }


        public string AffectedSOPInstanceUID
        {
            get { return _AffectedSOPInstanceUID; }
            internal set { _AffectedSOPInstanceUID = value; }
        }

        public string MoveOriginatorAET
        {
            get { return _MoveOriginatorAET; }
            internal set { _MoveOriginatorAET = value; }
        }

        public ushort MoveOriginatorMessageID
        {
            get { return _MoveOriginatorMessageID; }
            internal set { _MoveOriginatorMessageID = value; }
        }
        internal CStoreRequestArgs(DicomAssociation association)
        {
            this._eAss = association;
        }

        public DicomAssociation Association
        {
            get { return _eAss; }
        }
    }
}
