/*
 * Flag set of JSON schema value types, one bit each; Any ORs all seven bits to give 127, and None
 * is zero.
 */
using System;

namespace WelroVo.Newtonsoft.Json.Schema
{
    [Obsolete("JSON Schema validation has been moved to its own package. See http://www.newtonsoft.com/jsonschema for more details.")]
    [Flags]
    internal enum JsonSchemaType
    {
        None = 0,
        String = 1,
        Float = 2,
        Integer = 4,
        Boolean = 8,
        Object = 16,
        Array = 32,
        Null = 64,
        Any = String | Float | Integer | Boolean | Object | Array | Null
    }
}
