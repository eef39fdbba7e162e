/*
 * Moves a table of entry records through an Archive in either direction, with the fields held in
 * parallel arrays. Read fills the arrays. Prepare first calls x on the archive and then writes
 * them. Transfer works out the entry count from Limit and uses v or w for two of the fields,
 * depending on A_0.e.a.
 */
using System;

internal class BlockTable
{
	public ushort[] Symbols;

	public ushort[] Lengths;

	private Archive archive;

	public ushort Limit;

	public ushort[] Offsets;

	public byte[] Extra;

	public byte[] Flags;

	public byte[] Bytes;

	public void Read(Archive A_0)
	{
		Transfer(A_0, Archive.ReadMode.Read2);
	}

	public void Prepare(Archive A_0)
	{
		A_0.x(ChunkType.k);
		Transfer(A_0, Archive.ReadMode.Write2);
	}

	public void Transfer(Archive A_0, Archive.ReadMode A_1)
	{
		archive = A_0;
		archive.v(ref Limit, A_1);
		// Each entry takes 7 when A_0.e.a is below 257, else 9, so a Limit of 16 gives (16 - 2) /
		// 7 = 2 entries, with the remainder dropped.
		int count = (Limit - 2) / (A_0.e.a < 257 ? 7 : 9);
		// Arrays are only allocated on reading, so before writing they must already hold at least
		// count entries.
		if (A_1 == Archive.ReadMode.Read2)
		{
			Bytes = ArrayFactory.g(count);
			Lengths = ArrayFactory.e(count);
			Offsets = ArrayFactory.e(count);
			Flags = ArrayFactory.g(count);
			Symbols = ArrayFactory.e(count);
			Extra = ArrayFactory.g(count);
		}
		for (int num = 0; num < count; num++)
		{
			// The field order here defines the layout and must be the same for reading and
			// writing.
			archive.v(ref Bytes[num], A_1);
			if (A_0.e.a >= 257)
			{
				archive.v(ref Lengths[num], A_1);
			}
			else
			{
				archive.w(ref Lengths[num], A_1);
			}
			archive.v(ref Offsets[num], A_1);
			archive.v(ref Flags[num], A_1);
			if (A_0.e.a >= 257)
			{
				archive.v(ref Symbols[num], A_1);
			}
			else
			{
				archive.w(ref Symbols[num], A_1);
			}
			archive.v(ref Extra[num], A_1);
		}
	}
}
