/*
 * Copies encapsulated pixel data from a codec into the data set's element source while recording
 * where each fragment lands in a stream, so frames can later be read back from it. ReadFrame
 * builds the offset table and fragment list; Reset later rebinds those fragments, in order, to a
 * reopened stream.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.Enums;

internal class StreamWriter2 : FrameReader
{
	private readonly Stream stream;

	private int frameCount;

	internal StreamWriter2(Stream input, string transferSyntax)
		: base(transferSyntax)
	{
		stream = input;
	}

	internal override uint ReadFrame(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet, uint length)
	{
		DataElementCodec source = dataSet.elementSource;
		uint total = 0u;
		// Only the default mode records fragments; Small and Large defer to the base reader, and
		// any other mode returns zero.
		if (mode != ScanMode.Default)
		{
			if (mode == ScanMode.Small || mode == ScanMode.Large)
			{
				total = base.ReadFrame(codec, mode, dataSet, length);
			}
			return total;
		}
		total += PixelDataProvider.CountBytes(source, uint.MaxValue);
		ushort group = 57344;
		uint itemLength = 0u;
		bool started = false;
		while (true)
		{
			total += codec.EncodeTagPair(mode, ref group, ref itemLength);
			source.EncodeTagPair(ScanMode.Small, ref group, ref itemLength);
			// A different group ends the item sequence; its tag pair has already been written to
			// the source.
			if (group != 57344)
			{
				break;
			}
			// The first item is the offset table: an item length of 16 gives four 4-byte entries,
			// and fragment positions start after it.
			if (!started)
			{
				Offsets = DicomHelpers.CreateUIntArray(itemLength / 4u);
				for (int i = 0; i < itemLength / 4u; i++)
				{
					total += codec.WriteItem(mode, ref Offsets[i], TagKind.Default2, 0u);
					source.WriteItem(ScanMode.Small, ref Offsets[i], TagKind.Default2, 0u);
				}
				started = true;
				Initialize(stream, source.bytesWritten, 0L);
			}
			else
			{
				StreamSegment segment = new StreamSegment(stream, source.bytesWritten, itemLength);
				codec.CopyTo(source, itemLength);
				// The fragment is flushed before it is recorded, because recording may read its
				// bytes; the write position is then put back at the end.
				source.WriteValue(TagKind.Default2, ScanMode.Small, true);
				// The offset points at the fragment's 8-byte item header, measured from
				// basePosition.
				AddFragment(segment, source.bytesWritten - itemLength - 8L - basePosition);
				stream.Position = source.bytesWritten;
				frameCount++;
				AssociationWorker worker = codec as AssociationWorker;
				// Frame events are raised only for items at nesting level zero received through an
				// association worker.
				if (worker != null && codec.GetNestingLevel() == 0)
				{
					DicomServer server = worker.CurrentServer();
					if (server != null)
					{
						server.RaiseFrameReceived(worker.GetAbstractSyntaxes, frameCount, dataSet);
					}
				}
			}
			total += itemLength;
		}
		source.WriteValue(TagKind.Default2, ScanMode.Small, true);
		return total;
	}

	internal override void Reset()
	{
		SynchronizedStream.ReopenFile(ref dataStream);
		// The recorded fragments are bound again, item by item, to the reopened stream.
		long position = basePosition;
		bool finished = false;
		for (int frame = 0; frame < Fragments.Count; frame++)
		{
			for (int i = 0; i < Fragments[frame].Count; i++)
			{
				Fragments[frame][i] = new StreamSegment(dataStream, ref position, ref finished);
			}
		}
	}
}
