/*
 * Ruler options where alignment takes the values 0 to 2 and RoundToLarge adds the bit 4.
 */
namespace WelroVo.Enums
{
    using System;

    [Flags]
    public enum RulerOptions
    {
        /// <summary>
        /// AlignNear is zero, so HasFlag(AlignNear) is true for every value.
        /// </summary>
        AlignNear = 0,
        AlignCentre = 1,
        AlignFar = 2,
        RoundToLarge = 4
    }
}
