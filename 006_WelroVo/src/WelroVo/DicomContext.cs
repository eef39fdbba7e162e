/*
 * Holds one presentation context from an association negotiation: an abstract syntax, the transfer
 * syntaxes offered for it, the one accepted, and a reject reason. Serialize reads, writes or
 * measures it as a PDU item. The State field controls which edits are allowed: accepting or
 * rejecting needs Fast, changing the offered syntaxes needs Default2, and serializing a non-0x20
 * item in any phase moves the state to Precise. Role selection and extended negotiation data are
 * not stored on the context; they are found, or created when missing, in the shared
 * UserInformation by matching the abstract syntax UID, so contexts with the same UID share one
 * entry.
 */
using System.Collections.Generic;
using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo
{
        /// <summary>
        /// Defines a context in which information objects and the associated transfer syntaxes 
        /// are negotiated
        /// </summary>
        public class DicomContext
        {
                internal AssociationProtocol.AbstractSyntaxItem AbstractSyntaxValue;
                /// <summary>
                /// Controls which edits are allowed: Fast permits AcceptedTS and Reject, and
                /// Default2 permits OfferedTS and lets extended negotiation items be created.
                /// </summary>
                internal RenderMode State;
                /// <summary>
                /// Passed by ref to the codec in Serialize, so a reading pass fills it in place.
                /// </summary>
                internal byte ContextId;
                /// <summary>
                /// Zero means accepted; Serialize forces it to zero for item type 0x20.
                /// </summary>
                internal byte RejectReason;
                internal AssociationProtocol.PresentationContextAcItem AcceptedSyntax;
                /// <summary>
                /// Filled by Serialize when reading a 0x20 item, and encoded from this list in the
                /// other phases.
                /// </summary>
                internal List<AssociationProtocol.PresentationContextAcItem> OfferedSyntaxes;
                /// <summary>
                /// 0x20 selects the layout with an abstract syntax and offered list in Serialize;
                /// any other value selects the layout with a single accepted syntax.
                /// </summary>
                internal byte ItemType;
                /// <summary>
                /// Shared with sibling contexts; GetScuRole and GetSopItem append entries to it.
                /// </summary>
                private AssociationProtocol.UserInformation userInformation;

                /// <summary>
                /// Starts with empty syntax items, no offered syntaxes, context id 0 and no reject
                /// reason, so Serialize can read into or write from these fields at once.
                /// </summary>
                internal DicomContext(byte itemType, RenderMode state, AssociationProtocol.UserInformation userInformation)
                {
                        ItemType = itemType;
                        RejectReason = 0;
                        AcceptedSyntax = new AssociationProtocol.PresentationContextAcItem("");
                        AbstractSyntaxValue = new AssociationProtocol.AbstractSyntaxItem("");
                        OfferedSyntaxes = new List<AssociationProtocol.PresentationContextAcItem>();
                        ContextId = 0;
                        State = state;
                        this.userInformation = userInformation;
                }

                /// <summary>
                /// Sets only the user information; the syntax items and the offered list stay null
                /// until assigned.
                /// </summary>
                internal DicomContext(AssociationProtocol.UserInformation userInformation)
                {
                        this.userInformation = userInformation;
                }

                public object Tag
                {
                        get;
                        set;
                }
                /// <summary>
                /// The SOP class to used by both entities
                /// </summary>
                public string AbstractSyntax
                {
                        get
                        {
                                // The stored value is parsed UID data, so it is formatted back
                                // into its string form on every read.
                                return DicomUid.Format(AbstractSyntaxValue.Value);
                        }
                }
                /// <summary>
                /// The accepted transfer syntax
                /// </summary>
                public string AcceptedTS
                {
                        get
                        {
                                return DicomUid.Format(AcceptedSyntax.Value);
                        }
                        set
                        {
                                // Accepting is only allowed in the Fast state; in any other state
                                // the call throws error 33, the same error Reject uses.
                                if (State == RenderMode.Fast)
                                {
                                        AcceptedSyntax.Value = DicomUid.Parse(value);
                                        // Clearing the reason means that accepting after a Reject
                                        // undoes the rejection.
                                        RejectReason = 0;
                                }
                                else
                                        throw new DicomException((DataElementCodec)null, 33);
                        }
                }
                /// <summary>
                /// An array of proposed transfer syntaxes
                /// </summary>
                public string[] OfferedTS
                {
                        get
                        {

                                // Builds a new array on each call, so changing the returned array
                                // does not change the context.
                                string[] result = new string[OfferedSyntaxes.Count];
                                for (int n = 0; n < OfferedSyntaxes.Count; n++)
                                {
                                        result[n] = DicomUid.Format(OfferedSyntaxes[n].Value);
                                }
                                return result;
                        }
                        set
                        {
                                // The setter replaces the whole list and works only in the
                                // Default2 state; otherwise it throws error 34.
                                if (State == RenderMode.Default2)
                                {
                                        OfferedSyntaxes.Clear();
                                        // A null array is treated as empty, which leaves the list
                                        // cleared.
                                        foreach (string v in value ?? new string[0])
                                        {
                                                // Null and empty entries are skipped; every other
                                                // value is parsed and formatted back, so it is
                                                // stored in normalized form.
                                                if (v != null && v != "")
                                                        OfferedSyntaxes.Add(new AssociationProtocol.PresentationContextAcItem(DicomUid.Format(DicomUid.Parse(v))));
                                        }

                                }
                                else
                                        throw new DicomException((DataElementCodec)null, 34);
                        }
                }
                /// <summary>
                /// The ID of this context (used in PDVs being sent across the network)
                /// </summary>
                public byte ContextID
                {
                        get
                        {
                                return ContextId;
                        }
                }
                /// <summary>
                /// Whether the requestor proposes the SCU role for this SOP class
                /// </summary>
                public bool RequestorSCURole
                {
                        get
                        {
                                // Even a read goes through GetScuRole, which adds a role entry to
                                // the shared user information if none matches.
                                return GetScuRole().ScuRole;
                        }
                        set
                        {
                                GetScuRole().ScuRole = value;
                        }
                }
                /// <summary>
                /// Whether the requestor proposes the SCP role for this SOP class
                /// </summary>
                public bool RequestorSCPRole
                {
                        get
                        {
                                return GetScuRole().ScpRole;
                        }
                        set
                        {
                                GetScuRole().ScpRole = value;
                        }
                }
		/// <summary>
		/// Retrieve or set extension negotiation values and data
		/// </summary>
		public byte[] ExtendedNegotiationValues
		{
			get {
				// In the Default2 state even reading creates an empty entry when none exists; in
				// other states a missing entry yields null.
				AssociationProtocol.ExtendedNegotiation item = GetSopItem(State == RenderMode.Default2);
				if (item == null)
					return null;
				else
					return item.Data;
			}
			set {
				// Outside Default2 a value can only be written into an entry that already exists;
				// otherwise the setter throws error 540.
				AssociationProtocol.ExtendedNegotiation item = GetSopItem(State == RenderMode.Default2);
				if (item == null)
                                        throw new DicomException(540);
				else
					item.Data = value;
			}

		}

                /// <summary>
                /// Clones this context so that it is bound to another UserInformation.
                /// </summary>
                internal DicomContext MakeCopy(AssociationProtocol.UserInformation info)
                {
                    // AcceptedSyntax and AbstractSyntaxValue are copied, so accepting, rejecting
                    // or rewriting them in the copy leaves the source alone. The list container is
                    // new, but the offered items themselves are still shared.
                    DicomContext newone = this.MemberwiseClone() as DicomContext;
                    newone.AbstractSyntaxValue = new AssociationProtocol.AbstractSyntaxItem("");
                    newone.AbstractSyntaxValue.Value = AbstractSyntaxValue.Value;
                    newone.AcceptedSyntax = new AssociationProtocol.PresentationContextAcItem("");
                    newone.AcceptedSyntax.Value = AcceptedSyntax.Value;
                    newone.OfferedSyntaxes = new List<AssociationProtocol.PresentationContextAcItem>(this.OfferedSyntaxes);
                    // Rebinds the copy, so its role and extended negotiation lookups act on the
                    // new user information.
                    newone.userInformation = info;
                    return newone;
                }
                /// <summary>
                /// In the case of a rejected association request specify the reason for this
                /// </summary>
                public void Reject(byte Reason)
                {
                        // Rejecting needs the Fast state, just like AcceptedTS.
                        if (State == RenderMode.Fast)
                        {
                                RejectReason = Reason;
                                // Clears the accepted syntax so that a rejected context carries no
                                // transfer syntax.
                                AcceptedSyntax.Value = DicomUid.Parse("");
                        }
                        else
                                throw new DicomException((DataElementCodec)null, 33);


                }
                /// <summary>
                /// Creates a suitable SCU/SCP item
                /// </summary>
                internal AssociationProtocol.RoleSelection GetScuRole()
                {
                        AssociationProtocol.RoleSelection result = null;

                        // The loop has no break, so if several entries share the UID, the last one
                        // wins.
                        foreach (AssociationProtocol.RoleSelection v in userInformation.RoleSelections)
                        {
                                if (DicomUid.AreEqual(v.SopClassUid, AbstractSyntaxValue.Value))
                                {
                                        result = v;
                                }

                        }
                        // When nothing matches, a new entry is created for this abstract syntax
                        // and added to the shared list, so later calls find it.
                        if (result == null)
                        {
                                result = new AssociationProtocol.RoleSelection();
                                result.SopClassUid = AbstractSyntaxValue.Value;
                                userInformation.RoleSelections.Add(result);

                        }
                        return result;
                }
                /// <summary>
                /// Retrieves or creates a suitable SOP Item. If not found and create==false, return null
                /// </summary>
                /// <param name="create">Whether or not to create an item if not found</param>
                internal AssociationProtocol.ExtendedNegotiation GetSopItem(bool create)
                {
			AssociationProtocol.ExtendedNegotiation result = null;

			// As in GetScuRole, the last matching entry is returned.
			foreach (AssociationProtocol.ExtendedNegotiation v in userInformation.ExtendedNegotiations)
			{
                                if (DicomUid.AreEqual(v.SopClassUid, AbstractSyntaxValue.Value))
				{
					result = v;
				}

			}
			// New entries start with empty data rather than null, so ExtendedNegotiationValues
			// returns an empty array for them.
			if (result == null && create)
			{
				result = new AssociationProtocol.ExtendedNegotiation();
                                result.SopClassUid = AbstractSyntaxValue.Value;
                                result.Data = new byte[0];
				userInformation.ExtendedNegotiations.Add(result);


			}
			return result;


		}
                /// <summary>
                /// Reads, writes or measures this item, depending on the phase
                /// </summary>
                /// <param name="codec">The stream codec to use</param>
                /// <param name="phase">The processing phase</param>
                internal ushort Serialize(FragmentedValueCodec codec, Phase phase)
                {
                        // Counts only the body bytes; the 4-byte header is added back on return.
                        uint result = 0;
                        AssociationProtocol.ItemHeader header = new AssociationProtocol.ItemHeader();
                        header.ItemType = ItemType;
                        // When writing, a nested measuring pass gives the full size, and its 4
                        // header bytes are subtracted to get the body length. For example, a
                        // 30-byte body measures 34, so Length becomes 30.
                        if (phase == Phase.Second)
                                header.Length = (ushort)(Serialize(codec, Phase.Third) - 4);

                        header.WriteItemHeader(codec, phase);
                        // Context id, a reserved byte, the reason byte and another reserved byte,
                        // each counted as one byte of the body.
                        result += codec.ReadByteValue(phase, ref ContextId, TagKind.ItemSegment);
                        result += codec.WriteZeroedValue(phase, 1, TagKind.ItemSegment);
                        // Request items must carry zero here, so the byte is cleared before
                        // writing and again after reading, whatever the stream held.
                        if (ItemType == 0x20)
                                RejectReason = 0;
                        result += codec.ReadByteValue(phase, ref RejectReason, TagKind.ItemSegment);
                        if (ItemType == 0x20)
                                RejectReason = 0;
                        result += codec.WriteZeroedValue(phase, 1, TagKind.ItemSegment);
                        Logger.LogFormattedInt(codec, phase, LogLevel.L_DETAILED, "  Presentation Context {0:G}", ContextId);

                        // Only items other than 0x20 report acceptance, based on the reason byte.
                        if (ItemType == 0x21)
                        {
                                if (RejectReason == 0)
                                        Logger.LogDirection(codec, phase, LogLevel.L_DETAILED, "    Accepted");
                                else
                                        Logger.LogFormattedInt(codec, phase, LogLevel.L_DETAILED, "    Rejected - reason= {0:D}", RejectReason);
                        }

                        if (ItemType == 0x20)
                        {
                                // While reading, the type byte of the abstract syntax sub-item is
                                // consumed here; a value other than 0x30 is only logged as a
                                // warning.
                                if (phase == Phase.First)
                                {
                                        byte type = 0;
                                        codec.ReadByteValue(phase, ref type, TagKind.ItemSegment);
                                        if (type != 0x30)
                                                Logger.LogDirection(codec, phase, LogLevel.L_WARN, "Non Abst - value = " + type);
                                }
                                // If no abstract syntax was set, a fixed default UID is written in
                                // its place.
                                if (DicomUid.AreEqual(AbstractSyntaxValue.Value, ""))
                                        AbstractSyntaxValue.Value = DicomUid.Parse("1.2.840.10008.5.1.4.1.1.7");
                                result += AbstractSyntaxValue.WriteItem(codec, phase);
                                Logger.LogDirection(codec, phase, LogLevel.L_DETAILED, "    Abst Syntax=" + DicomUid.Format(AbstractSyntaxValue.Value));

                                // Reading loops on sub-items until the counted body reaches the
                                // length from the header, adding each one to OfferedSyntaxes.
                                if (phase == Phase.First)
                                {
                                        while (result < header.Length)
                                        {
                                                byte type = 0;
                                                codec.ReadByteValue(phase, ref type, TagKind.ItemSegment);
                                                // An unexpected type byte is logged, but the
                                                // sub-item is still read as a transfer syntax.
                                                if (type != 0x40)
                                                        Logger.LogFormattedInt(null, phase, LogLevel.L_ERROR, "Unknown type (should be Transfer Contect item- {0:X})", type);
                                                AssociationProtocol.PresentationContextAcItem ts = new AssociationProtocol.PresentationContextAcItem();
                                                result += ts.WriteItem(codec, phase);
                                                Logger.LogDirection(codec, phase, LogLevel.L_DETAILED, "      Transfer Syntax=" + DicomUid.Format(ts.Value));
                                                OfferedSyntaxes.Add(ts);
                                        }
                                }
                                else
                                {
                                        // Writing and measuring walk the current list, so the
                                        // measured size matches what is written.
                                        foreach (AssociationProtocol.PresentationContextAcItem ts in OfferedSyntaxes)
                                        {
                                                Logger.LogDirection(codec, phase, LogLevel.L_DETAILED, "      Transfer Syntax=" + DicomUid.Format(ts.Value));
                                                result += ts.WriteItem(codec, phase);
                                        }
                                }
                        }
                        else
                        {
                                // The default of 0x40 sends writing and measuring into the
                                // accepted syntax branch; only a read type byte can lead to the
                                // other branch.
                                byte add = 0x40;
                                if (phase == Phase.First)
                                        codec.ReadByteValue(phase, ref add, TagKind.ItemSegment);
                                if (add == 0x40)
                                {
                                        result += AcceptedSyntax.WriteItem(codec, phase);
                                        Logger.LogDirection(codec, phase, LogLevel.L_DETAILED, "      Transfer Syntax=" + DicomUid.Format(AcceptedSyntax.Value));
                                }
                                else
                                {
                                        Logger.LogFormattedInt(null, phase, LogLevel.L_ERROR, "Unknown type (should be Transfer Context item- {0:X})", add);
                                        // An unknown sub-item is not parsed; the codec is told to
                                        // release the item segment instead.
                                        codec.ReleaseSegment(TagKind.ItemSegment);
                                }
                                // Any pass over a non-0x20 item moves the state to Precise, after
                                // which AcceptedTS and Reject throw.
                                State = RenderMode.Precise;
                        }
                        // Adding the 4 header bytes makes the result the full item size, which the
                        // caller and the Second phase both depend on.
                        return (ushort) (result + 4);
                }
        }
}
