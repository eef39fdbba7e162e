using WelroVo.Enums;

namespace WelroVo.DicomCodecs
{
    /// <summary>
    /// Configuration class for JPEG Lossy decompression in WelroVo.NET
    /// </summary>
    public static class JpegLossy
    {
        /// <summary>
        /// Applies process-wide to all lossy JPEG decoding, since the setting is static.
        /// </summary>
        private static CodecUsage codecUsage = CodecUsage.Windows;

        /// <summary>
        /// Which codec it should use for decoding
        /// Defaults to Windows
        /// </summary>
        public static CodecUsage DecompressionType
        {
            get { return codecUsage; }
            set { codecUsage = value; }
        }
    }
}
