/*
 * Adapts a DicomCodec to the System.IO.Stream interface as a forward-only stream. Reads pull bytes
 * from the codec and writes push bytes into it, and the ScanMode given at construction decides
 * which of the two CanRead and CanWrite report as available. Seeking, Position and SetLength
 * throw, and Length reports int.MaxValue rather than a real size. Flush asks the codec to process
 * its slot in the stored direction.
 */
using WelroVo;
using WelroVo.Internal;
using System;
using System.IO;
internal class ElementStream : Stream
{
	private DicomCodec codec;
	private ScanMode direction;
	public ElementStream(DicomCodec codec, ScanMode direction)
	{
		this.codec = codec;
		this.direction = direction;
	}
	public override bool CanRead
	{
		get
		{
			return this.direction == ScanMode.Default;
		}
	}
	public override bool CanSeek
	{
		get
		{
			return false;
		}
	}
	public override bool CanWrite
	{
		get
		{
			return this.direction == ScanMode.Small;
		}
	}
	public override void Flush()
	{
		this.codec.ProcessSlot(ReadOptions.Default, this.direction, true);
	}
	public override long Length
	{
		get
		{
			return 2147483647L;
		}
	}
	public override long Position
	{
		get
		{
			throw new NotSupportedException();
		}
		set
		{
			throw new NotSupportedException();
		}
	}
	public override int Read(byte[] buffer, int offset, int count)
	{
		// Returning 0 signals end of stream to callers. Otherwise the bytes actually read are
		// reported, fewer than count when less data remains.
		if (!this.codec.HasData())
		{
			return 0;
		}
		// With a nonzero offset the codec fills a temporary array of count bytes, which is then
		// copied into buffer at offset; with offset 0 the codec writes straight into buffer.
		byte[] target = offset == 0 ? buffer : new byte[count];
		count = (int)this.codec.ReadBytesChecked(target, (uint)count, ReadOptions.Default, false);
		if (offset != 0)
		{
			Buffer.BlockCopy(target, 0, buffer, offset, count);
		}
		return count;
	}
	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}
	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}
	public override void Write(byte[] buffer, int offset, int count)
	{
		// The codec takes its input from index 0, so a nonzero offset is handled by first copying
		// the count bytes at offset into a fresh array.
		byte[] source = offset == 0 ? buffer : new byte[count];
		if (offset != 0)
		{
			Buffer.BlockCopy(buffer, offset, source, 0, count);
		}
		this.codec.WriteByteArray(source, (uint)count, ReadOptions.Default, this.direction);
	}
}
