/*
 * Defines the exception raised when JSON reading fails, which carries the path and the line number
 * and position of the failure along with the message. The Create helpers form a chain. The reader
 * overloads take the path from the reader's d0() and the line details from the reader when it
 * implements IFlagged. The last overload folds these into the text through MessageFormatter.a and
 * stores them in the fields.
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

namespace WelroVo.Newtonsoft.Json
{
  [Serializable]
  internal class JsonReaderException : JsonException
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

    public JsonReaderException()
    {
    }

    public JsonReaderException(string message)
      : base(message)
    {
    }

    public JsonReaderException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    public JsonReaderException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }

    public JsonReaderException(string message, string path, int lineNumber, int linePosition, Exception innerException)
      : base(message, innerException)
    {
      this.path = path;
      this.lineNumber = lineNumber;
      this.linePosition = linePosition;
    }

    internal static JsonReaderException Create(JsonReaderBase reader, string message)
    {
      return WelroVo.Newtonsoft.Json.JsonReaderException.Create(reader, message, null);
    }

    internal static JsonReaderException Create(JsonReaderBase reader, string message, Exception ex)
    {
      // The as cast gives null when the reader does not implement IFlagged, and the next overload
      // then records line number and position as 0.
      return WelroVo.Newtonsoft.Json.JsonReaderException.Create((object)reader as IFlagged, reader.d0(), message, ex);
    }

    internal static JsonReaderException Create(IFlagged lineInfo, string path, string message, Exception ex)
    {
      message = MessageFormatter.a(lineInfo, path, message);
      int lineNumber;
      int linePosition;
      // Line details are kept only when the line info is present and IsFlagged() returns true.
      // Otherwise both are 0, so a 0 here means the reader gave no line details rather than the
      // first line.
      if (lineInfo != null && lineInfo.IsFlagged())
      {
        lineNumber = lineInfo.GetCount();
        linePosition = lineInfo.GetLimit();
      }
      else
      {
        lineNumber = 0;
        linePosition = 0;
      }
      return new JsonReaderException(message, path, lineNumber, linePosition, ex);
    }
  }
}
