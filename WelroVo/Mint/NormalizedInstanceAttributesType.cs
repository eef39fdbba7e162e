/*
 * Maps the normalized instance attributes element in the MINT namespace to a flat list of
 * attributes.
 */
namespace WelroVo.Mint;

[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://medical.nema.org/mint")]
public class NormalizedInstanceAttributesType {

    /// <summary>
    /// XmlElement puts each "attr" directly under this element with no wrapper, unlike the wrapped
    /// lists in InstanceType and SeriesType.
    /// </summary>
    [System.Xml.Serialization.XmlElementAttribute("attr")]
    public System.Collections.Generic.List<AttrType> Attributes {
        get {
            return this.attributesField;
        }
        set {
            this.attributesField = value;
        }
    }

    private System.Collections.Generic.List<AttrType> attributesField;
}
