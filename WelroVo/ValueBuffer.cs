using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// A stream that keeps its bytes in chunks of a fixed size, so a large attribute value or a
/// written data set never needs one large array. The constructor sets the length and allocates
/// the chunks; a value is read straight into the chunks that GetChunks() returns, and written data comes
/// back from GetData in chunks, up to the furthest byte written.
/// </summary>
internal class ValueBuffer : Stream
{
	private readonly List<byte[]> chunks = new List<byte[]>();
	private readonly int chunkSize;
	private long length;
	private long written;
	private long position;

	internal ValueBuffer(long length, long chunkSize)
	{
		this.chunkSize = (int)chunkSize;
		this.length = length;
		Allocate(length);
	}

	/// <summary>
	/// The chunks, each chunkSize bytes long except the last.
	/// </summary>
	internal byte[][] GetChunks()
	{
		return chunks.ToArray();
	}

	/// <summary>
	/// The number of chunks.
	/// </summary>
	internal int ChunkCount()
	{
		return chunks.Count;
	}

	/// <summary>
	/// The written bytes, chunk by chunk; the last chunk is cut at the furthest byte written.
	/// </summary>
	internal IEnumerable<byte[]> GetData()
	{
		long left = written;
		foreach (byte[] chunk in chunks)
		{
			if (left <= 0)
				yield break;
			if (left >= chunk.Length)
			{
				yield return chunk;
			}
			else
			{
				byte[] last = new byte[left];
				Buffer.BlockCopy(chunk, 0, last, 0, (int)left);
				yield return last;
			}
			left -= chunk.Length;
		}
	}

	private void Allocate(long size)
	{
		long capacity = 0;
		foreach (byte[] chunk in chunks)
			capacity += chunk.Length;
		if (capacity >= size)
			return;
		// A short last chunk is filled up first, so every chunk but the last stays chunkSize long
		// and a position maps to chunk position / chunkSize.
		if (chunks.Count > 0 && chunks[chunks.Count - 1].Length < chunkSize)
		{
			byte[] last = chunks[chunks.Count - 1];
			capacity += chunkSize - last.Length;
			Array.Resize(ref last, chunkSize);
			chunks[chunks.Count - 1] = last;
		}
		for (; capacity < size; capacity += chunkSize)
			chunks.Add(new byte[Math.Min(chunkSize, size - capacity)]);
	}

	public override bool CanRead => true;
	public override bool CanSeek => true;
	public override bool CanWrite => true;
	public override long Length => length;

	public override long Position
	{
		get { return position; }
		set { position = value; }
	}

	public override void Flush()
	{
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		int total = 0;
		while (count > 0 && position < length)
		{
			byte[] chunk = chunks[(int)(position / chunkSize)];
			int start = (int)(position % chunkSize);
			int n = (int)Math.Min(Math.Min(count, chunk.Length - start), length - position);
			Buffer.BlockCopy(chunk, start, buffer, offset, n);
			position += n;
			offset += n;
			count -= n;
			total += n;
		}
		return total;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		Allocate(position + count);
		while (count > 0)
		{
			byte[] chunk = chunks[(int)(position / chunkSize)];
			int start = (int)(position % chunkSize);
			int n = Math.Min(count, chunk.Length - start);
			Buffer.BlockCopy(buffer, offset, chunk, start, n);
			position += n;
			offset += n;
			count -= n;
		}
		written = Math.Max(written, position);
		length = Math.Max(length, written);
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		switch (origin)
		{
			case SeekOrigin.Current:
				position += offset;
				break;
			case SeekOrigin.End:
				position = length + offset;
				break;
			default:
				position = offset;
				break;
		}
		return position;
	}

	public override void SetLength(long value)
	{
		Allocate(value);
		length = value;
		written = Math.Min(written, value);
	}
}
