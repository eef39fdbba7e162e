/*
 * Maps one XML DicomAttribute element for XmlSerializer: four string attributes, an optional
 * inline binary value or bulk data reference, and repeated Value, PersonName and Item children.
 * Item holds further DicomAttribute lists, so sequence values nest by recursion through these two
 * classes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
namespace WelroVo.DicomWeb.Internal
{
	public class DicomAttribute
	{
		/// <summary>
		/// Null unless the element has an InlineBinary child; XmlSerializer reads and writes a byte
		/// array as base64 text.
		/// </summary>
		[XmlElement("InlineBinary")]
		public byte[] InlineBinary;

		[XmlElement("BulkData")]
		public WelroVo.DicomWeb.Internal.BulkData BulkData;

		private string vrValue;

		private string tagValue;

		private string keywordValue;

		private string privateCreatorValue;

		[XmlAttribute]
		public string vr
		{
			get
			{
				return this.vrValue;
			}
			set
			{
				this.vrValue = value;
			}
		}

		[XmlAttribute]
		public string tag
		{
			get
			{
				return this.tagValue;
			}
			set
			{
				this.tagValue = value;
			}
		}

		[XmlAttribute]
		public string keyword
		{
			get
			{
				return this.keywordValue;
			}
			set
			{
				this.keywordValue = value;
			}
		}

		[XmlAttribute]
		public string privateCreator
		{
			get
			{
				return this.privateCreatorValue;
			}
			set
			{
				this.privateCreatorValue = value;
			}
		}

		/// <summary>
		/// The lists start empty so repeated children can be added without null checks; an element
		/// with none of them keeps zero entries.
		/// </summary>
		[XmlElement("Value")]
		public List<WelroVo.DicomWeb.Internal.Value> Values = new List<WelroVo.DicomWeb.Internal.Value>();

		[XmlElement("PersonName")]
		public List<WelroVo.DicomWeb.Internal.PersonName> PersonNames = new List<WelroVo.DicomWeb.Internal.PersonName>();

		[XmlElement("Item")]
		public List<WelroVo.DicomWeb.Internal.Item> Items = new List<WelroVo.DicomWeb.Internal.Item>();

		public DicomAttribute()
		{
		}
	}
}
