/*
 * Reads one DICOM JSON attribute object into a JsonAttribute and does not write it back. The whole
 * object is loaded first, then its "vr" string decides the element type used for "Value".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using WelroVo.DicomWeb.Internal;

class DicomJsonAttributeConverter : JsonConverter
{
    #region JsonConverter

    /// <summary>
    /// With CanWrite false, Json.NET does not route serialization here, so WriteJson is not reached
    /// that way.
    /// </summary>
    public override bool CanWrite
    {
        get { return false; }
    }

    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(JsonAttribute);
    }

    public override object ReadJson(JsonReader reader, Type objectType,
                                    object existingValue,
                                    JsonSerializer serializer)
    {
        var level = JObject.Load(reader);

        var result = new JsonAttribute { VR = (string)level["vr"] };

        // The "?." keeps InlineBinary null when the key is missing.
        result.InlineBinary = level["InlineBinary"]?.ToObject<byte[]>();
        result.BulkDataURI = (string)level["BulkDataURI"];

        if (level["Value"] == null)
        {
            result.Value = null;
        }

        else if (result.VR == "PN")
        {
            result.Value = level["Value"].ToObject<List<JsonPersonName>>(serializer);
        }

        else if (result.VR == "SQ")
        {
            // Nested attributes go back through the serializer, so each item's attributes pass
            // through whatever converter it has for JsonAttribute.
            result.Value = level["Value"].ToObject<List<Dictionary<string, JsonAttribute>>>(serializer);
        }

        else
        {
            // All other VRs fall back to an untyped object array.
            result.Value = level["Value"].ToObject<object[]>(serializer);
        }

        return result;
    }

    public override void WriteJson(JsonWriter writer, object value,
                                   JsonSerializer serializer)
    {
        throw new NotImplementedException();
    }

    #endregion
}
