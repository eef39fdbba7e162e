/// <summary>
/// Holds data either as a plain array or in one of three pooled typed buffers, and answers array,
/// length and typed-array queries by checking those sources in a fixed order. Release returns only
/// the pooled buffers.
/// </summary>
internal class BufferSet
{
	internal System.Array GetArray()
	{
		// Data wins over every pooled buffer when set.
		if (Data != null)
		{
			return Data;
		}
		if (ByteBuffer != null && ByteBuffer.Buffer != null)
		{
			return ByteBuffer.Buffer;
		}
		if (UShortBuffer != null && UShortBuffer.Buffer != null)
		{
			return UShortBuffer.Buffer;
		}
		return UIntBuffer?.Buffer;
	}

	internal int GetLength()
	{
		if (Data != null)
		{
			return Data.Length;
		}
		if (ByteBuffer != null)
		{
			return ByteBuffer.GetLength();
		}
		if (UShortBuffer != null)
		{
			return UShortBuffer.GetLength();
		}
		return UIntBuffer?.GetLength() ?? 0;
	}

	internal byte[] GetBytes()
	{
		// Unlike GetArray, the pooled byte buffer is preferred here over Data; the as cast yields
		// null when Data holds another element type.
		if (ByteBuffer == null || ByteBuffer.Buffer == null)
		{
			return Data as byte[];
		}
		return ByteBuffer.Buffer;
	}

	internal ushort[] GetUShorts()
	{
		if (UShortBuffer == null || UShortBuffer.Buffer == null)
		{
			return Data as ushort[];
		}
		return UShortBuffer.Buffer;
	}

	internal uint[] GetUInts()
	{
		if (UIntBuffer == null || UIntBuffer.Buffer == null)
		{
			return Data as uint[];
		}
		return UIntBuffer.Buffer;
	}

	public void Release()
	{
		if (ByteBuffer != null)
		{
			ByteBuffer.Dispose();
		}
		if (UShortBuffer != null)
		{
			UShortBuffer.Dispose();
		}
		if (UIntBuffer != null)
		{
			UIntBuffer.Dispose();
		}
	}

	internal PooledArray<byte> ByteBuffer;

	internal PooledArray<ushort> UShortBuffer;

	internal PooledArray<uint> UIntBuffer;

	internal System.Array Data;
}
