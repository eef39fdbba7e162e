/*
 * Scale modes coded 0 to 4, plus Unspecified at 99.
 */
namespace WelroVo.Enums
{
    using System;
    using System.ComponentModel;

    public enum ScaleMode
    {
        /// <summary>
        /// Each doLabelScale name is an obsolete alias holding the same value as its current name,
        /// so the two compare equal and Enum.ToString may return either.
        /// </summary>
        [Obsolete("Use Output Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doLabelScaleOutput = 0,
        [Obsolete("Use Image Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doLabelScaleImage = 1,
        [Obsolete("Use Cell Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doLabelScaleCell = 2,
        [Obsolete("Use Cell1000 Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doLabelScaleCell1000 = 3,
        Output = 0,
        Image = 1,
        Cell = 2,
        Cell1000 = 3,
        Image3D = 4,
        /// <summary>
        /// Unspecified sits at 99, far from the other codes, and is hidden from editors like the
        /// aliases.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        Unspecified = 99
    }
}
