using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WelroVo.DicomWeb.Internal
{



    /// <summary>
    /// XML text maps to Content and the number attribute maps to Number.
    /// </summary>
    public class Value
    {
        [XmlText]
        public string Content { get; set; }

        [XmlAttribute("number")]
        public int Number { get; set; }
    }
}
