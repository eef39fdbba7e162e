/*
 * Reader-side JSON exception that keeps the path, line number and line position as fields as well
 * as folding them into the message. The Create chain narrows a reader to its IJsonLineInfo and
 * path, then formats the message and records a position only when the line info reports one.
 */
using System;
using System.Runtime.Serialization;
namespace WelroVo.Newtonsoft.Json
{
	[Serializable]
	internal class JsonReaderException : WelroVo.Newtonsoft.Json.JsonException
	{
		/// <summary>
		/// Only the five-argument constructor sets these three fields; the others, including the
		/// deserialization one, leave them 0 or null.
		/// </summary>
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

		public JsonReaderException()
		{
		}

		public JsonReaderException(string message) : base(message)
		{
		}

		public JsonReaderException(string message, Exception innerException) : base(message, innerException)
		{
		}

		public JsonReaderException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Stores path and position as given with no range check, so 0 may mean either the first
		/// position or no position at all.
		/// </summary>
		public JsonReaderException(string message, string path, int lineNumber, int linePosition, Exception innerException) : base(message, innerException)
		{
			this.path = path;
			this.lineNumber = lineNumber;
			this.linePosition = linePosition;
		}

		internal static WelroVo.Newtonsoft.Json.JsonReaderException Create(global::Newtonsoft.Json.JsonReader reader, string message)
		{
			// Delegates with a null inner exception.
			return WelroVo.Newtonsoft.Json.JsonReaderException.Create(reader, message, null);
		}

		internal static WelroVo.Newtonsoft.Json.JsonReaderException Create(global::Newtonsoft.Json.JsonReader reader, string message, Exception innerException)
		{
			// If the reader does not implement IJsonLineInfo, the cast yields null and the position
			// falls back to zero. The reader itself must be non-null because GetPath is called on
			// it.
			return WelroVo.Newtonsoft.Json.JsonReaderException.Create(reader as global::Newtonsoft.Json.IJsonLineInfo, reader.Path, message, innerException);
		}

		internal static WelroVo.Newtonsoft.Json.JsonReaderException Create(global::Newtonsoft.Json.IJsonLineInfo lineInfo, string path, string message, Exception innerException)
		{
			// lineInfo may be null here and is passed straight to FormatMessage, as
			// JsonWriterException also does.
			message = JsonMessageFormatter.FormatMessage(lineInfo, path, message);
			int lineNumber;
			int linePosition;
			// When line info is null or HasLineInfo() is false, LineNumber and LinePosition are both
			// 0.
			if (lineInfo != null && lineInfo.HasLineInfo())
			{
				lineNumber = lineInfo.LineNumber;
				linePosition = lineInfo.LinePosition;
			}
			else
			{
				lineNumber = 0;
				linePosition = 0;
			}
			return new WelroVo.Newtonsoft.Json.JsonReaderException(message, path, lineNumber, linePosition, innerException);
		}
	}
}
