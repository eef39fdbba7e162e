/*
 * Lists JSON schema value types as flags, each on its own bit; Any is the OR of all seven, 127,
 * and the enum is marked obsolete, so any use gives a warning.
 */
namespace WelroVo.Newtonsoft.Json.Schema
{
    [System.Obsolete("JSON Schema validation has been moved to its own package. See http://www.newtonsoft.com/jsonschema for more details.")]
    [System.Flags]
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
        Any = JsonSchemaType.Null | JsonSchemaType.Array | JsonSchemaType.Object | JsonSchemaType.Boolean | JsonSchemaType.Integer | JsonSchemaType.Float | JsonSchemaType.String,
    }
}
