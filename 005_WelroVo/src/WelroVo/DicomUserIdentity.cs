/*
 * Stores a user identity item (identity type, response flag, primary and secondary fields, server
 * response) and moves it through an AssociationBase in one Write method. Write picks its layout
 * from the association's PduType: value 1 carries the identity fields, and any other value carries
 * only the server response. Every A_1 value runs the same sequence of Transfer calls. Fields are
 * passed by ref, so those calls may read them or replace them, and Write returns the sum of the
 * counts they report.
 */
using WelroVo.Enums;

namespace WelroVo
{
    public class DicomUserIdentity
    {
        /// <summary>
        /// These are raw bytes so they can be passed by ref to TransferByte; the enum properties
        /// cast to and from them.
        /// </summary>
        byte identity_type;
        byte[] m_primary_field;
        byte positive_response_requested;
        byte[] m_secondary_field;
        byte[] m_server_response;

        public UserIdentityType IdentityType
        {
            get => (UserIdentityType)identity_type;
            set => identity_type = (byte)value;
        }

        public UserIdentityResponseType ResponseType
        {
            get => (UserIdentityResponseType)positive_response_requested;
            set => positive_response_requested = (byte)value;
        }

        public byte[] PrimaryField
        {
            get => m_primary_field;
            set => m_primary_field = value;
        }

        public byte[] SecondaryField
        {
            get => m_secondary_field;
            set => m_secondary_field = value;
        }

        public byte[] ServerResponse
        {
            get => m_server_response;
            set => m_server_response = value;
        }

        internal uint Write(AssociationBase A_0, Alignment2 A_1)
        {
            byte value = A_0.PduType;
            uint on = 0u;
            ushort num = 0;

            // When A_1 is Alignment2.Left, the leading type byte is not transferred but counted as
            // one; otherwise 0x58 is sent for PduType 1 and 0x59 for any other value.
            if (A_1 == Alignment2.Left)
            {
                on = 1u;
            }
            else
            {
                on += A_0.TransferByteValue(A_1, (byte)(value == 1 ? 0x58 : 0x59), ByteOrder.Default);
            }

            on += A_0.ClearBytes(A_1, (ushort)1, ByteOrder.Default);

            if (value == 1)
            {
                // The item length is computed only outside Left mode; in Left mode num starts at
                // zero and may be set by the ref transfer call.
                if (A_1 != Alignment2.Left)
                {
                    // The 6 counts the identity type and response bytes plus the two 2-byte length
                    // fields; a 5-byte primary and 3-byte secondary give 6 + 5 + 3 = 14.
                    num = (ushort)(6 + PrimaryField.Length);

                    if (IdentityType == UserIdentityType.UserNameAndPassword)
                    {
                        // Only UserNameAndPassword requires a secondary field; without one, error
                        // 551 is raised with the identity type's name.
                        if (SecondaryField == null)
                            throw new DicomException(551, IdentityType.ToString());

                        num += (ushort)SecondaryField.Length;
                    }
                }

                on += A_0.TransferUInt16Fragmented(A_1, ref num, ByteOrder.Default);

                // identity type
                on += A_0.TransferByte(A_1, ref identity_type, ByteOrder.Default);

                // response type
                on += A_0.TransferByte(A_1, ref positive_response_requested, ByteOrder.Default);

                ushort num_bytes_primary;

                // A null field is written with a length of zero, and the same holds for the
                // secondary field below.
                if (PrimaryField != null)
                    num_bytes_primary = (ushort)PrimaryField.Length;
                else
                    num_bytes_primary = (ushort)0;

                on += A_0.TransferUInt16Fragmented(A_1, ref num_bytes_primary, ByteOrder.Default);
                on += A_0.TransferBytes(A_1, ref m_primary_field, num_bytes_primary, ByteOrder.Default);

                ushort num_bytes_secondary;

                if (SecondaryField != null)
                    num_bytes_secondary = (ushort)SecondaryField.Length;
                else
                    num_bytes_secondary = (ushort)0;

                on += A_0.TransferUInt16Fragmented(A_1, ref num_bytes_secondary, ByteOrder.Default);
                on += A_0.TransferBytes(A_1, ref m_secondary_field, num_bytes_secondary, ByteOrder.Default);
            }
            else
            {
                // server response
                ushort num_server_response_bytes;

                if (ServerResponse != null)
                    num_server_response_bytes = (ushort)ServerResponse.Length;
                else
                    num_server_response_bytes = (ushort)0;

                // The 2 covers the response length field itself: a 4-byte response gives an item
                // length of 6, and a null response gives 2.
                num = (ushort)(num_server_response_bytes + 2);

                on += A_0.TransferUInt16Fragmented(A_1, ref num, ByteOrder.Default);
                on += A_0.TransferUInt16Fragmented(A_1, ref num_server_response_bytes, ByteOrder.Default);
                on += A_0.TransferBytes(A_1, ref m_server_response, num_server_response_bytes, ByteOrder.Default);

                // After a Left-mode transfer an empty response is set back to null, so a
                // zero-length response reads the same as none.
                if (A_1 == Alignment2.Left && m_server_response != null && m_server_response.Length == 0)
                    m_server_response = null;
            }

            // This is the sum of the byte counts reported by each Transfer call, plus the one
            // counted for the type byte in Left mode.
            return on;
        }
    }
}
