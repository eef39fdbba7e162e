/*
 * Supplies per-frame streams for fragmented pixel data from a caller-supplied factory, keyed by
 * 1-based frame number. When the CompressedData flag is set, opened streams are cached in a
 * dictionary and reused while readable; ResetCache closes them and drops the dictionary, after
 * which every request goes to the factory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

internal class StreamCache : FragmentedFrames
{
	internal Func<int, Stream> StreamFactory;

	internal Dictionary<int, Stream> Streams2;

	internal StreamCache(string transferSyntax, Func<int, Stream> streamFactory, CacheTypes cacheTypes)
		: base(UidString.FromString(transferSyntax))
	{
		StreamFactory = streamFactory;
		if (cacheTypes.HasFlag(CacheTypes.CompressedData))
		{
			Streams2 = new Dictionary<int, Stream> { { 1, StreamFactory(1) } };
		}
		// Frame 1 is opened first so the codec layer can check this syntax can be decompressed;
		// without caching, no check runs.
		if (Streams2 != null && !CodecGlobal.CanDecompress(Streams2[1], transferSyntax))
		{
			throw new DicomException(709, transferSyntax);
		}
	}

	internal override Stream OpenFrameStream(int frame, DicomDataSet dataSet)
	{
		Stream stream;
		if (Streams2 != null && Streams2.ContainsKey(frame) && Streams2[frame] != null && Streams2[frame].CanRead)
		{
			stream = Streams2[frame];
		}
		else
		{
			stream = StreamFactory(frame);
			if (Streams2 != null)
			{
				Streams2.Remove(frame);
				Streams2.Add(frame, stream);
			}
		}
		// Odd-length data, such as 7 bytes, comes back as 8 bytes ending in one zero byte.
		if (stream.Length % 2 != 1L)
		{
			return stream;
		}
		FragmentedFrames.FragmentStream padded = new FragmentedFrames.FragmentStream();
		padded.AddSegment(stream);
		padded.AddSegment(new MemoryStream(new byte[1]));
		return padded;
	}

	internal override void ResetCache(DicomDataSet dataSet)
	{
		lock (dataSet)
		{
			base.ResetCache(dataSet);
			if (Streams2 != null)
			{
				foreach (KeyValuePair<int, Stream> entry in Streams2)
				{
					entry.Value.Close();
				}
				Streams2 = null;
			}
		}
	}

	internal override int GetFrameIndex(int frame)
	{
		return frame - 1;
	}

	internal override PixelDataProvider Wrap(bool option)
	{
		// A shallow copy, so the clone shares the factory and the cache dictionary.
		return MemberwiseClone() as StreamCache;
	}
}
