/*
 * Maps item elements in the MINT namespace; all content comes from AttributesType.
 */
namespace WelroVo.Mint;

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://medical.nema.org/mint")]
public class ItemType : AttributesType {
}
