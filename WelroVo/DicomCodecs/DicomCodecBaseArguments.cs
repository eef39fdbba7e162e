/*
 * Bundles the values handed to DICOM codecs. A base class exposes image geometry and pixel format,
 * read from a DicomDataSet, and three subclasses add the streams, arrays, transfer syntaxes and
 * settings for decompression, import and modification. Option classes for JPEG 2000 and JPEG-LS
 * hold encoder settings and copy themselves field by field through Clone. The JPEG 2000 options
 * can also be rebuilt from the decompressor of an existing frame.
 */
using WelroVo;
using System;
using System.IO;
using System.Drawing;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
	namespace DicomCodecs
	{
		/// <summary>
		/// Every property other than DataSet forwards to the stored data set on each read with no
		/// caching, so values follow later changes to that data set. The constructor is internal,
		/// so only the library builds these objects.
		/// </summary>
		public class DicomCodecBaseArguments
		{
			readonly DicomDataSet a;

			internal DicomCodecBaseArguments(DicomDataSet DataSet)
			{
				a = DataSet;
			}

			public Size Size
			{
				get
				{
					return DataSet.Size;
				}
			}

			public int Planes
			{
				get
				{
					return DataSet.Planes;
				}
			}

			public int Planarconfig
			{
				get
				{
					return DataSet.PlanarConfig;
				}
			}

			public int BitsAllocated
			{
				get
				{
					return DataSet.BitsAllocated;
				}
			}

			public int BitsStored
			{
				get
				{
					return DataSet.BitsStored;
				}
			}

			public string PhotometricInterpretation
			{
				get
				{
					return DataSet.UncompressedPI;
				}
			}

			/// <summary>
			/// Any PixelRepresentation above zero counts as signed, so 0 gives false and 1 gives
			/// true.
			/// </summary>
			public bool isSigned
			{
				get
				{
					return DataSet.PixelRepresentation > 0;
				}
			}

			public DicomDataSet DataSet
			{
				get
				{
					return a;
				}
			}

			public string ImplementationUID
			{
				get
				{
					return DataSet.description;
				}
			}
		}

		public class DecompressionArguments : DicomCodecBaseArguments
		{
			/// <summary>
			/// A null request here makes the PixelRequest getter build a default instead.
			/// </summary>
			PixelRequest b;
			int c;
			readonly Array d;
			readonly Stream e;
			readonly string f;
			public ReadBehaviours ReadBehaviour;

			internal DecompressionArguments(DicomDataSet DataSet, Stream SourceStream, Array DestinationArray, string InputTransferSyntax, PixelRequest Request, int Frame)
				: base(DataSet)
			{
				f = InputTransferSyntax;
				d = DestinationArray;
				e = SourceStream;
				b = Request;
				this.Frame = Frame;
			}

			public int Frame
			{
				get
				{
					return c;
				}
				set
				{
					c = value;
				}
			}

			/// <summary>
			/// When no request was supplied, each read builds a new default covering UnitBounds,
			/// with value 1, synchronous, for the current Frame and all Planes. Because the default
			/// is not stored, changes made to it are lost, and it follows any later change to
			/// Frame.
			/// </summary>
			public PixelRequest PixelRequest
			{
				get
				{
					if (b != null)
						return b;
					return new PixelRequest(PixelRequest.UnitBounds, 1, RequestType.Synchronous, Frame, Planes);
				}
				set
				{
					b = value;
				}
			}

			public Array DestinationArray
			{
				get
				{
					return d;
				}
			}

			public Stream SourceStream
			{
				get
				{
					return e;
				}
			}

			public string InputTransferSyntax
			{
				get
				{
					return f;
				}
			}
		}

		public class ImportArguments : DicomCodecBaseArguments
		{
			string g;
			readonly Stream h;
			readonly string i;
			bool j;

			internal ImportArguments(DicomDataSet DataSet, Stream SourceStream, Image SourceImage, string InputTransferSyntax)
				: base(DataSet)
			{
				i = InputTransferSyntax;
				h = SourceStream;
				// Pixel data is imported unless a caller sets this to false afterwards.
				ImportPixelData = true;
			}

			public string LossyType
			{
				get
				{
					return g;
				}
				set
				{
					g = value;
				}
			}

			public Stream SourceStream
			{
				get
				{
					return h;
				}
			}

			public string InputTransferSyntax
			{
				get
				{
					return i;
				}
			}

			public bool ImportPixelData
			{
				get
				{
					return j;
				}
				set
				{
					j = value;
				}
			}
		}

		public class ModificationArguments : DicomCodecBaseArguments
		{
			readonly object k;
			readonly string l;
			string m;
			string n;
			string o;
			float p;
			float q;

			/// <summary>
			/// The priv object is kept as-is and exposed as Quality. Offset 0 and scale 1 leave
			/// values unchanged. Both strings start empty, while LossyMethod stays null until set.
			/// </summary>
			internal ModificationArguments(DicomDataSet DataSet, string OutputTransferSyntax, object priv)
				: base(DataSet)
			{
				offset = 0;
				scale = 1;
				RequestedColourSpace = "";
				LossyDescription = "";
				l = OutputTransferSyntax;
				k = priv;
			}

			public object Quality
			{
				get
				{
					return k;
				}
			}

			public string OutputTransferSyntax
			{
				get
				{
					return l;
				}
			}

			public string RequestedColourSpace
			{
				get
				{
					return m;
				}
				set
				{
					m = value;
				}
			}

			public string LossyDescription
			{
				get
				{
					return n;
				}
				set
				{
					n = value;
				}
			}

			public string LossyMethod
			{
				get
				{
					return o;
				}
				set
				{
					o = value;
				}
			}

			public float offset
			{
				get
				{
					return p;
				}
				set
				{
					p = value;
				}
			}

			public float scale
			{
				get
				{
					return q;
				}
				set
				{
					q = value;
				}
			}
		}

		public class Jpeg2000CompressionOptions : ICloneable
		{
			bool a = false;
			double b;
			int c;
			bool d;
			WaveletTransform e;
			int f;
			int g;
			Progression h;

			/// <summary>
			/// Levels of -1 means the default level count, which ActualLevels reports as 5. Lossy
			/// and ForJpip start false and PrecinctSize starts at 0.
			/// </summary>
			public Jpeg2000CompressionOptions()
			{
				Rate = 1;
				Levels = -1;
				Layers = 1;
				Transform = WaveletTransform.Irreversible;
				Progression = Progression.LRCP;
			}

			public bool ForJpip
			{
				get
				{
					return a;
				}
				set
				{
					a = value;
				}
			}

			public double Rate
			{
				get
				{
					return b;
				}
				set
				{
					b = value;
				}
			}

			public int Levels
			{
				get
				{
					return c;
				}
				set
				{
					c = value;
				}
			}

			/// <summary>
			/// Only -1 is mapped: Levels -1 gives 5 and Levels 3 gives 3, while any other negative
			/// value passes through unchanged.
			/// </summary>
			public int ActualLevels
			{
				get
				{
					if (Levels == -1)
						return 5;
					return Levels;
				}
			}

			public bool Lossy
			{
				get
				{
					return d;
				}
				set
				{
					d = value;
				}
			}

			internal WaveletTransform Transform
			{
				get
				{
					return e;
				}
				set
				{
					e = value;
				}
			}

			public int PrecinctSize
			{
				get
				{
					return f;
				}
				set
				{
					f = value;
				}
			}

			public int Layers
			{
				get
				{
					return g;
				}
				set
				{
					g = value;
				}
			}

			public Progression Progression
			{
				get
				{
					return h;
				}
				set
				{
					h = value;
				}
			}

			/// <summary>
			/// MemberwiseClone copies each field into a new instance, so changing the clone's
			/// settings leaves this one untouched.
			/// </summary>
			public object Clone()
			{
				return MemberwiseClone();
			}

			/// <summary>
			/// Returns null when DataSet is null, or when the frame's decompressor under the
			/// original transfer syntax is not a Jpeg2000Codec. Only progression, layers, levels
			/// and precinct size come from the image. Rate, Lossy, ForJpip and Transform keep the
			/// constructor defaults.
			/// </summary>
			public static Jpeg2000CompressionOptions OptionsFromImage(DicomDataSet DataSet, int Frame)
			{
				Jpeg2000Codec i;
				Jpeg2000CompressionOptions j;

				if (DataSet != null)
				{
					i = DataSet.GetFrameDecompressor(DataSet.OriginalTS, Frame, false) as Jpeg2000Codec;

					if (i != null)
					{
						j = new Jpeg2000CompressionOptions();

						// The cast carries the component's numeric progression order across
						// unchanged.
						j.Progression = (WelroVo.Enums.Progression)i.Image.Component.ProgressionOrder;
						j.Layers = i.Image.Component.Layers;
						j.Levels = i.Image.Component.DecompositionLevels;
						// With no precinct sizes, -1 is stored; otherwise only the first entry is
						// used, for example sizes {128, 64} give 128.
						if (i.Image.Component.PrecinctSizes == null)
							j.PrecinctSize = -1;
						else
							j.PrecinctSize = i.Image.Component.PrecinctSizes[0];
						return j;
					}

					return null;
				}

				return null;
			}
		}

		/// <summary>
		/// The three thresholds and Near all start at zero until set. Clone gives an independent
		/// copy because every field is an int or a byte.
		/// </summary>
		public class JpegLSCompressionOptions : ICloneable
		{
			int k;
			int l;
			int m;
			byte n;

			public int Threshold1
			{
				get
				{
					return k;
				}
				set
				{
					k = value;
				}
			}

			public int Threshold2
			{
				get
				{
					return l;
				}
				set
				{
					l = value;
				}
			}

			public int Threshold3
			{
				get
				{
					return m;
				}
				set
				{
					m = value;
				}
			}

			/// <summary>
			/// As a byte, Near is limited to the range 0 to 255.
			/// </summary>
			public byte Near
			{
				get
				{
					return n;
				}
				set
				{
					n = value;
				}
			}

			public object Clone()
			{
				return MemberwiseClone();
			}
		}
	}
}
