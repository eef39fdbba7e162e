/*
 * Bit flags that pick log categories and are combined with bitwise OR; each member is a single
 * bit, and 0x0800 is skipped between L_JPIP and L_CODEC.
 */
namespace WelroVo.Enums
{
    using System;

    [FlagsAttribute()]
    public enum LogLevel
    {
        L_ERROR		 = 0x0001,
        L_WARN		 = 0x0002,
        L_LOG		 = 0x00004,
        L_DETAILED	 = 0x00008,
        L_ELEMENTSIN = 0x00010,
        L_ELEMENTSOUT= 0x00020,
        L_LIMITEDBYTESIN = 0x0040,
        L_LIMITEDBYTESOUT = 0x0080,
        L_ALLBYTESIN = 0x00100,
        L_ALLBYTESOUT = 0x00200,
        L_JPIP        = 0x00400,
        L_CODEC       = 0x01000,
        L_DEBUG       = 0x02000,
        L_CACHE       = 0x04000,
        L_PROFILE     = 0x08000
    }
}
