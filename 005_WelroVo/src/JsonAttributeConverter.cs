/*
 * Reads a JSON object into a JsonAttribute: the vr, InlineBinary and BulkDataURI fields are copied
 * directly. "Value" is typed by vr: PN gives person names, SQ gives nested attribute dictionaries,
 * and anything else gives a plain object array.
 */
using System;
using System.Collections.Generic;
using WelroVo.DicomWeb.Internal;

internal class JsonAttributeConverter : JsonConverter
{
	public override bool CanRead
	{
		get
		{
			return true;
		}
	}

	public override bool CanWrite
	{
		get
		{
			return false;
		}
	}

	public override bool CanConvert(Type A_0)
	{
		return A_0 == typeof(JsonAttribute);
	}

	public override object ReadJson(JsonReaderBase A_0, Type A_1, object A_2, JsonSerializer A_3)
	{
		JsonLoader loader = JsonLoader.aj(A_0);
		JsonAttribute attribute = new JsonAttribute();
		attribute.vr = JsonValueHelper.at(loader["vr"]);
		attribute.InlineBinary = JsonValueHelper.aq(loader["InlineBinary"]);
		attribute.BulkDataURI = JsonValueHelper.at(loader["BulkDataURI"]);
		// When "Value" is absent or null, Value stays null whatever the vr is.
		if (loader["Value"] == null)
		{
			attribute.Value = null;
		}
		else if (attribute.vr == "PN")
		{
			attribute.Value = loader["Value"].aj<List<JsonPersonName>>(A_3);
		}
		else if (attribute.vr == "SQ")
		{
			attribute.Value = loader["Value"].aj<List<Dictionary<string, JsonAttribute>>>(A_3);
		}
		else
		{
			attribute.Value = loader["Value"].aj<object[]>(A_3);
		}
		return attribute;
	}

	public override void WriteJson(JsonWriterBase A_0, object A_1, JsonSerializer A_2)
	{
		// CanWrite is false, so this converter is read-only, and writing always throws.
		throw new NotSupportedException();
	}

	public JsonAttributeConverter()
	{
	}
}
