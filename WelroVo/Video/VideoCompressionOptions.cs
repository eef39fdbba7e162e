/*
 * Builds the encoder settings for turning a multi-frame DICOM image into video, doing all of the
 * work once in the constructor. It normalises the format and codec strings, then derives the
 * padded size, frame rate, frame range and bitrate from the image. If the format is a valid UID,
 * it applies a fixed preset; otherwise it uses the format text as the container. Every setting
 * stays publicly settable afterwards, so callers can adjust any of them before encoding.
 */
using System;
using System.Drawing;
using System.Linq;


namespace WelroVo.Video
{
	public class VideoCompressionOptions
	{
		private string container;
		private string explicitCodec;
		private int inputframerate;
		private int outputframerate;
		private float[] framedurations;
		private Size outputsize;
		private int bitrate;
		private Color padcolour;
		private bool scale;
		private int firstframe;
		private int lastframe;
		private Profile profile;
		private Level level;
		private string inputFilter;
		private string outputFilter;
		private bool useWindowing;

		public VideoCompressionOptions(DicomDataSet Image, string Format, string Codec, object Quality)
		{

			// Format is lowercased before anything else, so it must not be null; Codec may be
			// null.
			Format = Format.ToLower();

			if (Format.StartsWith("video"))
			{
				// Appending "///" guarantees at least three parts. For example, "video/mp4" splits
				// into video, mp4 and empty, so Format becomes mp4 and Codec becomes empty,
				// replacing the Codec argument.
				var parts = (Format + "///").Split('/');
				Format = parts[1];
				Codec = parts[2];
			}

			Codec = Codec?.ToLower();

			if (Format == "mpg")
			{
				Format = "mpeg";
			}



			var mask = 4 - 1;
			// Rounds each dimension up to a multiple of 4. For example, a width of 513 becomes
			// (513+3)&~3 = 516, while 512 stays 512.
			OutputSize = new Size((Image.Size.Width + mask) & ~mask, (Image.Size.Height + mask) & ~mask);
			FrameDurations = Image.GetFrameTimes();
			// Frame rate is derived from the mean frame duration in seconds, e.g. an average of
			// 0.04 s gives 25 fps; an empty duration array throws here.
			InputFrameRate = (int)Math.Round(1.0 / FrameDurations.Average());
			OutputFrameRate = InputFrameRate;
			PaddingColour = Color.Black;
			Scale = false;
			FirstFrame = 1;
			LastFrame = Image.FrameCount;

			if (Format.TrimStart('.').Equals("mpeg") || Format.TrimStart('.').Equals("mp4"))
			{
				// For mpeg and mp4, a rate of 26 or above becomes 30 and anything lower becomes
				// 25; rates of exactly 30 or 255 are left unchanged.
				if (OutputFrameRate != 255 && OutputFrameRate != 30)
				{
					OutputFrameRate = OutputFrameRate > 25 ? 30 : 25;
				}
			}
			Profile = Profile.MPEG2_Main;
			Level = Level.MPEG2_Main;

			int q;
			// Quality is used as the bitrate only when its text parses as an integer above 1000.
			// Otherwise, including when it is null, the rate is 25,000,000 bits per second.
			if (Quality != null && Int32.TryParse(Quality.ToString(), out q) && q > 1000)
			{
				BitsPerSecond = q;
			}
			else
			{
				BitsPerSecond = 25 * 1000 * 1000;
			}

			// For a valid UID, one of three presets replaces the image-derived size, bitrate,
			// frame rate, profile and level, and the Codec argument is ignored; any other UID
			// throws DicomException 727.
			if (DicomHelpers.TryValidateUid(UidString.FromString(Format)))
			{
				if (Format.ToUpper().Equals("1.2.840.10008.1.2.4.100"))
				{
					Container = "mp4";
					ExplicitCodec = "mpeg2video";
					OutputSize = new Size(720, 576);
					BitsPerSecond = 15 * 1000 * 1000;
					OutputFrameRate = 25;
					Profile = Profile.MPEG2_Main;
					Level = Level.MPEG2_Main;
				}
				else if (Format.ToUpper().Equals("1.2.840.10008.1.2.4.101"))
				{
					Container = "mp4";
					ExplicitCodec = "mpeg2video";
					OutputSize = new Size(1280, 720);
					BitsPerSecond = 15 * 1000 * 1000;
					OutputFrameRate = 25;
					Profile = Profile.MPEG2_Main;
					Level = Level.MPEG2_High;
				}
				else if (Format.ToUpper().Equals("1.2.840.10008.1.2.4.102") || Format.ToUpper().Equals("1.2.840.10008.1.2.4.103"))
				{
					Container = "mp4";
					ExplicitCodec = "libx264";
					OutputSize = new Size(1280, 720);
					BitsPerSecond = 15 * 1000 * 1000;
					OutputFrameRate = 25;
					Profile = Profile.MPEG4_High;
					Level = Level.MPEG4_41;
				}
				else
					throw new DicomException(727, Format);
			}
			else
			{
				Format = Format.ToLower();
				if (Format == "v-gif")
				{
					Format = "gif";
				}
				// A non-UID format becomes the container as written, after v-gif is mapped to gif,
				// and the codec stays null if none was given.
				Container = Format;
				ExplicitCodec = Codec?.ToLower(); // Could be null
			}

			// Windowing is enabled only for single-plane images whose effective photometric
			// interpretation is not PALETTE COLOR.
			UseWindowing = (Image.Planes == 1 && Image.Planes == 1 && !Image.EffectivePhotometricInterpretation.Equals("PALETTE COLOR"));

			// InputFrameRate is overwritten with OutputFrameRate, so both report the same value
			// after any snapping or preset.
			InputFrameRate = OutputFrameRate;

		}

		public string Container
		{
			get { return container; }
			set { container = value; }
		}

		public string ExplicitCodec
		{
			get { return explicitCodec; }
			set { explicitCodec = value; }
		}

		public int InputFrameRate
		{
			get { return inputframerate; }
			set { inputframerate = value; }
		}

		public int OutputFrameRate
		{
			get { return outputframerate; }
			set { outputframerate = value; }
		}

		public float[] FrameDurations
		{
			get { return framedurations; }
			set { framedurations = value; }
		}

		public Size OutputSize
		{
			get { return outputsize; }
			set { outputsize = value; }
		}

		public int BitsPerSecond
		{
			get { return bitrate; }
			set { bitrate = value; }
		}

		public Color PaddingColour
		{
			get { return padcolour; }
			set { padcolour = value; }
		}

		public bool Scale
		{
			get { return scale; }
			set { scale = value; }
		}

		public int FirstFrame
		{
			get { return firstframe; }
			set { firstframe = value; }
		}

		public int LastFrame
		{
			get { return lastframe; }
			set { lastframe = value; }
		}

		public Profile Profile
		{
			get { return profile; }
			set { profile = value; }
		}

		public Level Level
		{
			get { return level; }
			set { level = value; }
		}
		public string InputFilter
		{
			get { return inputFilter; }
			set { inputFilter = value; }
		}
		public string OutputFilter
		{
			get { return outputFilter; }
			set { outputFilter = value; }
		}

		public bool UseWindowing
		{
			get { return useWindowing; }
			set { useWindowing = value; }
		}


	}
}
