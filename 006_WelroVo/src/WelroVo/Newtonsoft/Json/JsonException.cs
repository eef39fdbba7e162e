/*
 * Base exception for the JSON code here, with the usual four constructors, including the one used
 * for runtime serialization.
 */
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

		public JsonException(string message) : base(message)
		{
		}

		public JsonException(string message, Exception innerException) : base(message, innerException)
		{
		}

		public JsonException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Line info and path end up only in the message text, through
		/// JsonMessageFormatter.FormatMessage; this type keeps no separate position fields.
		/// </summary>
		internal static WelroVo.Newtonsoft.Json.JsonException Create(IFrameInfo lineInfo, string path, string message)
		{
			message = JsonMessageFormatter.FormatMessage(lineInfo, path, message);
			return new WelroVo.Newtonsoft.Json.JsonException(message);
		}
	}
}
