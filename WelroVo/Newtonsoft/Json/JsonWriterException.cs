/*
 * Writer-side JSON exception that records the path where writing failed; it has no line position,
 * since its Create passes null line info to the formatter.
 */
using System;
using System.Runtime.Serialization;
namespace WelroVo.Newtonsoft.Json
{
	[Serializable]
	internal class JsonWriterException : WelroVo.Newtonsoft.Json.JsonException
	{
		/// <summary>
		/// Set only by the three-argument constructor; null otherwise.
		/// </summary>
		private readonly string path;

		public string Path
		{
			get
			{
				return this.path;
			}
		}

		public JsonWriterException()
		{
		}

		public JsonWriterException(string message) : base(message)
		{
		}

		public JsonWriterException(string message, Exception innerException) : base(message, innerException)
		{
		}

		public JsonWriterException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public JsonWriterException(string message, string path, Exception innerException) : base(message, innerException)
		{
			this.path = path;
		}

		internal static WelroVo.Newtonsoft.Json.JsonWriterException Create(global::Newtonsoft.Json.JsonWriter writer, string message, Exception innerException)
		{
			// Takes the path from the writer, so writer must be non-null; the formatted message
			// and the stored path come from the same value.
			return WelroVo.Newtonsoft.Json.JsonWriterException.Create(writer.Path, message, innerException);
		}

		internal static WelroVo.Newtonsoft.Json.JsonWriterException Create(string path, string message, Exception innerException)
		{
			message = JsonMessageFormatter.FormatMessage(null, path, message);
			return new WelroVo.Newtonsoft.Json.JsonWriterException(message, path, innerException);
		}
	}
}
