using WelroVo;

internal sealed class ImplementationInfo
{
    internal const string ImplementationName = "WelroVo.NET";
    internal const int PaddingUnit = 16;

    internal static string ImplementationUid;

    static ImplementationInfo()
    {
        // The UID suffix follows the file version, so it changes with each build version.
        ImplementationUid = "1.2.826.0.1.3680043.1.2.100." + DicomGlobal.FileVersion;
    }
}
