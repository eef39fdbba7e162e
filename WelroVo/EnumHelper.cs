/*
 * Extension that tests whether an enum value has every bit of another set, comparing both as
 * 64-bit unsigned numbers.
 */
using System;

internal static class EnumHelper
{
    public static bool HasAllFlags(this Enum variable, Enum value)
    {
        if (variable == null)
        {
            return false;
        }

        if (value == null)
        {
            throw new ArgumentNullException("value");
        }

        // A zero value has no bits, so any non-null variable passes.
        ulong flags = Convert.ToUInt64(value);

        return (Convert.ToUInt64(variable) & flags) == flags;
    }
}
