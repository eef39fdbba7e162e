/*
 * One XML person name with optional alphabetic, ideographic and phonetic NamePart groups.
 */
using System.Xml;
using System.Xml.Serialization;

namespace WelroVo.Internal.Web
{
    public class PersonName
    {
        /// <summary>
        /// Serialized as an XML attribute, not an element.
        /// </summary>
        [XmlAttribute]
        public int number { get; set; }
        [XmlElement]
        public NamePart Alphabetic { get; set; }
        [XmlElement]
        public NamePart Ideographic { get; set; }
        [XmlElement]
        public NamePart Phonetic { get; set; }
    }
}
