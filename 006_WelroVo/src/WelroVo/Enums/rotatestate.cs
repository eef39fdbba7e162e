/*
 * Four rotation states coded 0 to 3, Normal being the default zero.
 */
namespace WelroVo.Enums
{
    using System;
    using System.ComponentModel;

    public enum RotateState
    {
        /// <summary>
        /// Each do-prefixed name is an obsolete alias sharing its value with a current name, so
        /// both compare equal and Enum.ToString may return either name.
        /// </summary>
        [Obsolete("Use Normal Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doRotateNormal = 0,
        [Obsolete("Use Left Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doRotateLeft = 1,
        [Obsolete("Use Full Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doRotate180 = 2,
        [Obsolete("Use Right Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doRotateRight = 3,
        Normal = 0,
        Left = 1,
        Full = 2,
        Right = 3
    }
}
