/*
 * Selection flags; Box, BoxHandles and AllHandles are separate bits that can be combined with OR,
 * and None is zero.
 */
namespace WelroVo.Enums
{
    using System;
    using System.ComponentModel;

    [Flags]
    public enum SelectMode
    {
        /// <summary>
        /// The doSelect names are obsolete aliases with the same values as the current names, so
        /// they compare equal.
        /// </summary>
        [Obsolete("Use None Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doSelectNone = 0,
        [Obsolete("Use Box Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doSelectBox = 1,
        [Obsolete("Use BoxHandles Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doSelectBoxHandles = 2,
        [Obsolete("Use AllHandles Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doSelectAllHandles = 4,
        None = 0,
        Box = 1,
        BoxHandles = 2,
        AllHandles = 4
    }
}
