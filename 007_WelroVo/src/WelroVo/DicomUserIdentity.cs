/*
 * Sizes and serializes the user identity sub-item of an association, using whether the session is
 * in requestor state to choose between two layouts: the request carries identity type, response
 * request flag, primary field and secondary field, while the other side carries only a server
 * response. GetEncodedLength passes every field by ref through the same sequence of session calls
 * in each mode. It adds up the byte counts those calls return. Lengths are computed from the
 * current fields only when mode is not Lowest.
 */
using WelroVo.Enums;

namespace WelroVo {
    public class DicomUserIdentity {
        private byte userIdentityType;
        private byte[] identityPrimaryField;
        private byte positiveResponseRequest;
        private byte[] identitySecondaryField;
        private byte[] serverResponse;

        public UserIdentityType IdentityType {
            get {
                return (UserIdentityType)userIdentityType;
            }
            set {
                userIdentityType = (byte)value;
            }
        }

        public UserIdentityResponseType ResponseType {
            get {
                return (UserIdentityResponseType)positiveResponseRequest;
            }
            set {
                positiveResponseRequest = (byte)value;
            }
        }

        public byte[] PrimaryField {
            get {
                return identityPrimaryField;
            }
            set {
                identityPrimaryField = value;
            }
        }

        public byte[] SecondaryField {
            get {
                return identitySecondaryField;
            }
            set {
                identitySecondaryField = value;
            }
        }

        public byte[] ServerResponse {
            get {
                return serverResponse;
            }
            set {
                serverResponse = value;
            }
        }

        /// <summary>
        /// Returns the total bytes counted for the item. In Lowest mode it starts at 1 for the
        /// already consumed type byte instead of calling the session for it.
        /// </summary>
        internal uint GetEncodedLength(AssociationSession session, Priority2 mode) {
            EncodingState state = (EncodingState)session.protocolState;
            uint length = 0u;
            ushort itemLength = 0;
            // The requestor state picks item type 88 and any other state picks 89.
            if (mode != Priority2.Lowest) {
                if (state == EncodingState.Requestor) {
                    length += session.WriteByteValue(mode, 88, ReadOptions.Default);
                } else {
                    length += session.WriteByteValue(mode, 89, ReadOptions.Default);
                }
            } else {
                // item type has already been consumed
                length = 1u;
            }
            length += session.WriteZeroedValue(mode, 1, ReadOptions.Default); // reserved
            if (state == EncodingState.Requestor) {
                if (mode != Priority2.Lowest) {
                    // primary field
                    itemLength = (ushort)(6 + PrimaryField.Length);
                    // and secondary field if required
                    if (IdentityType == UserIdentityType.UserNameAndPassword) {
                        // A name-and-password identity must have its secondary field set before
                        // encoding, otherwise error 551 is raised naming the type.
                        if (SecondaryField == null) {
                            throw new DicomException(551, IdentityType.ToString());
                        }
                        itemLength = (ushort)(itemLength + SecondaryField.Length);
                    }
                }
                length += session.ReadUInt16Chunked(mode, ref itemLength, ReadOptions.Default);
                length += session.ReadByteValue(mode, ref userIdentityType, ReadOptions.Default);
                length += session.ReadByteValue(mode, ref positiveResponseRequest, ReadOptions.Default);
                // primary field
                ushort primaryFieldLength = (ushort)(PrimaryField != null ? PrimaryField.Length : 0);
                length += session.ReadUInt16Chunked(mode, ref primaryFieldLength, ReadOptions.Default);
                length += session.ReadByteArrayFixed(mode, ref this.identityPrimaryField, (uint)primaryFieldLength, ReadOptions.Default);
                // secondary field
                ushort secondaryFieldLength = (ushort)(SecondaryField != null ? SecondaryField.Length : 0);
                length += session.ReadUInt16Chunked(mode, ref secondaryFieldLength, ReadOptions.Default);
                length += session.ReadByteArrayFixed(mode, ref this.identitySecondaryField, (uint)secondaryFieldLength, ReadOptions.Default);
            } else {
                ushort serverResponseLength = 0;
                // The response length is counted as zero when the type is UserName or
                // UserNameAndPassword, even if ServerResponse is set.
                if (ServerResponse != null && IdentityType != UserIdentityType.UserName && IdentityType != UserIdentityType.UserNameAndPassword) {
                    serverResponseLength = (ushort)ServerResponse.Length;
                }
                // The 2 is the response's own length prefix, so a 4-byte response gives an item
                // length of 6.
                itemLength = (ushort)(2 + serverResponseLength);
                length += session.ReadUInt16Chunked(mode, ref itemLength, ReadOptions.Default);
                length += session.ReadUInt16Chunked(mode, ref serverResponseLength, ReadOptions.Default);
                length += session.ReadByteArrayFixed(mode, ref this.serverResponse, (uint)serverResponseLength, ReadOptions.Default);
                // In Lowest mode an empty response is turned into null, so callers see no response
                // as null rather than as a zero-length array.
                if (mode == Priority2.Lowest && serverResponse != null && serverResponse.Length == 0) {
                    this.serverResponse = null;
                }
            }
            return length;
        }
    }
}
