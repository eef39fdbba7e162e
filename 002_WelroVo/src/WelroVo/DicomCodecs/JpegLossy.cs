using WelroVo.Enums;

namespace WelroVo.DicomCodecs
{
	/// <summary>
	/// Type of decompression to use for Jpeg lossy (8bit).
	/// </summary>
	public static class JpegLossy
	{
		/// <summary>
		/// Windows decoding is used until a caller changes it.
		/// </summary>
		static JpegLossy()
		{
			DecompressionType = CodecUsage.Windows;
		}

		public static CodecUsage DecompressionType
		{
			get;
			set;
		}
	}
}
