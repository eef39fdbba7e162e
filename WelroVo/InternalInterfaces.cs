/*
 * Declares internal contracts with no implementation: IList and IDictionary variants carrying one
 * extra object, attribute lookup, JSON contract resolution, reference tracking, type-name binding,
 * tracing, per-target value access, an IXmlNode tree with element, named, text and builder
 * variants, and a visitor over RegionSlice. These interfaces hold no state and set no call order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using WelroVo.DicomCodecs;
using WelroVo.Internal;

/// <summary>
/// Inherits the non-generic IList, so every implementer must also supply IList, ICollection and
/// IEnumerable members.
/// </summary>
internal interface IDicomList : IList
{
    object Current { get; }
}

internal interface IDicomDictionary : IDictionary
{
    object Metadata { get; }
}

internal interface IAttributeProvider
{
    IList<Attribute> GetAttributes(bool inherit);
    IList<Attribute> GetAttributesOfType(Type attributeType, bool inherit);
}

internal interface IContractResolver
{
    Newtonsoft.Json.Serialization.JsonContract ResolveContract(Type type);
}

internal interface IReferenceResolver
{
    object ResolveReference(object context, string reference);
    string GetReference(object context, object value);
    bool IsReference(object context, object value);
    void AddReference(object context, string reference, object value);
}

internal interface ISerializationBinder
{
    Type BindToType(string assemblyName, string typeName);
    /// <summary>
    /// Returns both names through out parameters, the same pair that BindToType takes back.
    /// </summary>
    void BindToName(Type serializedType, out string assemblyName, out string typeName);
}

internal interface ITraceWriter
{
    TraceLevel LevelFilter { get; }
    void Trace(TraceLevel level, string message, Exception ex);
}

internal interface IValueStore
{
    /// <summary>
    /// The target is passed on each call, so one store can read and write the value on many
    /// objects.
    /// </summary>
    void SetValue(object target, object value);
    object GetValue(object target);
}

internal interface IXmlNode
{
    XmlNodeType NodeType { get; }
    string Name { get; }
    /// <summary>
    /// Children and Attributes2 are typed as List, not a read-only type.
    /// </summary>
    List<IXmlNode> Children { get; }
    List<IXmlNode> Attributes2 { get; }
    IXmlNode Parent { get; }
    string Value { get; set; }
    IXmlNode AddChild(IXmlNode newChild);
    string InnerText { get; }
    object Data { get; }
}

/// <summary>
/// Each XML interface below extends IXmlNode, so any of them can be used where an IXmlNode is
/// expected.
/// </summary>
internal interface IXmlElement : IXmlNode
{
    string Prefix { get; set; }
    string NamespaceUri { get; set; }
    string LocalName { get; }
}

internal interface IXmlNamedNode : IXmlNode
{
    string BaseUri { get; }
    string Value2 { get; }
    string Name2 { get; }
    string Text { get; }
}

internal interface IXmlTextNode : IXmlNode
{
    void AppendChild(IXmlNode newChild);
    string LookupNamespace(string prefix);
    bool IsEmpty { get; }
}

internal interface IXmlDocumentBuilder : IXmlNode
{
    IXmlNode CreateElement(string name);
    IXmlNode CreateAttribute(string name);
    IXmlNode CreateText(string text);
    IXmlNode CreateComment(string text);
    IXmlNode CreateCData(string data);
    IXmlNode CreateElementNs(string qualifiedName, string namespaceUri, string prefix);
    IXmlNode CreateAttributeNs(string qualifiedName, string namespaceUri, string prefix, string value);
    IXmlNode SetAttribute(string name, string value);
    /// <summary>
    /// Returns IXmlTextNode, which adds AppendChild, LookupNamespace and IsEmpty over the plain
    /// IXmlNode from the Create methods.
    /// </summary>
    IXmlTextNode OpenElement(string name);
    IXmlTextNode OpenAttribute(string name, string namespaceUri);
    IXmlNode FindAttribute(string name, string namespaceUri);
    IXmlNode FindElement(string name, string namespaceUri, string prefix);
    IXmlTextNode Root { get; }
}

internal interface IVisitor
{
    void Visit(RegionSlice block);
}
