/// <summary>
/// Holds a record header of length, hash, payload size, flags and version, and moves those fields
/// through a ByteStream in one fixed order for both directions, chosen by AccessMode. Save notes
/// the stream position and passes ImageFlag.b to target.x before serializing, and UpdatePayloadSize
/// must follow it, measuring bytes since that position and patching them at that position plus 6.
/// </summary>
internal class RecordHeader
{
	public long Offset;
	public ushort Hash;

	private readonly ByteStream stream;
	private long startPosition;
	private uint payloadSize;
	public byte Flags;
	private ushort headerLength = 10;
	private byte version = 1;

	public RecordHeader(ByteStream stream)
	{
		this.stream = stream;
	}

	public uint ComputeSlot()
	{
		return Hash % stream.e.t();
	}

	public uint ComputeStride()
	{
		return Hash / stream.e.t();
	}

	public void SerializeFields(ByteStream target, ByteStream.AccessMode mode)
	{
		target.v(ref headerLength, mode);
		target.v(ref Hash, mode);
		target.v(ref payloadSize, mode);
		target.v(ref Flags, mode);
		target.v(ref version, mode);
		if (mode != ByteStream.AccessMode.a)
		{
			return;
		}
		// A zero payload size takes Offset from stream.ax() instead of from the size.
		if (payloadSize != 0)
		{
			Offset = payloadSize + stream.aj() - 12;
		}
		else
		{
			Offset = stream.ax();
		}
	}

	public void Save(ByteStream target)
	{
		startPosition = stream.aj();
		target.x(ImageFlag.b);
		SerializeFields(target, ByteStream.AccessMode.b);
	}

	public void Load(ByteStream target)
	{
		SerializeFields(target, ByteStream.AccessMode.a);
	}

	public void UpdatePayloadSize()
	{
		payloadSize = (uint)(stream.aj() - startPosition);
		stream.v(startPosition + 6, payloadSize);
	}
}
