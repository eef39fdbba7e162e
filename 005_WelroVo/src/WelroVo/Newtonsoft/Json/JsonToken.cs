/*
 * Lists JSON token kinds with implicit values starting at None=0, which is also the default.
 */
namespace WelroVo.Newtonsoft.Json
{
  internal enum JsonToken
  {
    None,
    StartObject,
    StartArray,
    StartConstructor,
    PropertyName,
    Comment,
    Raw,
    Integer,
    Float,
    String,
    Boolean,
    Null,
    Undefined,
    EndObject,
    EndArray,
    EndConstructor,
    Date,
    Bytes
  }
}
