/*
 * Holds fixed implementation constants and builds the implementation UID once, from a constant
 * prefix followed by the library's file version.
 */
using WelroVo;

internal sealed class ImplementationInfo
{
    internal const string ProductName = "WelroVo.NET";

    internal const int DefaultLength = 16;

    internal static string ImplementationUid;

    static ImplementationInfo()
    {
        ImplementationInfo.ImplementationUid = (("1.2.826.0.1.3680043.1." + 2) + ".100.") + DicomGlobal.FileVersion;
    }
}
