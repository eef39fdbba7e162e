using System;
using System.Drawing;
using System.Linq;
using WelroVo.Internal;

namespace WelroVo.Video
{
	/// <summary>
	/// Provides additional options for video compression.
	/// </summary>
	public class VideoCompressionOptions
	{
		private string container;
		private string explicitCodec;
		private int inputFrameRate;
		private int outputFrameRate;
		private Size outputSize;
		private int bitsPerSecond;
		private Color paddingColour;
		private bool scale;
		private int firstFrame;
		private int lastFrame;
		private Profile profile;
		private Level level;
		private string inputFilter;
		private string outputFilter;
		private bool useWindowing;

		public VideoCompressionOptions( DicomDataSet Image, string Format, string Codec, object Quality )
		{
			// Format may be "video/format/codec"; the extra slashes let Split return at least
			// three parts even when the codec or format is missing.
			Format = Format.ToLower();

			if ( Format.StartsWith( "video" ) )
			{
				string[] strArr = ( Format + "///" ).Split( '/' );

				Format = strArr[ 1 ];
				Codec = strArr[ 2 ];
			}

			Codec = Codec != null ? Codec.ToLower() : null;

			if ( Format == "mpg" )
			{
				Format = "mpeg";
			}

			// Rounds each dimension up to a multiple of four, for example 513 by 510 becomes 516
			// by 512.
			OutputSize = new Size( Image.Size.Width + 3 & ~3, Image.Size.Height + 3 & ~3 );

			// Frame times are taken to be in milliseconds, so an average of 40 gives 25 frames per
			// second; an image with no frame times makes Average throw.
			InputFrameRate = (int)Math.Round( 1000d / Image.GetFrameRates().Average() );
			// 255 and 30 are kept as they are; other rates become 30 if they are above 25, or 25
			// otherwise.
			OutputFrameRate = InputFrameRate == 255 || InputFrameRate == 30
			                  	? InputFrameRate
			                  	: InputFrameRate > 25 ? 30 : 25;

			PaddingColour = Color.Black;
			Scale = false;
			FirstFrame = 1;
			LastFrame = Image.FrameCount;

			Profile = Profile.MPEG2_Main;
			Level = Level.MPEG2_Main;

			if ( Quality != null )
			{
				int i;
				// A quality of 1000 or less, or one that is not a whole number, falls back to the
				// default bitrate.
				BitsPerSecond = int.TryParse( Quality.ToString(), out i ) && i > 1000 ? i : 5000000;
			}
			else
			{
				BitsPerSecond = 5000000;
			}

			// The DICOM transfer syntaxes listed below fix the container, codec, size, bitrate,
			// rate, profile and level, and override the values set above.
			if ( ImageUtilities.IsSameMetaUid( DicomUid.b( Format ) ) )
			{
				switch ( Format )
				{
					// A recognised syntax that has no case here is rejected with error 727.
					default : throw new DicomException( 727, Format );

					case "1.2.840.10008.1.2.4.100" :
						Container = "mp4";
						ExplicitCodec = "mpeg2video";
						OutputSize = new Size( 720, 576 );
						BitsPerSecond = 15000000;
						OutputFrameRate = 25;
						Profile = Profile.MPEG2_Main;
						Level = Level.MPEG2_Main;
						break;

					case "1.2.840.10008.1.2.4.101" :
						Container = "mp4";
						ExplicitCodec = "mpeg2video";
						OutputSize = new Size( 1280, 720 );
						BitsPerSecond = 15000000;
						OutputFrameRate = 25;
						Profile = Profile.MPEG2_Main;
						Level = Level.MPEG2_High;
						break;

					case "1.2.840.10008.1.2.4.102" :
					case "1.2.840.10008.1.2.4.103" :
						Container = "mp4";
						ExplicitCodec = "libx264";
						OutputSize = new Size( 1280, 720 );
						BitsPerSecond = 15000000;
						OutputFrameRate = 25;
						Profile = Profile.MPEG4_High;
						Level = Level.MPEG4_41;
						break;
				}
			}
			else
			{
				if ( Format == "v-gif" )
				{
					Format = "gif";
				}

				// Any other format string is used as the container name as it stands.
				Container = Format;

				ExplicitCodec = Codec != null ? Codec.ToLower() : null;
			}

			// Windowing is on by default only for single-plane images.
			UseWindowing = Image.Planes == 1;
		}

		/// <summary>
		/// The container format of the output file.
		/// </summary>
		public string Container
		{
			get { return container; }
			set { container = value; }
		}

		/// <summary>
		/// Explicitly specifies the video codec.
		/// </summary>
		public string ExplicitCodec
		{
			get { return explicitCodec; }
			set { explicitCodec = value; }
		}

		/// <summary>
		/// Specified the number of frames each second. By default this value is taken from the input image. 
		/// </summary>
		public int InputFrameRate
		{
			get { return inputFrameRate; }
			set { inputFrameRate = value; }
		}

		/// <summary>
		/// The output frame rate, in frames each second. 
		/// </summary>
		public int OutputFrameRate
		{
			get { return outputFrameRate; }
			set { outputFrameRate = value; }
		}

		/// <summary>
		/// The spatial resolution of the ouput video, in pixels. 
		/// </summary>
		public Size OutputSize
		{
			get { return outputSize; }
			set { outputSize = value; }
		}

		/// <summary>
		/// The bitrate of the output video, in bits/second.
		/// </summary>
		public int BitsPerSecond
		{
			get { return bitsPerSecond; }
			set { bitsPerSecond = value; }
		}

		/// <summary>
		/// Specifies the colour of padded areas of video.
		/// </summary>
		public Color PaddingColour
		{
			get { return paddingColour; }
			set { paddingColour = value; }
		}

		/// <summary>
		/// When true the source image is linearly scaled to fit the output frame.
		/// </summary>
		public bool Scale
		{
			get { return scale; }
			set { scale = value; }
		}

		/// <summary>
		/// Specifies the first frame to encode.
		/// </summary>
		public int FirstFrame
		{
			get { return firstFrame; }
			set { firstFrame = value; }
		}

		/// <summary>
		/// Specifies the last frame to encode.
		/// </summary>
		public int LastFrame
		{
			get { return lastFrame; }
			set { lastFrame = value; }
		}

		/// <summary>
		/// Defines the profile used for compression.
		/// </summary>
		public Profile Profile
		{
			get { return profile; }
			set { profile = value; }
		}

		/// <summary>
		/// Defines the level used for compression.
		/// </summary>
		public Level Level
		{
			get { return level; }
			set { level = value; }
		}

		/// <summary>
		/// An FFMPEG filter expression which is applied to each input frame.
		/// </summary>
		public string InputFilter
		{
			get { return inputFilter; }
			set { inputFilter = value; }
		}

		/// <summary>
		/// An FFMPEG filter expression which is applied to each output frame.
		/// </summary>
		public string OutputFilter
		{
			get { return outputFilter; }
			set { outputFilter = value; }
		}

		/// <summary>
		/// Causes imput pixels to be rescaled using the Window/Level from the DICOM header (0028:1050/1051).
		/// </summary>
		public bool UseWindowing
		{
			get { return useWindowing; }
			set { useWindowing = value; }
		}
	}
}
