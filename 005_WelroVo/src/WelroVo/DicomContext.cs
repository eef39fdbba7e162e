/*
 * Holds one presentation context of an association and moves it to and from the codec. Public
 * properties read the abstract syntax, read or set the offered and accepted transfer syntaxes and
 * reject the context, with each setter gated on the protocolState value. Role and
 * extended-negotiation properties find or add items keyed by the abstract syntax UID in a
 * UserInformation object shared with the association. Serialize writes or parses the item through
 * a DicomElementCodec, branching on item type 32 or any other type, and moves protocolState to
 * Ordering.Third after handling a non-32 item.
 */
using System.Collections.Generic;

using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
	/// <summary>
	/// A presentation context negotiated within a DICOM association.
	/// </summary>
	public class DicomContext {
		internal AssociationBase.AbstractSyntaxItem abstractSyntax;
		/// <summary>
		/// Gates the setters: AcceptedTS and Reject need Ordering.Second, OfferedTS needs
		/// Ordering.First2, and Serialize sets Ordering.Third for non-32 items.
		/// </summary>
		internal Ordering protocolState;
		internal byte contextId;
		/// <summary>
		/// Serialize logs zero as accepted for item type 33. Reject stores the caller's reason, and
		/// setting AcceptedTS resets it to zero.
		/// </summary>
		internal byte rejectReason;
		internal AssociationBase.TransferSyntaxItem transferSyntax;
		internal List<AssociationBase.TransferSyntaxItem> offeredTransferSyntaxes;
		internal byte itemType;
		/// <summary>
		/// Shared with the association, not owned; the role and extended-negotiation lookups read
		/// and append to its lists.
		/// </summary>
		private AssociationBase.UserInformation userInformation;
		private object tag;

		internal DicomContext (byte itemType, Ordering protocolState, AssociationBase.UserInformation userInformation) {
			this.itemType = itemType;
			rejectReason = 0;
			transferSyntax = new AssociationBase.TransferSyntaxItem ("");
			abstractSyntax = new AssociationBase.AbstractSyntaxItem ("");
			offeredTransferSyntaxes = new List<AssociationBase.TransferSyntaxItem> ();
			contextId = 0;
			this.protocolState = protocolState;
			this.userInformation = userInformation;
		}

		/// <summary>
		/// Sets only the shared user information. All other fields keep their default values, so
		/// the syntax items and the offered list stay null until something assigns them.
		/// </summary>
		internal DicomContext (AssociationBase.UserInformation userInformation) {
			this.userInformation = userInformation;
		}

		public object Tag {
			get { return tag; }
			set { tag = value; }
		}

		public string AbstractSyntax {
			get { return AeTitle.c (abstractSyntax.Uid); }
		}

		public string AcceptedTS {
			get { return AeTitle.c (transferSyntax.Uid); }
			set {
				// Accepting is allowed only in Ordering.Second, and any other state throws error
				// 33. Setting a syntax also clears an earlier rejection.
				if (protocolState != Ordering.Second)
					throw new DicomException ((DicomErrorSource)null, 33);
				transferSyntax.Uid = AeTitle.b (value);
				rejectReason = 0;
			}
		}

		public string[] OfferedTS {
			get {
				string[] result = new string[offeredTransferSyntaxes.Count];
				for (int index = 0; index < offeredTransferSyntaxes.Count; index++)
					result[index] = AeTitle.c (offeredTransferSyntaxes[index].Uid);
				return result;
			}
			set {
				if (protocolState != Ordering.First2)
					throw new DicomException ((DicomErrorSource)null, 34);
				// Replaces the whole offered list. Null and empty entries are skipped, so an array
				// holding only blanks leaves the list empty.
				offeredTransferSyntaxes.Clear ();
				string[] syntaxes = value;
				for (int index = 0; index < syntaxes.Length; index++) {
					string syntax = syntaxes[index];
					if (syntax != null && syntax != "")
						offeredTransferSyntaxes.Add (new AssociationBase.TransferSyntaxItem (AeTitle.c (AeTitle.b (syntax))));
				}
			}
		}

		public byte ContextID {
			get { return contextId; }
		}

		public bool RequestorSCURole {
			// Even reading adds a role selection item for this abstract syntax to the shared user
			// information when none exists.
			get { return GetOrAddRoleItem ().IsScu; }
			set { GetOrAddRoleItem ().IsScu = value; }
		}

		public bool RequestorSCPRole {
			get { return GetOrAddRoleItem ().IsScp; }
			set { GetOrAddRoleItem ().IsScp = value; }
		}

		public byte[] ExtendedNegotiationValues {
			get {
				// Creation happens only in Ordering.First2. In other states a missing item makes
				// the getter return null and the setter throw error 540. A newly created item
				// starts with empty ServiceData.
				AssociationBase.ExtendedNegotiationItem item = GetOrAddContextItem (protocolState == Ordering.First2);
				if (item == null)
					return null;
				return item.ServiceData;
			}
			set {
				AssociationBase.ExtendedNegotiationItem item = GetOrAddContextItem (protocolState == Ordering.First2);
				if (item == null)
					throw new DicomException (540);
				item.ServiceData = value;
			}
		}

		internal DicomContext CloneWith (AssociationBase.UserInformation userInformation) {
			// MemberwiseClone copies fields shallowly, so the syntax items are rebuilt and keep
			// the clone's UID edits apart from this instance. The offered list is new but holds
			// the same item objects, and Tag stays shared.
			DicomContext clone = MemberwiseClone () as DicomContext;
			clone.abstractSyntax = new AssociationBase.AbstractSyntaxItem ("");
			clone.abstractSyntax.Uid = abstractSyntax.Uid;
			clone.transferSyntax = new AssociationBase.TransferSyntaxItem ("");
			clone.transferSyntax.Uid = transferSyntax.Uid;
			clone.offeredTransferSyntaxes = new List<AssociationBase.TransferSyntaxItem> (offeredTransferSyntaxes);
			clone.userInformation = userInformation;
			return clone;
		}

		public void Reject (byte Reason) {
			// Rejection needs Ordering.Second, like AcceptedTS, and it blanks the accepted
			// transfer syntax.
			if (protocolState != Ordering.Second)
				throw new DicomException ((DicomErrorSource)null, 33);
			rejectReason = Reason;
			transferSyntax.Uid = AeTitle.b ("");
		}

		internal AssociationBase.RoleSelectionItem GetOrAddRoleItem () {
			AssociationBase.RoleSelectionItem item = null;
			// Every entry is scanned with no early exit, so when several match the abstract syntax
			// UID, the last one wins.
			foreach (AssociationBase.RoleSelectionItem role in userInformation.RoleSelections) {
				if (AeTitle.c (role.SopClassUid, abstractSyntax.Uid))
					item = role;
			}
			if (item == null) {
				item = new AssociationBase.RoleSelectionItem ();
				item.SopClassUid = abstractSyntax.Uid;
				userInformation.RoleSelections.Add (item);
			}
			return item;
		}

		internal AssociationBase.ExtendedNegotiationItem GetOrAddContextItem (bool create) {
			AssociationBase.ExtendedNegotiationItem item = null;
			foreach (AssociationBase.ExtendedNegotiationItem negotiation in userInformation.ExtendedNegotiations) {
				if (AeTitle.c (negotiation.SopClassUid, abstractSyntax.Uid))
					item = negotiation;
			}
			if (item == null && create) {
				item = new AssociationBase.ExtendedNegotiationItem ();
				item.SopClassUid = abstractSyntax.Uid;
				item.ServiceData = new byte[0];
				userInformation.ExtendedNegotiations.Add (item);
			}
			return item;
		}

		internal ushort Serialize (DicomElementCodec codec, Alignment2 direction) {
			uint length = 0u;
			AssociationBase.ItemHeader header = new AssociationBase.ItemHeader ();
			header.ItemType = itemType;
			if (direction == Alignment2.Center)
				header.ItemLength = (ushort)(Serialize (codec, Alignment2.Right) - 4);
			header.WriteItemHeader (codec, direction);
			length += codec.TransferByte (direction, ref contextId, ByteOrder.d);
			length += codec.ClearBytes (direction, (ushort)1, ByteOrder.d);
			// For item type 32 the reason byte goes through the codec as zero, and any value the
			// transfer leaves there is reset afterwards.
			if (itemType == 32)
				rejectReason = 0;
			length += codec.TransferByte (direction, ref rejectReason, ByteOrder.d);
			if (itemType == 32)
				rejectReason = 0;
			length += codec.ClearBytes (direction, (ushort)1, ByteOrder.d);
			LogWriter.LogFormat ((Loggable)codec, direction, LogLevel.L_DETAILED, "  Presentation Context {0:G}", (int)contextId);

			if (itemType == 33) {
				if (rejectReason == 0)
					LogWriter.LogDirection ((Loggable)codec, direction, LogLevel.L_DETAILED, "    Accepted");
				else
					LogWriter.LogFormat ((Loggable)codec, direction, LogLevel.L_DETAILED, "    Rejected - reason= {0:D}", (int)rejectReason);
			}

			if (itemType == 32) {
				// The Left path reads the item-type byte and only logs a value other than 48. That
				// byte is not added to length.
				if (direction == Alignment2.Left) {
					byte abstractType = 0;
					codec.TransferByte (direction, ref abstractType, ByteOrder.d);
					if (abstractType != 48)
						LogWriter.LogDirection ((Loggable)codec, direction, LogLevel.L_WARN, "Non Abst - value = " + abstractType);
				}
				// An empty abstract syntax is replaced by a fixed default UID before the item is
				// handled.
				if (AeTitle.c (abstractSyntax.Uid, ""))
					abstractSyntax.Uid = AeTitle.b ("1.2.840.10008.5.1.4.1.1.7");
				length += abstractSyntax.WriteItem (codec, direction);
				LogWriter.LogDirection ((Loggable)codec, direction, LogLevel.L_DETAILED, "    Abst Syntax=" + AeTitle.c (abstractSyntax.Uid));

				if (direction != Alignment2.Left) {
					foreach (AssociationBase.TransferSyntaxItem syntax in offeredTransferSyntaxes) {
						LogWriter.LogDirection ((Loggable)codec, direction, LogLevel.L_DETAILED, "      Transfer Syntax=" + AeTitle.c (syntax.Uid));
						length += syntax.WriteItem (codec, direction);
					}
				} else {
					// Parses transfer syntax items until the bytes counted reach the header's
					// ItemLength, and appends each one to the offered list.
					while (length < header.ItemLength) {
						byte syntaxType = 0;
						codec.TransferByte (direction, ref syntaxType, ByteOrder.d);
						if (syntaxType != 64)
							LogWriter.LogFormat (null, direction, LogLevel.L_ERROR, "Unknown type (should be Transfer Contect item- {0:X})", (int)syntaxType);
						AssociationBase.TransferSyntaxItem syntax = new AssociationBase.TransferSyntaxItem ();
						length += syntax.WriteItem (codec, direction);
						LogWriter.LogDirection ((Loggable)codec, direction, LogLevel.L_DETAILED, "      Transfer Syntax=" + AeTitle.c (syntax.Uid));
						offeredTransferSyntaxes.Add (syntax);
					}
				}
			} else {
				byte syntaxType = 64;
				if (direction == Alignment2.Left)
					codec.TransferByte (direction, ref syntaxType, ByteOrder.d);
				// A byte other than 64 is logged and codec.ReleaseSegment is called in place of
				// handling the transfer syntax. Outside Left, syntaxType stays 64.
				if (syntaxType != 64) {
					LogWriter.LogFormat (null, direction, LogLevel.L_ERROR, "Unknown type (should be Transfer Context item- {0:X})", (int)syntaxType);
					codec.ReleaseSegment (ByteOrder.d);
				} else {
					length += transferSyntax.WriteItem (codec, direction);
					LogWriter.LogDirection ((Loggable)codec, direction, LogLevel.L_DETAILED, "      Transfer Syntax=" + AeTitle.c (transferSyntax.Uid));
				}
				protocolState = Ordering.Third;
			}
			// The 4 added here is the header size, counted in the returned length.
			return (ushort)(length + 4u);
		}
	}
}
