/// <summary>
/// Plain zero-filled arrays; a negative length throws.
/// </summary>
internal static class BufferFactory
{
	internal static uint[] CreateUIntArray(int A_0)
	{
		return new uint[A_0];
	}

	internal static byte[] CreateByteArray(int A_0)
	{
		return new byte[A_0];
	}
}
