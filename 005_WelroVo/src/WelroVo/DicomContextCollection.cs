using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;


namespace WelroVo
{
    /// <summary>
    /// Contains a list of presentation contexts
    /// </summary>
    public class DicomContextCollection : KeyedCollection<Byte, DicomContext>
    {
        /// <summary>
        /// Presentation context ids are odd and step by 2. This counter holds the next one to hand
        /// out.
        /// </summary>
        internal UInt16 nextContextId = 0x0001;
        internal AssociationBase.UserInformation userInformation;
        private Object tag;

        internal DicomContextCollection()
        {
            userInformation = new AssociationBase.UserInformation();
        }

        /// <summary>
        /// Contains custom user data
        /// </summary>
        public Object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        /// <summary>
        /// true if one or more contexts exist in the collection
        /// </summary>
        public Boolean AnyPresent
        {
            get { return Count > 0; }
        }

        /// <summary>
        /// Create presentation contexts for each known SOP Class
        /// </summary>
        /// <param name="TransferSyntax">Preferred Transfer Syntax</param>
        public void AddDefaults(String TransferSyntax)
        {
            foreach (String syntax in AssociationBase.GetAbstractSyntaxes())
            {
                AeTitle abstractSyntax = AeTitle.FromString(syntax);
                // Each known abstract syntax gets its own context, with starred syntaxes split
                // out. This uses up ids quickly and can reach the 128-context limit.
                AddContext(abstractSyntax, AeTitle.FromString(TransferSyntax), true);
            }
        }

        /// <summary>
        /// Returns the key for the specified context
        /// </summary>
        /// <param name="Item">Context to retriev the key for</param>
        /// <returns>Presentation context ID</returns>
        protected override byte GetKeyForItem(DicomContext Item)
        {
            // The context id is the dictionary key, so two contexts with the same id cannot both
            // be added.
            return Item.contextId;
        }

        /// <summary>
        /// Resets the collection so that the next context is one
        /// </summary>
        protected override void ClearItems()
        {
            // Without the reset, ids would carry on from the old count after a Clear, and the 257
            // limit would be hit early.
            nextContextId = 0x0001;
            base.ClearItems();
        }

        internal DicomContextCollection Clone()
        {
            DicomContextCollection clone;

            clone = new DicomContextCollection();
            // The clone gets its own user information, and every copied context is bound to that
            // copy, so changes do not reach the original.
            clone.userInformation = this.userInformation.Clone();
            clone.nextContextId = this.nextContextId;
            foreach (DicomContext context in this)
                clone.Add(context.CloneWith(clone.userInformation));
            return clone;
        }

        internal DicomContext AddContext(AeTitle abstractSyntax, AeTitle transferSyntaxes, bool splitStarred)
        {
            String syntax, name;
            DicomContext context;
            bool hasTransferSyntax = false;

            // Each context, split or shared, is built on this collection's own userInformation.
            context = new DicomContext(0x20, Ordering.First2, this.userInformation);
            foreach (String Item in AssociationBase.GetOfferedTransferSyntaxes(abstractSyntax, transferSyntaxes))
            {
                syntax = Item;
                // A syntax marked with "*" gets a context of its own only when splitStarred is
                // set. Otherwise the star is dropped and the syntax joins the shared context's
                // list.
                if (syntax.StartsWith("*") & splitStarred)
                {
                    // Each split-off context takes its id at once, so it gets a lower odd id than
                    // the shared context added after the loop.
                    if (this.nextContextId > 255)
                        throw new DicomException((DicomElementCodec)null, 89);
                    Byte id = (Byte)this.nextContextId;
                    this.nextContextId += 2;

                    DicomContext separateContext = new DicomContext(0x20, Ordering.First2, this.userInformation);
                    separateContext.contextId = id;
                    separateContext.abstractSyntax.Uid = abstractSyntax;
                    AssociationBase.TransferSyntaxItem separateItem = new AssociationBase.TransferSyntaxItem();
                    separateItem.Uid = AeTitle.FromString(syntax.Substring(1));
                    separateContext.offeredTransferSyntaxes.Add(separateItem);

                    base.Add(separateContext);
                }
                else
                {
                    name = syntax;
                    if (name.StartsWith("*"))
                        name = name.Substring(1);
                    AssociationBase.TransferSyntaxItem item = new AssociationBase.TransferSyntaxItem();
                    item.Uid = AeTitle.FromString(name);
                    context.offeredTransferSyntaxes.Add(item);
                    hasTransferSyntax = true;
                }
            }
            // The shared context is added, and takes an id, only if at least one syntax went into
            // it. When every syntax was starred and split, the returned context has no id and is
            // not in the collection.
            if (hasTransferSyntax)
            {
                if (nextContextId > 255)
                    throw new DicomException((DicomElementCodec)null, 89);
                Byte id = (Byte)nextContextId;
                nextContextId += 2;
                context.contextId = id;
                context.abstractSyntax.Uid = abstractSyntax;
                base.Add(context);
            }
            // Ids run 1, 3, 5, … 255, so after the 128th context the counter reaches 257. Anything
            // past that means an id was truncated by the Byte cast, and the call fails.
            if (nextContextId > 257)
                throw new DicomException((DicomElementCodec)null, 89);

            return context;
        }

        /// <summary>
        /// Creates a new presentation context using default transfer syntaxes
        /// </summary>
        /// <param name="AbstractSyntax">SOP Class</param>
        /// <returns>New presentation context</returns>
        public DicomContext Add(String AbstractSyntax)
        {
            // An empty transfer syntax string is passed here, and the offered syntaxes come from
            // GetOfferedTransferSyntaxes.
            return AddContext(AeTitle.FromString(AbstractSyntax), AeTitle.FromString(""), false);
        }

        /// <summary>
        /// Creates a new presentation context using the specified transfer syntax
        /// </summary>
        /// <param name="AbstractSyntax">SOP Class</param>
        /// <param name="TransferSyntax">Transfer Syntax to use (in order of preference</param>
        /// <returns>New presentation context</returns>
        public DicomContext Add(String AbstractSyntax, String TransferSyntax)
        {
            return AddContext(AeTitle.FromString(AbstractSyntax), AeTitle.FromString(TransferSyntax), false);
        }

        /// <summary>
        /// Creates a new presentation context using the specified transfer syntaxes
        /// </summary>
        /// <param name="AbstractSyntax">SOP Class</param>
        /// <param name="TransferSyntaxes">List of transfer syntaxes to use (in order of preference)</param>
        /// <returns>New presentation context</returns>
        public DicomContext Add(String AbstractSyntax, IEnumerable<String> TransferSyntaxes)
        {
            String TransferSyntax = "";

            // The list is joined into one space-separated string with a trailing space. An empty
            // list gives "", the same as Add(String).
            foreach (String syntax in TransferSyntaxes)
                TransferSyntax += syntax + " ";
            return Add(AbstractSyntax, TransferSyntax);
        }

        /// <summary>
        /// Returns true if one or more of the presentation contexts are accepted
        /// </summary>
        /// <param name="SOPClass">The SOPClass to test. E.g. DicomUID.CTImageStorage</param>
        /// <returns>True if one or more of the presentation contexts are accepted Contexts</returns>
        public bool CanUse(String SOPClass)
        {
            // This checks only the abstract syntax against the proposed contexts, not whether any
            // was accepted.
            foreach (DicomContext Item in this)
                if (Item.abstractSyntax.Matches(AeTitle.FromString(SOPClass)))
                {
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Returns true if a context with the specified ID exists in the collection
        /// </summary>
        /// <param name="ContextID">Context ID to test</param>
        /// <returns>True if the specified context ID exists; otherwise false</returns>
        public bool Exists(Byte ContextID)
        {
            return Contains(ContextID);
        }
    }
}
