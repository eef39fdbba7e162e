using System.Xml.Serialization;

namespace WelroVo.DicomWeb.Internal
{
	/// <summary>
	/// Groups up to three NamePart representations of one name, and XmlSerializer omits any that
	/// are null.
	/// </summary>
	public class PersonName
	{
		private int n;

		private NamePart alphabetic;

		private NamePart ideographic;

		private NamePart phonetic;

		/// <summary>
		/// Written as an XML attribute, unlike the name groups, which are child elements.
		/// </summary>
		[XmlAttribute]
		public int number
		{
			get
			{
				return n;
			}
			set
			{
				n = value;
			}
		}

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
