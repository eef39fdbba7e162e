/*
 * Declares internal delegate types in the global namespace, so they are usable across the assembly
 * without a using directive. Several match Newtonsoft.Json serialization hooks: SerializingHandler
 * and ErrorCallback take a StreamingContext, and ErrorCallback also takes a Json.NET ErrorContext.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

internal delegate TResult ParamsFunc<T, TResult>(T target, params object[] args);

internal delegate T Factory3<T>();

internal delegate void SerializingHandler(object target, StreamingContext context);

internal delegate void ErrorCallback(object target, StreamingContext context, Newtonsoft.Json.Serialization.ErrorContext errorContext);

internal delegate void PropertySetter(object target, string name, object value);

internal delegate IEnumerable<KeyValuePair<object, object>> PropertyEnumerator(object target);

internal delegate object ParamsFactory<T>(params object[] args);

[Obsolete("JSON Schema validation has been moved to its own package. See http://www.newtonsoft.com/jsonschema for more details.")]
internal delegate void ValidationHandler(object sender, Newtonsoft.Json.Schema.ValidationEventArgs e);
