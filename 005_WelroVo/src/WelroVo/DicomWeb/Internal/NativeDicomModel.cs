/*
 * Root of the XML data set, whose attributes are written in the NativeDICOM namespace.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WelroVo.DicomWeb.Internal
{
	[XmlRoot("NativeDicomModel", Namespace = "http://dicom.nema.org/PS3.19/models/NativeDICOM", IsNullable = false)]
	[XmlType(TypeName = "DicomDataSet", Namespace = "http://dicom.nema.org/PS3.19/models/NativeDICOM")]
	public class NativeDicomModel
	{
		/// <summary>
		/// Each item becomes a repeated DicomAttribute element directly under the root, with no
		/// wrapping list element.
		/// </summary>
		[XmlElement("DicomAttribute")]
		public List<DicomAttribute> Attributes = new List<DicomAttribute>();

		/// <summary>
		/// Written as xml:space="preserve", which asks XML readers to keep whitespace in values.
		/// </summary>
		[XmlAttribute("space", Namespace = "http://www.w3.org/XML/1998/namespace")]
		public string Space = "preserve";
	}
}
