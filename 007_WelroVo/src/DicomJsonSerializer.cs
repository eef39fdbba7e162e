/*
 * Converts DICOM data sets to and from JSON through Newtonsoft.Json, using dictionaries keyed by
 * an eight-hex-digit tag string with a JsonAttribute per entry. The write methods build those
 * dictionaries with WriteAttributes, then serialize them as one object or as an array of objects.
 * The read methods deserialize into the same shape and hand each dictionary to ReadAttributes,
 * which fills a DicomDataSet. Both helpers call themselves for SQ items, so nested sequences map
 * to nested dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using WelroVo;
using WelroVo.Enums;
using WelroVo.DicomWeb.Internal;

internal class DicomJsonSerializer
{
	internal static void WriteDataSet( Stream stream, DicomDataSet dataSet )
	{
		Dictionary<string, JsonAttribute> attributes = new Dictionary<string, JsonAttribute>();

		//No dicom attribute filtering, as the full dataset is being processed at once
		WriteAttributes( attributes, dataSet );

		// The StreamWriter is flushed at the end but not disposed, so the caller's stream is left
		// open after writing.
		StreamWriter s = new StreamWriter( stream );
		JsonTextWriter writer = new JsonTextWriter( s );

		if( DicomGlobal.IndentJson )
		{
			writer.Formatting = Formatting.Indented;
		}

		JsonSerializer serializer = new JsonSerializer();

		//Do not serialize empty attributes
		serializer.NullValueHandling = NullValueHandling.Ignore;

		serializer.Serialize( writer, attributes );

		s.Flush();
	}

	internal static void WriteDataSetCollection( Stream stream, DicomDataSetCollection dataSets )
	{
		List<Dictionary<string, JsonAttribute>> items = new List<Dictionary<string, JsonAttribute>>();

		foreach( DicomDataSet dataSet in dataSets )
		{
			Dictionary<string, JsonAttribute> attributes = new Dictionary<string, JsonAttribute>();

			//No dicom attribute filtering, as the full dataset is being processed at once
			WriteAttributes( attributes, dataSet );

			items.Add( attributes );
		}

		StreamWriter s = new StreamWriter( stream );
		JsonTextWriter writer = new JsonTextWriter( s );

		if( DicomGlobal.IndentJson )
		{
			writer.Formatting = Formatting.Indented;
		}

		JsonSerializer serializer = new JsonSerializer();

		//Do not serialize empty attributes
		serializer.NullValueHandling = NullValueHandling.Ignore;

		serializer.Serialize( writer, items );

		s.Flush();
	}

	internal static void ReadDataSet( Stream stream, DicomDataSet dataSet )
	{
		JsonSerializer serializer = new JsonSerializer();
		serializer.Converters.Add( new JsonAttributeConverter() );

		// The JSON must be a single object whose keys are tag strings; a top-level array goes
		// through ReadDataSetCollection instead.
		JsonTextReader reader = new JsonTextReader( new StreamReader( stream ) );

		Dictionary<string, JsonAttribute> attributes = serializer.Deserialize( reader, typeof( Dictionary<string, JsonAttribute> ) ) as Dictionary<string, JsonAttribute>;

		// Set before ReadAttributes because sequence items copy this setting from their parent
		// when they are created.
		dataSet.ValidationTypes = ValidationTypes.None;
		ReadAttributes( attributes, dataSet );
	}

	internal static void ReadDataSetCollection( Stream stream, DicomDataSetCollection dataSets, string transferSyntax = null )
	{
		DicomDataSet dataSet;

		JsonSerializer serializer = new JsonSerializer();
		serializer.Converters.Add( new JsonAttributeConverter() );

		JsonTextReader reader = new JsonTextReader( new StreamReader( stream ) );

		Dictionary<string, JsonAttribute>[] items = serializer.Deserialize( reader, typeof( Dictionary<string, JsonAttribute>[] ) ) as Dictionary<string, JsonAttribute>[];

		for( int i = 0; i < items.Length; i++ )
		{
			dataSet = new DicomDataSet { ValidationTypes = ValidationTypes.None };

			ReadAttributes( items[i], dataSet );

			// The transfer syntax is applied only after all attributes are read, and only when a
			// value was passed.
			if( transferSyntax != null )
			{
				dataSet.ReadTransferSyntax = transferSyntax;
			}

			dataSets.Add( dataSet );
		}
	}

	private static void WriteAttributes( Dictionary<string, JsonAttribute> jsonAttributes, DicomDataSet dataSet )
	{
		foreach( DicomAttribute attribute in dataSet )
		{
			JsonAttribute jsonAttribute = new JsonAttribute();
			// Group and element are written as four uppercase hex digits each, so group 0x0010
			// with element 0x0020 gives the key "00100020".
			string key = string.Format( "{0:X4}{1:X4}", attribute.Group, attribute.Element );
			jsonAttribute.vr = attribute.VR;

			// A bulk data URI takes the place of any inline value, so the value is not read at
			// all.
			if( !string.IsNullOrEmpty( attribute.BulkDataUri ) )
			{
				jsonAttribute.BulkDataURI = attribute.BulkDataUri;
			}
			else
			{
				object value = attribute.ReadValue( 0, dataSet, true );

				if( value != null )
				{
					switch( attribute.VR )
					{
						case "OB":
						case "OD":
						case "OF":
						case "OW":
						case "UN":
							// Binary VRs take their bytes from ByteArrayData rather than from the
							// value just read.
							jsonAttribute.InlineBinary = attribute.ByteArrayData;
							break;

						case "PN":
							string[] names = value as string[] ?? new string[] { value as string };
							List<object> personNames = new List<object>();

							for( int i = 0; i < names.Length; i++ )
							{
								string name = names[i];
								JsonPersonName personName = new JsonPersonName();

								if( name != null )
								{
									// Components are split on '=': "A^B=C" gives Alphabetic "A^B"
									// and Ideographic "C", with Phonetic left null. A null entry
									// still adds an empty person name, so positions are kept.
									string[] parts = name.Split( '=' );

									if( parts.Length >= 1 )
									{
										personName.Alphabetic = parts[0];
									}

									if( parts.Length >= 2 )
									{
										personName.Ideographic = parts[1];
									}

									if( parts.Length >= 3 )
									{
										personName.Phonetic = parts[2];
									}
								}

								personNames.Add( personName );
							}

							jsonAttribute.Value = personNames;
							break;

						case "SQ":
							List<Dictionary<string, JsonAttribute>> sequenceItems = new List<Dictionary<string, JsonAttribute>>();

							foreach( DicomDataSet item in ( value as DicomDataSetCollection ) )
							{
								Dictionary<string, JsonAttribute> itemAttributes = new Dictionary<string, JsonAttribute>();

								// Each item is written with the same rules as the top level,
								// however deep the nesting goes.
								WriteAttributes( itemAttributes, item );

								sequenceItems.Add( itemAttributes );
							}

							jsonAttribute.Value = sequenceItems;
							break;

						default:
							// A single value is wrapped in a one-element array, so Value is always
							// an array for these VRs.
							Array array = value as Array;
							object[] values;

							if( array == null )
							{
								values = new object[] { value };
							}
							else
							{
								values = new object[array.Length];
								Array.Copy( array, values, array.Length );

								if( attribute.VRType.isString )
								{
									for( int i = 0; i < array.Length; i++ )
									{
										// For string VRs, empty entries become null. The
										// serializer ignores nulls only on object members, so
										// these are still written as array elements.
										if( values[i] is string && ( values[i] as string ) == string.Empty )
										{
											values[i] = null;
										}
									}
								}
							}

							if( attribute.VR == "AT" )
							{
								for( int i = 0; i < values.Length; i++ )
								{
									// Each tag value is formatted as eight hex digits, for example
									// 0x00100020 becomes "00100020", matching the key format.
									values[i] = string.Format( "{0:X8}", values[i] );
								}
							}

							if( attribute.VR == "IS" )
							{
								for( int i = 0; i < values.Length; i++ )
								{
									// IS values are written as JSON integers. Text that int.Parse
									// rejects throws here, and the whole write fails.
									values[i] = values[i] == null ? null : (object)int.Parse( values[i].ToString(), CultureInfo.InvariantCulture );
								}
							}

							if( attribute.VR == "DS" )
							{
								for( int i = 0; i < values.Length; i++ )
								{
									// DS values are converted to double, parsed with the
									// invariant culture, so their digits are kept in the JSON.
									values[i] = values[i] == null ? null : (object)double.Parse( Convert.ToString( values[i], CultureInfo.InvariantCulture ), CultureInfo.InvariantCulture );
								}
							}

							jsonAttribute.Value = values;
							break;
					}
				}
			}

			// Dictionary.Add throws if the data set holds the same group and element twice.
			jsonAttributes.Add( key, jsonAttribute );
		}
	}

	private static void ReadAttributes( Dictionary<string, JsonAttribute> jsonAttributes, DicomDataSet dataSet )
	{
		uint tag;

		JsonAttribute jsonAttribute;

		string vr;

		object value;

		foreach( KeyValuePair<string, JsonAttribute> entry in jsonAttributes )
		{
			// Reverses the key format: "00100020" parses to 0x00100020, which is then cast to
			// Keyword.
			tag = uint.Parse( entry.Key, NumberStyles.AllowHexSpecifier );
			jsonAttribute = entry.Value;
			vr = jsonAttribute.vr;

			// InlineBinary is checked before BulkDataURI, so if both are present, only the inline
			// bytes are used.
			if( jsonAttribute.InlineBinary != null )
			{
				dataSet.Add( new DicomAttribute( (Keyword)tag, jsonAttribute.InlineBinary, dataSet ) );
				continue;
			}

			if( jsonAttribute.BulkDataURI != null )
			{
				dataSet.Add( new DicomAttribute( (Keyword)tag, dataSet ) { BulkDataUri = jsonAttribute.BulkDataURI } );
				continue;
			}

			value = null;

			if( jsonAttribute.Value != null )
			{
				if( vr == "PN" )
				{
					List<string> names = new List<string>();

					// This branch expects Value to be a sequence of JsonPersonName. A null
					// component becomes an empty string.
					foreach( JsonPersonName personName in ( jsonAttribute.Value as IEnumerable<JsonPersonName> ) )
					{
						string alphabetic = "";
						string ideographic = "";
						string phonetic = "";

						if( personName.Alphabetic != null )
						{
							alphabetic = personName.Alphabetic;
						}

						if( personName.Ideographic != null )
						{
							ideographic = personName.Ideographic;
						}

						if( personName.Phonetic != null )
						{
							phonetic = personName.Phonetic;
						}

						// Trailing empty components are trimmed: Alphabetic "A^B" alone gives
						// "A^B==" and then "A^B", while a missing middle component keeps its
						// separator.
						names.Add( ( alphabetic + "=" + ideographic + "=" + phonetic ).TrimEnd( '=' ) );
					}

					value = names;
				}
				else if( vr == "SQ" )
				{
					DicomDataSetCollection items = new DicomDataSetCollection();

					foreach( object item in jsonAttribute.Value )
					{
						DicomDataSet itemDataSet = new DicomDataSet { ValidationTypes = dataSet.ValidationTypes };
						// The item is added to the collection before its attributes are read. The
						// recursive call expects each element to be a Dictionary<string,
						// JsonAttribute>.
						items.Add( itemDataSet );

						ReadAttributes( item as Dictionary<string, JsonAttribute>, itemDataSet );
					}

					value = items;
				}
				else if( vr == "AT" )
				{
					List<uint> tags = new List<uint>();

					foreach( string item in jsonAttribute.Value )
					{
						// Each AT string is parsed back from hex into a tag number.
						tags.Add( uint.Parse( item, NumberStyles.AllowHexSpecifier ) );
					}

					value = tags;
				}
				else
				{
					value = jsonAttribute.Value;
				}
			}

			// Entries with no Value are still added, with a null value and only their VR.
			dataSet.Add( (Keyword)tag, vr, value );
		}
	}
}
