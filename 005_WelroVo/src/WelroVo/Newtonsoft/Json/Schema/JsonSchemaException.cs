/*
 * Defines the exception for JSON schema validation failures. Obsolete marks it, so any use raises
 * a compiler warning. It stores a path, line number and line position, but only the internal
 * constructor fills them. The public constructors leave the path null and both numbers 0. Unlike
 * the reader exception, the message is stored as given and is not reformatted with these details.
 */
using System;
using System.Runtime.Serialization;
using WelroVo.Newtonsoft.Json.Serialization;
using WelroVo.Newtonsoft.Json.Converters;
using WelroVo.Newtonsoft.Json.Linq.JsonPath;
using WelroVo.Newtonsoft.Json;
using WelroVo.Newtonsoft.Json.Linq;
using WelroVo.Newtonsoft.Json.Schema;
using WelroVo.Newtonsoft.Json.Bson;

namespace WelroVo.Newtonsoft.Json.Schema
{
  [Serializable]
  [Obsolete("JSON Schema validation has been moved to its own package. See http://www.newtonsoft.com/jsonschema for more details.")]
  internal class JsonSchemaException : JsonException
  {
    private readonly int lineNumber;
    private readonly int linePosition;
    private readonly string path;

    public int LineNumber
    {
      get { return this.lineNumber; }
    }

    public int LinePosition
    {
      get { return this.linePosition; }
    }

    public string Path
    {
      get { return this.path; }
    }

    public JsonSchemaException()
    {
    }

    public JsonSchemaException(string message)
      : base(message)
    {
    }

    public JsonSchemaException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    public JsonSchemaException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }

    /// <summary>
    /// The argument order differs from JsonReaderException: the inner exception comes second,
    /// before path, line number and position.
    /// </summary>
    internal JsonSchemaException(string message, Exception innerException, string path, int lineNumber, int linePosition)
      : base(message, innerException)
    {
      this.path = path;
      this.lineNumber = lineNumber;
      this.linePosition = linePosition;
    }
  }
}
