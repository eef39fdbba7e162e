using System;
using System.Collections.Generic;
using System.Text;

namespace WelroVo
{
	/// <summary>
	/// Items are keyed by presentation context id, so two contexts with the same id cannot both be
	/// held.
	/// </summary>
	public class DicomContextCollection : 
		System.Collections.ObjectModel.KeyedCollection<byte, DicomContext>
	{
        internal ushort NextContextId;
        internal AssociationHandler.UserInformationItem Registry;
        private object tag;

        internal DicomContextCollection()
        {
            NextContextId = 1;
            this.Registry = new AssociationHandler.UserInformationItem();
        }
		public object Tag
		{
			get
			{
				return this.tag;
			}
			set
			{
				this.tag = value;
			}
		}

		public bool AnyPresent
		{
			get
			{
				return (this.Count > 0);
			}
		}

		public void AddDefaults(string TransferSyntax)
		{
            foreach (string current in AssociationHandler.GetAbstractSyntaxes())
			{
				UidString abstractSyntax = UidString.FromString(current);
				this.AddContext(abstractSyntax, UidString.FromString(TransferSyntax), true);
			}
		}

		protected override byte GetKeyForItem(DicomContext Item)
		{
			return Item.PresentationContextId;
		}

		protected override void ClearItems()
		{
			// Clearing restarts numbering so a reused collection hands out 1 again.
			this.NextContextId = 1;
			base.ClearItems();
		}

        internal DicomContextCollection Copy()
        {
            DicomContextCollection dicomContextCollection = new DicomContextCollection
            {
                Registry = this.Registry.Clone()
            };
            using (IEnumerator<DicomContext> enumerator = this.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    DicomContext item = enumerator.Current;
                    // Each copied context is tied to the copy's own Registry rather than the
                    // source's.
                    dicomContextCollection.Add(item.CopyWithNegotiation(dicomContextCollection.Registry));
                }
            }
            dicomContextCollection.NextContextId = this.NextContextId;
            return dicomContextCollection;
        }

        internal DicomContext AddContext(UidString abstractSyntax, UidString transferSyntax, bool separateMarked)
        {
            DicomContext dicomContext = new DicomContext(32, RenderMode.Default2, this.Registry);
            bool flag = false;
            foreach (string text in AssociationHandler.GetOfferedTransferSyntaxes(abstractSyntax, transferSyntax))
            {
                // A "*"-marked syntax gets its own context only when separateMarked is set;
                // otherwise the marker is stripped and the syntax joins the shared context below.
                if (text.StartsWith("*") & separateMarked)
                {
                    // Ids are taken as 1, 3, 5...; the byte cast relies on the limit check below
                    // to keep values in range.
                    if (this.NextContextId > 255)
                    {
                        throw new DicomException((DataElementCodec)null, 89);
                    }
                    byte contextID = (byte)this.NextContextId;
                    this.NextContextId += 2;
                    DicomContext separateContext = new DicomContext(32, RenderMode.Default2, this.Registry)
                    {
                        PresentationContextId = contextID
                    };
                    separateContext.AbstractSyntaxItem.SyntaxUid = abstractSyntax;
                    AssociationHandler.ConformanceItem separateItem = new AssociationHandler.ConformanceItem
                    {
                        SyntaxUid = UidString.FromString(text.Substring(1))
                    };
                    separateContext.OfferedSyntaxes.Add(separateItem);
                    base.Add(separateContext);
                }
                else
                {
                    string text2 = text;
                    if (text2.StartsWith("*"))
                    {
                        text2 = text2.Substring(1);
                    }
                    AssociationHandler.ConformanceItem hs = new AssociationHandler.ConformanceItem
                    {
                        SyntaxUid = UidString.FromString(text2)
                    };
                    dicomContext.OfferedSyntaxes.Add(hs);
                    flag = true;
                }
            }
            if (flag)
            {
                // The shared context takes its id only if at least one unmarked syntax was
                // offered, so an empty offer list consumes no id and the returned context is not
                // in the collection.
                if (this.NextContextId > 255)
                {
                    throw new DicomException((DataElementCodec)null, 89);
                }
                byte contextID = (byte)this.NextContextId;
                this.NextContextId += 2;
                dicomContext.PresentationContextId = contextID;
                dicomContext.AbstractSyntaxItem.SyntaxUid = abstractSyntax;
                base.Add(dicomContext);
            }
            // NextContextId starts at 1 and steps by 2, so the last id that fits in a byte is 255;
            // once it passes 257 the limit is exceeded and an exception is thrown, after the
            // context has already been added.
            if (this.NextContextId > 257)
            {
                throw new DicomException((DataElementCodec)null, 89);
            }
            return dicomContext;
		}

		public DicomContext Add(string AbstractSyntax)
		{
			return this.AddContext(UidString.FromString(AbstractSyntax), UidString.FromString(""), false);
		}

		public DicomContext Add(string AbstractSyntax, string TransferSyntax)
		{
			return this.AddContext(UidString.FromString(AbstractSyntax), UidString.FromString(TransferSyntax), false);
		}

		public DicomContext Add(string AbstractSyntax, IEnumerable<string> TransferSyntaxes)
		{
			StringBuilder stringBuilder = new StringBuilder();
			using (IEnumerator<string> enumerator = TransferSyntaxes.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    string current = enumerator.Current;
                    // Syntaxes are joined with trailing spaces into one string, e.g. "A B ", which
                    // the two-argument Add passes on as a single transfer syntax value.
                    stringBuilder.Append(current + " ");
                }
            }
            return this.Add(AbstractSyntax, stringBuilder.ToString());
		}

		public bool CanUse(string SOPClass)
		{
			using (IEnumerator<DicomContext> enumerator = this.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    // True as soon as any context's abstract syntax matches; an empty collection
                    // returns false.
                    if (UidString.MatchesString(enumerator.Current.AbstractSyntaxItem.SyntaxUid, SOPClass))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

		public bool Exists(byte ContextID)
		{
			return base.Contains(ContextID);
		}
	}
}
