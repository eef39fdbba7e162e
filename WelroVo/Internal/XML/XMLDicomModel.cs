/*
 * Describes the XML shape of a DICOM dataset for XmlSerializer: a NativeDicomModel root holds a
 * flat list of DicomAttribute elements. Each attribute carries its values, inline binary data,
 * person names or nested Items, and each Item holds its own DicomAttribute list, so sequences nest
 * to any depth. Person names are split into NamePart components, which convert to and from the
 * caret-delimited DICOM string form.
 */
using System.Xml.Serialization;
using WelroVo;

namespace WelroVo.Internal.XML {
    using System.Xml.Serialization;
    using Value = WelroVo.DicomWeb.Formatters.Value;

    [System.Xml.Serialization.XmlTypeAttribute(TypeName="DicomDataSet", Namespace="http://dicom.nema.org/PS3.19/models/NativeDICOM")]
    [System.Xml.Serialization.XmlRootAttribute("NativeDicomModel", Namespace="http://dicom.nema.org/PS3.19/models/NativeDICOM", IsNullable=false)]
    public class NativeDicomModel {
        [XmlElement("DicomAttribute")]
        public System.Collections.Generic.List<DicomAttribute> Attributes=new System.Collections.Generic.List<DicomAttribute>();

        /// <summary>
        /// Written as the reserved xml:space attribute; the default "preserve" marks whitespace
        /// inside values as significant to XML readers that honour it.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute("space", Namespace="http://www.w3.org/XML/1998/namespace")]
        public string Space = "preserve";
    }
	
    public class DicomAttribute {
        /// <summary>
        /// XmlElement on a list writes each entry as a repeated element directly under
        /// DicomAttribute, with no wrapper element, and an empty list writes nothing.
        /// </summary>
        [XmlElement("Value")]
        public System.Collections.Generic.List<Value> Values = new System.Collections.Generic.List<Value>();

        /// <summary>
        /// XmlSerializer writes a byte array as base64 text; when it is null the element is left
        /// out.
        /// </summary>
        [XmlElement("InlineBinary")]
        public byte[] InlineBinary;

        [XmlElement("PersonName")]
        public System.Collections.Generic.List<PersonName> PersonNames= new System.Collections.Generic.List<PersonName>();

        /// <summary>
        /// Each Item holds a full attribute list of its own, so a sequence attribute nests whole
        /// datasets inside itself.
        /// </summary>
        [XmlElement("Item")]
        public System.Collections.Generic.List<Item> Items=new System.Collections.Generic.List<Item>();

        private string vrField;
        private string tagField;
        private string keywordField;
        private string privateCreatorField;

        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string vr {
            get {
                return this.vrField;
            }
            set {
                this.vrField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tag {
            get {
                return this.tagField;
            }
            set {
                this.tagField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string keyword {
            get {
                return this.keywordField;
            }
            set {
                this.keywordField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string privateCreator {
            get {
                return this.privateCreatorField;
            }
            set {
                this.privateCreatorField = value;
            }
        }
    }
    
    public class Item {
        [XmlElement("DicomAttribute")]
        public System.Collections.Generic.List<DicomAttribute> Attributes=new System.Collections.Generic.List<DicomAttribute>();

        /// <summary>
        /// Being a non-nullable int, number is always written; an Item whose number was never set
        /// serializes as 0.
        /// </summary>
        private int numberField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int number {
            get {
                return this.numberField;
            }
            set {
                this.numberField = value;
            }
        }
    }
	
    public class PersonName {
        /// <summary>
        /// Any of the three name groups may be null, in which case its element is left out of the
        /// output.
        /// </summary>
        private NamePart alphabeticNameField;

        private NamePart ideographicNameField;

        private NamePart phoneticNameField;

        private int numberField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int number {
            get {
                return this.numberField;
            }
            set {
                this.numberField = value;
            }
        }

        [XmlElement]
        public NamePart AlphabeticName {
            get {
                return this.alphabeticNameField;
            }
            set {
                this.alphabeticNameField = value;
            }
        }

        [XmlElement]
        public NamePart IdeographicName {
            get {
                return this.ideographicNameField;
            }
            set {
                this.ideographicNameField = value;
            }
        }

        [XmlElement]
        public NamePart PhoneticName {
            get {
                return this.phoneticNameField;
            }
            set {
                this.phoneticNameField = value;
            }
        }
    }

    public class NamePart {


        private string FamilyNameField;

        private string GivenNameField;

        private string MiddleNameField;

        private string NamePrefixField;

        private string NameSuffixField;
        static char[] cs = new char[] { '^',' ' };

        public NamePart()
        {
        }

        public NamePart(string p)
        {
            // Components are assigned by position and any beyond the fifth are dropped. For
            // example "Doe^John" gives FamilyName "Doe" and GivenName "John", and the other three
            // stay null. An empty string gives FamilyName "".
            string[] parts=p.Split(new char []{'^'});
            if (parts.Length >= 1) FamilyName = parts[0];
            if (parts.Length >= 2) GivenName = parts[1];
            if (parts.Length >= 3) MiddleName = parts[2];
            if (parts.Length >= 4) NamePrefix = parts[3];
            if (parts.Length >= 5) NameSuffix = parts[4];
        }
        [XmlElement()]
        public string FamilyName {
            get {
                return this.FamilyNameField;
            }
            set {
                this.FamilyNameField = value;
            }
        }

        [XmlElement()]
        public string GivenName {
            get {
                return this.GivenNameField;
            }
            set {
                this.GivenNameField = value;
            }
        }
        
        [XmlElement()]
        public string MiddleName {
            get {
                return this.MiddleNameField;
            }
            set {
                this.MiddleNameField = value;
            }
        }
        
        [XmlElement()]
        public string NamePrefix {
            get {
                return this.NamePrefixField;
            }
            set {
                this.NamePrefixField = value;
            }
        }
        
        [XmlElement()]
        public string NameSuffix {
            get {
                return this.NameSuffixField;
            }
            set {
                this.NameSuffixField = value;
            }
        }

        internal string ToDicomString()
        {
            // Null components concatenate as empty text, and TrimEnd then strips trailing carets
            // and spaces. For example, FamilyName "Doe" and GivenName "John" build "Doe^John^^^",
            // which trims to "Doe^John", so this round-trips with the parsing constructor. A
            // trailing space on the last filled component is also removed.
            return (FamilyName + "^" + GivenName + "^" + MiddleName + "^" + NamePrefix + "^" + NameSuffix).TrimEnd(cs);
        }

        
    }
}
