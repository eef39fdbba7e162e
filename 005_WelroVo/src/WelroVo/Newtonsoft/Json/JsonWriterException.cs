/*
 * Defines the exception raised when JSON writing fails, which keeps the writer path next to the
 * message. The writer overload takes the path from the writer's ag() and hands it on to the path
 * overload. That overload folds the path into the text through MessageFormatter.a and passes null
 * line info.
 */
using WelroVo.Newtonsoft.Json;
using WelroVo.Newtonsoft.Json.Bson;
using WelroVo.Newtonsoft.Json.Converters;
using WelroVo.Newtonsoft.Json.Linq;
using WelroVo.Newtonsoft.Json.Linq.JsonPath;
using WelroVo.Newtonsoft.Json.Schema;
using WelroVo.Newtonsoft.Json.Serialization;
using System;
using System.Runtime.Serialization;

namespace WelroVo.Newtonsoft.Json
{
  [Serializable]
  internal class JsonWriterException : JsonException
  {
    private readonly string path;

    public string Path
    {
      get { return this.path; }
    }

    public JsonWriterException()
    {
    }

    public JsonWriterException(string message)
      : base(message)
    {
    }

    public JsonWriterException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    public JsonWriterException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }

    public JsonWriterException(string message, string path, Exception innerException)
      : base(message, innerException)
    {
      this.path = path;
    }

    internal static JsonWriterException Create(JsonWriterBase writer, string message, Exception ex)
    {
      return WelroVo.Newtonsoft.Json.JsonWriterException.Create(writer.ag(), message, ex);
    }

    internal static JsonWriterException Create(string path, string message, Exception ex)
    {
      // With null line info the formatted message can name only the path, and unlike the reader
      // exception this type has no line number or position fields.
      message = MessageFormatter.a((IFlagged)null, path, message);
      return new JsonWriterException(message, path, ex);
    }
  }
}
