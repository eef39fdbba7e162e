/*
 * Carries the fields of a user identity item and moves them through an AssociationSession in a
 * single Write method. The session's PduType picks one of two layouts: identity type, response
 * flag, primary and secondary fields, or a server response only. Each field is passed by ref to
 * the session calls, so one call sequence serves whether mode is zero or not.
 */
namespace WelroVo
{
    public class DicomUserIdentity
    {
        private byte identityType;
        private byte responseType;
        private byte[] primaryField;
        private byte[] secondaryField;
        private byte[] serverResponse;
        public Enums.UserIdentityType IdentityType
        {
            get
            {
                return (Enums.UserIdentityType)this.identityType;
            }
            set
            {
                this.identityType = (byte) value;
            }
        }
        public Enums.UserIdentityResponseType ResponseType
        {
            get
            {
                return (Enums.UserIdentityResponseType)this.responseType;
            }
            set
            {
                this.responseType = (byte) value;
            }
        }
        public byte[] PrimaryField
        {
            get
            {
                return this.primaryField;
            }
            set
            {
                this.primaryField = value;
            }
        }
        public byte[] SecondaryField
        {
            get
            {
                return this.secondaryField;
            }
            set
            {
                this.secondaryField = value;
            }
        }
        public byte[] ServerResponse
        {
            get
            {
                return this.serverResponse;
            }
            set
            {
                this.serverResponse = value;
            }
        }
        /// <summary>
        /// Returns the sum of what each session call returns. When mode is zero the item type byte
        /// is not passed to the session, and the total starts at 1 in its place.
        /// </summary>
        internal uint Write(AssociationSession session, LogCategory mode)
        {
            Endianness kind = (Endianness)session.PduType;
            uint result = 0;
            ushort length = 0;
            if (mode != 0)
            {
                // 88 goes with the primary and secondary layout, and 89 with the server response
                // layout.
                byte itemType = kind == Endianness.a ? (byte)88 : (byte)89;
                result += session.WriteByteValue(mode, itemType, global::ReadOptions.d);
            }
            else
            {
                result = 1;
            }
            result += session.WriteUInt16Padding(mode, (ushort)1, global::ReadOptions.d);
            if (kind == Endianness.a)
            {
                if (mode != 0)
                {
                    // 6 covers the identity type byte, the response byte and the two 2-byte length
                    // fields. For example, a 5-byte primary and an 8-byte secondary under
                    // UserNameAndPassword give 6 + 5 + 8 = 19. PrimaryField must be set, since its
                    // Length is read without a null check.
                    length = (ushort)(6 + this.PrimaryField.Length);
                    if (this.IdentityType == Enums.UserIdentityType.UserNameAndPassword)
                    {
                        // A user name with password requires a secondary field. Without one the
                        // item is rejected with DicomException 551, after the type and padding
                        // have already gone to the session.
                        if (this.SecondaryField == null)
                        {
                            throw new DicomException(551, this.IdentityType.ToString());
                        }
                        length = (ushort)(length + this.SecondaryField.Length);
                    }
                }
                result += session.TransferUInt16Element(mode, ref length, global::ReadOptions.d);
                result += session.TransferByte(mode, ref this.identityType, global::ReadOptions.d);
                result += session.TransferByte(mode, ref this.responseType, global::ReadOptions.d);

                // A null field is sent as length 0, and that same length bounds how many bytes
                // TransferByteArray moves.
                ushort primaryLength = this.PrimaryField != null ? (ushort)this.PrimaryField.Length : (ushort)0;
                result += session.TransferUInt16Element(mode, ref primaryLength, global::ReadOptions.d);
                result += session.TransferByteArray(mode, ref this.primaryField, primaryLength, global::ReadOptions.d);

                ushort secondaryLength = this.SecondaryField != null ? (ushort)this.SecondaryField.Length : (ushort)0;
                result += session.TransferUInt16Element(mode, ref secondaryLength, global::ReadOptions.d);
                result += session.TransferByteArray(mode, ref this.secondaryField, secondaryLength, global::ReadOptions.d);
            }
            else
            {
                ushort responseLength = 0;
                // Only identity types other than the two user-name kinds count a server response;
                // for those two the length stays 0 even when ServerResponse is set. Example: a
                // 4-byte response gives an item length of 2 + 4 = 6.
                if (this.ServerResponse != null
                    && this.IdentityType != Enums.UserIdentityType.UserName
                    && this.IdentityType != Enums.UserIdentityType.UserNameAndPassword)
                {
                    responseLength = (ushort)this.ServerResponse.Length;
                }
                length = (ushort)(2 + responseLength);
                result += session.TransferUInt16Element(mode, ref length, global::ReadOptions.d);
                result += session.TransferUInt16Element(mode, ref responseLength, global::ReadOptions.d);
                result += session.TransferByteArray(mode, ref this.serverResponse, responseLength, global::ReadOptions.d);
                // With mode zero an empty response array is turned into null, so callers can test
                // ServerResponse against null alone.
                if (mode == 0 && this.serverResponse != null && this.serverResponse.Length == 0)
                {
                    this.serverResponse = null;
                }
            }
            return result;
        }
    }
}
