/*
 * Data classes for the JSON form of an attribute (VR plus values, inline bytes or a bulk data URI,
 * with values going through a custom converter) and for a person name's three groups.
 */
using System.Collections.Generic;

namespace WelroVo.DicomWeb
{
    namespace Internal
    {
        public class JsonAttribute
        {
            public string vr { get; set; }
            public string BulkDataURI = null;
            public byte[] InlineBinary = null;

            [JsonConverterAttribute(typeof(JsonAttributeConverter))]
            public IEnumerable<object> Value = null;
        }

        public class JsonPersonName
        {
            public string Alphabetic { get; set; }
            public string Ideographic { get; set; }
            public string Phonetic { get; set; }
        }
    }
}
