using System.ServiceModel;
using System.Xml;
using System.Xml.Serialization;

namespace WelroVo.DicomWeb.Internal
{
// ReSharper disable once InconsistentNaming
// ReSharper disable once ClassNeverInstantiated.Global
	public class BulkData
	{
		string mUuid;
		string mUri;

		/// <summary>
		/// Lower-case property names become the XML attribute names uuid and uri.
		/// </summary>
		[XmlAttribute]
		public string uuid { get => mUuid; set => mUuid = value; }
		[XmlAttribute]
		public string uri { get => mUri; set => mUri = value; }
	}
}
