/*
 * Attaches pixel-data readers to the dataset, either encapsulated DICOM fragments read through
 * FragmentStreamReader or a non-DICOM IFrameSource wrapped in NonDicomImage, and writes the
 * image-description attributes for a newly built image. It also sets static defaults and holds
 * nested helpers. A pass-through codec copies raw frame bytes. Histogram counters bin pixel values
 * into a shared LookupState. A bulk-data merger resolves BulkDataUri attributes, loading pixel
 * frames in parallel for non-standard syntaxes and otherwise delegating to LoadBulkData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using WelroVo.DicomCodecs;
using WelroVo.DicomUIDs;
using WelroVo.Enums;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Formatting = Newtonsoft.Json.Formatting;
using JsonReader = Newtonsoft.Json.JsonReader;
using JsonWriter = Newtonsoft.Json.JsonWriter;
using System.Runtime.InteropServices;

namespace WelroVo
{
	using DicomCodecs;
	using DicomUIDs;
	using Enums;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Net.Http;
	using System.Threading;
	using System.Threading.Tasks;
	using Formatting = Newtonsoft.Json.Formatting;
	using JsonReader = Newtonsoft.Json.JsonReader;
	using JsonWriter = Newtonsoft.Json.JsonWriter;

	/// <summary>
	/// Class that contains a DICOM dataset, represented as a collection of DICOM attributes
	/// </summary>
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
	{
		/// <summary>Sets the <code>DicomCodec</code> to handle the compressed pixel data stored 
		/// as part of this dataset.</summary>
		/// <param name="TS">The transfer syntax of the compressed pixeldata.</param>
		/// <param name="dec">The encapsulator.</param>
		/// <param name="Stream">A stream containing the pixeldata.</param>
		public void SetDicomCodec(UID TS, IDecompressor dec, Stream Stream)
		{
			PixelDataReader colData;

			SetTransferSyntax((string)TS);

			// The array is created only if absent, sized by the current FrameCount, so FrameCount
			// must be at least one here or the store into slot 0 throws IndexOutOfRangeException.
			if (Decompressors == null)
				Decompressors = new IDecompressor[FrameCount];

			// Only slot 0 receives the decompressor; other slots of an existing array keep their
			// previous entries.
			Decompressors[0] = dec;

			// The fragment reader is given the transfer syntax and the stream, then becomes the
			// pixels of a new PixelData attribute added to this dataset.
			FragmentStreamReader reader = new FragmentStreamReader((string)TS);
			reader.AddStream(Stream);
			colData = reader;
			DicomAttribute pixelData = new DicomAttribute(Keyword.PixelData, this);
			pixelData.pixels = colData;
			Add(pixelData);
		}

		/// <summary>
		/// Associates an <code>IFrameSource</code> with a <code>DicomDataSet</code>, so it can be handled like
		/// any other data set with pixeldata.
		/// </summary>
		/// <param name="source">An <code>IFrameSource</code>-derived object to handle reading/decompression of 
		/// pixeldata encoded in a format other than DICOM.</param>
		public void SetNonDicomCodec(IFrameSource source)
		{
			PixelDataReader colData;
			// The fixed "NON-DICOM" syntax string marks pixel data that NonDicomImage supplies
			// rather than DICOM encoding.
			SetTransferSyntax("NON-DICOM");

			colData = new NonDicomImage(source);
			DicomAttribute PixelData = new DicomAttribute(Keyword.PixelData, this);
			PixelData.pixels = colData;
			Add(PixelData);
		}

		internal void ApplyImageAttributes(int bitsStored, int samplesPerPixel, Matrix transform, Size size, float aspectRatio)
		{
			float num;

			SizeF sizeF;

			Add(Keyword.SamplesPerPixel, samplesPerPixel);
			// One sample per pixel is written as MONOCHROME2 and any other count as RGB; pixels
			// are always declared unsigned and interleaved.
			SetString(Keyword.PhotometricInterpretation, (samplesPerPixel == 1) ? "MONOCHROME2" : "RGB");
			SetUShort(Keyword.Rows, (ushort)size.Height);
			SetUShort(Keyword.Columns, (ushort)size.Width);
			SetUShort(Keyword.BitsStored, (ushort)bitsStored);
			SetUShort(Keyword.HighBit, (ushort)(bitsStored - 1));
			SetUShort(Keyword.PixelRepresentation, 0);
			SetPlanarConfiguration(0);
			// Shift binds looser than minus, so for bitsStored 8 this gives center 1 << 7 = 128
			// and width 255, a window covering the full stored range.
			Add(Keyword.WindowCenter, 1 << bitsStored - 1);
			Add(Keyword.WindowWidth, (1 << bitsStored) - 1);
			// A ratio of exactly 1 means square pixels, so no PixelAspectRatio is written.
			if (aspectRatio == 1f)
			{
				return;
			}
			// The ratio is pushed through the transform as a size, so a rotation can swap it. A
			// result within 1% of square writes nothing. For example, num 1.5 gives (int)(3780 +
			// 0.5) = 3780 and the string "3780\2520".
			sizeF = MatrixExtensions.TransformAbsoluteSize(transform, new SizeF(aspectRatio, 1f));
			num = sizeF.Width / sizeF.Height;
			if (num < 0.99 || num > 1.01)
			{
				SetString(Keyword.PixelAspectRatio, $"{(int)(2520f * num + 0.5f)}\\{2520}");
			}
		}

		static DicomDataSet()
		{
			// Accepts one to eight backslash-separated values, each 1 to 8 characters of digits,
			// uppercase letters, space or underscore.
			CodeStringPattern = new Regex(@"^([0-9A-Z _]{1,8}\\){0,7}[0-9A-Z _]{1,8}$");
			DefaultValidation = ValidationTypes.Basic | ValidationTypes.CharacterSet;
		}

		private HttpContent GetBulkDataContent(Uri uriToContent, string mediaType)
		{
			return FetchBulkDataContent(uriToContent, mediaType);
		}

		/// <summary>
		/// Copies uncompressed frames straight from the source stream into the destination;
		/// compression is not supported.
		/// </summary>
		internal class PassThroughDecompressor : SimpleCodec
		{
			public PassThroughDecompressor()
			: base(16, false)
			{
			}

			public override void Compress(CompressionArguments args)
			{
				throw new NotSupportedException();
			}

			public override void Decompress(DecompressionArguments args)
			{
				switch (args.DestinationArray)
				{
					case byte[] dst:
						// Reads NativeFrameLength bytes directly into a byte destination.
						args.SourceStream.Read(dst, 0, (int)args.DataSet.NativeFrameLength);
						break;

					case ushort[] _:
						// A ushort destination is filled through a byte buffer sized to the whole
						// stream. NativeFrameLength bytes are read and block-copied, so each pair
						// of bytes lands in one ushort. Any other destination type is left
						// untouched.
						byte[] src = new byte[args.SourceStream.Length];
						args.SourceStream.Read(src, 0, (int)args.DataSet.NativeFrameLength);
						Buffer.BlockCopy(src, 0, args.DestinationArray, 0, (int)args.DataSet.NativeFrameLength);
						break;
				}
			}
		}

		/// <summary>
		/// Holds a table and three integers that LookupState.MatchesMapping compares field by
		/// field.
		/// </summary>
		private class ChangeRecord
		{
			public int[] Table;

			public int Offset;

			public int Start;

			public int Count2;
		}

		private struct AttributeEntry
		{
			public readonly Keyword Keyword;

			public readonly SpacingKind Owner;


			public AttributeEntry(Keyword keyword, SpacingKind owner)
			{
				Keyword = keyword;
				Owner = owner;
			}
		}

		private sealed class GroupFilter
		{
			public bool Enabled;

			public DicomDataSet DataSet;


			internal bool MatchesGroupFilter(DicomAttribute attribute)
			{
				// Groups 0x6000 to 0x601F pass. Outside that range the result is false; inside it,
				// it is true when Enabled is set, otherwise only when element 0x3000 of the same
				// group exists in DataSet.
				if (attribute.Group < 24576 || attribute.Group > 24607)
				{
					return false;
				}
				if (Enabled)
				{
					return true;
				}
				return DataSet[attribute.Group, 12288].Exists;
			}
		}

		[Serializable]
		private sealed class DelegateCache
		{
			public static readonly DelegateCache Instance = new DelegateCache();

			public static Func<DicomAttribute, Keyword> KeywordSelector;

			public static Func<ChangeRecord, int[]> ValuesSelector;

			public static Func<float, int, float> ScaleSelector;

			public static Func<DicomDataSet, bool> DataSetPredicate;

			public static Func<DicomAttribute, bool> AttributePredicate;


			internal Keyword GetKeyword(DicomAttribute attribute)
			{
				return attribute.KeywordCode;
			}

			internal int[] GetValues(ChangeRecord record)
			{
				return record.Table;
			}

			internal float ScaleValue(float value, int count)
			{
				// A zero value with a nonzero count becomes 100; every other input is returned
				// unchanged.
				if (value == 0f)
				{
					if (count != 0)
					{
						return 100f;
					}
				}
				return value;
			}

			internal bool HasConceptModifier(DicomDataSet dataSet)
			{
				return dataSet.GetAttributeByKeyword(Keyword.RelationshipType).String == "HAS CONCEPT MOD";
			}

			internal bool IsUnknownKeyword(DicomAttribute attribute)
			{
				// The unsigned cast makes negative keyword codes compare as large, so they also
				// count as above the threshold.
				return (uint)attribute.KeywordCode > 2145386512u;
			}
		}

		private sealed class ExceptionCodeMatcher
		{
			public DicomException Exception;


			internal bool MatchesCode(int code)
			{
				return code == Exception.Code;
			}
		}

		private sealed class LookupState
		{
			public int Low;

			public int High;

			public int Value2;

			public int Index;

			public int[] Counts;

			public int Mask;

			public int Shift;

			public int Bits;


			/// <summary>
			/// Matches only when Count2 equals Low, Offset equals High and Start equals Value2.
			/// </summary>
			internal bool MatchesMapping(ChangeRecord record)
			{
				if (record.Count2 != Low)
				{
					return false;
				}
				if (record.Offset != High)
				{
					return false;
				}
				return record.Start == Value2;
			}
		}

		/// <summary>
		/// Each method takes one pixel index, turns its value into a bin in Mapping.Counts and
		/// increments it only when the bin is in range. The word-based methods use Interlocked so
		/// they can run concurrently over the same counts.
		/// </summary>
		private sealed class HistogramBuilder
		{
			public byte[] Bytes2;

			public int Bitmask;

			public ushort[] Words;

			public LookupState Mapping;


			internal void CountUnsignedBytes(int index)
			{
				// The result is ushort, so the >= 0 test always passes and a negative difference
				// wraps to a large value that the Mapping.Index bound must reject. Example: byte
				// 200, Bitmask 0xFF, High 0, Low 4 gives bin 50.
				ushort num = (ushort)(((Bytes2[index] & Bitmask) - Mapping.High) / Mapping.Low);
				if (num >= 0)
				{
					if (num < Mapping.Index)
					{
						Mapping.Counts[num]++;
					}
				}
			}

			internal void CountWithMask(int index)
			{
				// The short cast sign-extends, so mask 0xFFFF and word 0xFFFF yield -1 and the
				// value is skipped. This variant does not divide by Low.
				int num = (short)(Words[index] & Mapping.Mask) - Mapping.High;
				if (num >= 0)
				{
					if (num < Mapping.Counts.Length)
					{
						Interlocked.Increment(ref Mapping.Counts[num]);
					}
				}
			}

			internal void CountShifted(int index)
			{
				// Shifts left, masks, shifts right arithmetically by Bits, then offsets by High
				// and scales by Low.
				int num = ((((short)Words[index] << Mapping.Shift & Mapping.Mask) >> Mapping.Bits) - Mapping.High) / Mapping.Low;
				if (num >= 0)
				{
					if (num < Mapping.Counts.Length)
					{
						Interlocked.Increment(ref Mapping.Counts[num]);
					}
				}
			}

			internal void CountMasked(int index)
			{
				// The masked value itself is the bin, with no offset or scaling.
				int num = Words[index] & Mapping.Mask;
				if (num >= 0)
				{
					if (num < Mapping.Counts.Length)
					{
						Interlocked.Increment(ref Mapping.Counts[num]);
					}
				}
			}

			internal void CountLongShifted(int index)
			{
				// The uint cast makes the right shift logical, and the long subtraction keeps
				// large unsigned values from overflowing before the division.
				int num = (int)(((long)((uint)(Words[index] << Mapping.Shift & Mapping.Mask) >> Mapping.Bits) - Mapping.High) / Mapping.Low);
				if (num >= 0)
				{
					if (num < Mapping.Counts.Length)
					{
						Interlocked.Increment(ref Mapping.Counts[num]);
					}
				}
			}
		}

		private sealed class BulkDataMerger
		{
			public DicomDataSet Owner;

			public Func<Uri, string, HttpContent> UriResolver;

			public bool Strict;

			internal void ResolveBulkData(SequencePath path)
			{
				FrameLoadContext context;

				DicomAttribute targetAttribute = path.TargetAttribute;
				if (targetAttribute.BulkDataUri == null)
				{
					return;
				}
				context = new FrameLoadContext();
				context.Loader = this;
				context.Syntaxes = new List<string>();
				// Non-standard pixel data is loaded frame by frame. If the bare URI resolves to
				// content, it is treated as a single frame.
				if (targetAttribute.KeywordCode == Keyword.PixelData && DicomUtilities.IsNonStandardSyntax(Owner.OriginalTS))
				{
					context.FrameCount2 = Owner.FrameCount;
					if (UriResolver(new Uri(targetAttribute.BulkDataUri), null) != null)
					{
						context.FrameCount2 = 1;
					}
					context.FrameData = new byte[context.FrameCount2][];
					Parallel.For(0, context.FrameCount2, context.LoadFrame);
					// Frames that reported differing transfer syntaxes abort the merge with code
					// 999. Otherwise the one reported syntax, or OriginalTS if none, is used for
					// import.
					if (context.Syntaxes.Count > 1)
					{
						throw new DicomException(999, "Inconsistent transfer syntaxes");
					}
					Owner.ImportPixelData(context.FrameData, context.Syntaxes.FirstOrDefault() ?? Owner.OriginalTS);
				}
				else
				{
					Owner.LoadBulkData(targetAttribute, UriResolver, Strict);
				}
				// Clearing the URI makes a later call for this attribute return at the null check.
				targetAttribute.BulkDataUri = null;
			}
		}

		private sealed partial class FrameLoadContext
		{
			/// <summary>
			/// Collects the transfer syntaxes reported while frames load; more than one distinct
			/// entry fails the merge.
			/// </summary>
			public List<string> Syntaxes;

			public int FrameCount2;

			public byte[][] FrameData;

			public BulkDataMerger Loader;
		}
	}
}
