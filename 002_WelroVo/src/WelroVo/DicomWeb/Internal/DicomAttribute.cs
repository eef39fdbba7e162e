/*
 * Holds one DICOM attribute for XML serialization: its vr, tag, Keyword and PrivateCreator as
 * attributes, and its content as Value, PersonName, Item, InlineBinary or BulkData child elements.
 * Each Item holds its own DicomAttribute list, so sequences can nest to any depth.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace WelroVo.DicomWeb.Internal
{
// ReSharper disable once ClassNeverInstantiated.Global
	public class DicomAttribute
	{
		List<Value> mValues;
		List<PersonName> mPersonNames;
		List<Item> mItems;
		byte[] mInlineBinary;
		BulkData mBulkData;
		string mVr;
		string mTag;
		string mKeyword;
		string mPrivateCreator;

		[XmlElement("Value")]
		public List<Value> Values { get => mValues; set => mValues = value; }
		[XmlElement("PersonName")]
		public List<PersonName> PersonNames { get => mPersonNames; set => mPersonNames = value; }
		[XmlElement("Item")]
		public List<Item> Items { get => mItems; set => mItems = value; }
		[XmlElement("InlineBinary")]
		public byte[] InlineBinary { get => mInlineBinary; set => mInlineBinary = value; }
		[XmlElement("BulkData")]
		public BulkData BulkData { get => mBulkData; set => mBulkData = value; }
		[XmlAttribute("vr")]
		public string VR { get => mVr; set => mVr = value; }
		[XmlAttribute("tag")]
		public string Tag { get => mTag; set => mTag = value; }
		[XmlAttribute]
		public string Keyword { get => mKeyword; set => mKeyword = value; }
		[XmlAttribute]
		public string PrivateCreator { get => mPrivateCreator; set => mPrivateCreator = value; }

		/// <summary>
		/// The three lists start empty rather than null, so callers can append to them without a
		/// null check.
		/// </summary>
		public DicomAttribute()
		{
			Values = new List<Value>();
			PersonNames = new List<PersonName>();
			Items = new List<Item>();
		}
	}
}
