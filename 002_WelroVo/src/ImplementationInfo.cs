/*
 * Holds fixed identification strings, with the class UID built once by appending the library file
 * version to a fixed prefix.
 */
using WelroVo;

internal static class ImplementationInfo
{
    internal const string ImplementationName = "WelroVo.NET";

    internal const int MaxVersionNameLength = 16;

    internal static readonly string ImplementationClassUid;

    static ImplementationInfo()
    {
        ImplementationInfo.ImplementationClassUid = "1.2.826.0.1.3680043.1.2.100." + DicomGlobal.FileVersion;
    }
}
