using System.Collections.Generic;
using System.Xml.Linq;

/// <summary>
/// Element wrapper whose attribute list is built lazily and cached until a child is appended or the
/// node is cloned.
/// </summary>
internal class XmlElementNode : XmlNodeBase, IXmlContainer, IXmlNode
{
  private List<IXmlNode> attributes;

  /// <summary>
  /// XML element.
  /// </summary>
  private XElement Element
  {
    get
    {
      return (XElement)this.Node;
    }
  }

  /// <summary>
  /// Initializes a new instance of the <see cref="XmlElementNode"/> class.
  /// </summary>
  /// <param name="element">The sub-element of an XML document.</param>
  public XmlElementNode(XElement element)
    : base(element)
  {
  }

  #region IXmlNode
  /// <summary>
  /// Adds a node to this element.
  /// </summary>
  /// <param name="node">The node to add.</param>
  public void AppendChild(IXmlNode node)
  {
    XmlNodeWrapper wrapper = (XmlNodeWrapper)node;
    this.Element.Add(wrapper.Node);
    // Drops the cached attribute list; the next Attributes2 call rebuilds it from the element as
    // it now stands.
    this.attributes = null;
  }

  /// <summary>
  /// Gets a list of element attributes.
  /// </summary>
  /// <returns>The attributes of this element.</returns>
  public override List<IXmlNode> Attributes2()
  {
    if (this.attributes == null) {
      // Checked before building a list so an element with no attributes and no declaration to add
      // shares the EmptyNodes.Attributes list instead of allocating one.
      if (!this.Element.HasAttributes && !this.NeedsNamespaceDeclaration(this.GetNamespaceName())) {
        this.attributes = EmptyNodes.Attributes;
        return this.attributes;
      }
      this.attributes = new List<IXmlNode>();
      foreach (XAttribute attribute in this.Element.Attributes())
        this.attributes.Add(new XmlAttributeNode(attribute));
      string namespaceName = this.GetNamespaceName();
      if (this.NeedsNamespaceDeclaration(namespaceName)) {
        const string property = @"xmlns";
        IXmlNode xattribute = new XmlAttributeNode(new XAttribute(property, namespaceName));
        // Placed first so the namespace declaration comes ahead of the element's own attributes in
        // the returned list.
        this.attributes.Insert(0, xattribute);
      }
    }
    return this.attributes;
  }

  /// <summary>
  /// Indicates whether the given namespace has to be declared on this element.
  /// </summary>
  /// <param name="namespaceName">The namespace to check.</param>
  /// <returns>True if neither the parent, a prefix nor an attribute declares the namespace.</returns>
  private bool NeedsNamespaceDeclaration(string namespaceName)
  {
    // An element with no namespace never needs a default declaration.
    if (string.IsNullOrEmpty(namespaceName))
      return false;

    IXmlNode parent = this.Parent;
    string parentNamespace = (parent != null) ? parent.GetNamespaceName() : null;
    // A child in its parent's namespace inherits the declaration, so none is added; a root element
    // has no parent namespace and is compared against null.
    if (namespaceName == parentNamespace)
      return false;

    // A prefix mapped to this namespace is in scope, so the element does not need a default
    // declaration for it.
    if (!string.IsNullOrEmpty(this.GetPrefix(namespaceName)))
      return false;

    bool declared = false;
    if (this.Element.HasAttributes) {
      foreach (XAttribute attribute in this.Element.Attributes()) {
        // Only an unprefixed xmlns attribute whose value equals the namespace counts as declaring
        // it; prefixed declarations such as xmlns:p are skipped.
        if (attribute.Name.LocalName != "xmlns")
          continue;
        if (!string.IsNullOrEmpty(attribute.Name.NamespaceName))
          continue;
        if (attribute.Value == namespaceName)
          declared = true;
      }
    }
    return !declared;
  }

  /// <summary>
  /// Returns a copy of this element.
  /// </summary>
  /// <param name="containingDocument">The document where this element would be added.</param>
  /// <returns>The deep copy of this element.</returns>
  public override IXmlNode Clone(IXmlNode containingDocument)
  {
    IXmlNode retVal = base.Clone(containingDocument);
    // Clears this node's cache, so its attribute list is rebuilt on the next Attributes2 call.
    this.attributes = null;
    return retVal;
  }

  /// <summary>
  /// Gets the XML value.
  /// </summary>
  public override string GetValue()
  {
    return Element.Value;
  }

  /// <summary>
  /// Sets the XML value.
  /// </summary>
  public override void SetValue(string value)
  {
    Element.Value = value;
  }

  /// <summary>
  /// XML local name (without namespace and prefix).
  /// </summary>
  public override string GetLocalName()
  {
    return Element.Name.LocalName;
  }

  /// <summary>
  /// XML namespace.
  /// </summary>
  public override string GetNamespaceName()
  {
    return Element.Name.NamespaceName;
  }

  /// <summary>
  /// Returns the registered prefix that is mapped to the given namespace string.
  /// </summary>
  /// <param name="nameSpace">The namespace to query the prefix.</param>
  /// <returns>System.String</returns>
  public string GetPrefix(string nameSpace)
  {
    return Element.GetPrefixOfNamespace(nameSpace);
  }

  /// <summary>
  /// Indicates whether the element has no content.
  /// </summary>
  /// <returns>True if the element is empty.</returns>
  public bool HasNoContent()
  {
    return Element.IsEmpty;
  }

  #endregion
}
