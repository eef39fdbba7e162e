/*
 * Decodes frames by pulling them from an IFrameSource, reporting RGB output and the source's frame
 * count; compression is not supported.
 */
using WelroVo.Internal;
using WelroVo.Delegates;
using System;

namespace WelroVo.DicomCodecs
{
	public class VideoCodec : SimpleCodec
	{
		private readonly IFrameSource source;

		public VideoCodec(IFrameSource source)
			: base(8, false)
		{
			this.source = source;
		}

		public override void Compress(CompressionArguments args)
		{
			throw new NotSupportedException();
		}

		public override void Decompress(DecompressionArguments args)
		{
			// Frame is 1-based here, while the source's index is 0-based.
			source.ReadFrame(args.Frame - 1, args.DestinationArray, args.FrameCount);
		}

		public override string DecompressedPhotmetricInterpretation(DicomDataSet parent)
		{
			return "RGB";
		}

		public override int CalculatedFrameCount()
		{
			return source.CalculatedNumberOfFrames();
		}
	}
}
