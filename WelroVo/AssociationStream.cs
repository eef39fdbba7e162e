using WelroVo;
using WelroVo.Enums;
using System;
using System.IO;



/// <summary>
/// Presents association data as a one-way, non-seekable stream. The mode sets the direction:
/// Default reads and Small writes.
/// </summary>
internal class AssociationStream : Stream
{
	private readonly DataElementCodec codec;

	private readonly ScanMode mode;

	public AssociationStream(DataElementCodec codec, ScanMode mode)
	{
		this.codec = codec;
		this.mode = mode;
	}

	public override bool CanRead => mode == ScanMode.Default;

	public override bool CanSeek => false;

	public override bool CanWrite => mode == ScanMode.Small;

	/// <summary>
	/// Reports a fixed int.MaxValue because the real length is not known ahead of time.
	/// </summary>
	public override long Length => int.MaxValue;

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

	public override void Flush()
	{
		codec.WriteValue(TagKind.Default2, mode, true);
	}

	/// <summary>
	/// Returns 0 at end of data, and otherwise the number of bytes read, which is fewer than count
	/// when less data remains. Data lands at offset.
	/// </summary>
	public override int Read(byte[] buffer, int offset, int count)
	{
		if (!codec.HasMoreData())
		{
			return 0;
		}
		int pos = offset;
		count = (int)codec.TransferArray(buffer, ref pos, (uint)count, TagKind.Default2, false, 0u);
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

	/// <summary>
	/// Writes buffer[offset..offset+count).
	/// </summary>
	public override void Write(byte[] buffer, int offset, int count)
	{
		int pos = offset;
		codec.WriteArrayRange(buffer, ref pos, (uint)count, TagKind.Default2, mode, 0u);
	}
}
