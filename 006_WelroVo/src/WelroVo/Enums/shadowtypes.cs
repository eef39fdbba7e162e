/*
 * Bit flags naming shadow sides, one bit for each direction around a box, combined with bitwise
 * OR.
 */
namespace WelroVo.Enums
{
    using System;
    using System.ComponentModel;

    [Flags]
    public enum ShadowTypes
    {
        /// <summary>
        /// Each doShadow name is an obsolete alias holding the same value as the current name below
        /// it, so code using either compiles to the same number, and Enum.ToString may print either
        /// name.
        /// </summary>
        [Obsolete("Use None Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doShadowNone = 0,
        [Obsolete("Use TopLeft Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doShadowTopLeft = 1,
        [Obsolete("Use Top Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doShadowTop = 2,
        [Obsolete("Use TopRight Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doShadowTopRight = 4,
        [Obsolete("Use Right Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doShadowRight = 8,
        [Obsolete("Use BottomRight Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doShadowBottomRight = 16,
        [Obsolete("Use Bottom Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doShadowBottom = 32,
        [Obsolete("Use BottomLeft Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doShadowBottomLeft = 64,
        [Obsolete("Use Left Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doShadowLeft = 128,
        [Obsolete("Use All Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doShadowAll = 256,
        None = 0,
        TopLeft = 1,
        Top = 2,
        TopRight = 4,
        Right = 8,
        BottomRight = 16,
        Bottom = 32,
        BottomLeft = 64,
        Left = 128,
        /// <summary>
        /// All is its own bit, 256, not the OR of the eight directions, which is 255; a value with
        /// every direction set therefore does not include All, and HasFlag(All) on it is false.
        /// </summary>
        All = 256
    }
}
