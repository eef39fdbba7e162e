/*
 * XML serialization shapes for DICOM data sets, mapped to elements and attributes by
 * XmlSerializer. A DicomAttribute carries its identifying fields as XML attributes and its payload
 * as child elements: repeated Value, PersonName or Item elements, a BulkData reference, or
 * InlineBinary bytes. Each Item holds its own list of DicomAttribute elements, so sequences nest
 * to any depth.
 */
namespace WelroVo.DicomWeb.Formatters
{
    using System.Xml;
    using System.Xml.Serialization;
    using System.Collections.Generic;

    public class Value
    {
        /// <summary>
        /// The position of the value, written as an XML attribute of the Value element.
        /// </summary>
        [XmlAttribute]
        public int number
        {
            get;
            set;
        }

        /// <summary>
        /// Written as the element's text, not as a child element.
        /// </summary>
        [XmlText]
        public string content;
    }

    public class BulkData
    {
        [XmlAttribute]
        public string uuid
        {
            get;
            set;
        }

        [XmlAttribute]
        public string uri
        {
            get;
            set;
        }
    }

    public class DicomAttribute
    {
        [XmlElement("BulkData")]
        public BulkData BulkData;
        /// <summary>
        /// XmlSerializer writes a byte array as base64 text.
        /// </summary>
        [XmlElement("InlineBinary")]
        public byte[] InlineBinary;

        [XmlAttribute]
        public string vr
        {
            get;
            set;
        }

        [XmlAttribute]
        public string tag
        {
            get;
            set;
        }

        [XmlAttribute]
        public string keyword
        {
            get;
            set;
        }

        [XmlAttribute]
        public string privateCreator
        {
            get;
            set;
        }

        /// <summary>
        /// With XmlElement on a list, each entry is a sibling element with no wrapper element.
        /// Starting these lists non-null means code can add to them without a null check.
        /// </summary>
        [XmlElement("Item")]
        public List<Item> Items = new List<Item>();

        [XmlElement("PersonName")]
        public List<PersonName> PersonNames = new List<PersonName>();

        [XmlElement("Value")]
        public List<Value> Values = new List<Value>();
    }

    public class Item
    {
        [XmlAttribute]
        public int number
        {
            get;
            set;
        }

        [XmlElement("DicomAttribute")]
        public List<DicomAttribute> Attributes = new List<DicomAttribute>();
    }
}
