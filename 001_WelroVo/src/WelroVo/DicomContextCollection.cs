using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace WelroVo
{
    /// <summary>
    /// A collection of <b>DicomContext</b> objects.
    /// </summary>
    public class DicomContextCollection : KeyedCollection<byte, DicomContext>
    {
        internal ushort nextContextId;
        internal AssociationSession.UserInformationItem syntaxLookup;
        private object adp;

        /// <summary>
        /// Adds a Presentation Context for each of the default abstract syntaxes.
        /// </summary>
        /// <param name="TransferSyntax">A transfer syntax to be offered in each of the default Presentation Contexts.</param>
        public void AddDefaults(string TransferSyntax)
        {
            // Marked syntaxes are split out here, unlike the public Add overloads, which pass
            // false.
            foreach (string str in AssociationSession.DefaultAbstractSyntaxes())
            {
                DicomUid bv2 = DicomUid.FromText(str);
                // Parsed on every pass though it does not change between abstract syntaxes.
                DicomUid bv3 = DicomUid.FromText(TransferSyntax);
                AddContext(bv2, bv3, true);
            }
        }

        //
        // Returns the context number of a DicomContext item.
        //
        protected override byte GetKeyForItem(DicomContext Item)
        {
            // The key is the context number, so two contexts with the same number cannot coexist
            // and Add throws on a duplicate.
            return Item.ContextNumber;
        }

        /// <summary>
        /// Get or sets the Tag object associated with this collection.
        /// </summary>
        public object Tag
        {
            get
            {
                return adp;
            }
            set
            {
                adp = value;
            }
        }

        //
        // Overridden to reset nextContextId to 1, ready for adding new DicomContext objects.
        //
        protected override void ClearItems()
        {
            // Restarting at 1 lets a cleared collection reuse the odd numbers from the start,
            // avoiding duplicate-key clashes with stale counters.
            nextContextId = 1;
            base.ClearItems();
        }

        /// <summary>
        /// If true, the collection contains at least one element.
        /// </summary>
        public bool AnyPresent
        {
            get
            {
                return Count > 0;
            }
        }

        internal DicomContextCollection CopyCollection()
        {
            DicomContextCollection DicomContextCollection2 = new DicomContextCollection();
            // The lookup is cloned first so each copied context is bound to the new collection's
            // lookup, not shared with this one.
            DicomContextCollection2.syntaxLookup = syntaxLookup.Clone();
            foreach (DicomContext dc in this)
            {
                // Add keys by ContextNumber, so the copies keep their numbers. nextContextId is
                // copied below so new contexts continue after them.
                DicomContextCollection2.Add(dc.CloneWith(DicomContextCollection2.syntaxLookup));
            }
            DicomContextCollection2.nextContextId = nextContextId;
            return DicomContextCollection2;
        }

        internal DicomContext AddContext(DicomUid abstractSyntax, DicomUid transferSyntax, bool separateMarked)
        {
            DicomContext DicomContext2 = new DicomContext(32, AssociationPhase.DefaultSyntax, syntaxLookup);
            bool flag = false;
            foreach (string text in AssociationSession.GetOfferedTransferSyntaxes(abstractSyntax, transferSyntax))
            {
                // Non-short-circuit &, so StartsWith runs even when separateMarked is false; the
                // outcome is the same as with &&.
                if (text.StartsWith("*") & separateMarked)
                {
                    // Marked syntaxes each get a context of their own, taking the next odd number
                    // before the shared context is numbered.
                    if (nextContextId > 255)
                    {
                        throw new DicomException(null, 89);
                    }
                    byte id = (byte)nextContextId;
                    nextContextId += 2;
                    DicomContext separateContext = new DicomContext(32, AssociationPhase.DefaultSyntax, syntaxLookup);
                    separateContext.ContextNumber = id;
                    separateContext.AbstractSyntaxValue.Uid = abstractSyntax;
                    AssociationSession.TransferSyntaxItem separateItem = new AssociationSession.TransferSyntaxItem();
                    separateItem.Uid = DicomUid.FromText(text.Substring(1));
                    separateContext.OfferedSyntaxes.Add(separateItem);
                    Add(separateContext);
                }
                else
                {
                    string sz = text;
                    // With separateMarked false, every leading "*" is stripped, so a marked syntax
                    // joins the shared context like any other.
                    while (sz.StartsWith("*"))
                    {
                        sz = sz.Substring(1);
                    }
                    AssociationSession.TransferSyntaxItem fb = new AssociationSession.TransferSyntaxItem();
                    fb.Uid = DicomUid.FromText(sz);
                    DicomContext2.OfferedSyntaxes.Add(fb);
                    flag = true;
                }
            }
            if (flag)
            {
                // The shared context is numbered and added only if at least one unmarked syntax
                // went into it; otherwise the returned object stays outside the collection with no
                // number set.
                if (nextContextId > 255)
                {
                    throw new DicomException(null, 89);
                }
                byte b2 = (byte)nextContextId;
                nextContextId += 2;
                DicomContext2.ContextNumber = b2;
                DicomContext2.AbstractSyntaxValue.Uid = abstractSyntax;
                Add(DicomContext2);
            }
            // Context numbers advance by 2 from 1, so the last usable one is 255; after it
            // nextContextId becomes 257. Reaching 259 means a byte cast has wrapped, so this
            // throws, but only after the wrapped context was already added.
            if (nextContextId > 257)
            {
                throw new DicomException(null, 89);
            }
            return DicomContext2;
        }

        internal DicomContextCollection()
        {
            nextContextId = 1;
            syntaxLookup = new AssociationSession.UserInformationItem();
        }

        /// <summary>
        /// Adds a new DicomContext with the specified abstract syntax to the collection.
        /// </summary>
        /// <param name="AbstractSyntax">The abstract syntax.</param>
        /// <returns>The DicomContext that has been added to the collection.</returns>
        public DicomContext Add(string AbstractSyntax)
        {
            // An empty transfer syntax is passed, and the offered syntaxes come from what
            // GetOfferedTransferSyntaxes returns for that.
            return AddContext(DicomUid.FromText(AbstractSyntax), DicomUid.FromText(""), false);
        }

        /// <summary>
        /// Adds a new DicomContext with the specified abstract syntax and transfer syntax to the collection.
        /// </summary>
        /// <param name="AbstractSyntax">The abstract syntax.</param>
        /// <param name="TransferSyntax">The transfer syntax.</param>
        /// <returns>The DicomContext that has been added to the collection.</returns>
        public DicomContext Add(string AbstractSyntax, string TransferSyntax)
        {
            return AddContext(DicomUid.FromText(AbstractSyntax), DicomUid.FromText(TransferSyntax), false);
        }

        /// <summary>
        /// Adds a new DicomContext with the specified abstract syntax and a list of transfer syntaxes.
        /// </summary>
        /// <param name="AbstractSyntax">The abstract syntax.</param>
        /// <param name="TransferSyntaxes">An IEnumerable list of transfer syntaxes.</param>
        /// <returns>The DicomContext that has been added to the collection.</returns>
        public DicomContext Add(string AbstractSyntax, IEnumerable<string> TransferSyntaxes)
        {
            string text = "";
            using (IEnumerator<string> enumerator = TransferSyntaxes.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    string current = enumerator.Current;
                    // The syntaxes are joined into one space-separated string with a trailing
                    // space, e.g. "a b " for {"a","b"}; this is passed on as a single transfer
                    // syntax text.
                    text = text + current + " ";
                }
            }
            return Add(AbstractSyntax, text);
        }

        /// <summary>
        /// Determines if there is a DicomContext in the collection that can be used to transact the specified SOP Class.
        /// </summary>
        /// <param name="SOPClass">The SOP Class.</param>
        /// <returns>True if the collection contains a suitable DicomContext, false if not.</returns>
        public bool CanUse(string SOPClass)
        {
            foreach (DicomContext item in this)
            {
                // True on the first context whose abstract syntax matches; an empty collection
                // gives false.
                if (item.AbstractSyntaxValue.Matches(DicomUid.FromText(SOPClass)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Determines if the collection contains a DicomContext with the specified context ID.
        /// </summary>
        /// <param name="ContextID">The context ID.</param>
        /// <returns>True if such a DicomContext is present, false if not.</returns>
        public bool Exists(byte ContextID)
        {
            return Contains(ContextID);
        }
    }
}
