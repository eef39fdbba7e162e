/*
 * Holds one person name in up to three forms (alphabetic, ideographic, phonetic), each a NamePart.
 * XmlSerializer writes number as an attribute and each form as a child element.
 */
namespace WelroVo.DicomWeb.Internal
{
    public class PersonName
    {
        [System.Xml.Serialization.XmlAttribute]
        public int number { get; set; }

        [System.Xml.Serialization.XmlElement]
        public WelroVo.DicomWeb.Internal.NamePart Alphabetic { get; set; }

        [System.Xml.Serialization.XmlElement]
        public WelroVo.DicomWeb.Internal.NamePart Ideographic { get; set; }

        [System.Xml.Serialization.XmlElement]
        public WelroVo.DicomWeb.Internal.NamePart Phonetic { get; set; }
    }
}
