/*
 * XmlSerializer model for a DICOM Native (PS3.19) dataset. It also defines NamePart, which splits
 * a caret-delimited person name into five components and joins them back with ToDicomString.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WelroVo.DicomWeb.Internal
{

    public class NamePart
    {
        /// <summary>
        /// Stripped from the end of the joined name so empty trailing components leave no dangling
        /// carets.
        /// </summary>
        private static readonly char[] TrailingCharsToTrim = new char[] { '^', ' ' };

        public NamePart() { }
        /// <summary>
        /// Fills components in split order. Missing components stay null, pieces after the fifth
        /// are ignored, and a null p throws at Split.
        /// </summary>
        public NamePart(string p)
        {
            var bits = p.Split('^');

            if (bits.Length >= 1)
                FamilyName = bits[0];

            if (bits.Length >= 2)
                GivenName = bits[1];

            if (bits.Length >= 3)
                MiddleName = bits[2];

            if (bits.Length >= 4)
                NamePrefix = bits[3];

            if (bits.Length >= 5)
                NameSuffix = bits[4];
        }

        [XmlElement]
        public string FamilyName { get; set; }
        [XmlElement]
        public string GivenName { get; set; }
        [XmlElement]
        public string MiddleName { get; set; }
        [XmlElement]
        public string NamePrefix { get; set; }
        [XmlElement]
        public string NameSuffix { get; set; }

        /// <summary>
        /// Null components join as empty, so "Doe" and "John" with the rest null give
        /// "Doe^John^^^", trimmed to "Doe^John".
        /// </summary>
        internal string ToDicomString() => (FamilyName + "^" + GivenName  + "^" + MiddleName  + "^" + NamePrefix  + "^" + NameSuffix).TrimEnd(TrailingCharsToTrim);
    }

    [XmlType(
      TypeName = "DicomDataSet",
      Namespace = "http://dicom.nema.org/PS3.19/models/NativeDICOM")]
    [XmlRoot(
      "NativeDicomModel",
      Namespace = "http://dicom.nema.org/PS3.19/models/NativeDICOM",
      IsNullable = false)]
    public class NativeDicomModel
    {
        [XmlAttribute("space",Namespace = "http://www.w3.org/XML/1998/namespace")]
        public const string Space = "preserve";

        [XmlElement("DicomAttribute")]
        public List<DicomAttribute> Attributes { get; set; }

        /// <summary>
        /// Starts with an empty list so attributes can be added without a null check.
        /// </summary>
        public NativeDicomModel()
        {
            Attributes = new List<DicomAttribute>();
        }


    }
}
