/*
 * Schema validation exception carrying a path, line number and line position, marked obsolete with
 * false, so using it compiles with a warning rather than an error.
 */
using System;
using System.Runtime.Serialization;
namespace WelroVo.Newtonsoft.Json.Schema
{
	[Serializable, Obsolete("JSON Schema validation has been moved to its own package. See http://www.newtonsoft.com/jsonschema for more details.", false)]
	internal class JsonSchemaException : WelroVo.Newtonsoft.Json.JsonException
	{
		private readonly int lineNumber;

		private readonly int linePosition;

		private readonly string path;

		public int LineNumber
		{
			get
			{
				return this.lineNumber;
			}
		}

		public int LinePosition
		{
			get
			{
				return this.linePosition;
			}
		}

		public string Path
		{
			get
			{
				return this.path;
			}
		}

		public JsonSchemaException()
		{
		}

		public JsonSchemaException(string message) : base(message)
		{
		}

		public JsonSchemaException(string message, Exception innerException) : base(message, innerException)
		{
		}

		public JsonSchemaException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// The only constructor that fills the three position fields, and it is internal, so
		/// outside code can create one only without a position; its argument order puts path after
		/// the inner exception, unlike JsonReaderException.
		/// </summary>
		internal JsonSchemaException(string message, Exception innerException, string path, int lineNumber, int linePosition) : base(message, innerException)
		{
			this.path = path;
			this.lineNumber = lineNumber;
			this.linePosition = linePosition;
		}
	}
}
