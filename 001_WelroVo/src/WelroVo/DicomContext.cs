using System.Collections.Generic;

namespace WelroVo
{
    /// <summary>
    /// Describes the acceptance terms for a single proposed presentation context
    /// in an association between entities on a network (an AA-AC PDU)
    /// </summary>
    public class DicomContext
    {
        private object tag;
        internal AssociationPhase Phase;
        internal byte ContextNumber;
        internal AssociationSession.AbstractSyntaxItem AbstractSyntaxValue;
        internal List<AssociationSession.TransferSyntaxItem> OfferedSyntaxes;
        internal AssociationSession.TransferSyntaxItem AcceptedSyntax;
        internal byte ItemType;
        internal byte RejectReason;
        private AssociationSession.UserInformationItem negotiationInfo;
        /// <summary>
        /// Application-level data associated with this context
        /// </summary>
        public object Tag { get => tag; set
            {
                tag = value;  
            }
        }
        /// <summary>
        /// Initialisation for context items on outgoing requests
        /// </summary>
        /// <param name="NewItemType">The presentation context item type to be used for this context</param>
        /// <param name="DestPDUType">The type of message to be sent - A-Associate RQ or AC</param>
        /// <param name="AssociationRoles">The role flags and extended negotiation values to be used</param>
        internal DicomContext(byte NewItemType, AssociationPhase DestPDUType, AssociationSession.UserInformationItem AssociationRoles)
        {
            ItemType = NewItemType;
            RejectReason = 0; 

            AcceptedSyntax = new AssociationSession.TransferSyntaxItem("");
            AbstractSyntaxValue = new AssociationSession.AbstractSyntaxItem("");

            OfferedSyntaxes = new List<AssociationSession.TransferSyntaxItem>();

            ContextNumber = 0;
            Phase = DestPDUType;
            negotiationInfo = AssociationRoles;
        }

        /// <summary>
        /// Returns a copy of this context, with its own Offered Transfer Syntax list 
        /// </summary>
        internal DicomContext CloneWith(AssociationSession.UserInformationItem NegotiationInfo)
        {
            // MemberwiseClone shares every reference field, so the offered list and the accepted
            // syntax item are copied to keep the clones independent; the abstract syntax item
            // stays shared with the original.
            DicomContext mc = MemberwiseClone() as DicomContext;
            mc.OfferedSyntaxes = new List<AssociationSession.TransferSyntaxItem>(this.OfferedSyntaxes);
            mc.AcceptedSyntax = new AssociationSession.TransferSyntaxItem(DicomUid.ToText(this.AcceptedSyntax.Uid));
            mc.negotiationInfo = NegotiationInfo;
            return mc;
        }

        /// <summary>
        /// Used to create pending contexts on an incoming request, for which we don't know what type of message yet
        /// </summary>
        /// <param name="NegotiationInfo">The set of required role flags and extended negotiation values for this association</param>
        internal DicomContext(AssociationSession.UserInformationItem NegotiationInfo)
        {
            negotiationInfo = NegotiationInfo;
        }

        /// <summary>
        /// The Abstract syntax (SOP class) for which this context is valid
        /// </summary>
        public string AbstractSyntax { 
            get 
            { 
                return DicomUid.ToText(AbstractSyntaxValue.Uid); 
            } }

        /// <summary>
        /// The single accepted transfer syntax, on an outgoing response
        /// </summary>
        public string AcceptedTS 
        { 
            get 
            { 
                return DicomUid.ToText(AcceptedSyntax.Uid); 
            } 
            set 
            {
                // The accepted syntax can only be chosen while building a response; setting it
                // also clears any earlier rejection.
                if (Phase == AssociationPhase.Response)
                {
                    AcceptedSyntax.Uid = DicomUid.FromText(value);
                    RejectReason = 0; // If the user had rejected it, and then changed their mind, then they probably want it accepted now
                }
                else
                    throw new DicomException(null, 33);
            } 
        }

        /// <summary>
        /// The list of proposed transfer syntax UIDs on an incoming request
        /// </summary>
        public string[] OfferedTS
        {
            get
            {
                string[] result = new string[OfferedSyntaxes.Count];
                for (int i = 0; i < OfferedSyntaxes.Count; i++)
                    result[i] = DicomUid.ToText(OfferedSyntaxes[i].Uid);
                return result;
            }
            set
            {
                // Offered syntaxes can only be replaced while building a request; null and empty
                // entries are skipped, so an array of only those leaves the list empty.
                if (Phase != AssociationPhase.Request)
                    throw new DicomException(null, 34);
                OfferedSyntaxes.Clear();
                foreach (string sx in value)
                {
                    if (sx != null && sx != "")
                        OfferedSyntaxes.Add(new AssociationSession.TransferSyntaxItem(DicomUid.ToText(DicomUid.FromText(sx))));
                }
            }
        }

        /// <summary>
        /// The negotiated ID next to this context in the association
        /// </summary>
        public byte ContextID
        {
            get
            {
                return ContextNumber;
            }
        }

        /// <summary>
        /// Used on an incoming request, to respond with a rejection for this context
        /// </summary>
        /// <param name="Reason">The rejection reason to send</param>
        public void Reject(byte Reason)
        {
            // Rejecting clears the accepted syntax, so a rejected context carries an empty
            // transfer syntax in the response.
            if (Phase == AssociationPhase.Response)
            {
                RejectReason = Reason;
                AcceptedSyntax.Uid = DicomUid.FromText("");
            }
            else
                throw new DicomException(null, 33);
        }

        /// <summary>
        /// Specifies whether to initiate the association with an SCP/ SCU Role selection negotiation item
        /// </summary>
        public bool RequestorSCURole { get => FindOrAddAbstractSyntax().ScuRole; set => FindOrAddAbstractSyntax().ScuRole = value; }
        /// <summary>
        /// Specifies whether to initiate the association with an SCP/ SCU Role selection negotiation item
        /// </summary>
        public bool RequestorSCPRole { get => FindOrAddAbstractSyntax().ScpRole; set => FindOrAddAbstractSyntax().ScpRole = value; }
        /// <summary>
        /// Role selections are matched by abstract syntax UID; reading either role property adds an
        /// item for this context's abstract syntax when none exists, so a get alters the
        /// negotiation data.
        /// </summary>
        internal AssociationSession.RoleSelectionItem FindOrAddAbstractSyntax()
        {
            AssociationSession.RoleSelectionItem result = null;
            foreach (AssociationSession.RoleSelectionItem es in negotiationInfo.RoleSelections)
            {
                if (DicomUid.IsEqual(es.SopClassUid, AbstractSyntaxValue.Uid))
                {
                    result = es;
                    break;
                }
            }

            if (result == null)
            {                
                result = new AssociationSession.RoleSelectionItem();
                result.SopClassUid = AbstractSyntaxValue.Uid;
                negotiationInfo.RoleSelections.Add(result);
            }

            return result;
        }


        /// <summary>
        /// When Create is false and no item matches, null is returned; a newly created item starts
        /// with an empty data array rather than null.
        /// </summary>
        internal AssociationSession.ExtendedNegotiationItem FindOrAddExtendedNegotiation(bool Create)
        {
            AssociationSession.ExtendedNegotiationItem result = null;
            foreach (AssociationSession.ExtendedNegotiationItem es in negotiationInfo.ExtendedNegotiations)
            {
                if (DicomUid.IsEqual(es.SopClassUid, AbstractSyntaxValue.Uid))
                {
                    result = es;
                    break;
                }
            }
            if (result == null && Create)
            {
                result = new AssociationSession.ExtendedNegotiationItem();
                result.SopClassUid = AbstractSyntaxValue.Uid;
                result.Data = new byte[0];
                negotiationInfo.ExtendedNegotiations.Add(result);
            }

            return result;
        }

        /// <summary>
        /// The extended negotiation values, to be echoed or sent by this context 
        /// </summary>
        public byte[] ExtendedNegotiationValues 
        { 
            get 
            { 
                
                // Only in the Request phase is a missing item created; in other phases the getter
                // returns null and the setter throws when this abstract syntax has no extended
                // negotiation item.
                AssociationSession.ExtendedNegotiationItem enp = FindOrAddExtendedNegotiation(Phase == AssociationPhase.Request);
                if (enp == null)
                    return null;
                return enp.Data; 
            } 
            set 
            {
                AssociationSession.ExtendedNegotiationItem enp = FindOrAddExtendedNegotiation(Phase == AssociationPhase.Request);
                if (enp == null)
                    throw new DicomException(540);
                enp.Data = value; 
            } 
        }


        internal ushort WriteItem(DicomCodec Source, LogCategory Mode)
        {
            uint val16 = 0;
            AssociationSession.PduItem hd = new AssociationSession.PduItem();
            hd.ItemType = ItemType;
            if (Mode == LogCategory.Write)
                hd.ItemLength = (ushort)(this.WriteItem(Source, LogCategory.Measure) - 4);

            hd.TransferItem(Source, Mode);
            val16 += Source.TransferByte(Mode, ref ContextNumber, global::ReadOptions.BigEndian);
            val16 += Source.WriteUInt16Padding(Mode, 1, global::ReadOptions.BigEndian);

            // On a request item the reject byte is reserved, so it is cleared before it goes on
            // the wire and cleared again after a Read, so that a value received there never shows
            // up as a rejection.
            if (ItemType == 0x20)
                RejectReason = 0;
            val16 += Source.TransferByte(Mode, ref RejectReason, global::ReadOptions.BigEndian);
            if (ItemType == 0x20)
                RejectReason = 0;
            val16 += Source.WriteUInt16Padding(Mode, 1, global::ReadOptions.BigEndian);
            Logger.LogFormattedInt(Source, Mode, Enums.LogLevel.L_DETAILED, "  Presentation Context {0:G}", ContextNumber);

            if (ItemType == 0x21)
            {
                if (RejectReason == 0)
                    Logger.LogDirectional(Source, Mode, Enums.LogLevel.L_DETAILED, "    Accepted");
                else
                    Logger.LogFormattedInt(Source, Mode, Enums.LogLevel.L_DETAILED, "    Rejected - reason= {0:D}", RejectReason);
            }

            if (ItemType == 0x20)
            {
                // Only on Read is the sub-item type byte consumed here; on Write and Measure the
                // abstract syntax item's own WriteItem is relied on for that byte.
                if (Mode == LogCategory.Read)
                {
                    byte abstractType = 0;
                    Source.TransferByte(Mode, ref abstractType, global::ReadOptions.BigEndian);
                    if (abstractType != 0x30)
                        Logger.LogDirectional(Source, Mode, Enums.LogLevel.L_WARN, "Non Abst - value = " + abstractType.ToString());
                }

                // An empty abstract syntax is replaced with a fixed UID before writing, so the
                // request never carries an empty abstract syntax sub-item; this also changes the
                // stored value.
                if (DicomUid.IsEqualToText(AbstractSyntaxValue.Uid, ""))
                    AbstractSyntaxValue.Uid = DicomUid.FromText("1.2.840.10008.5.1.4.1.1.7");

                val16 += AbstractSyntaxValue.WriteItem(Source, Mode);
                Logger.LogDirectional(Source, Mode, Enums.LogLevel.L_DETAILED, "    Abst Syntax=" + AbstractSyntaxValue.Uid.ToString());

                if (Mode == LogCategory.Read)
                {
                    // Reading keeps consuming transfer syntax sub-items until the bytes counted
                    // since the header reach the declared item length; val16 must include every
                    // field read so far, or this loop overruns into the next item.
                    while (val16 < hd.ItemLength)
                    {
                        byte tsType = 0;
                        Source.TransferByte(Mode, ref tsType, global::ReadOptions.BigEndian);
                        if (tsType != 0x40)
                            Logger.LogFormattedInt(null, Mode, Enums.LogLevel.L_ERROR, "Unknown type (should be Transfer Contect item- {0:X})", tsType);

                        AssociationSession.TransferSyntaxItem ts = new AssociationSession.TransferSyntaxItem();
                        val16 += ts.WriteItem(Source, Mode);
                        Logger.LogDirectional(Source, Mode, Enums.LogLevel.L_DETAILED, "      Transfer Syntax=" + ts.Uid.ToString());
                        OfferedSyntaxes.Add(ts);
                    }
                }
                else
                {
                    foreach (AssociationSession.TransferSyntaxItem ts in OfferedSyntaxes)
                    {
                        Logger.LogDirectional(Source, Mode, Enums.LogLevel.L_DETAILED, "      Transfer Syntax=" + ts.Uid.ToString());
                        val16 += ts.WriteItem(Source, Mode);
                    }
                }
            }
            else
            {
                // Defaulting to 0x40 lets Write and Measure take the accepted syntax branch
                // without reading a type byte.
                byte tsType = 0x40;
                if (Mode == LogCategory.Read)
                    Source.TransferByte(Mode, ref tsType, global::ReadOptions.BigEndian);

                if (tsType == 0x40)
                {
                    val16 += AcceptedSyntax.WriteItem(Source, Mode);
                    Logger.LogDirectional(Source, Mode, Enums.LogLevel.L_DETAILED, "      Transfer Syntax=" + AcceptedSyntax.Uid.ToString());
                }
                else
                {
                    Logger.LogFormattedInt(null, Mode, Enums.LogLevel.L_ERROR, "Unknown type (should be Transfer Context item- {0:X})", tsType);
                    // An unexpected sub-item type on a response is logged and its slot released
                    // instead of being parsed as a transfer syntax.
                    Source.ReleaseSlot(global::ReadOptions.BigEndian);
                }
                // Any response item, read or written, moves this context to the Accepted phase,
                // after which the setters that check for Request or Response throw.
                Phase = AssociationPhase.Accepted;
            }

            // The 4 added back cover the header bytes not counted in val16, so callers get the
            // full item size, matching what the Write pass subtracts.
            return (ushort)(val16 + 4);
        }
    }
}
