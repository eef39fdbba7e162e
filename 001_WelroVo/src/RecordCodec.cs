/// <summary>
/// Passes Id, Length, Flag and Kind through a BitStream, in that order and under a given mode, and
/// keeps the stream it was given. Length goes through v when stream.e.l is at least 257 and through
/// w otherwise. EncodeTagged first calls x with Codestream.k.
/// </summary>
internal class RecordCodec
{
	public ushort Id;

	public ushort Length;

	public byte Flag;

	public byte Kind;

	private BitStream bitStream;

	public void Encode(BitStream stream)
	{
		this.EncodeMode(stream, BitStream.CodestreamEvent.a);
	}

	public void EncodeTagged(BitStream stream)
	{
		stream.x(Codestream.k);
		this.EncodeMode(stream, BitStream.CodestreamEvent.b);
	}

	public void EncodeMode(BitStream stream, BitStream.CodestreamEvent mode)
	{
		bitStream = stream;
		bitStream.v(ref this.Id, mode);
		if (bitStream.e.l >= 257)
		{
			bitStream.v(ref this.Length, mode);
		}
		else
		{
			bitStream.w(ref this.Length, mode);
		}
		bitStream.v(ref this.Flag, mode);
		bitStream.v(ref this.Kind, mode);
	}
}
