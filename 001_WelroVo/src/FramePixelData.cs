/*
 * Serves encapsulated frames on demand from a loader delegate, keeping frame 1's bytes, fetched at
 * construction, until the frame cache is cleared.
 */
using System;
using System.IO;
using WelroVo;

internal class FramePixelData : EncapsulatedFrames
{
	internal Func<int, byte[]> FrameLoader;

	private byte[] _frag1;

	internal byte[] Frag1
	{
		get
		{
			return _frag1;
		}
		set
		{
			_frag1 = value;
		}
	}

	internal FramePixelData(string fullname, Func<int, byte[]> fnGetFrameFromParams) : base(DicomUid.FromText(fullname))
	{
		FrameLoader = fnGetFrameFromParams;
		Frag1 = fnGetFrameFromParams(1);
	}

	internal override Stream GetFrameStream(int frame, DicomDataSet ds)
	{
		byte[] array = GetFrameBytes(frame, ds);
		// Encapsulated fragments must have even length, so an odd-length frame gets one zero byte
		// appended; a 1001-byte frame is streamed as 1002 bytes.
		if (array.Length % 2 == 1)
		{
			EncapsulatedFrames.ConcatenatedStream chunks = new EncapsulatedFrames.ConcatenatedStream();
			chunks.AddStream(new MemoryStream(array));
			chunks.AddStream(new MemoryStream(new byte[1]));
			return chunks;
		}
		return new MemoryStream(array);
	}

	internal override byte[] GetFrameBytes(int frame, DicomDataSet ds)
	{
		if (frame == 1 && Frag1 != null)
		{
			return Frag1;
		}
		return FrameLoader(frame);
	}

	internal override void ClearFrameCache(DicomDataSet ds)
	{
		lock (ds)
		{
			base.ClearFrameCache(ds);
			// After this, frame 1 is fetched through FrameLoader like any other frame.
			Frag1 = null;
		}
	}

	internal override void SetFragmentOffset(uint offsetOfFrag)
	{
	}
}
