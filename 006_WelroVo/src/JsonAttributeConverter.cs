/*
 * A read-only Json.NET converter that builds a JsonAttribute from a JSON object; CanWrite is false
 * and WriteJson throws, so it is used only for reading.
 */
using System;
using System.Collections.Generic;
using WelroVo.DicomWeb.Internal;

   	internal class JsonAttributeConverter : JsonConverter
    {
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
			var json = JsonObject.ai(reader);
			var attribute = new JsonAttribute { vr = JsonHelper.aq(json["vr"])
				, InlineBinary = JsonHelper.an(json["InlineBinary"])
				, BulkDataURI = JsonHelper.aq(json["BulkDataURI"])   
			};
		    // The element type of Value depends on vr: PN gives person-name objects, SQ gives a
		    // list of string-keyed attribute dictionaries, and any other VR gives an untyped
		    // object array; an absent Value leaves it null.
		    if(json["Value"] != null)
			if (attribute.vr == "PN")
			  attribute.Value = json["Value"].ai<List<JsonPersonName>>(serializer);
		    else if (attribute.vr == "SQ")
		      attribute.Value = json["Value"].ai<List<Dictionary<string, JsonAttribute>>>(serializer);
			else attribute.Value = json["Value"].ai<object[]>(serializer);
		 	else attribute.Value = null;
			return attribute;
		}
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}
	}
