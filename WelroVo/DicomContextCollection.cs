/*
 * Holds presentation contexts keyed by their one-byte context ID and hands out odd IDs from 1
 * upward in steps of two. The public Add overloads and AddDefaults all go through AddContext.
 * AddContext asks AssociationHandler which transfer syntaxes to offer for an abstract syntax, then
 * either groups them under one shared context or gives "*"-marked ones contexts of their own.
 * Every context created here is built with the collection's Registry object. Copy clones that
 * registry and passes the clone into each context's copy.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WelroVo
{
	public class DicomContextCollection : 
		System.Collections.ObjectModel.KeyedCollection<byte, DicomContext>
	{
        /// <summary>
        /// A ushort rather than a byte, so it can step past 255 without wrapping; the sequence 1,
        /// 3, …, 255 gives at most 128 contexts.
        /// </summary>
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
				// Passing true means "*"-marked syntaxes from AssociationHandler each get a
				// separate context here, unlike the public Add overloads.
				this.AddContext(UidString.FromString(current), UidString.FromString(TransferSyntax), true);
			}
		}

		/// <summary>
		/// Because the key is the context ID, adding a second context with an ID already present
		/// makes KeyedCollection throw.
		/// </summary>
		protected override byte GetKeyForItem(DicomContext Item)
		{
			return Item.PresentationContextId;
		}

		protected override void ClearItems()
		{
			// Resets allocation so the first context added after Clear gets ID 1 again.
			this.NextContextId = 1;
			base.ClearItems();
		}

        internal DicomContextCollection Copy()
        {
            DicomContextCollection copy = new DicomContextCollection
            {
                Registry = this.Registry.Clone()
            };
            using (IEnumerator<DicomContext> enumerator = this.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    // This is the base Add for a ready context, so it keeps the original ID and
                    // does not move NextContextId.
                    copy.Add(enumerator.Current.CopyWithNegotiation(copy.Registry));
                }
            }
            // Restored after the loop so contexts added later to the copy continue the original
            // numbering instead of reusing IDs.
            copy.NextContextId = this.NextContextId;
            return copy;
        }

        /// <summary>
        /// If every offered syntax went to a separate context, the returned shared context was
        /// never added and has no assigned ID.
        /// </summary>
        internal DicomContext AddContext(UidString abstractSyntax, UidString transferSyntax, bool separateMarked)
        {
            DicomContext sharedContext = new DicomContext(32, RenderMode.Default2, this.Registry);
            bool hasShared = false;
            foreach (string syntax in AssociationHandler.GetOfferedTransferSyntaxes(abstractSyntax, transferSyntax))
            {
                if (syntax.StartsWith("*") & separateMarked)
                {
                    // Checked before allocating: once the counter reaches 257, all odd byte IDs
                    // are used and code 89 is thrown.
                    if (this.NextContextId > 255)
                    {
                        throw new DicomException(null, 89);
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
                        SyntaxUid = UidString.FromString(syntax.Substring(1))
                    };
                    separateContext.OfferedSyntaxes.Add(separateItem);
                    base.Add(separateContext);
                }
                else
                {
                    // In this branch the "*" is stripped and the syntax joins the shared context,
                    // for example when separateMarked is false.
                    string sharedSyntax = syntax;
                    if (sharedSyntax.StartsWith("*"))
                    {
                        sharedSyntax = sharedSyntax.Substring(1);
                    }
                    AssociationHandler.ConformanceItem sharedItem = new AssociationHandler.ConformanceItem
                    {
                        SyntaxUid = UidString.FromString(sharedSyntax)
                    };
                    sharedContext.OfferedSyntaxes.Add(sharedItem);
                    hasShared = true;
                }
            }
            // The shared context takes its ID only after the loop, so it is numbered after any
            // separate contexts made above.
            if (hasShared)
            {
                if (this.NextContextId > 255)
                {
                    throw new DicomException(null, 89);
                }
                byte contextID = (byte)this.NextContextId;
                this.NextContextId += 2;
                sharedContext.PresentationContextId = contextID;
                sharedContext.AbstractSyntaxItem.SyntaxUid = abstractSyntax;
                base.Add(sharedContext);
            }
            if (this.NextContextId > 257)
            {
                throw new DicomException(null, 89);
            }
            return sharedContext;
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
                    // Each syntax is followed by a space, so ["a","b"] becomes "a b ", passed on
                    // as one transfer-syntax string.
                    stringBuilder.Append(enumerator.Current + " ");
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
                    // Only the abstract syntax is compared; transfer syntaxes are not looked at.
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
