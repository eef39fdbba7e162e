/*
 * Reads DICOM-style JSON attribute objects into JsonAttribute instances, choosing the shape of
 * Value from the "vr" field, and separately sets bulk data URIs on a data set. SetBulkDataUris
 * wraps the caller's factory in a small state object and passes its method to ForEachAttribute.
 * The converter only reads.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelroVo;
using WelroVo.DicomWeb.Internal;

internal abstract class BulkDataUriLinker
{
    public static void SetBulkDataUris(DicomDataSet dataSet, Func<SequencePath, Uri> uriFactory)
    {
        BulkDataUriLinker.BulkDataUriState state = new BulkDataUriLinker.BulkDataUriState();
        state.UriFactory = uriFactory;
        dataSet.ForEachAttribute(state.AssignBulkDataUri);
    }

    private sealed class BulkDataUriState
    {
        public Func<SequencePath, Uri> UriFactory;

        public BulkDataUriState()
        {
        }

        internal void AssignBulkDataUri(SequencePath path)
        {
            Uri uri = this.UriFactory(path);
            // A null URI from the factory leaves that attribute's BulkDataUri as it was, so the
            // factory can skip paths.
            if (uri != null)
            {
                path.TargetAttribute.BulkDataUri = uri.ToString();
            }
        }
    }

    protected BulkDataUriLinker()
    {
    }
}
internal class JsonAttributeConverter : JsonConverter
{
    /// <summary>
    /// Returning false tells the serializer to write JsonAttribute normally, so WriteJson is not
    /// reached through this converter.
    /// </summary>
    public override bool CanWrite
    {
        get
        {
            return false;
        }
    }

    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(JsonAttribute);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        JObject jObject = JObject.Load(reader);
        JsonAttribute result = new JsonAttribute();
        result.VR = (string)jObject["vr"];
        result.InlineBinary = (byte[])jObject["InlineBinary"];
        result.BulkDataURI = (string)jObject["BulkDataURI"];
        // A missing "Value" key gives a null Value. PN gives person names, SQ gives a list of
        // nested attribute maps, and any other VR gives an object array.
        if (jObject["Value"] == null)
        {
            result.Value = null;
        }
        else if (result.VR == "PN")
        {
            result.Value = jObject["Value"].ToObject<List<JsonPersonName>>(serializer);
        }
        else if (result.VR == "SQ")
        {
            result.Value = jObject["Value"].ToObject<List<Dictionary<string, JsonAttribute>>>(serializer);
        }
        else
        {
            result.Value = jObject["Value"].ToObject<object[]>(serializer);
        }
        return result;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }

    public JsonAttributeConverter()
    {
    }
}
