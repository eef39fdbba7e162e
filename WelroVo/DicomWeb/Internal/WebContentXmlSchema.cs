/*
 * XmlSerializer mappings for the XML form of a data set. Each attribute carries vr, tag, keyword
 * and private creator as XML attributes, and Item holds nested attributes, so sequences can nest
 * to any depth.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WelroVo.DicomWeb
{
    namespace Internal
    {
        public class DicomAttribute
        {
            [XmlAttribute]
            public string vr { get; set; }

            [XmlAttribute]
            public string tag { get; set; }

            [XmlAttribute]
            public string keyword { get; set; }

            [XmlAttribute]
            public string privateCreator { get; set; }

            /// <summary>
            /// Lists marked XmlElement serialize as repeated sibling elements with no wrapper, and
            /// an empty list writes nothing.
            /// </summary>
            [XmlElement("Value")]
            public List<Value> Values = new List<Value>();

            /// <summary>
            /// Serialized as base64 text. When this or BulkData is left null, that field produces
            /// no element.
            /// </summary>
            [XmlElement("InlineBinary")]
            public byte[] InlineBinary;

            [XmlElement("BulkData")]
            public BulkData BulkData;

            [XmlElement("PersonName")]
            public List<PersonName> PersonNames = new List<PersonName>();

            [XmlElement("Item")]
            public List<Item> Items = new List<Item>();
        }

        public class Value
        {
            /// <summary>
            /// XmlText makes this string the element's text content, next to its number attribute.
            /// </summary>
            [XmlText]
            public string content;

            [XmlAttribute]
            public int number { get; set; }
        }

        public class BulkData
        {
            [XmlAttribute]
            public string uuid { get; set; }

            [XmlAttribute]
            public string uri { get; set; }
        }

        public class Item
        {
            [XmlAttribute]
            public int number { get; set; }

            [XmlElement("DicomAttribute")]
            public List<DicomAttribute> Attributes = new List<DicomAttribute>();
        }
    }
}
