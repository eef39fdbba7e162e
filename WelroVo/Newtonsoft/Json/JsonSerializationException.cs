/*
 * Defines the exception raised when JSON serialization fails. JsonMessageFormatter.FormatMessage
 * writes the reader's path and position into the message, and no field holds them. The reader
 * overloads take the path from reader.Path and pass it on. The last overload formats the message
 * and builds the exception.
 */
using WelroVo.Newtonsoft.Json;
using WelroVo.Newtonsoft.Json.Linq;
using WelroVo.Newtonsoft.Json.Schema;
using System;
using System.Runtime.Serialization;

namespace WelroVo.Newtonsoft.Json
{
	[Serializable]
	internal class JsonSerializationException : JsonException
	{
		public JsonSerializationException()
		{
		}

		public JsonSerializationException(string message)
			: base(message)
		{
		}

		public JsonSerializationException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public JsonSerializationException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Shorthand for the three-argument reader overload, with no inner exception.
		/// </summary>
		internal static JsonSerializationException Create(global::Newtonsoft.Json.JsonReader reader, string message)
		{
			return Create(reader, message, null);
		}

		internal static JsonSerializationException Create(global::Newtonsoft.Json.JsonReader reader, string message, Exception ex)
		{
			// The "as" cast gives null for readers without IJsonLineInfo, and the message then carries
			// only the path.
			return Create(reader as global::Newtonsoft.Json.IJsonLineInfo, reader.Path, message, ex);
		}

		internal static JsonSerializationException Create(global::Newtonsoft.Json.IJsonLineInfo lineInfo, string path, string message, Exception ex)
		{
			message = JsonMessageFormatter.FormatMessage(lineInfo, path, message);
			return new JsonSerializationException(message, ex);
		}
	}
}
