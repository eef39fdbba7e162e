/*
 * Holds the product name and builds the implementation UID once, by appending the file version to
 * a fixed prefix.
 */
using WelroVo;

internal sealed class ProductInfo
{
	internal const string Product = "WelroVo.NET";

	internal static string ImplementationUid;

	internal const int UidMaxLength = 16;

	static ProductInfo()
	{
		ProductInfo.ImplementationUid = "1.2.826.0.1.3680043.1.2.100." + DicomGlobal.FileVersion;
	}
}
