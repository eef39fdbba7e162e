namespace WelroVo.DicomCodecs
{
    /// <summary>
    /// Provides the ability to configure which library should be used for JPEG lossy decompression.
    /// </summary>
    /// <remarks><para>By default WelroVo .NET provides a JPEG lossy decompressor that doesn't require
    /// the use of Microsoft Windows components. However this decompressor sometimes doesn't work with
    /// some corrupt images. It also isn't as efficient as some other decompressors. The default setting
    /// is to use the Microsoft Windows codecs, but these are only supported on a 32 bit version of Microsoft Windows
    /// </para>
    /// <para> This is not relevant to DICOM, but the JPEG library also includes support for decoding jpeg lossy files stored
    /// outside DICOM.</para>
    /// </remarks>
    public static class JpegLossy
    {
        /// <summary>
        /// Read on every lossy decode, so a change affects later decompressions only.
        /// </summary>
        static CodecUsage decompressionType;
        /// <summary>
        /// Decompression used by JPEG lossy decompression.
        /// </summary>
        public static CodecUsage DecompressionType
        {
            get => decompressionType;
            set => decompressionType = value;
        }
        static JpegLossy()
        {
            // Windows codecs are the default choice; callers who need the built-in decompressor
            // must set DecompressionType themselves.
            decompressionType = CodecUsage.Windows;
        }
    }
}
