using WelroVo.Newtonsoft.Json;
using WelroVo.Newtonsoft.Json.Linq;
using WelroVo.Newtonsoft.Json.Schema;
using System;
using System.Runtime.Serialization;

namespace WelroVo.Newtonsoft.Json
{
	[Serializable]
	internal class JsonException : Exception
	{
		public JsonException()
		{
		}

		public JsonException(string message)
			: base(message)
		{
		}

		public JsonException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// This is the constructor that [Serializable] exceptions need to be rebuilt from
		/// serialized data.
		/// </summary>
		public JsonException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// The message is passed through JsonMessageFormatter.FormatMessage with the line info and path, so that
		/// context exists only in the message text.
		/// </summary>
		internal static JsonException Create(global::Newtonsoft.Json.IJsonLineInfo lineInfo, string path, string message)
		{
			message = JsonMessageFormatter.FormatMessage(lineInfo, path, message);
			return new JsonException(message);
		}
	}
}
