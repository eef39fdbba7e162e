/*
 * Bit flags for presentation-state features, each a single bit from 0x0001 to 0x0400, combined
 * with bitwise OR.
 */
namespace WelroVo.Enums
{
    using System;

    [FlagsAttribute()]
    public enum PresentationStateFeatures
    {
        ModalityTransform = 0x0001,
        VoiTransform = 0x0002,
        PresentationTransform = 0x0004,
        TextAnnotations = 0x0008,
        GraphicAnnotations = 0x0010,
        DisplayArea = 0x0020,
        SpatialTransform = 0x0040,
        Shutters = 0x0080,
        Overlays = 0x100,
        Masking = 0x200,
        Gamma = 0x400,
		/// <summary>
		/// All sets all sixteen low bits, so it also covers bits that no named feature uses.
		/// </summary>
		All = 0xffff
    }
}
