/*
 * Holds a bulk data reference as two XML attributes, uuid and uri, for XmlSerializer to read or
 * write; neither value is checked.
 */
using System.Xml.Serialization;
namespace WelroVo.DicomWeb.Internal
{
	public class BulkData
	{
		private string uuidValue;

		private string uriValue;

		[XmlAttribute]
		public string uuid
		{
			get
			{
				return this.uuidValue;
			}
			set
			{
				this.uuidValue = value;
			}
		}

		[XmlAttribute]
		public string uri
		{
			get
			{
				return this.uriValue;
			}
			set
			{
				this.uriValue = value;
			}
		}
	}
}
