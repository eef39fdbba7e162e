/*
 * Represents one numbered Item element holding its own DicomAttribute children, which lets
 * sequences nest to any depth as XmlSerializer walks the tree.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
namespace WelroVo.DicomWeb.Internal
{
	public class Item
	{
		[XmlElement("DicomAttribute")]
		public List<WelroVo.DicomWeb.Internal.DicomAttribute> Attributes = new List<WelroVo.DicomWeb.Internal.DicomAttribute>();

		private int numberValue;

		[XmlAttribute]
		public int number
		{
			get
			{
				return this.numberValue;
			}
			set
			{
				this.numberValue = value;
			}
		}

        public Item()
        {
        }
	}
}
