/// <summary>
/// Allocates zero-filled uint or byte arrays of the given length.
/// </summary>
internal static class BufferFactory
{
	internal static uint[] CreateUIntArray(int length)
	{
		return new uint[length];
	}

	internal static byte[] CreateByteArray(int length)
	{
		return new byte[length];
	}
}
