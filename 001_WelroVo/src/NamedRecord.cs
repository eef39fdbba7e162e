/*
 * Carries ASCII text with a 16-bit length and a version, and passes length, version and data, in
 * that order, through BitStream.v under a chosen mode.
 */
using System.Text;

internal class NamedRecord
{
	private ushort length;

	private ushort version;

	private byte[] data;

	public NamedRecord()
	{
	}

	public NamedRecord(string text)
	{
		data = Encoding.ASCII.GetBytes(text);
		version = 1;
		// Length counts four bytes beyond the text, which matches the length - 4 that WriteMode
		// uses for data; "abc" gives 7.
		length = (ushort)(data.Length + 4);
	}

	public void Write(BitStream stream)
	{
		this.WriteMode(stream, BitStream.CodestreamEvent.a);
	}

	public void WriteNamed(BitStream stream)
	{
		stream.x(Codestream.s);
		this.WriteMode(stream, BitStream.CodestreamEvent.b);
	}

	public void WriteMode(BitStream stream, BitStream.CodestreamEvent mode)
	{
		stream.v(ref length, mode);
		stream.v(ref version, mode);
		stream.v(ref this.data, length - 4, mode);
	}
}
