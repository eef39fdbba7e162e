namespace WelroVo
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;

  /// <summary>
  /// A collection of <see cref='WelroVo.DicomContext'/> objects.
  /// </summary>
  /// <remarks>
  /// <para>
  /// An additional object may be set and retrieved from the collection to enable
  /// user-defined associations, for example between the contexts collection for association
  /// requests and the contexts collection for the association responses.
  /// </para>
  /// </remarks>
  public class DicomContextCollection : KeyedCollection<Byte, DicomContext>
  {
    internal UInt16 NextContextId;
    internal AssociationSession.UserInformation registry;
    private Object FTagObject;

    internal DicomContextCollection()
    {
      this.NextContextId = 1;

      this.registry = new AssociationSession.UserInformation();
    }

    /// <summary>
    /// Gets or sets an object to be associated with the collection.
    /// </summary>
    /// <remarks>
    /// This object is not used by the DICOM library and is provided for user convenience.
    /// </remarks>
    public Object Tag {
      get { return this.FTagObject; }
      set { this.FTagObject = value; }
    }

    /// <summary>
    /// Gets whether the collection contains any contexts.
    /// </summary>
    public Boolean AnyPresent {
      get { return this.Count > 0; }
    }


    /// <summary>
    /// Adds default contexts.
    /// </summary>
    /// <remarks>
    /// A context is added for each known abstract syntax, with wildcard transfer syntaxes
    /// split into separate contexts.
    /// </remarks>
    /// <param name="TransferSyntax">
    /// Specifies the transfer syntax to offer for each abstract syntax.
    /// </param>
    public void AddDefaults(String TransferSyntax)
    {
      foreach(String sop in AssociationSession.LoadAbstractSyntaxes())
      {
        DicomUid _AbstractSyntax;
        DicomUid _TransferSyntax;

        _AbstractSyntax = DicomUid.b(sop);

        _TransferSyntax = DicomUid.b(TransferSyntax);
        this.AddContext(_AbstractSyntax, _TransferSyntax, true);
      }
    }


    /// <summary>
    /// Implements the key selector method for the <see cref="KeyedCollection{TKey, TItem}"/> class.
    /// </summary>
    protected override Byte GetKeyForItem(DicomContext Item)                                               
    {
      // The context number is the key, so adding two contexts with the same number throws from the
      // base collection.
      return Item.ContextNumber;
    }


    /// <summary>
    /// Clears the collection.
    /// </summary>
    protected override void ClearItems()
    {
      // Numbering restarts at 1 after Clear, so a cleared collection assigns the same odd numbers
      // as a new one.
      this.NextContextId = 1;

      base.ClearItems();
    }

    internal DicomContextCollection Clone()
    {
      DicomContextCollection cl = new DicomContextCollection();

      // Each cloned context is rebuilt against the copied registry, so the clone keeps no
      // reference to this collection's registry; Add then files it under its existing context
      // number.
      cl.registry = this.registry.Clone();
      cl.NextContextId = this.NextContextId;

      foreach(DicomContext Context in this)
      {
        cl.Add(Context.CloneFor(cl.registry));
      }

      return cl;
    }


    internal DicomContext AddContext(DicomUid AbstractSyntax, DicomUid TransferSyntax, Boolean Wildcards)
    {
      DicomContext Context;
      List<String> TSyntaxes;
      bool _TransferSyntaxAdded = false;
      String _TSyntax;

      // Built before any syntax is known, so it can collect every non-split transfer syntax for
      // this abstract syntax.
      Context = new DicomContext(32, global::CodecState.None2, this.registry);

      TSyntaxes = AssociationSession.GetAcceptedSyntaxes(AbstractSyntax, TransferSyntax);

      foreach(String _TransferSyntax in TSyntaxes)
      {
        // A transfer syntax marked with a leading "*" gets a context of its own when Wildcards is
        // true, so AddDefaults can offer it apart from the shared context; otherwise the marker is
        // stripped and the syntax joins the shared context.
        if(_TransferSyntax.StartsWith("*") & Wildcards)
        {
          Byte ContextId;
          DicomContext SubContext;
          AssociationSession.PresentationContextAcceptItem LoTs1;

          // Numbers run 1, 3, 5, ... and stay odd because the counter starts at 1 and always steps
          // by 2; the highest number that fits the Byte key is 255, the 128th context.
          if(this.NextContextId > 255)
            throw new DicomException((DicomDataCodec)null, 89);
          ContextId = (Byte)this.NextContextId;
          this.NextContextId += 2;

          SubContext = new DicomContext(32, global::CodecState.None2, this.registry);

          SubContext.ContextNumber = ContextId;
          SubContext.AbstractSyntaxItem.Uid = AbstractSyntax;

          LoTs1 = new AssociationSession.PresentationContextAcceptItem();
          LoTs1.Uid = DicomUid.b(_TransferSyntax.Substring(1));
          SubContext.OfferedTransferSyntaxes.Add(LoTs1);

          Add(SubContext);
          continue;
        }

        _TSyntax = _TransferSyntax;

        if(_TSyntax.StartsWith("*"))
        {
          _TSyntax = _TSyntax.Substring(1);
        }

        AssociationSession.PresentationContextAcceptItem LoTs2;

        LoTs2 = new AssociationSession.PresentationContextAcceptItem();
        LoTs2.Uid = DicomUid.b(_TSyntax);
        Context.OfferedTransferSyntaxes.Add(LoTs2);
        _TransferSyntaxAdded = true;
      }

      // The shared context is numbered and added only if at least one transfer syntax went into
      // it, so an abstract syntax whose syntaxes were all split off produces only sub-contexts,
      // and the unnumbered Context object is still returned.
      if(_TransferSyntaxAdded)
      {
        Byte ContextId;

        if(this.NextContextId > 255)
          throw new DicomException((DicomDataCodec)null, 89);
        ContextId = (Byte)this.NextContextId;
        this.NextContextId += 2;

        Context.ContextNumber = ContextId;
        Context.AbstractSyntaxItem.Uid = AbstractSyntax;
        Add(Context);
      }

      // NextContextId is one past the last assigned number, so above 257 means the last assigned
      // number exceeded 255 and was truncated by the Byte cast; the contexts already added stay in
      // the collection when this throws.
      if(this.NextContextId > 257)
        throw new DicomException((DicomDataCodec)null, 89);

      return Context;
    }


    /// <summary>
    /// Adds a context with the given abstract syntax using the default transfer syntaxes.
    /// </summary>
    /// <remarks>
    /// A context ID is automatically assigned and any context ID set for the context object is ignored.
    /// </remarks>
    /// <param name="AbstractSyntax">The abstract syntax.</param>
    public DicomContext Add(String AbstractSyntax)
    {
      // An empty transfer syntax is passed here; which syntaxes that yields is decided by
      // GetAcceptedSyntaxes.
      return AddContext(DicomUid.b(AbstractSyntax), DicomUid.b(""), false);
    }

    /// <summary>
    /// Adds a context with the given abstract syntax using the given transfer syntax.
    /// </summary>
    /// <remarks>
    /// A context ID is automatically assigned and any context ID set for the context object is ignored.
    /// </remarks>
    /// <param name="AbstractSyntax">The abstract syntax.</param>
    /// <param name="TransferSyntax">The transfer syntax.</param>
    public DicomContext Add(String AbstractSyntax, String TransferSyntax)
    {
      return AddContext(DicomUid.b(AbstractSyntax), DicomUid.b(TransferSyntax), false);
    }


    /// <summary>
    /// Adds a context with the given abstract syntax using the selected TransferSyntaxses in priority order.
    /// </summary>
    /// <remarks>
    /// A context ID is automatically assigned and any context ID set for the context object is ignored.
    /// </remarks>
    /// <param name="AbstractSyntax">The abstract syntax.</param>
    /// <param name="TransferSyntaxes">A reference to the IEnumerable containing the transfer syntaxes.</param>
    public DicomContext Add(String AbstractSyntax, IEnumerable<String> TransferSyntaxes)
    {
      // The syntaxes are joined with single spaces, leaving a trailing space, e.g. {"A","B"} gives
      // "A B ", and passed on as one transfer-syntax string.
      String Order = "";
      foreach(String s in TransferSyntaxes)
      {
        Order = Order + s + " ";
      }
      return Add(AbstractSyntax, Order);
    }


    /// <summary>
    /// Checks if the specified SOP class can be used in the current association.
    /// </summary>
    /// <param name="SOPClass">The SOP class.</param>
    public bool CanUse(String SOPClass)
    {
      foreach(DicomContext Context in this)
      {
        // True as soon as any context's abstract syntax matches, whichever context number it has.
        if(Context.AbstractSyntaxItem.a(DicomUid.b(SOPClass)))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Gets a value indicating whether the collection contains a context with the given context ID.
    /// </summary>
    /// <param name="ContextID">The context ID.</param>
    public Boolean Exists(Byte ContextID)
    {
      return this.Contains(ContextID);
    }
  }
}
