/*
 * Holds one presentation context of an association negotiation: its abstract syntax, the offered
 * transfer syntaxes, the accepted one, a context number and a reject reason. The public properties
 * let callers read or edit the context, and State decides which edits are allowed: accepting or
 * rejecting needs Basic, and replacing the offered list needs None2. Role and extended-negotiation
 * values are not stored on the context; they are looked up by abstract syntax UID in the
 * UserInformation that the context was built or cloned with. WriteItem runs one field sequence for
 * every codec direction, so the same method both encodes and parses the item.
 */
using WelroVo.Enums;

namespace WelroVo
{
    public class DicomContext
    {
        internal AssociationSession.AbstractSyntaxItem AbstractSyntaxItem;
        internal CodecState State;
        internal byte ContextNumber;
        /// <summary>
        /// Zero means accepted; for accept items the log reports any other value as a rejection
        /// reason.
        /// </summary>
        internal byte RejectReason;
        internal AssociationSession.PresentationContextAcceptItem AcceptedTransferSyntax;
        internal System.Collections.Generic.List<AssociationSession.PresentationContextAcceptItem> OfferedTransferSyntaxes;
        /// <summary>
        /// 32 is handled as a request item (abstract syntax plus offered list); any other value is
        /// handled as an accept item with a single transfer syntax.
        /// </summary>
        internal byte ItemType;
        /// <summary>
        /// Target of the role and extended-negotiation lookups; CloneFor replaces it in the copy.
        /// </summary>
        private AssociationSession.UserInformation userInformation;
        private object tag;
        /// <summary>
        /// Starts with empty syntax items and an empty offered list, so the context can be filled
        /// either through the setters or by parsing in WriteItem.
        /// </summary>
        internal DicomContext(byte itemType, CodecState state, AssociationSession.UserInformation information)
        {
            ItemType = itemType;
            RejectReason = 0;
            AcceptedTransferSyntax = new AssociationSession.PresentationContextAcceptItem("");
            AbstractSyntaxItem = new AssociationSession.AbstractSyntaxItem("");
            OfferedTransferSyntaxes = new System.Collections.Generic.List<AssociationSession.PresentationContextAcceptItem>();
            ContextNumber = 0;
            State = state;
            userInformation = information;
        }
        internal DicomContext(AssociationSession.UserInformation information)
        {
            // Only the user information is set; the syntax items and the offered list stay null
            // until something assigns them.
            userInformation = information;
        }
        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }
        public string AbstractSyntax
        {
            get { return DicomUid.Format(AbstractSyntaxItem.Uid); }
        }
        public string AcceptedTS
        {
            get { return DicomUid.Format(AcceptedTransferSyntax.Uid); }
            set
            {
                // Setting a transfer syntax also clears any reason left by Reject, so a rejected
                // context can be accepted again.
                if (State == CodecState.Basic)
                {
                    AcceptedTransferSyntax.Uid = DicomUid.Parse(value);
                    RejectReason = 0;
                }
                else
                    throw new DicomException((DicomDataCodec)null, 33);
            }
        }
        public string[] OfferedTS
        {
            get
            {
                var lsts = new string[OfferedTransferSyntaxes.Count];
                for (var i = 0; i < OfferedTransferSyntaxes.Count; i++)
                    lsts[i] = DicomUid.Format(OfferedTransferSyntaxes[i].Uid);
                return lsts;
            }
            set
            {
                if (State != CodecState.None2)
                    throw new DicomException((DicomDataCodec)null, 34);
                // Old entries are dropped first. Null or empty strings are skipped, and each UID
                // is parsed and then formatted again, so an array of three strings with one empty
                // yields two entries.
                OfferedTransferSyntaxes.Clear();
                foreach (var i in value)
                {
                    if (i == null || i == "")
                        continue;
                    OfferedTransferSyntaxes.Add(new AssociationSession.PresentationContextAcceptItem(DicomUid.Format(DicomUid.Parse(i))));
                }
            }
        }
        public byte ContextID
        {
            get { return ContextNumber; }
        }
        public bool RequestorSCURole
        {
            // Both the getter and the setter go through FindOrAddRole, so just reading this adds a
            // role selection for the abstract syntax when none exists.
            get { return FindOrAddRole().IsScu; }
            set { FindOrAddRole().IsScu = value; }
        }
        public bool RequestorSCPRole
        {
            get { return FindOrAddRole().IsScp; }
            set { FindOrAddRole().IsScp = value; }
        }
        public byte[] ExtendedNegotiationValues
        {
            get
            {
                // A missing entry is created, with an empty data array, only in None2 state; in
                // other states the getter returns null when nothing matches.
                var obj = FindOrAddContext(State == CodecState.None2);
                return (obj != null) ? obj.Data : null;
            }
            set
            {
                var obj = FindOrAddContext(State == CodecState.None2);
                // Throws when no entry matches and none may be created.
                if (obj == null) throw new DicomException(540);
                obj.Data = value;
            }
        }
        internal DicomContext CloneFor(AssociationSession.UserInformation information)
        {
            // AbstractSyntaxItem, AcceptedTransferSyntax and the offered list are copied, so
            // edits to them do not reach the original.
            var fp = (MemberwiseClone() as DicomContext);
            fp.AbstractSyntaxItem = new AssociationSession.AbstractSyntaxItem("");
            fp.AbstractSyntaxItem.Uid = AbstractSyntaxItem.Uid;
            fp.AcceptedTransferSyntax = new AssociationSession.PresentationContextAcceptItem("");
            fp.AcceptedTransferSyntax.Uid = AcceptedTransferSyntax.Uid;
            // The list object is new, but its entries are the same item objects as in the
            // original, so changing an entry's Uid shows in both.
            fp.OfferedTransferSyntaxes = new System.Collections.Generic.List<AssociationSession.PresentationContextAcceptItem>(OfferedTransferSyntaxes);
            // The clone's role and extended-negotiation lookups use the given user information
            // instead of the original's.
            fp.userInformation = information;
            return fp;
        }
        public void Reject(byte Reason)
        {
            if (State == CodecState.Basic)
            {
                RejectReason = Reason;
                // Overwrites the accepted transfer syntax, so a syntax set earlier through
                // AcceptedTS is not kept alongside the reason.
                AcceptedTransferSyntax.Uid = DicomUid.Parse("");
            }
            else
                throw new DicomException((DicomDataCodec)null, 33);
        }
        internal AssociationSession.RoleSelection FindOrAddRole()
        {
            AssociationSession.RoleSelection scp = null;
            // The scan runs to the end without stopping, so if several entries match, the last one
            // is used; a new entry is appended only when none matches.
            foreach (var i in userInformation.RoleSelections)
            {
                if (!DicomUid.Matches(i.SopClassUid, AbstractSyntaxItem.Uid)) continue;
                scp = i;
            }
            if (scp == null)
            {
                scp = new AssociationSession.RoleSelection();
                scp.SopClassUid = AbstractSyntaxItem.Uid;
                userInformation.RoleSelections.Add(scp);
            }
            return scp;
        }
        internal AssociationSession.ExtendedNegotiation FindOrAddContext(bool create)
        {
            AssociationSession.ExtendedNegotiation scp = null;
            foreach (var i in userInformation.ExtendedNegotiations)
            {
                // Same last-match scan as FindOrAddRole, but a missing entry is created only when
                // the caller passes true.
                if (!DicomUid.Matches(i.ItemUid, AbstractSyntaxItem.Uid)) continue;
                scp = i;
            }
            if (scp == null && create)
            {
                scp = new AssociationSession.ExtendedNegotiation();
                scp.ItemUid = AbstractSyntaxItem.Uid;
                scp.Data = new byte[0];
                userInformation.ExtendedNegotiations.Add(scp);
            }
            return scp;
        }
        /// <summary>
        /// Returns sz plus 4, where sz counts the body bytes. For Low it first calls itself with
        /// High and stores that result minus 4 as the header length. Example: four one-byte fields
        /// give sz 4; with sub-items counting 20 and 24, sz is 48, the return is 52 and Length is
        /// 48.
        /// </summary>
        internal ushort WriteItem(DicomDataCodec codec, Priority2 direction)
        {
            uint sz = 0;
            AssociationSession.ItemHeader head = new AssociationSession.ItemHeader();
            head.ItemType = ItemType;
            if (direction == Priority2.Low)
                head.Length = (ushort)(WriteItem(codec, Priority2.High) - 4);
            head.ReadItemHeader(codec, direction);
            sz += codec.ReadByteValue(direction, ref ContextNumber, ReadOptions.BigEndian);
            sz += codec.WriteZeroedValue(direction, (ushort)1, ReadOptions.BigEndian);
            // In a request item the reason byte is reserved: it is zeroed before the call so zero
            // is written, and zeroed after so any value read from the stream is thrown away.
            if (ItemType == 32)
                RejectReason = 0;
            sz += codec.ReadByteValue(direction, ref RejectReason, ReadOptions.BigEndian);
            if (ItemType == 32)
                RejectReason = 0;
            sz += codec.WriteZeroedValue(direction, (ushort)1, ReadOptions.BigEndian);
            Logger.LogFormatInt(codec, direction, LogLevel.L_DETAILED, "  Presentation Context {0:G}", ContextNumber);
            if (ItemType == 33)
            {
                if (RejectReason == 0)
                    Logger.LogDirection(codec, direction, LogLevel.L_DETAILED, "    Accepted");
                else
                    Logger.LogFormatInt(codec, direction, LogLevel.L_DETAILED, "    Rejected - reason= {0:D}", RejectReason);
            }
            if (ItemType == 32)
            {
                // When parsing, the sub-item type byte is read here before the abstract syntax
                // item. A value other than 48 is only logged, not rejected.
                if (direction == Priority2.Lowest)
                {
                    byte type = 0;
                    codec.ReadByteValue(direction, ref type, ReadOptions.BigEndian);
                    if (type != 48)
                        Logger.LogDirection(codec, direction, LogLevel.L_WARN, "Non Abst - value = " + type.ToString());
                }
                // One specific abstract syntax UID is replaced by the Secondary Capture SOP class
                // UID before the abstract syntax sub-item is processed.
                if (DicomUid.Matches(AbstractSyntaxItem.Uid, "1.2.840.10008.5.1.4.34.6.4"))
                    AbstractSyntaxItem.Uid = DicomUid.Parse(DicomUIDs.SOPClasses.SecondaryCapture);
                sz += AbstractSyntaxItem.WriteItem(codec, direction);
                Logger.LogDirection(codec, direction, LogLevel.L_DETAILED, "    Abst Syntax=" + DicomUid.Format(AbstractSyntaxItem.Uid));
                if (direction == Priority2.Lowest)
                {
                    // Transfer syntax sub-items are parsed until sz reaches the header length.
                    // Each is appended without clearing the list first, and a type byte other than
                    // 64 is logged but the sub-item is still parsed.
                    while (sz < head.Length)
                    {
                        byte tmp = 0;
                        codec.ReadByteValue(direction, ref tmp, ReadOptions.BigEndian);
                        if (tmp != 64)
                            Logger.LogFormatInt(null, direction, LogLevel.L_ERROR, "Unknown type (should be Transfer Contect item- {0:X})", tmp);
                        var eth = new AssociationSession.PresentationContextAcceptItem();
                        sz += eth.WriteItem(codec, direction);
                        Logger.LogDirection(codec, direction, LogLevel.L_DETAILED, "      Transfer Syntax=" + DicomUid.Format(eth.Uid));
                        OfferedTransferSyntaxes.Add(eth);
                    }
                }
                else
                {
                    // In every direction except parsing, the existing offered list is processed in
                    // order.
                    foreach (var i in OfferedTransferSyntaxes)
                    {
                        Logger.LogDirection(codec, direction, LogLevel.L_DETAILED, "      Transfer Syntax=" + DicomUid.Format(i.Uid));
                        sz += i.WriteItem(codec, direction);
                    }
                }
            }
            else
            {
                // tmp starts at 64, so outside parsing the accepted transfer syntax is always
                // processed; only a type byte read from the stream can lead to the else branch.
                byte tmp = 64;
                if (direction == Priority2.Lowest)
                    codec.ReadByteValue(direction, ref tmp, ReadOptions.BigEndian);
                if (tmp == 64)
                {
                    sz += AcceptedTransferSyntax.WriteItem(codec, direction);
                    Logger.LogDirection(codec, direction, LogLevel.L_DETAILED, "      Transfer Syntax=" + DicomUid.Format(AcceptedTransferSyntax.Uid));
                }
                else
                {
                    Logger.LogFormatInt(null, direction, LogLevel.L_ERROR, "Unknown type (should be Transfer Context item- {0:X})", tmp);
                    // On an unexpected type, the codec's current chunk is popped instead and
                    // nothing is added to sz.
                    codec.PopChunk(ReadOptions.BigEndian);
                }
                // This runs after every non-request item in every direction, so later calls to
                // AcceptedTS or Reject throw unless State is set back to Basic.
                State = CodecState.Extended;
            }
            // Adds the 4 bytes left out of the body count, which the Low path subtracts again for
            // the header length.
            return (ushort)(sz + 4);
        }
    }
}
