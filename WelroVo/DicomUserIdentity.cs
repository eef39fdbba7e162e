/*
 * Holds a user identity's type, response flag and byte fields, and moves them through an
 * AssociationHandler as one length-prefixed item. Write picks between two layouts: a field layout
 * with primary and secondary values when the handler's PduType is Priority2.Lowest, and a
 * response-only layout otherwise. In ScanMode.Default the handler seems to fill the ref lengths,
 * since the code then allocates arrays of those lengths before passing them on.
 */
namespace WelroVo
{
	#region Using directives

	using WelroVo.Enums;
	using System;

	#endregion

	public class DicomUserIdentity
	{
		/// <summary>
		/// Type and response flag are kept as raw bytes so they can go by ref to WriteByte; the
		/// enum properties only cast.
		/// </summary>
		byte identityType;
		byte[] primaryField;
		byte responseType;
		byte[] secondaryField;
		byte[] serverResponse;

		public UserIdentityType IdentityType
		{
			get
			{
				return (UserIdentityType) this.identityType;
			}
			set
			{
				this.identityType = (byte) value;
			}
		}

		public UserIdentityResponseType ResponseType
		{
			get
			{
				return (UserIdentityResponseType) this.responseType;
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
		/// Returns the sum of the byte counts that the handler calls report, plus 1 for the type
		/// byte in Default mode.
		/// </summary>
		internal UInt32 Write(AssociationHandler handler, ScanMode mode)
		{
			Priority2 pduType = (Priority2) handler.PduType;
			UInt32 length = 0U;
			ushort itemLength = 0;
			int primaryOffset = 0;
			int secondaryOffset = 0;
			int responseOffset = 0;

			if (mode == ScanMode.Default)
			{
				// In Default mode the type byte goes to no handler call and is only counted as one
				// byte.
				length = 1U;
			}
			else
			{
				int typeOffset = 0;
				byte[] itemType = new byte[1];
				// Byte 88 marks the Lowest layout and 89 the other one.
				itemType[0] = pduType == Priority2.Lowest ? (byte) 88 : (byte) 89;
				length += handler.WriteArray(mode, itemType, ref typeOffset, 1U, TagKind.PdvHeaderSegment, 0U);
			}
			length += handler.WriteUInt16Value(mode, 1, TagKind.PdvHeaderSegment);

			if (pduType == Priority2.Lowest)
			{
				if (mode != ScanMode.Default)
				{
					// The 6 counts the type byte, the response byte and two 2-byte length fields,
					// so a 5-byte primary and a 3-byte secondary give 14. Outside Default mode
					// PrimaryField must be set here.
					itemLength = (ushort) (6 + PrimaryField.Length);
					if (IdentityType == UserIdentityType.UserNameAndPassword)
					{
						// A name-and-password identity needs its secondary field before the length
						// can be worked out.
						if (SecondaryField == null)
							throw new DicomException(551, IdentityType.ToString());
						itemLength = (ushort) (itemLength + SecondaryField.Length);
					}
				}
				length += handler.WriteItem<ushort>(mode, ref itemLength, TagKind.PdvHeaderSegment, 2U);
				length += handler.WriteByte(mode, ref this.identityType, TagKind.PdvHeaderSegment);
				length += handler.WriteByte(mode, ref this.responseType, TagKind.PdvHeaderSegment);

				// A null primary field counts as length 0.
				ushort primaryLength = PrimaryField != null ? (ushort) PrimaryField.Length : (ushort) 0;
				length += handler.WriteItem<ushort>(mode, ref primaryLength, TagKind.PdvHeaderSegment, 2U);
				// Existing arrays are reused; an array is created only when none is set.
				if (mode == ScanMode.Default && primaryLength > 0 && this.primaryField == null)
					this.primaryField = new byte[primaryLength];
				length += handler.WriteArray(mode, this.primaryField, ref primaryOffset, primaryLength, TagKind.PdvHeaderSegment, 0U);

				// Only a name-and-password identity carries a secondary field.
				ushort secondaryLength = SecondaryField != null && IdentityType == UserIdentityType.UserNameAndPassword
					? (ushort) SecondaryField.Length
					: (ushort) 0;
				length += handler.WriteItem<ushort>(mode, ref secondaryLength, TagKind.PdvHeaderSegment, 2U);
				if (mode == ScanMode.Default && secondaryLength > 0 && this.secondaryField == null)
					this.secondaryField = new byte[secondaryLength];
				length += handler.WriteArray(mode, this.secondaryField, ref secondaryOffset, secondaryLength, TagKind.PdvHeaderSegment, 0U);
				return length;
			}

			// Only identity types other than UserName and UserNameAndPassword carry a server
			// response.
			ushort responseLength = ServerResponse != null
				&& IdentityType != UserIdentityType.UserName
				&& IdentityType != UserIdentityType.UserNameAndPassword
				? (ushort) ServerResponse.Length
				: (ushort) 0;
			// The 2 counts the response length field, so a 10-byte response gives 12.
			itemLength = (ushort) (2 + responseLength);
			length += handler.WriteItem<ushort>(mode, ref itemLength, TagKind.PdvHeaderSegment, 2U);
			length += handler.WriteItem<ushort>(mode, ref responseLength, TagKind.PdvHeaderSegment, 2U);
			if (mode == ScanMode.Default && responseLength > 0 && this.serverResponse == null)
				this.serverResponse = new byte[responseLength];
			length += handler.WriteArray(mode, this.serverResponse, ref responseOffset, responseLength, TagKind.PdvHeaderSegment, 0U);
			// An empty response array becomes null, so a zero length and a missing response look
			// the same to callers.
			if (mode == ScanMode.Default && this.serverResponse != null && this.serverResponse.Length == 0)
				this.serverResponse = null;
			return length;
		}
	}
}
