/*
 * Wraps a byte array, a stream slice, or an element read from a header as a stream. Clone is
 * shallow, so copies share one stream and its position.
 */
using System;
using System.IO;

internal class StreamSegment {
	private readonly Stream stream;
	public StreamSegment(byte[] data) {
		this.stream = new MemoryStream(data);
	}
	public StreamSegment(Stream source, long offset, long length) {
		this.stream = new SubStream(source, offset, length);
	}

	/// <summary>
	/// Header layout: element at position+2, 32-bit length at +4, value from +8. For example,
	/// position 100 with length 20 gives bytes 108 to 127 and leaves position at 128.
	/// </summary>
	public StreamSegment(Stream source, ref long position, ref bool isDelimiter) {
		System.UInt16 element = BitConverter.ToUInt16(DicomHelpers.ReadBytes(source, (position + 2), 2), 0);
		System.UInt32 length = BitConverter.ToUInt32(DicomHelpers.ReadBytes(source, (position + 4), 4), 0);
		this.stream = new SubStream(source, (position + 8), length);
		isDelimiter = element != 0xe000;
		position = (position + (8 + length));
	}

	public long Length { get { return this.BaseStream.Length; } }
	public Stream BaseStream { get { return this.stream; } }

	public StreamSegment Clone() {

		return MemberwiseClone() as StreamSegment;
	}
}
