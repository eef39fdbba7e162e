/*
 * Exception for serialization failures; its Create overloads narrow a reader down to line info and
 * a path, then format the message with them before constructing.
 */
using System;
using System.Runtime.Serialization;
namespace WelroVo.Newtonsoft.Json
{
	[Serializable]
	internal class JsonSerializationException : WelroVo.Newtonsoft.Json.JsonException
	{
		public JsonSerializationException()
		{
		}

		public JsonSerializationException(string message) : base(message)
		{
		}

		public JsonSerializationException(string message, Exception innerException) : base(message, innerException)
		{
		}

		public JsonSerializationException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		internal static WelroVo.Newtonsoft.Json.JsonSerializationException Create(JsonReader reader, string message)
		{
			// Passes a null inner exception to the three-argument overload.
			return WelroVo.Newtonsoft.Json.JsonSerializationException.Create(reader, message, (Exception)null);
		}

		internal static WelroVo.Newtonsoft.Json.JsonSerializationException Create(JsonReader reader, string message, Exception innerException)
		{
			// The reader must be non-null because GetPath is called on it; a reader that is not an
			// IFrameInfo gives null line info.
			return WelroVo.Newtonsoft.Json.JsonSerializationException.Create(reader as IFrameInfo, reader.GetPath(), message, innerException);
		}

		internal static WelroVo.Newtonsoft.Json.JsonSerializationException Create(IFrameInfo lineInfo, string path, string message, Exception innerException)
		{
			// The inner exception is kept as given, including null.
			message = JsonMessageFormatter.FormatMessage(lineInfo, path, message);
			return new WelroVo.Newtonsoft.Json.JsonSerializationException(message, innerException);
		}
	}
}
