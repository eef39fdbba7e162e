/*
 * Lists JSON node kinds from None=0; the numbering differs from JsonToken, for example Integer is
 * 6 here and 7 there.
 */
namespace WelroVo.Newtonsoft.Json.Linq
{
    internal enum JTokenType
    {
        None,
        Object,
        Array,
        Constructor,
        Property,
        Comment,
        Integer,
        Float,
        String,
        Boolean,
        Null,
        Undefined,
        Date,
        Raw,
        Bytes,
        Guid,
        Uri,
        TimeSpan
    }
}
