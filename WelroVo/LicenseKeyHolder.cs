/// <summary>
/// Holds a fixed byte sequence wrapped in a BigInteger2.
/// </summary>
internal class LicenseKeyHolder
{
	internal static BigInteger2 Key = new BigInteger2(new byte[]
	{
		225,
		243,
		172,
		44,
		217,
		106,
		199,
		39,
		250,
		130,
		105,
		240,
		11
	});
}
