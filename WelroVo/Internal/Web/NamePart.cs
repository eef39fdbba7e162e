/*
 * Holds the five caret-separated parts of a DICOM person name. It parses them from a string and
 * joins them back with trailing empty parts trimmed.
 */
using System;
using System.Xml.Serialization;

namespace WelroVo.Internal.Web
{
    public class NamePart
    {
        private static readonly char[] TrimChars = { '^', ' ' };

        public NamePart() { }

        /// <summary>
        /// Parts beyond the fifth are ignored and missing ones stay null, so "Doe^John" sets only
        /// FamilyName and GivenName.
        /// </summary>
        public NamePart(string p)
        {
            string[] parts = p.Split(new char[] { '^' });

            if (parts.Length > 0) FamilyName = parts[0];

            if (parts.Length > 1) GivenName = parts[1];

            if (parts.Length > 2) MiddleName = parts[2];

            if (parts.Length > 3) NamePrefix = parts[3];

            if (parts.Length > 4) NameSuffix = parts[4];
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

        internal string DicomName()
        {
            // Null parts join as empty and the trim drops trailing carets and spaces, so "Doe" and
            // "John" with the rest null give "Doe^John".
            return (FamilyName + "^" + GivenName + "^" + MiddleName + "^" + NamePrefix + "^" + NameSuffix).TrimEnd(TrimChars);
        }

    }
}
