/// <summary>
/// Holds a fixed byte sequence wrapped in a BitBuffer.
/// </summary>
internal class LicenseKeyHolder
{
	internal static BitBuffer Key = new BitBuffer(new byte[]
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
