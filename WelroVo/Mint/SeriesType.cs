/*
 * Maps one series element in the MINT namespace for XmlSerializer. It holds series-level
 * attributes, one normalized attribute block and a list of InstanceType entries, each with its own
 * attributes. UID, exclude flag and instance count are written as XML attributes on the series
 * element.
 */
namespace WelroVo.Mint;

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://medical.nema.org/mint")]
public class SeriesType {

    /// <summary>
    /// Written as a wrapper element named Attributes with one "attr" child per entry.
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
    /// A single child element, not a list; its own "attr" children appear without a wrapper.
    /// </summary>
    [System.Xml.Serialization.XmlElementAttribute("normalizedInstanceAttributes")]
    public NormalizedInstanceAttributesType NormalizedInstanceAttributes {
        get {
            return this.normalizedInstanceAttributesField;
        }
        set {
            this.normalizedInstanceAttributesField = value;
        }
    }

    /// <summary>
    /// Written as a wrapper element named Instances holding one "instance" child for each
    /// InstanceType.
    /// </summary>
    [System.Xml.Serialization.XmlArrayItemAttribute("instance", typeof(InstanceType), IsNullable=false)]
    public System.Collections.Generic.List<InstanceType> Instances {
        get {
            return this.instancesField;
        }
        set {
            this.instancesField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string seriesInstanceUID {
        get {
            return this.seriesInstanceUIDField;
        }
        set {
            this.seriesInstanceUIDField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string exclude {
        get {
            return this.excludeField;
        }
        set {
            this.excludeField = value;
        }
    }

    /// <summary>
    /// An int always has a value, so its output depends on instanceCountSpecified: XmlSerializer
    /// writes this attribute only when that flag is true.
    /// </summary>
    [System.Xml.Serialization.XmlAttributeAttribute("instanceCount")]
    public int instanceCount {
        get {
            return this.instanceCountField;
        }
        set {
            this.instanceCountField = value;
        }
    }

    /// <summary>
    /// XmlSerializer uses this flag for instanceCount by the Specified naming convention, and the
    /// flag itself is never written. It defaults to false, so setting only instanceCount, for
    /// example to 12, leaves the attribute out. On reading, the serializer sets the flag to true
    /// when the attribute is present.
    /// </summary>
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    public bool instanceCountSpecified {
        get {
            return this.instanceCountSpecifiedField;
        }
        set {
            this.instanceCountSpecifiedField = value;
        }
    }

    private System.Collections.Generic.List<AttrType> attributesField;

    private NormalizedInstanceAttributesType normalizedInstanceAttributesField;

    private System.Collections.Generic.List<InstanceType> instancesField;

    private string seriesInstanceUIDField;

    private string excludeField;

    private int instanceCountField;

    private bool instanceCountSpecifiedField;
}
