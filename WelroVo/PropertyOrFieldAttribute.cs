/*
 * Declares a data-less marker attribute for properties and fields.
 */
using System;

/// <summary>
/// A member may carry this marker at most once.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
internal sealed class PropertyOrFieldAttribute : System.Attribute
{

}
