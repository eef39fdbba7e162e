using System;

namespace WelroVo.Annotations
{
    /// <summary>
    /// Marks a parameter, field or return value that must not be null (a hint for code analysis;
    /// nothing checks it at run time).
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.ReturnValue)]
    internal sealed class NotNullAttribute : Attribute
    {
    }
}
