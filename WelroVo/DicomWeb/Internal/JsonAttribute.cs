/*
 * A single DICOM JSON attribute, carrying its VR and the value as a bulk-data URI, inline bytes,
 * or a value list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace WelroVo.DicomWeb.Internal
{
    /// <summary>
    /// Newtonsoft uses this converter instead of its default property mapping.
    /// </summary>
    [JsonConverter(typeof(DicomJsonAttributeConverter))]
    public class JsonAttribute
    {
        [JsonProperty("vr")]
        public string VR { get; set; }

        public string BulkDataURI { get; set; }

        public byte[] InlineBinary { get; set; }

        public IEnumerable<object> Value { get; set; }
    }
}
