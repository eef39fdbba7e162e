/*
 * Maps one instance element in the MINT XML namespace for XmlSerializer, with its attribute list
 * and three XML attributes.
 */
namespace WelroVo.Mint;

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://medical.nema.org/mint")]
public class InstanceType {

    /// <summary>
    /// XmlSerializer writes the list as a wrapper element named Attributes, holding one "attr"
    /// child per entry; a null entry is not allowed.
    /// </summary>
    [System.Xml.Serialization.XmlArrayItemAttribute("attr", typeof(AttrType), IsNullable=false)]
    public System.Collections.Generic.List<AttrType> Attributes {
        get {
            return this.attributesField;
        }
        set {
            this.attributesField = value;
        }
    }

    /// <summary>
    /// This and the next two properties are written as XML attributes on the instance element
    /// rather than as child elements.
    /// </summary>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string sopInstanceUID {
        get {
            return this.sopInstanceUIDField;
        }
        set {
            this.sopInstanceUIDField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string transferSyntaxUID {
        get {
            return this.transferSyntaxUIDField;
        }
        set {
            this.transferSyntaxUIDField = value;
        }
    }

    /// <summary>
    /// exclude is kept as free text; nothing here parses it or restricts its values.
    /// </summary>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string exclude {
        get {
            return this.excludeField;
        }
        set {
            this.excludeField = value;
        }
    }

    private System.Collections.Generic.List<AttrType> attributesField;

    private string sopInstanceUIDField;

    private string transferSyntaxUIDField;

    private string excludeField;
}
