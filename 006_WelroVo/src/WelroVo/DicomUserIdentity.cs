/*
 * Holds one user identity item, either identity and response types with primary and secondary
 * fields, or a server response alone. GetItemLength walks the item through one AssociationProtocol
 * phase and adds up the bytes each protocol call reports. The PendingPduType value picks the
 * layout. In Phase.First the type byte is only counted and the item length is not computed from
 * the fields.
 */
using WelroVo.Enums;

namespace WelroVo
{
	public class DicomUserIdentity
	{
		private byte identityType;
		
		private byte[] primaryField;
		
		private byte responseType;
		
		private byte[] secondaryField;
		
		private byte[] serverResponse;
		
		public UserIdentityType IdentityType
		{
			get
			{
				return (UserIdentityType)identityType;
			}
			set
			{
				identityType = (byte)value;
			}
		}
		
		public UserIdentityResponseType ResponseType
		{
			get
			{
				return (UserIdentityResponseType)responseType;
			}
			set
			{
				responseType = (byte)value;
			}
		}
		
		public byte[] PrimaryField
		{
			get
			{
				return primaryField;
			}
			set
			{
				primaryField = value;
			}
		}
		
		public byte[] SecondaryField
		{
			get
			{
				return secondaryField;
			}
			set
			{
				secondaryField = value;
			}
		}
		
		public byte[] ServerResponse
		{
			get
			{
				return serverResponse;
			}
			set
			{
				serverResponse = value;
			}
		}
		
		internal uint GetItemLength(AssociationProtocol protocol, Phase phase)
		{
			Priority2 pduType = (Priority2)protocol.PendingPduType;
			uint num = 0u;
			ushort itemLength = 0;
			if (phase != Phase.First)
			{
				// The item-type byte differs between the two layouts; Phase.First counts it as one
				// byte without a protocol call.
				byte itemType = (byte)(pduType == Priority2.Lowest ? 88 : 89);
				num += protocol.WriteByteValue(phase, itemType, TagKind.Standard);
			}
			else
			{
				num = 1u;
			}
			// One zeroed byte follows the item type.
			num += protocol.WriteZeroedValue(phase, 1, TagKind.Standard);
			if (pduType == Priority2.Lowest)
			{
				if (phase != Phase.First)
				{
					// The 6 covers identity type, response type and the two 2-byte length fields;
					// for example, a 5-byte primary and a 3-byte secondary give 14.
					itemLength = (ushort)(6 + PrimaryField.Length);
					if (IdentityType == UserIdentityType.UserNameAndPassword)
					{
						// UserNameAndPassword needs a secondary field, so a null one raises
						// DicomException 551 before anything is written.
						if (SecondaryField == null)
						{
							throw new DicomException(551, IdentityType.ToString());
						}
						itemLength = (ushort)(itemLength + SecondaryField.Length);
					}
				}
				num += protocol.ReadUInt16Swapped(phase, ref itemLength, TagKind.Standard);
				num += protocol.ReadByteValue(phase, ref identityType, TagKind.Standard);
				num += protocol.ReadByteValue(phase, ref responseType, TagKind.Standard);
				ushort primaryLength = 0;
				// A null field counts as zero length.
				if (PrimaryField != null)
				{
					primaryLength = (ushort)PrimaryField.Length;
				}
				num += protocol.ReadUInt16Swapped(phase, ref primaryLength, TagKind.Standard);
				num += protocol.ReadByteArrayValue(phase, ref primaryField, primaryLength, TagKind.Standard);
				ushort secondaryLength = 0;
				if (SecondaryField != null)
				{
					secondaryLength = (ushort)SecondaryField.Length;
				}
				num += protocol.ReadUInt16Swapped(phase, ref secondaryLength, TagKind.Standard);
				num += protocol.ReadByteArrayValue(phase, ref secondaryField, secondaryLength, TagKind.Standard);
			}
			else
			{
				ushort responseLength = 0;
				// Only identity types other than UserName and UserNameAndPassword carry a
				// response; those two get an item length of 2.
				if (ServerResponse != null && IdentityType != UserIdentityType.UserName && IdentityType != UserIdentityType.UserNameAndPassword)
				{
					responseLength = (ushort)ServerResponse.Length;
				}
				itemLength = (ushort)(2 + responseLength);
				num += protocol.ReadUInt16Swapped(phase, ref itemLength, TagKind.Standard);
				num += protocol.ReadUInt16Swapped(phase, ref responseLength, TagKind.Standard);
				num += protocol.ReadByteArrayValue(phase, ref serverResponse, responseLength, TagKind.Standard);
				// An empty response read in Phase.First is stored as null.
				if (phase == Phase.First && serverResponse != null && serverResponse.Length == 0)
				{
					serverResponse = null;
				}
			}
			return num;
		}
	}
}
