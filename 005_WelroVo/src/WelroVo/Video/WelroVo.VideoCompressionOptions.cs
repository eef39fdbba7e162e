/*
 * Turns a dataset, a format string, an optional codec and an optional quality value into the
 * settings for a video encode. The constructor normalises the format and codec, derives size,
 * frame rates, frame range and bitrate from the image, then either applies a fixed preset for
 * recognised formats or uses the format as the container. Every setting is then exposed as a plain
 * read/write property that callers may adjust before encoding.
 */
using System;
using System.Linq;
using System.Drawing;
namespace WelroVo.Video
{
    public class VideoCompressionOptions
    {
        private string _Container;
        private string _ExplicitCodec;
        private int _InputFrameRate;
        private int _OutputFrameRate;
        private Size _OutputSize;
        private int _BitsPerSecond;
        private Color _PaddingColour;
        private bool _Scale;
        private int _FirstFrame;
        private int _LastFrame;
        private Profile _Profile;
        private Level _Level;
        private string _InputFilter;
        private string _OutputFilter;
        private bool _UseWindowing;
        public VideoCompressionOptions(DicomDataSet Image, string Format, string Codec, Object Quality)
        {
            // Lowercasing first makes all the string comparisons below case-insensitive.
            Format = Format.ToLower();
            if (Format.StartsWith("video"))
            {
                // The padding guarantees at least three parts, so "video/mp4/h264" gives Format
                // "mp4" and Codec "h264", while bare "video" gives empty strings for both instead
                // of an index error; a codec passed in separately is replaced.
                var p = (Format + "///").Split('/');
                Format = p[1];
                Codec = p[2];
            }
            if (Codec == null)
                Codec = null;
            else
                Codec = Codec.ToLower();

            if (Format == "mpg")
                Format = "mpeg";

            // Each dimension is rounded up to a multiple of four by adding 3 and clearing the low
            // two bits, so a width of 641 becomes 644 and 640 stays 640.
            OutputSize = new Size((Image.Size.Width + 3) & ~3, (Image.Size.Height + 3) & ~3);
            // The frame-rate values are averaged and inverted as milliseconds per frame, so an
            // average of 40 gives 25.
            InputFrameRate = (int)Math.Round(1000d / Image.GetFrameRates().Average());
            OutputFrameRate = InputFrameRate;
            PaddingColour = Color.Black;
            Scale = false;
            FirstFrame = 1;
            LastFrame = Image.FrameCount;
            // Any rate other than 255 or 30 is snapped to 30 or 25, so 24 becomes 25 and 29
            // becomes 30.
            if (OutputFrameRate != 255 && OutputFrameRate != 30)
                OutputFrameRate = (OutputFrameRate > 25) ? 30 : 25;
            Profile = Profile.MPEG2_Main;
            Level = Level.MPEG2_Main;
            if (Quality != null)
            {
                int n;
                // Only an integer above 1000 is taken as bits per second, so "8000000" is used as
                // is, while "75", non-numeric text or no quality fall back to 5,000,000.
                if (int.TryParse(Quality.ToString(), out n))
                {
                    if (n > 1000)
                        BitsPerSecond = n;
                    else
                        BitsPerSecond = 5000000;
                }
                else
                    BitsPerSecond = 5000000;
            }
            else
                BitsPerSecond = 5000000;

            // Recognised formats get a fixed preset that overrides the size, bitrate, frame rate,
            // profile and level derived above; a recognised value without a case here throws.
            if (BufferAllocator.IsKnown(AeTitle.Parse(Format)))
            {
                switch (Format)
                {
                    case "1.2.840.10008.1.2.4.100":
                        Container = "mp4";
                        ExplicitCodec = "mpeg2video";
                        OutputSize = new Size(720, 576);
                        BitsPerSecond = 15000000;
                        OutputFrameRate = 25;
                        Profile = Profile.MPEG2_Main;
                        Level = Level.MPEG2_Main;
                        break;
                    case "1.2.840.10008.1.2.4.101":
                        Container = "mp4";
                        ExplicitCodec = "mpeg2video";
                        OutputSize = new Size(1280, 720);
                        BitsPerSecond = 15000000;
                        OutputFrameRate = 25;
                        Profile = Profile.MPEG2_Main;
                        Level = Level.MPEG2_High;
                        break;
                    case "1.2.840.10008.1.2.4.102":
                    case "1.2.840.10008.1.2.4.103":
                        Container = "mp4";
                        ExplicitCodec = "mpeg4";
                        OutputSize = new Size(1280, 720);
                        BitsPerSecond = 15000000;
                        OutputFrameRate = 25;
                        Profile = Profile.MPEG4_High;
                        Level = Level.MPEG4_41;
                        break;
                    default:
                        throw new DicomException(727, Format);
                }
            }
            else
            {
                // Any other format names the container directly, with the codec left as given,
                // which may be null.
                if (Format == "v-gif")
                    Format = "gif";
                Container = Format;
                ExplicitCodec = Codec;
            }
            // Windowing is only enabled for single-plane images.
            UseWindowing = (Image.Planes == 1);
        }

        public string Container { get { return _Container; } set { _Container = value; } }
        public string ExplicitCodec { get { return _ExplicitCodec; } set { _ExplicitCodec = value; } }
        public int InputFrameRate { get { return _InputFrameRate; } set { _InputFrameRate = value; } }
        public int OutputFrameRate { get { return _OutputFrameRate; } set { _OutputFrameRate = value; } }
        public Size OutputSize { get { return _OutputSize; } set { _OutputSize = value; } }
        public int BitsPerSecond { get { return _BitsPerSecond; } set { _BitsPerSecond = value; } }
        public Color PaddingColour { get { return _PaddingColour; } set { _PaddingColour = value; } }
        public bool Scale { get { return _Scale; } set { _Scale = value; } }
        /// <summary>
        /// Frame numbers are 1-based, and the constructor covers every frame from 1 to FrameCount.
        /// </summary>
        public int FirstFrame { get { return _FirstFrame; } set { _FirstFrame = value; } }
        public int LastFrame { get { return _LastFrame; } set { _LastFrame = value; } }
        public Profile Profile { get { return _Profile; } set { _Profile = value; } }
        public Level Level { get { return _Level; } set { _Level = value; } }
        public string InputFilter { get { return _InputFilter; } set { _InputFilter = value; } }
        public string OutputFilter { get { return _OutputFilter; } set { _OutputFilter = value; } }
        public bool UseWindowing { get { return _UseWindowing; } set { _UseWindowing = value; } }

    }
}
