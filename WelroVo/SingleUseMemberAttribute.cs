/*
 * Declares an empty marker attribute, allowed once per field or property.
 */
using System;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
internal sealed class SingleUseMemberAttribute : Attribute
{
}
