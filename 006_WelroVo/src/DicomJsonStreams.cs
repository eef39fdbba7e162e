/*
 * Converts collections of DICOM data sets to and from a JSON array in which each data set is an
 * object keyed by an eight-hex-digit tag, each entry holding a VR and at most one of a bulk data
 * URI, inline binary or a value list. WriteJson builds a dictionary per data set through the
 * recursive Serialize, then serializes the whole list at once. ReadJson deserializes an array of
 * such dictionaries and rebuilds each data set through the recursive Deserialize. Sequences
 * recurse both ways, and person names are split on or joined with '=' into alphabetic, ideographic
 * and phonetic groups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using WelroVo;
using WelroVo.DicomWeb.Internal;
using WelroVo.Enums;

internal class DicomJsonStreams : BulkDataUriLinker
{
	internal static void WriteJson(Stream stream, DicomDataSetCollection dicomDataSetCollection)
	{
		// Every data set is converted before any text is written, so the whole collection is held
		// in memory as dictionaries.
		var list = new List<Dictionary<string, JsonAttribute>>();
		foreach (var ds in dicomDataSetCollection)
		{
			var d = new Dictionary<string, JsonAttribute>();
			Serialize(d, ds);
			list.Add(d);
		}

		var streamWriter = new StreamWriter(stream);
		var writer = new JsonTextWriter(streamWriter);
		if (DicomGlobal.IndentJson)
			writer.SetFormatting(Access.ReadWrite);
		var serializer = new JsonSerializer();
		// Unset JsonAttribute members are omitted, so an entry lists its VR plus only the one
		// field that was filled.
		serializer.SetNullValueHandling(ValidationState.Ignore);
		serializer.Serialize(writer, list);
		// Flushing pushes the buffered text into the caller's stream; the writer is not disposed,
		// so the stream is left open.
		streamWriter.Flush();
	}

	internal static void ReadJson(Stream stream, DicomDataSetCollection dicomDataSetCollection)
	{

		var serializer = new JsonSerializer();
		serializer.GetConverters().Add(new JsonAttributeConverter());
		var jsonTextReader = new JsonTextReader(new StreamReader(stream));
		var dicomattributes = serializer.Deserialize(jsonTextReader, typeof(Dictionary<string, JsonAttribute>[])) as Dictionary<string, JsonAttribute>[];
		for (int j = 0; j < dicomattributes.Length; j++)
		{
			var jsonAttributes = dicomattributes[j];
			// Top-level data sets get no validation, and sequence items copy their parent's
			// ValidationTypes, so nested items get none too.
			var dicomDataSet = new DicomDataSet { ValidationTypes = ValidationTypes.None };
			Deserialize(jsonAttributes, dicomDataSet);
			dicomDataSetCollection.Add(dicomDataSet);
		}
	}

	private static void Serialize(Dictionary<string, JsonAttribute> jsonAttributes, DicomDataSet dicomDataSet)
	{
		foreach (var dicomAttribute in dicomDataSet)
		{
			JsonAttribute jsonAttribute = new JsonAttribute();
			// Group then element, four uppercase hex digits each: group 0x0010, element 0x0020
			// gives "00100020".
			var tag = string.Format("{0:X4}{1:X4}", dicomAttribute.Group, dicomAttribute.Element);

			jsonAttribute.vr = dicomAttribute.VR;

			// A bulk data URI takes precedence over any value, so the entry carries only the VR
			// and the URI.
			if (!string.IsNullOrEmpty(dicomAttribute.BulkDataUri))
			{
				jsonAttribute.BulkDataURI = dicomAttribute.BulkDataUri;
				jsonAttributes.Add(tag, jsonAttribute);
				continue;
			}

			var val = dicomAttribute.GetValue(0, dicomDataSet, true);
			// An attribute without a value is still written, with only its VR.
			if (val == null)
			{
				jsonAttributes.Add(tag, jsonAttribute);
				continue;
			}

			switch (dicomAttribute.VR)
			{
				case "OB":
				case "OW":
				case "OF":
				case "OD":
				case "UN":
					jsonAttribute.InlineBinary = dicomAttribute.ByteArrayData;
					break;
				case "PN":
					string[] txts = val as string[];
					// A single string is wrapped so that single-valued and multi-valued names go
					// through the same loop; a null entry becomes an empty name object.
					if (!(val is string[]))
						txts = new[] { val as string };
					List<object> jsonPN = new List<object>();
					foreach (var itemtxt in txts)
					{
						var jsonpn = new JsonPersonName();
						if (itemtxt != null)
						{
							// "Doe^John=D^J" gives Alphabetic "Doe^John", Ideographic "D^J" and no
							// Phonetic.
							var parts = itemtxt.Split('=');
							if (parts.Length >= 1)
							{
								jsonpn.Alphabetic = parts[0];
							}
							if (parts.Length >= 2)
							{
								jsonpn.Ideographic = parts[1];
							}
							if (parts.Length >= 3)
							{
								jsonpn.Phonetic = parts[2];
							}
						}
						jsonPN.Add(jsonpn);
					}
					jsonAttribute.Value = jsonPN;
					break;
				case "SQ":
					var items = new List<Dictionary<string, JsonAttribute>>();
					var ic = val as DicomDataSetCollection;
					foreach (var ds in ic)
					{
						var d = new Dictionary<string, JsonAttribute>();
						Serialize(d, ds);
						items.Add(d);
					}
					jsonAttribute.Value = items;
					break;
				default:
					object[] new_array;
					var arr = val as Array;
					if (arr != null)
					{
						new_array = new object[arr.Length];
						// Copying into object[] lets elements be replaced below by values of
						// another type.
						Array.Copy(arr, new_array, arr.Length);
						if (dicomAttribute.ValueRepresentation.isString)
						{
							for (int i = 0; i < arr.Length; i++)
							{
								// Empty strings in string VRs become null.
								if (new_array[i] is string && new_array[i] as string == string.Empty)
								{
									new_array[i] = null;
								}
							}
						}
					}
					else
					{
						new_array = new object[] { val };
					}

					if (dicomAttribute.VR == "AT")
					{
						for (int i = 0; i < new_array.Length; i++)
						{
							// Formats each tag value as eight hex digits, e.g. 0x00100020 becomes
							// "00100020".
							new_array[i] = string.Format("{0:X8}", new_array[i]);
						}
					}

					if (dicomAttribute.VR == "IS")
					{
						for (int i = 0; i < new_array.Length; i++)
						{
							// IS values are emitted as JSON numbers, e.g. "42" becomes 42.
							new_array[i] = int.Parse(new_array[i].ToString());
						}
					}

					if (dicomAttribute.VR == "DS")
					{
						for (int i = 0; i < new_array.Length; i++)
						{
							// Parsed as double with the invariant culture, so '.' is the decimal
							// separator whatever the machine's settings.
							new_array[i] = double.Parse(Convert.ToString(new_array[i], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture);
						}
					}

					jsonAttribute.Value = new_array;
					break;
			}
			jsonAttributes.Add(tag, jsonAttribute);
		}
	}

	private static void Deserialize(Dictionary<string, JsonAttribute> jsonAttributes, DicomDataSet dicomDataSet)
	{
		foreach (var pair in jsonAttributes)
		{
			// The hex key is parsed back into the tag number, "00100020" giving 0x00100020.
			var uint32 = uint.Parse(pair.Key, NumberStyles.AllowHexSpecifier);
			var jsonAttribute = pair.Value;
			var vr = jsonAttribute.vr;

			// Checks run in order: inline binary, then bulk data URI, then value; an entry with
			// none of these adds nothing.
			if (jsonAttribute.InlineBinary != null)
			{
				dicomDataSet.Add(new DicomAttribute((Keyword)uint32, jsonAttribute.InlineBinary, dicomDataSet));
				continue;
			}

			if (jsonAttribute.BulkDataURI != null)
			{
				dicomDataSet.Add(new DicomAttribute((Keyword)uint32, dicomDataSet) { BulkDataUri = jsonAttribute.BulkDataURI });
				continue;
			}

			if (jsonAttribute.Value == null)
				continue;

			object val = null;
			if (vr == "PN")
			{
				List<string> txts = new List<string>();

				foreach (var jsonpn in jsonAttribute.Value as IEnumerable<JsonPersonName>)
				{
					string a = "";
					string i = "";
					string p = "";
					if (jsonpn.Alphabetic != null)
					{
						a = jsonpn.Alphabetic;
					}
					if (jsonpn.Ideographic != null)
					{
						i = jsonpn.Ideographic;
					}
					if (jsonpn.Phonetic != null)
					{
						p = jsonpn.Phonetic;
					}
					// The trailing '=' separators are trimmed, so a name with only an alphabetic
					// group, "Doe^John", comes back as "Doe^John" rather than "Doe^John==".
					txts.Add((a + "=" + i + "=" + p).TrimEnd('='));
				}
				val = txts;
			}
			else if (vr == "SQ")
			{
				DicomDataSetCollection l = new DicomDataSetCollection();
				foreach (var item in jsonAttribute.Value)
				{
					DicomDataSet ds = new DicomDataSet { ValidationTypes = dicomDataSet.ValidationTypes };
					l.Add(ds);
					Deserialize(item as Dictionary<string, JsonAttribute>, ds);
				}
				val = l;
			}
			else if (vr == "AT")
			{
				List<uint> items = new List<uint>();

				foreach (string item in jsonAttribute.Value)
				{
					// Reverses the eight-hex-digit AT form written by Serialize.
					items.Add(uint.Parse(item, NumberStyles.AllowHexSpecifier));
				}
				val = items;
			}
			else
			{
				// All remaining VRs are passed to Add exactly as the JSON reader produced them.
				val = jsonAttribute.Value;
			}

			dicomDataSet.Add((Keyword)uint32, vr, val);
		}
	}
}
