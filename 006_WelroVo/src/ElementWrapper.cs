/*
 * Wraps an XElement as an IXmlNode, exposing its local name, its namespace (through InnerText),
 * its value and its attributes. Attributes2 builds the attribute list lazily and caches it,
 * prepending a synthesized xmlns attribute when NeedsNamespaceDeclaration finds the element's
 * namespace is not already covered. AppendChild and AddChild clear the cache, so the next read
 * rebuilds it.
 */
using System.Collections.Generic;
using System.Xml.Linq;

internal class ElementWrapper : NodeWrapperBase, IXmlTextNode, IXmlNode {
    private System.Collections.Generic.List<IXmlNode> attributes;
    private XElement Element {
        get { return (XElement)Data; }
    }

    public ElementWrapper(XElement element)
        : base(element) {
    }
    public void AppendChild(IXmlNode node) {
        NodeWrapper wrapper = (NodeWrapper)node;
        Element.Add(wrapper.Data);
        // Dropping the cache forces Attributes2 to recompute after the tree changes.
        attributes = null;
    }
    public override System.Collections.Generic.List<IXmlNode> Attributes2 {
        get {
            if (attributes == null) {
                if (Element.HasAttributes || NeedsNamespaceDeclaration(InnerText)) {
                    attributes = new System.Collections.Generic.List<IXmlNode>();

                    foreach (var attribute in Element.Attributes()) {
                        attributes.Add(new ic(attribute));
                    }

                    string namespaceName = InnerText;
                    if (NeedsNamespaceDeclaration(namespaceName)) {
                        // Inserting at index 0 places the xmlns declaration ahead of the element's
                        // own attributes.
                        attributes.Insert(0, new ic(new XAttribute("xmlns", namespaceName)));
                    }
                } else {
                    // Storing a non-null list here keeps later reads from repeating the check.
                    attributes = EmptyLists.i;
                }
            }
            return attributes;
        }
    }

    /// <summary>
    /// Returns true only for a non-empty namespace that differs from the parent's InnerText, has no
    /// prefix in scope, and has no unprefixed xmlns attribute with the same value. For example, an
    /// element in "urn:a" under a parent in "urn:b", with no prefix bound, returns true.
    /// </summary>
    private bool NeedsNamespaceDeclaration(string namespaceName) {
        if (string.IsNullOrEmpty(namespaceName)) {
            return false;
        }

        // A root element has no parent, so this is null and the comparison never matches.
        string parentNamespace = Parent?.InnerText;
        if (namespaceName == parentNamespace) {
            return false;
        }

        if (!string.IsNullOrEmpty(LookupNamespace(namespaceName))) {
            return false;
        }

        bool declared = false;
        if (Element.HasAttributes) {
            foreach (var attribute in Element.Attributes()) {
                // Attributes in a namespace, such as xmlns:p declarations, are skipped, so only a
                // plain xmlns attribute counts.
                if (!string.IsNullOrEmpty(attribute.Name.NamespaceName)) {
                    continue;
                }
                if (attribute.Name.LocalName == "xmlns") {
                    if (attribute.Value == namespaceName) {
                        declared = true;
                    }
                    continue;
                }

            }
        }
        if (declared) {
            return false;
        }
        return true;
    }

    public override IXmlNode AddChild(IXmlNode child) {
        IXmlNode added = base.AddChild(child);
        attributes = null;
        return added;
    }

    public override string Value {
        get { return Element.Value; }
        set { Element.Value = value; }
    }

    public override string Name {
        get { return Element.Name.LocalName; }
    }

    public override string InnerText {
        get { return Element.Name.NamespaceName; }
    }

    public string LookupNamespace(string namespaceName) {
        return Element.GetPrefixOfNamespace(namespaceName);
    }

    public bool IsEmpty {
        get { return Element.IsEmpty; }
    }
}
