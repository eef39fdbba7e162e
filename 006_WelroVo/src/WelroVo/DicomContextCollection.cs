/*
 * Keeps an association's DICOM presentation contexts, keyed by their byte context ID, and builds
 * them from abstract and transfer syntaxes. Public Add overloads and AddDefaults all go through
 * AddContext, which takes the syntax list from AssociationProtocol.GetAcceptedSyntaxes. It hands
 * out odd IDs from a shared counter and gives each context the collection's own Options object.
 * Clone copies the options, the contexts and the counter, so a copy keeps numbering where the
 * original left off.
 */
using System;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Collections.Generic;
using WelroVo;

namespace WelroVo
{
//  ------------------------------------------------------------------------
//  Named Types
//  ------------------------------------------------------------------------

    public class DicomContextCollection : KeyedCollection<byte, DicomContext>
    {
        /// <summary>
        /// Next ID to assign: starts at 1 and grows by 2, giving 1, 3, 5 … 255; it is reset by
        /// Clear and copied by Clone.
        /// </summary>
        internal UInt16 NextContextId;
        /// <summary>
        /// Shared by every context this collection creates, and replaced by a copy in a clone.
        /// </summary>
        internal AssociationProtocol.UserInformation Options;

        internal DicomContextCollection()
        {
            NextContextId = 1;
            Options = new AssociationProtocol.UserInformation();
        }

	public object Tag { get; set; }

        public bool AnyPresent
        {
            get
            {
                return Count > 0;
            }
        }

        /// <summary>
        /// Passes true for UseReverseProxy, so each starred syntax from GetAcceptedSyntaxes gets
        /// its own context.
        /// </summary>
        public void AddDefaults(string TransferSyntax)
        {
            foreach (string AbstractSyntax in AssociationProtocol.GetSupportedAbstractSyntaxes())
                AddContext(DicomUid.b(AbstractSyntax), DicomUid.b(TransferSyntax), true);
        }

        /// <summary>
        /// Lookups, Contains and Exists go by this key, and KeyedCollection throws on adding a
        /// second item with an ID already present.
        /// </summary>
        protected override byte GetKeyForItem(DicomContext Item)
        {
            return Item.ContextId;
        }

        /// <summary>
        /// Clear calls this, so after clearing, numbering starts again at 1.
        /// </summary>
        protected override void ClearItems()
        {
            NextContextId = 1;
            base.ClearItems();
        }

        internal DicomContextCollection Clone()
        {
            DicomContextCollection Clone = new DicomContextCollection();

            // The options are cloned first so that each cloned context is bound to the clone's
            // options.
            Clone.Options = Options.Clone();

            foreach (DicomContext Context in this)
                Clone.Add(Context.Clone(Clone.Options));

            // Set last, so IDs given out later by the clone do not repeat the original's.
            Clone.NextContextId = NextContextId;

            return Clone;
        }

        internal DicomContext AddContext(DicomUid AbstractSyntax, DicomUid TransferSyntax, bool UseReverseProxy)
        {
            // Gathers every non-starred syntax; it is returned even when nothing was added and it
            // never joined the collection.
            DicomContext Context = new DicomContext((byte)0x20, RenderMode.Default2, Options);
            bool SyntaxAdded = false;

            foreach (string FallbackTransferSyntax in AssociationProtocol.GetAcceptedSyntaxes(AbstractSyntax, TransferSyntax))
            {
                string TS = FallbackTransferSyntax;

                // A starred entry with UseReverseProxy gets its own context offering just that
                // syntax, with the star removed.
                if (TS.StartsWith("*") && UseReverseProxy)
                {
                    // The check comes before the cast: ID 255 is the last that fits in a byte, and
                    // the counter then moves on to 257.
                    if (NextContextId > 255)
                        throw new DicomException((ErrorContext)null, 89);
                    byte ttl = (byte)NextContextId;
                    NextContextId += 2;

                    DicomContext Context2 = new DicomContext((byte)0x20, RenderMode.Default2, Options);
                    Context2.ContextId = ttl;
                    Context2.AbstractSyntaxValue.Value = AbstractSyntax;
                    AssociationProtocol.PresentationContextAcItem ttlc = new AssociationProtocol.PresentationContextAcItem();

                    ttlc.Value = DicomUid.b(TS.Substring(1));
                    Context2.OfferedSyntaxes.Add(ttlc);
                    base.Add(Context2);
                }
                else
                {
                    // Without UseReverseProxy the star is dropped and the syntax joins the shared
                    // context.
                    if (TS.StartsWith("*")) TS = TS.Substring(1);

                    AssociationProtocol.PresentationContextAcItem Syntax = new AssociationProtocol.PresentationContextAcItem();
                    Syntax.Value = DicomUid.b(TS);
                    Context.OfferedSyntaxes.Add(Syntax);
                    SyntaxAdded = true;
                }
            }

            if (SyntaxAdded)
            {
                if (NextContextId > 255)
                    throw new DicomException((ErrorContext)null, 89);
                byte ContextID = (byte)NextContextId;
                NextContextId += 2;

                Context.ContextId = ContextID;
                Context.AbstractSyntaxValue.Value = AbstractSyntax;
                base.Add(Context);
            }

            if (NextContextId > 257)
                throw new DicomException((ErrorContext)null, 89);

            return Context;
        }

        public DicomContext Add(string AbstractSyntax)
        {
            return AddContext(DicomUid.b(AbstractSyntax), DicomUid.b(""), false);
        }

        public DicomContext Add(string AbstractSyntax, string TransferSyntax)
        {
            return AddContext(DicomUid.b(AbstractSyntax), DicomUid.b(TransferSyntax), false);
        }

        public DicomContext Add(string AbstractSyntax, IEnumerable<string> TransferSyntaxes)
        {
            // Each name is followed by a space, so {"A","B"} becomes "A B ", which is passed on as
            // a single transfer-syntax string.
            string ts = "";

            foreach (string TransferSyntax in TransferSyntaxes)
                ts += TransferSyntax + " ";

            return Add(AbstractSyntax, ts);
        }

        /// <summary>
        /// Scans the contexts in order and returns true at the first one whose abstract syntax
        /// passes the a check against the given SOP class.
        /// </summary>
        public bool CanUse(string SOPClass)
        {
            foreach (DicomContext Context in this)
                if (Context.AbstractSyntaxValue.a(DicomUid.b(SOPClass)))
                    return true;

            return false;
        }

 	public bool Exists(byte ContextID)
        {
            return Contains(ContextID);
        }

    }

}
