namespace WelroVo.Mint;

/// <summary>
/// Root of the MINT study metadata document: the study-level attributes and one series entry per
/// series, each with its series attributes, normalised instance attributes and instances.
/// </summary>
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://medical.nema.org/mint")]
[System.Xml.Serialization.XmlRootAttribute("studyMeta", Namespace="http://medical.nema.org/mint", IsNullable=false)]
public class StudyMetaType {

    public StudyMetaType() { }

    /// <summary>
    /// Starts an empty document with one series entry for each UID, ready to be filled.
    /// </summary>
    public StudyMetaType(System.Collections.Generic.List<string> seriesInstanceUIDs) {
        this.Attributes = new System.Collections.Generic.List<AttrType>();
        this.SeriesList = new System.Collections.Generic.List<SeriesType>();
        foreach (string uid in seriesInstanceUIDs) {
            this.SeriesList.Add(new SeriesType {
                seriesInstanceUID = uid,
                Attributes = new System.Collections.Generic.List<AttrType>(),
                NormalizedInstanceAttributes = new NormalizedInstanceAttributesType(),
                Instances = new System.Collections.Generic.List<InstanceType>()
            });
        }
    }

    [System.Xml.Serialization.XmlArrayItemAttribute("attr", typeof(AttrType), IsNullable=false)]
    public System.Collections.Generic.List<AttrType> Attributes { get; set; }

    [System.Xml.Serialization.XmlArrayItemAttribute("series", typeof(SeriesType), IsNullable=false)]
    public System.Collections.Generic.List<SeriesType> SeriesList { get; set; }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string studyInstanceUID { get; set; }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string type { get; set; }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public string version { get; set; }

    /// <summary>
    /// Written only when instanceCountSpecified is true.
    /// </summary>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public int instanceCount { get; set; }

    [System.Xml.Serialization.XmlIgnoreAttribute()]
    public bool instanceCountSpecified { get; set; }
}
