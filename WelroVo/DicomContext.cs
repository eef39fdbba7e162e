using System;
using System.Collections.Generic;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// Represents a Negotiation Context- normally a Service object.
	/// </summary>
	public class DicomContext
	{
		internal AssociationHandler.AbstractSyntaxItem AbstractSyntaxItem;			// Abstract Syntax
		internal byte RejectReason;				// Reject reason
		internal AssociationHandler.ConformanceItem TransferSyntax;				// Accepted transfer syntax
		internal List<AssociationHandler.ConformanceItem> OfferedSyntaxes;	// Offered transfer syntaxes
		internal byte ItemType;				// Item type
		internal RenderMode State;				// Context state
		internal byte PresentationContextId;				// Context ID
		private AssociationHandler.UserInformationItem userInformation;		// User information of the association
		private object tag;

		internal DicomContext(byte itemType, RenderMode state, AssociationHandler.UserInformationItem userInfo)
		{
			ItemType = itemType;
			RejectReason = 0x00;
			TransferSyntax = new AssociationHandler.ConformanceItem("");
			AbstractSyntaxItem = new AssociationHandler.AbstractSyntaxItem("");
			OfferedSyntaxes = new List<AssociationHandler.ConformanceItem>();
			PresentationContextId = 0x00;
			State  = state;
			userInformation = userInfo;
		}

		/// <summary>
		/// This constructor sets only the user information. All other fields keep their defaults,
		/// so the lists and items are null until something assigns them.
		/// </summary>
		internal DicomContext(AssociationHandler.UserInformationItem userInfo) { userInformation = userInfo; }

		/// <summary>
		/// Sets and gets a User Data Object for this object
		/// </summary>
		public object Tag
		{
			get { return tag; }
			set { tag = value; }
		}

		/// <summary>
		/// The AbstractSyntaxUID for this association context
		/// </summary>
		public string AbstractSyntax { get { return UidString.ToStringValue(AbstractSyntaxItem.SyntaxUid); } }

		/// <summary>
		/// TransferSyntaxUID retrieved from association negotiation- can be set for a provider - will throw a DicomException otherwise
		/// </summary>
		public string AcceptedTS { 
			get { return UidString.ToStringValue(TransferSyntax.SyntaxUid); }
			set 
			{
				if(State==RenderMode.Fast)
				{
					TransferSyntax.SyntaxUid = UidString.FromString(value);
					RejectReason = 0x00;
				}
				else throw new DicomException(null, 33);
			}
		}

		/// <summary>
		/// An array of possible transfer syntaxes for this abstract syntax- null and empty entries are skipped on set
		/// </summary>
		public string[] OfferedTS
		{
			get
			{
				string[] temp = new string[OfferedSyntaxes.Count];
				for(int i=0; i<OfferedSyntaxes.Count; i++)
				{
					temp[i] = UidString.ToStringValue(OfferedSyntaxes[i].SyntaxUid);
                }
				return temp;
			}
			set
			{
				// Offered syntaxes can only be set in the default state. The list is cleared
				// before it is filled, so the value given replaces the old list rather than adding
				// to it; null leaves no offers.
				if(State==default(RenderMode))
				{
					OfferedSyntaxes.Clear();
					foreach(string i in value ?? new string[0])
                    {
						if(i != null)
						{
							// Each value goes through FromString and then ToStringValue, so the
							// stored text is the normalised UID form and not the string exactly as
							// the caller passed it.
							if(i!="") OfferedSyntaxes.Add(new AssociationHandler.ConformanceItem(UidString.ToStringValue(UidString.FromString(i))));
						}
                    }
				}
				else throw new DicomException(null, 34);
			}
		}

		/// <summary>
		/// The Presentation Context ID (0x01 - 0xff)
		/// </summary>
		public byte ContextID { get { return PresentationContextId; } }

		/// <summary>
		/// Role Settings (client/service perspective)
		/// </summary>
		public bool RequestorSCURole 
		{ 
			get { return GetRoleItem().ScuRole; } 
			set { GetRoleItem().ScuRole = value; }
		}
		public bool RequestorSCPRole 
		{ 
			get { return GetRoleItem().ScpRole; } 
			set { GetRoleItem().ScpRole = value; } }

		/// <summary>
		/// Raw bytes received in, and to be sent out as Extended Negotiation item to a remote application
		/// </summary>
		public byte[] ExtendedNegotiationValues
		{
			get
			{
				// An extended negotiation item is created on demand only in the None state. In
				// other states, if no item matches, the getter returns null and the setter throws.
				AssociationHandler.ExtendedNegotiationItem temp = GetExtendedItem(State==RenderMode.Default2);
				return temp == null ? null : temp.Data;
			}
			set 
			{
				AssociationHandler.ExtendedNegotiationItem temp = GetExtendedItem(State==RenderMode.Default2);
				if(temp == null) throw new DicomException(540);
				temp.Data = value;
			}
        }

		internal DicomContext CopyWithNegotiation(AssociationHandler.UserInformationItem userInfo)
		{
			DicomContext temp = this.MemberwiseClone() as DicomContext;
			// MemberwiseClone shares reference fields with the original, so the offered list and
			// the accepted TransferSyntax are copied here to keep the two apart. AbstractSyntaxItem
			// is still shared between both objects.
			temp.OfferedSyntaxes = new List<AssociationHandler.ConformanceItem>(OfferedSyntaxes);
			temp.TransferSyntax = new AssociationHandler.ConformanceItem(UidString.ToStringValue(TransferSyntax.SyntaxUid));
			temp.userInformation=userInfo;
			return temp;
		}

		/// <summary>
		/// Sends a failed negotiation for this Context in an A_ASSOC_NOT
		/// </summary>
		/// <param name="Reason"></param>
		public void Reject(byte Reason)
		{
			if(State==RenderMode.Fast) 
			{
				RejectReason = Reason;
				// A rejected context clears its accepted transfer syntax, and setting AcceptedTS
				// later resets RejectReason to zero, so at any time only one of the two carries a
				// value.
				TransferSyntax.SyntaxUid = UidString.FromString("");
			}
			else throw new DicomException(null, 33);
		}

		internal AssociationHandler.RoleSelectionItem GetRoleItem()
		{
			AssociationHandler.RoleSelectionItem temp = null;
			// When several role items match the abstract syntax, the last match wins. If none
			// matches, a new item is added to the user information, so just reading a role can add
			// an item.
			foreach(AssociationHandler.RoleSelectionItem i in userInformation.RoleSelections)
			{
				if(UidString.IsSameAs(i.SyntaxName,AbstractSyntaxItem.SyntaxUid)) { temp = i; }
			}
			if(temp == null)
            {
				temp = new AssociationHandler.RoleSelectionItem { SyntaxName = AbstractSyntaxItem.SyntaxUid };
				userInformation.RoleSelections.Add(temp);
            }
			return temp;
		}

		internal AssociationHandler.ExtendedNegotiationItem GetExtendedItem(bool create)
		{
			AssociationHandler.ExtendedNegotiationItem temp = null;
			foreach(AssociationHandler.ExtendedNegotiationItem i in userInformation.ExtendedNegotiations)
			{
				if(UidString.IsSameAs(i.ItemName,AbstractSyntaxItem.SyntaxUid)) { temp = i; }
			}
			if((temp == null)&create)
			{
				temp = new AssociationHandler.ExtendedNegotiationItem { ItemName = AbstractSyntaxItem.SyntaxUid, Data = new byte[0] };
				userInformation.ExtendedNegotiations.Add(temp);
			}
			return temp;
		}
		
		internal ushort WriteItem(DataElementCodec codec,ScanMode mode,FileLogger log)
		{
			uint temp = 0;
			AssociationHandler.ItemHeader header = new AssociationHandler.ItemHeader{ ItemType = ItemType };
			if(mode == ScanMode.Small)
			{
				// Small mode first runs a Medium pass of this same method to measure the item,
				// then takes off 4 for the fields ahead of the sub-items (context ID, two reserved
				// 16-bit values and the reason byte), leaving only the length of the nested items.
				header.Length = (ushort)(WriteItem(codec,ScanMode.Medium,log) - 4);
			}
			header.AddToPDU(codec,mode);
			temp += codec.WriteByte(mode,ref PresentationContextId,TagKind.PdvHeaderSegment);
			temp += codec.WriteUInt16Value(mode,1,TagKind.PdvHeaderSegment);
			// For item type 0x20 the reject-reason byte is forced to zero both before and after it
			// goes through the codec, so a request item never writes, and never keeps, a nonzero
			// reason.
			if(ItemType == 0x20) RejectReason = 0x00;
			temp += codec.WriteByte(mode,ref RejectReason,TagKind.PdvHeaderSegment);
			if(ItemType == 0x20) RejectReason = 0x00;
			temp += codec.WriteUInt16Value(mode,1,TagKind.PdvHeaderSegment);
			Logger.LogFormatted(codec,mode,LogLevel.L_DETAILED,"  Presentation Context {0:G}",PresentationContextId);
			if(log != null) log.LogFormatInt(codec,mode,LogLevel.L_DETAILED,"  Presentation Context {0:G}",PresentationContextId);

			if(ItemType == 0x21)
			{
				if(RejectReason != 0x00)
				{
					Logger.LogFormatted(codec,mode,LogLevel.L_DETAILED,"    Rejected - reason= {0:D}",RejectReason);
					if(log != null) log.LogFormatInt(codec,mode,LogLevel.L_DETAILED,"    Rejected - reason= {0:D}",RejectReason);
				}
				else
				{
					Logger.LogDirectional(codec,mode,LogLevel.L_DETAILED,"    Accepted");
					if(log != null) log.LogDirection(codec,mode,LogLevel.L_DETAILED,"    Accepted");
				}
			}

			if(ItemType != 0x20)
			{
				byte itemCode = 0x40;
				// The 0x40 item code is only read from the stream in the default mode. In every
				// other mode itemCode stays 0x40, so only a read can reach the error path.
				if(mode == default(ScanMode)) codec.WriteByte(mode,ref itemCode,TagKind.PdvHeaderSegment);
				if(itemCode != 0x40)
				{
					Logger.LogFormatted(null,mode,LogLevel.L_ERROR,"Unknown type (should be Transfer Context item- {0:X})",itemCode);
					if(log != null) log.LogFormatInt(null,mode,LogLevel.L_ERROR,"Unknown type (should be Transfer Context item- {0:X})",itemCode);
					codec.ReleaseSegment(TagKind.PdvHeaderSegment);
				}
				else
				{
					temp += TransferSyntax.AddToPDU(codec,mode);
					Logger.LogDirectional(codec,mode,LogLevel.L_DETAILED,"      Transfer Syntax=" + UidString.ToStringValue(TransferSyntax.SyntaxUid));
					if(log != null) log.LogDirection(codec,mode,LogLevel.L_DETAILED,"      Transfer Syntax=" + UidString.ToStringValue(TransferSyntax.SyntaxUid));
				}
				// Once a response item has been handled, State becomes Precise. From then on
				// AcceptedTS and Reject throw, because they require Fast.
				State = RenderMode.Precise;
				return (ushort)(temp + 4);
			}

			if(mode == default(ScanMode))
			{
				byte abstractCode = 0;
				codec.WriteByte(mode,ref abstractCode,TagKind.PdvHeaderSegment);
				if(abstractCode != 0x30)
				{
					Logger.LogDirectional(codec,mode,LogLevel.L_WARN,"Non Abst - value = " + abstractCode.ToString());
					if(log != null) log.LogDirection(codec,mode,LogLevel.L_WARN,"Non Abst - value = " + abstractCode.ToString());
				}
			}
			// An empty abstract syntax is replaced with Secondary Capture before the item goes
			// through the codec, so the written item never carries an empty UID.
			if(UidString.MatchesString(AbstractSyntaxItem.SyntaxUid,"")) AbstractSyntaxItem.SyntaxUid = UidString.FromString(DicomUIDs.SOPClasses.SecondaryCapture);
			temp += AbstractSyntaxItem.AddToPDU(codec,mode);
			Logger.LogDirectional(codec,mode,LogLevel.L_DETAILED,"    Abst Syntax=" + UidString.ToStringValue(AbstractSyntaxItem.SyntaxUid));
			if(log != null) log.LogDirection(codec,mode,LogLevel.L_DETAILED,"    Abst Syntax=" + UidString.ToStringValue(AbstractSyntaxItem.SyntaxUid));

			if(mode != default(ScanMode))
			{
				foreach(AssociationHandler.ConformanceItem i in OfferedSyntaxes)
				{
					Logger.LogDirectional(codec,mode,LogLevel.L_DETAILED,"      Transfer Syntax=" + UidString.ToStringValue(i.SyntaxUid));
					if(log != null) log.LogDirection(codec,mode,LogLevel.L_DETAILED,"      Transfer Syntax=" + UidString.ToStringValue(i.SyntaxUid));
					temp += i.AddToPDU(codec,mode);
				}
			}
			else
			{
				// When reading, header.Length bounds the loop. temp counts only the nested items
				// plus the bytes taken by item codes, so the loop stops once the sub-items
				// declared in the header are used up.
				while(temp < header.Length)
				{
					byte itemCode = 0;
					codec.WriteByte(mode,ref itemCode,TagKind.PdvHeaderSegment);
					if(itemCode != 0x40)
					{
						Logger.LogFormatted(null,mode,LogLevel.L_ERROR,"Unknown type (should be Transfer Contect item- {0:X})",itemCode);
						if(log != null) log.LogFormatInt(null,mode,LogLevel.L_ERROR,"Unknown type (should be Transfer Contect item- {0:X})",itemCode);
					}
					AssociationHandler.ConformanceItem syntax = new AssociationHandler.ConformanceItem();
					temp += syntax.AddToPDU(codec,mode);
					Logger.LogDirectional(codec,mode,LogLevel.L_DETAILED,"      Transfer Syntax=" + UidString.ToStringValue(syntax.SyntaxUid));
					if(log != null) log.LogDirection(codec,mode,LogLevel.L_DETAILED,"      Transfer Syntax=" + UidString.ToStringValue(syntax.SyntaxUid));
					OfferedSyntaxes.Add(syntax);
				}
			}
			// The 4 added here stands for the context ID, the two 16-bit values and the reason
			// byte (1+1+1+1 as the codec counts them), so the result matches the length that Small
			// mode takes back off.
			return (ushort)(temp + 4);
		}
	}
}
