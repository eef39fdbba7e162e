/*
 * XML-serializable root of a PS3.19 Native DICOM model document, with its attributes written as
 * repeated DicomAttribute elements.
 */
using WelroVo.DicomWeb;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WelroVo.Internal.Web
{
    [XmlRoot("NativeDicomModel", Namespace = "http://dicom.nema.org/PS3.19/models/NativeDICOM", IsNullable = false)]
    [XmlType(TypeName = "DicomDataSet", Namespace = "http://dicom.nema.org/PS3.19/models/NativeDICOM")]
    public class NativeDicomModel
    {
        [XmlElement("DicomAttribute")]
        public List<DicomAttribute> Attributes = new List<DicomAttribute>();

        /// <summary>
        /// Writes xml:space="preserve" on the root so whitespace in values is kept.
        /// </summary>
        [XmlAttribute("space", Namespace = "http://www.w3.org/XML/1998/namespace")]
        public string Space = "preserve";
    }
}
