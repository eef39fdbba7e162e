/*
 * Holds one DICOM person-name component group as five fields and converts it to and from the
 * caret-delimited form, and XmlSerializer writes each field as its own child element.
 */
using System;
using System.Xml.Serialization;

namespace WelroVo.DicomWeb.Internal
{
	public class NamePart
	{
		private static readonly char[] TrimChars = new char[2]
		{
			'^',
			' '
		};

		private string fn;

		private string gn;

		private string mn;

		private string np;

		private string ns;

		[XmlElement]
		public string FamilyName
		{
			get
			{
				return fn;
			}
			set
			{
				fn = value;
			}
		}

		[XmlElement]
		public string GivenName
		{
			get
			{
				return gn;
			}
			set
			{
				gn = value;
			}
		}

		[XmlElement]
		public string MiddleName
		{
			get
			{
				return mn;
			}
			set
			{
				mn = value;
			}
		}

		[XmlElement]
		public string NamePrefix
		{
			get
			{
				return np;
			}
			set
			{
				np = value;
			}
		}

		[XmlElement]
		public string NameSuffix
		{
			get
			{
				return ns;
			}
			set
			{
				ns = value;
			}
		}

		public NamePart()
		{
		}

		/// <summary>
		/// Splits on '^' and fills the fields in order: family, given, middle, prefix, suffix.
		/// Components past the fifth are dropped, and a null p throws. For example, "Doe^John" sets
		/// FamilyName "Doe", GivenName "John" and leaves the rest null.
		/// </summary>
		public NamePart(string p)
		{
			string[] array = p.Split(new char[1]
			{
				'^'
			});
			if (array.Length >= 1)
			{
				FamilyName = array[0];
			}
			if (array.Length >= 2)
			{
				GivenName = array[1];
			}
			if (array.Length >= 3)
			{
				MiddleName = array[2];
			}
			if (array.Length >= 4)
			{
				NamePrefix = array[3];
			}
			if (array.Length >= 5)
			{
				NameSuffix = array[4];
			}
		}

		/// <summary>
		/// Null fields join as empty strings, and the trailing carets and spaces are then trimmed,
		/// so "Doe" and "John" give "Doe^John^^^", which becomes "Doe^John".
		/// </summary>
		internal string ToDicomString()
		{
			return (FamilyName + "^" + GivenName + "^" + MiddleName + "^" + NamePrefix + "^" + NameSuffix).TrimEnd(TrimChars);
		}
	}
}
