/*
 * StretchCentred (21) contains the StretchTopLeft bit (16), so HasFlag(StretchTopLeft) is true for
 * it; the obsolete None duplicates NoStretch at 0.
 */
namespace WelroVo.Enums
{
    using System;
    using System.ComponentModel;

    [Flags]
    public enum StretchModes
    {
        NoStretch = 0,
        StretchCentred = 21,
        StretchTopLeft = 16,
        TrueSize = 32,
        [Obsolete("Replaced by NoStretch")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        None = 0
    }
}
