/*
 * Models DICOM person names and a root element for XML serialization. NamePart holds the five
 * caret-separated parts of one name: the string constructor splits a value on '^' and fills the
 * parts in order, and ToDicomString joins them back. PersonName groups an alphabetic, an
 * ideographic and a phonetic NamePart under a numeric XML attribute. NativeDicomModel is the XML
 * root and holds a list of attributes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;


#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace WelroVo.DicomWeb.Formatters
{

	public class NamePart
    {
    	
        /// <summary>
        /// Trim set for ToDicomString, filled by the static constructor before any instance exists.
        /// </summary>
        private static readonly char [] separators;
        
		private string familyName;
		
		private string givenName;
		
		private string middleName;
		
		private string namePrefix;
		
		private string nameSuffix;

		public NamePart()
		{
		}
		
		public NamePart(string p)
		{
			// p must not be null. "Doe^John" gives two pieces, so only FamilyName and GivenName
			// are set. Pieces after the fifth are ignored.
			var named = p.Split(new char[] { '^' });
			if (named.Length >= 1)
				FamilyName = named[0];
			if (named.Length >= 2)
				GivenName = named[1];
			if (named.Length >= 3)
				MiddleName = named[2];
			if (named.Length >= 4)
				NamePrefix = named[3];
			if (named.Length >= 5)
				NameSuffix = named[4];
		}
		
		// Family name
		[XmlElement]
		public string FamilyName
		{
			get
			{
				return familyName;
			}
			set
			{
				familyName = value;
			}
		}

		// Given name
		[XmlElement]
		public string GivenName
		{
			get
			{
				return givenName;
			}
			set
			{
				givenName = value;
			}
		}

		// Middle name
		[XmlElement]
		public string MiddleName
		{
			get
			{
				return middleName;
			}
			set
			{
				middleName = value;
			}
		}
		
		// Prefix
		[XmlElement]
		public string NamePrefix
		{
			get
			{
				return namePrefix;
			}
			set
			{
				namePrefix = value;
			}
		}

		// Suffix
		[XmlElement]
		public string NameSuffix
		{
			get
			{
				return nameSuffix;
			}
			set
			{
				nameSuffix = value;
			}
		}
		
        internal string ToDicomString()
        {
            // Null parts join as empty text. Trimming '^' and ' ' turns "Doe^John^^^" into
            // "Doe^John", and it also strips trailing spaces from the last filled part.
            string text = (FamilyName + "^" + GivenName + "^" + MiddleName + "^" + NamePrefix + "^" + NameSuffix).TrimEnd(separators);
            return text;
        }

        static NamePart()
        {
            separators = new char[2] { '^', ' ' };
        }
        
	}

	public class PersonName
	{
    	
        /// <summary>
        /// Backs the "number" XML attribute on each PersonName.
        /// </summary>
        private int numberValue;

        [XmlAttribute]
        public int number
        {
            get
            {
                return numberValue;
            }
            set
            {
                numberValue = value;
            }
        }
        
		private NamePart alphabetic;
		
		private NamePart ideographic;
		
		private NamePart phonetic;

		[XmlElement]
		public NamePart Alphabetic
		{
			get
			{
				return alphabetic;
			}
			set
			{
				alphabetic = value;
			}
		}
		
		[XmlElement]
		public NamePart Ideographic
		{
			get
			{
				return ideographic;
			}
			set
			{
				ideographic = value;
			}
		}

		[XmlElement]
		public NamePart Phonetic
		{
			get
			{
				return phonetic;
			}
			set
			{
				phonetic = value;
			}
		}
    
	}
}

namespace WelroVo.DicomWeb.Formatters
{
	[XmlType(TypeName = "DicomDataSet", Namespace = "http://dicom.nema.org/PS3.19/models/NativeDICOM")]
	[XmlRoot("NativeDicomModel", Namespace = "http://dicom.nema.org/PS3.19/models/NativeDICOM", IsNullable = false)]
	public class NativeDicomModel
	{
		/// <summary>
		/// Each list item is written as its own DicomAttribute element directly under the root,
		/// with no wrapper element.
		/// </summary>
		[XmlElement("DicomAttribute")]
		public List<DicomAttribute> Attributes = new List<DicomAttribute>();

		/// <summary>
		/// Written as xml:space. The default "preserve" tells readers to keep whitespace in values.
		/// </summary>
		[XmlAttribute("space", Namespace = "http://www.w3.org/XML/1998/namespace")]
		public string Space = "preserve";
	}
}
