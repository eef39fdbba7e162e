/*
 * Maps the fragments of encapsulated (compressed) pixel data onto frames and decodes one frame at
 * a time. IndexFrames fills FragmentCounts, either by walking the fragments against the existing
 * FrameOffsets table or, with no table, by grouping fragments through IsFragmentPresent.
 * GetFrameStream uses those counts to expose one frame's fragments as a single stream, and
 * ReadFrame hands that stream to the data set's decompressor and caches the result. Subclasses
 * supply the fragment storage and the 1-based frame pointer behind SetFragmentOffset.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Internal;
using DicomUIDs = WelroVo.DicomUIDs;

internal abstract partial class EncapsulatedFrames : PixelDataSource
{
	/// <summary>
	/// Number of fragments in each frame, in frame order; a frame's first fragment index is the sum
	/// of the counts before it.
	/// </summary>
	protected List<int> FragmentCounts = new List<int>();

	/// <summary>
	/// An "UNKNOWN" syntax sets IsActive, as DetectTransferSyntax also does when the first fragment
	/// is not a recognised JPEG stream.
	/// </summary>
	internal EncapsulatedFrames(DicomUid transferSyntax) {
		TransferSyntax = DicomUid.ToText(transferSyntax) ;
		if (DicomUid.IsEqualToText(transferSyntax, "UNKNOWN"))
			IsActive = true ;
	}

	#region Abstract methods
	internal abstract bool IsFragmentPresent(int frame) ;

	internal abstract IList<Fragment> GetFragments() ;
	internal abstract Stream OpenFragmentStream(int index, DicomDataSet ds) ;

	internal abstract void ResetState() ;
	internal abstract uint GetFragmentLength(int index) ;
	internal abstract void SetFragmentOffset(uint value)  ;

	#endregion

	/// <summary>
	/// Needs at least one fragment. A first fragment starting FF 4F (the JPEG 2000 codestream
	/// marker) is taken as JPEG 2000. Otherwise the JPEG start-of-frame type picks baseline,
	/// extended or lossless, and any other type leaves TransferSyntax unchanged.
	/// </summary>
	internal void DetectTransferSyntax() {
		byte[] firstItem = GetFragments()[0].Data ;
		if (firstItem.Length >= 2 && firstItem[0] == (byte)0xff && firstItem[1] == 0x4f) {
			TransferSyntax = (string)DicomUIDs.TransferSyntaxes.JPEG2000Lossy ;
			return ;
		}

		Nullable<JpegCodecBase.ColourMode> jpegType = JpegCodecBase.GetJpegType(firstItem) ;
		if (!jpegType.HasValue) {
			IsActive = true ;
			return ;
		}

		switch (jpegType.Value) {
			case JpegCodecBase.ColourMode.SOF0: 
				TransferSyntax = (string)DicomUIDs.TransferSyntaxes.JPEGBaseline ;
				break ;
			case JpegCodecBase.ColourMode.SOF1: 
				TransferSyntax = (string)DicomUIDs.TransferSyntaxes.JPEGExtended ;
				break ;
			case JpegCodecBase.ColourMode.SOF3: 
				TransferSyntax = (string)DicomUIDs.TransferSyntaxes.JPEGLossless ;
				break ;
		}
	}

	internal virtual byte[] GetFrameBytes(int index, DicomDataSet ds) {
		byte [] bites ;
		using (MemoryStream ms = new MemoryStream()) {
			DicomUtilities.CopyStream(GetFrameStream(index,ds), ms);
			bites = ms.ToArray() ;
		}
		return bites ;
	}

	protected void IndexFrames(DicomDataSet ds) {

		int numFrags = GetFragments().Count ;
		int frag = 0 ;
		uint offset = 0;

		// Each fragment takes up its length plus 8 header bytes, and a frame takes fragments until
		// the running offset reaches the next frame's start; the last frame takes the rest. With
		// offsets [0,108] and lengths 100, 50, 60 the counts come out as [1,2].
		if (FrameOffsets != null && FrameOffsets.Length != 0) {
			for (int i = 0 ; i < FrameOffsets.Length ; ++i) {
				FragmentCounts.Add(0) ;
				while ((i + 1 >= FrameOffsets.Length || offset < FrameOffsets[i + 1]) && frag < numFrags) {
					offset += GetFragmentLength(frag) + 8 ;
					frag++ ;
					FragmentCounts[i] = FragmentCounts[i] + 1 ;
				}
			}
			return ;
		}

		// With no offsets table, each frame begins at one fragment and also takes any following
		// fragments for which IsFragmentPresent is false; table entries past the fragment count
		// stay as allocated.
		int numFrames = Math.Min(ds.FrameCount, numFrags) ;
		FrameOffsets = DicomUtilities.AllocateUInts(ds.FrameCount) ;
		for (int i = 0 ; i < numFrames ; ++i) {
			FrameOffsets[i] = offset ;
			int count = 0 ;
			do {
				offset += GetFragmentLength(frag) + 8 ;
				count++ ;
				frag++ ;
			} while (frag < numFrags && !IsFragmentPresent(frag)) ;
			FragmentCounts.Add(count) ;
		}
	}

	/// <summary>
	/// frame is 1-based: with counts [1,2,1], frame 3 becomes index 2 and starts at fragment 1+2 =
	/// 3.
	/// </summary>
	internal virtual Stream GetFrameStream(int frame, DicomDataSet ds) {
		SetFragmentOffset((uint)frame) ;
		frame-- ;
		int first = SumFragmentsBefore(frame) ;

		if (FragmentCounts.Count == 0)
			return new BufferedStream(new MemoryStream(0)) ;

		if (FragmentCounts[frame] == 1)
			return OpenFragmentStream(first, ds) ;

		ConcatenatedStream stream = new ConcatenatedStream() ;
		for (int n = 0 ; n < FragmentCounts[frame] ; n++)
			stream.AddStream(OpenFragmentStream(first + n, ds)) ;
		return new BufferedStream(stream) ;
	}

	protected int SumFragmentsBefore(int frame) {
		int total = 0 ;
		for (int i = 0 ; i < frame ; ++i)
			total += FragmentCounts[i] ;
		return total ;
	}

	/// <summary>
	/// UInt32.MaxValue is the DICOM undefined-length value used for encapsulated pixel data.
	/// </summary>
	internal override uint ComputeSyntaxLength(DicomDataSet ds, string name) {
		return UInt32.MaxValue ;
	}

	protected void CopyStateTo(EncapsulatedFrames c) {

		if(FrameOffsets != null)
			c.FrameOffsets = c.FrameOffsets.Clone() as uint[] ;

		if (FragmentCounts != null) c.FragmentCounts = new List<int>(c.FragmentCounts) ;
		c.ResetState() ;
	}

	internal void AddFragment(byte[] data) {
		GetFragments().Add(new Fragment(data));
		FragmentCounts.Add(1) ;
	}

	internal void AddEmptyFrame() {
		FragmentCounts.Add(0) ;
	}

	internal override uint ComputeFrameLength(DicomDataSet ds) {
		return 1 ;
	}

	/// <summary>
	/// Builds one offset per frame (4 bytes each in length). Each fragment adds its even-rounded
	/// length plus 8, so odd lengths 99 and 51 give the next frame a start of 100+8+52+8 = 168.
	/// </summary>
	protected void CombineFragments(ref ulong[] ol, ref uint length) {
		uint total = 0 ;
		length = (uint)(FragmentCounts.Count * 4) ;
		ol = new ulong[length / 4] ;

		for (uint i = 0 ; i < length / 4 ; ++i) {
			SetFragmentOffset(i + 1) ;
			ol[i] = total ;
			for (int n = 0 ; n < FragmentCounts[(int)i] ; n++) {
				total += DicomUtilities.RoundUpToEven(GetFragmentLength(SumFragmentsBefore((int)i) + n)) + 8 ;
			}
		}
	}

	internal override DecodedFrame ReadFrame(int index, DicomDataSet ds, PixelRequest pr) {
		PixelDataSource.ValidateFrameNumber(index, ds) ;

		DecodedFrame cached ;
		if (TryGetCachedFrame(index, out cached, pr, ds))
			return cached ;

		SetFragmentOffset((uint)index) ;

		int totalBytes ;
		if (pr == null)
			totalBytes = (int)ds.ExpandedFrameLength ;
		else {
			Size size = pr.TransformSize(ds);
			totalBytes = size.Width * size.Height * pr.Components; 
		}

		Array pixels = AllocatePixelArray(ds, pr) ;
		DecompressionArguments args = new DecompressionArguments(ds, GetFrameStream(index,ds), pixels, GetTransferSyntax(), pr, index) ;

		// An empty frame stream skips decoding, so the pixel array stays as allocated.
		if (args.SourceStream.Length != 0) {
			IDecompressor codec  = ds.GetDecompressor(GetTransferSyntax(), index, true);
			codec.Decompress(args);

			// Clamps decoded values to the stored bit depth, e.g. BitsStored 10 caps each sample
			// at 1023.
			if (DicomUtilities.IsLossyJpegSyntax(GetTransferSyntax()) && ds.BitsStored > 8
				&& DicomUtilities.IsJpegLossyExtended(GetTransferSyntax()) && ds.BitsStored != 12) {
				ushort[] compressed = pixels as ushort[] ;
				ushort mask = (ushort)((1<<ds.BitsStored) - 1) ;
				for (int i = 0 ; i < pixels.Length ; ++i) {
					compressed[i] = Math.Min(compressed[i], mask) ;
				}
			}

			bool needsTransform = codec.NeedsPlanarConfigTransform ;
			// Turns interleaved samples into planes: R0 G0 B0 R1 G1 B1 becomes R0 R1 G0 G1 B0 B1.
			// The registry word FixBadPlanarConfig set to non-zero turns this off.
			if (ds.PlanarConfig == 1 && needsTransform && ds.Planes > 1
				&& DicomGlobal.GetRegWord("FixBadPlanarConfig", 0) == 0) {
				byte[] buffer = DicomUtilities.AllocateBytes(totalBytes) ;
				byte[] samples = pixels as byte[] ;
				int len3 = buffer.Length / 3 ;
				for (int n = 0 ; n < len3 ; n++) {
					buffer[n] = samples[n*3] ;
					buffer[len3 + n] = samples[n*3+1] ;
					buffer[len3*2 + n] = samples[n*3+2] ;
				}
				pixels = buffer ;
			}
		}

		DecodedFrame frame = new DecodedFrame(pixels, ds, pr) ;
		EnsureFrameCache(frame, index, ds.FrameCount, ds) ;
		return frame ;
	}

	protected uint[] FrameOffsets ;

}
