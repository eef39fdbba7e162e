/*
 * One numbered entry of a DICOM sequence for XML serialization, holding nested DicomAttribute
 * elements that may contain further Items.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace WelroVo.DicomWeb.Internal
{
// ReSharper disable once ClassNeverInstantiated.Global
	public class Item
	{
		List<DicomAttribute> mAttributes;
		int mNumber;

		[XmlElement("DicomAttribute")]
		public List<DicomAttribute> Attributes { get => mAttributes; set => mAttributes = value; }
		[XmlAttribute("number")]
		public int Number { get => mNumber; set => mNumber = value; }

		public Item()
		{
			// Starts empty so attributes can be appended without a null check.
			Attributes = new List<DicomAttribute>();
		}
	}
}
