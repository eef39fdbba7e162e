/*
 * ConcatenatedStream shows a list of streams as one read-only, seekable stream. Their lengths and
 * start positions are worked out once, on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal abstract partial class EncapsulatedFrames
{

	internal class ConcatenatedStream : Stream
	{
		private List<Stream> parts = new List<Stream>();
		private List<Int64> pos = new List<Int64>();

		private Stream curpart;

		internal void AddStream(Stream part)
		{
			parts.Add(part);
		}

		/// <summary>
		/// Once set, later AddStream calls do not change Length or the start positions, so all
		/// parts must be added before the first read, seek or length query.
		/// </summary>
		private Boolean analyzed = false;
		private int curpartnum;
		private Int64 _Length;

		private void AnalyzeOnce()
		{
			if (analyzed) return;
			analyzed = true;
			curpartnum = 0;
			curpart = parts[0];
			_Length = 0;
			foreach (Stream part in parts)
			{
				// Length returns the running total here, so pos holds each part's start, e.g.
				// [0,10] for parts of length 10 and 20.
				pos.Add(Length);
				_Length += part.Length;
			}
		}

		public override bool CanRead
		{
			get { return true ; }
		}

		public override bool CanSeek
		{
			get { return true; }
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		public override void Flush()
		{
			throw new NotSupportedException();
		}

		public override Int64 Length
		{
			get
			{
				AnalyzeOnce();
				return _Length;
			}
		}
		public override Int64 Position
		{
			get
			{
				AnalyzeOnce();
				if (curpartnum >= parts.Count) return this._Length;
				return pos[curpartnum] + curpart.Position;
			}
			set
			{
				AnalyzeOnce();
				Seek(value, SeekOrigin.Begin);
			}
		}

		/// <summary>
		/// On reaching the end of a part, moves to the next one and rewinds it to 0; returns fewer
		/// bytes than asked once the last part is used up.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			AnalyzeOnce();

			int total = 0;

			while (count > 0) {
				if (curpart.Length == curpart.Position) {
					curpartnum++;
					if (curpartnum >= parts.Count) return total;
					curpart = parts[curpartnum];
					curpart.Position = 0;
					continue;
				}

				Int32 rCount = (Int32)Math.Min(count, curpart.Length - curpart.Position);
				curpart.Read(buffer, offset, rCount);
				count -= rCount;
				offset += rCount;
				total += rCount;
			}
			return total;
		}

		/// <summary>
		/// Finds the part that contains the offset and seeks inside it: with parts of 10 and 20,
		/// offset 15 lands at 5 in the second part. An offset at or past the end returns 0 and
		/// leaves Position at Length.
		/// </summary>
		public override Int64 Seek(Int64 offset, SeekOrigin origin)
		{
			AnalyzeOnce();
			Int64 p = 0;
			curpartnum = 0;
			foreach (Stream part in parts) {
				if (p + part.Length > offset) {
					curpart = part;
					curpart.Seek(offset - p, origin);
					return offset;
				}
				curpartnum++;
				p += part.Length;
			}
			return 0;
		}

		public override void SetLength(Int64 value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}
	}
}
