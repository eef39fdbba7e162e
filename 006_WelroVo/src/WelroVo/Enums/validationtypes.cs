/*
 * Validation flags, one bit each from 1 to 32, combined with OR; None is zero.
 */
namespace WelroVo.Enums
{
    using System;

    [Flags]
    public enum ValidationTypes
    {
        None = 0,
        Basic = 1,
        ForQuery = 2,
        CharacterSet = 4,
        IgnorePrivateAttributes = 8,
        IgnorePrivateSequences = 16,
        DateRange = 32
    }
}
