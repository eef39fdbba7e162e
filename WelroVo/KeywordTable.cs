/*
 * Holds Keyword objects fetched from DicomGlobal.Keyword so other code can reach them through
 * static fields instead of repeating the lookup. The static constructor runs before the first use
 * of any field and fills all of them in one pass. Each call passes 28181 as the first argument and
 * the number in the field's name as the second.
 */
using WelroVo;
using WelroVo.Enums;

internal sealed class KeywordTable
{
    /// <summary>
    /// The fields are neither readonly nor lazily filled, so any code in the assembly can replace
    /// one after the constructor has set it. The numeric suffixes are not contiguous: 31234 and
    /// 31250, for example, have no field.
    /// </summary>
    internal static Keyword Keyword122;
    internal static Keyword Keyword31232;
    internal static Keyword Keyword31233;
    internal static Keyword Keyword31235;
    internal static Keyword Keyword31236;
    internal static Keyword Keyword31237;
    internal static Keyword Keyword31238;
    internal static Keyword Keyword31239;
    internal static Keyword Keyword31240;
    internal static Keyword Keyword31241;
    internal static Keyword Keyword31242;
    internal static Keyword Keyword31243;
    internal static Keyword Keyword31244;
    internal static Keyword Keyword31245;
    internal static Keyword Keyword31246;
    internal static Keyword Keyword31247;
    internal static Keyword Keyword31248;
    internal static Keyword Keyword31249;
    internal static Keyword Keyword31252;
    internal static Keyword Keyword31253;
    internal static Keyword Keyword31254;
    internal static Keyword Keyword31256;
    internal static Keyword Keyword31257;
    internal static Keyword Keyword31258;
    internal static Keyword Keyword31264;
    internal static Keyword Keyword31265;
    internal static Keyword Keyword31266;
    internal static Keyword Keyword31267;
    internal static Keyword Keyword31268;
    internal static Keyword Keyword31269;
    internal static Keyword Keyword31270;
    internal static Keyword Keyword31271;

    /// <summary>
    /// If any DicomGlobal.Keyword call throws here, the runtime wraps it in a
    /// TypeInitializationException. Every later access to this class then fails with that
    /// exception, not only access to the field whose lookup failed.
    /// </summary>
    static KeywordTable()
    {
        // Keyword122 is the only field outside the 31232 to 31271 range; it is looked up with 122
        // under the same first argument.
        Keyword122 = DicomGlobal.Keyword(28181, 122);
        Keyword31232 = DicomGlobal.Keyword(28181, 31232);
        Keyword31233 = DicomGlobal.Keyword(28181, 31233);
        Keyword31235 = DicomGlobal.Keyword(28181, 31235);
        Keyword31236 = DicomGlobal.Keyword(28181, 31236);
        Keyword31237 = DicomGlobal.Keyword(28181, 31237);
        Keyword31238 = DicomGlobal.Keyword(28181, 31238);
        Keyword31239 = DicomGlobal.Keyword(28181, 31239);
        Keyword31240 = DicomGlobal.Keyword(28181, 31240);
        Keyword31241 = DicomGlobal.Keyword(28181, 31241);
        Keyword31242 = DicomGlobal.Keyword(28181, 31242);
        Keyword31243 = DicomGlobal.Keyword(28181, 31243);
        Keyword31244 = DicomGlobal.Keyword(28181, 31244);
        Keyword31245 = DicomGlobal.Keyword(28181, 31245);
        Keyword31246 = DicomGlobal.Keyword(28181, 31246);
        Keyword31247 = DicomGlobal.Keyword(28181, 31247);
        Keyword31248 = DicomGlobal.Keyword(28181, 31248);
        Keyword31249 = DicomGlobal.Keyword(28181, 31249);
        Keyword31252 = DicomGlobal.Keyword(28181, 31252);
        Keyword31253 = DicomGlobal.Keyword(28181, 31253);
        Keyword31254 = DicomGlobal.Keyword(28181, 31254);
        Keyword31256 = DicomGlobal.Keyword(28181, 31256);
        Keyword31257 = DicomGlobal.Keyword(28181, 31257);
        Keyword31258 = DicomGlobal.Keyword(28181, 31258);
        Keyword31264 = DicomGlobal.Keyword(28181, 31264);
        Keyword31265 = DicomGlobal.Keyword(28181, 31265);
        Keyword31266 = DicomGlobal.Keyword(28181, 31266);
        Keyword31267 = DicomGlobal.Keyword(28181, 31267);
        Keyword31268 = DicomGlobal.Keyword(28181, 31268);
        Keyword31269 = DicomGlobal.Keyword(28181, 31269);
        Keyword31270 = DicomGlobal.Keyword(28181, 31270);
        Keyword31271 = DicomGlobal.Keyword(28181, 31271);
    }
}
