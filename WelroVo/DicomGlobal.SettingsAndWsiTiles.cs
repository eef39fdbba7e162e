/*
 * Holds library-wide static settings and reads where the tiles of a whole-slide image sit inside
 * the pixel data. Most properties pass straight through to static fields, and one is kept through
 * GetRegWord and SetRegWord. GenerateWsiTileOffsets reads the data set, then picks a reader by
 * layout: one span for uncompressed data, fragments in order when the basic offset table is empty,
 * or per-tile groups driven by that table. Each reader returns a list it has already filled, so no
 * stream reading is left for after the data set is disposed.
 */
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace WelroVo
{
	public static partial class DicomGlobal
	{
		public static bool ReuseOnlyExactArraySize
		{
			get
			{
				return isStrictParsing;
			}
			set
			{
				isStrictParsing = value;
			}
		}

		public static bool ReUseArrays
		{
			get
			{
				return isLazyLoading;
			}
			set
			{
				isLazyLoading = value;
			}
		}

		public static bool FailOnSuspiciousPreamble
		{
			get
			{
				return failOnSuspiciousPreamble;
			}
			set
			{
				failOnSuspiciousPreamble = value;
			}
		}

		public static List<FileSignature> PreambleFileSignatures
		{
			get
			{
				return fileSignatures;
			}
			set
			{
				fileSignatures = value;
			}
		}

		public static bool PreserveDoublePrecision
		{
			get
			{
				return isAnonymised;
			}
			set
			{
				isAnonymised = value;
			}
		}

		public static List<Keyword> DoublePrecisionDSAttributes
		{
			get
			{
				return doublePrecisionDSAttributes;
			}
			set
			{
				doublePrecisionDSAttributes = value;
			}
		}

		public static bool Enable10BitDisplay
		{
			get
			{
				return enable10BitDisplay;
			}
			set
			{
				enable10BitDisplay = value;
			}
		}

		public static int JpipInitialSize
		{
			get
			{
				return bufferSize;
			}
			set
			{
				bufferSize = value;
			}
		}

		public static bool DescriptionAsSerializationTag
		{
			get
			{
				return descriptionAsSerializationTag;
			}
			set
			{
				descriptionAsSerializationTag = value;
			}
		}

		/// <summary>
		/// Passes true as the third argument of MatrixExtensions.TransformRectangleF and returns
		/// that call's result unchanged.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static System.Drawing.RectangleF CustomTransform(Matrix ImageMatrix, System.Drawing.RectangleF Area)
		{
			return MatrixExtensions.TransformRectangleF(ImageMatrix, Area, true);
		}

		public static bool LogLicenceDetails
		{
			get
			{
				// A stored word above zero reads as true; 0 is the default when nothing is stored
				// yet.
				return GetRegWord("LogMachineIDInfo", 0) > 0;
			}
			set
			{
				SetRegWord("LogMachineIDInfo", value ? 1 : 0);
			}
		}

		public static bool IgnoreShortPixelData
		{
			get
			{
				return ignoreShortPixelData;
			}
			set
			{
				ignoreShortPixelData = value;
			}
		}

		public static bool RunningInDocker
		{
			get
			{
				return isValidationEnabled;
			}
			// The setter is private, so callers can only read this value.
			private set
			{
				isValidationEnabled = value;
			}
		}

		public static List<ushort> HologicCompressedDataAttributeElements
		{
			get
			{
				return GroupElementCodes;
			}
			set
			{
				GroupElementCodes = value;
			}
		}

		public static long BufferSize
		{
			get
			{
				return bufferSize2;
			}
			set
			{
				bufferSize2 = value;
			}
		}

		internal static List<FunctionalGroupTemplates.SharedEntry> CustomEnhancedMultiFramesMacros
		{
			get
			{
				return customEnhancedMultiFramesMacros;
			}
			set
			{
				customEnhancedMultiFramesMacros = value;
			}
		}

		public static IEnumerable<WsiTile> GenerateWsiTileOffsets(Stream stream)
		{
			using (DicomDataSet dicomDataSet = new DicomDataSet())
			{
				// ReadDataSet's return value is used as the stream position where reading of the
				// pixel data goes on.
				long value = dicomDataSet.ReadDataSet(stream);
				long fragmentCount = 0L;
				stream.Position = value;
				if (DicomHelpers.IsUncompressedSyntax(dicomDataSet.OriginalTS))
				{
					// Uncompressed data is one span, so it becomes a single tile holding a single
					// fragment.
					return ReadSingleFragmentTile(stream, ref fragmentCount);
				}
				ushort group = DicomReader.ReadUInt16(stream);
				ushort element = DicomReader.ReadUInt16(stream);
				// 65534 and 57344 are FFFE and E000 in hex, the DICOM item tag, so this first item
				// must be the basic offset table.
				if (group == 65534 && element == 57344)
				{
					uint offsetTableLength = DicomReader.ReadUInt32(stream);
					if (offsetTableLength == 0)
					{
						// An empty offset table gives no tile boundaries, so every fragment goes
						// into one tile.
						return ReadFragmentTiles(stream, ref fragmentCount);
					}
					return ReadTileSet(stream, offsetTableLength, ref fragmentCount);
				}
				throw new DicomException(999, $"Basic offset table was not found. It was: ({group:X4},{element:X4})");
			}
		}

		private static IList<WsiTile> ReadSingleFragmentTile(Stream stream, ref long fragmentCount)
		{
			// Steps back over the 4-byte length just read so it can be read again; the fragment
			// then begins at the position right after it.
			stream.Position -= 4L;
			uint length = DicomReader.ReadUInt32(stream);
			fragmentCount++;
			return new List<WsiTile>
			{
				new WsiTile
				{
					Index = 0,
					Fragments = new List<WsiTileFragment>
					{
						new WsiTileFragment
						{
							Index = 0,
							Length = length,
							Offset = stream.Position
						}
					}
				}
			};
		}

		private static IList<WsiTile> ReadFragmentTiles(Stream stream, ref long fragmentCount)
		{
			List<WsiTileFragment> list = new List<WsiTileFragment>();
			Tuple<bool, uint> tuple = ReadItemHeader(stream);
			// Stops at the first header that ReadItemHeader reports as not an item, such as a
			// sequence delimiter.
			while (tuple.Item1)
			{
				WsiTileFragment item = new WsiTileFragment
				{
					Index = list.Count,
					Length = tuple.Item2,
					Offset = stream.Position
				};
				list.Add(item);
				fragmentCount++;
				// Skips the fragment's bytes so the next read lands on the next item header.
				stream.Position += item.Length;
				tuple = ReadItemHeader(stream);
			}
			return new List<WsiTile>
			{
				new WsiTile
				{
					Index = 0,
					Fragments = list
				}
			};
		}

		private static IList<WsiTile> ReadTileSet(Stream stream, uint offsetTableLength, ref long fragmentCount)
		{
			List<uint> list = ReadBasicOffsetTable(stream, offsetTableLength);
			List<WsiTile> list2 = new List<WsiTile>(list.Count);
			// Offsets in the table count from this position, the first byte of the first
			// fragment's item tag.
			long firstFragmentPosition = stream.Position;
			int index = 0;
			while (true)
			{
				if (index >= list.Count)
				{
					return list2;
				}
				// A stream that ends early gives back only the tiles read so far, with no
				// exception.
				if (stream.Position >= stream.Length)
				{
					break;
				}
				uint? nextOffset;
				// The last tile has no next offset, so its end is not known from the table.
				if (index >= list.Count - 1)
				{
					nextOffset = null;
				}
				else
				{
					nextOffset = list[index + 1];
				}
				List<WsiTileFragment> fragments = ReadTileFragments(stream, list[index], nextOffset, firstFragmentPosition, ref fragmentCount);
				WsiTile item = new WsiTile
				{
					Fragments = fragments,
					Index = index
				};
				list2.Add(item);
				index++;
			}
			return list2;
		}

		private static List<uint> ReadBasicOffsetTable(Stream stream, uint offsetTableLength)
		{
			// Rejects a table longer than the bytes left in the stream before any list space is
			// set aside.
			if (offsetTableLength > stream.Length - stream.Position)
			{
				throw new DicomException(999, $"Basic offset table length {offsetTableLength} exceeds the remaining data in the stream");
			}
			// Each entry is 4 bytes, so a 12-byte table gives 3 offsets; any leftover bytes under
			// 4 are not read.
			uint count = offsetTableLength / 4u;
			List<uint> list = new List<uint>((int)count);
			int index = 0;
			while (index < count)
			{
				list.Add(DicomReader.ReadUInt32(stream));
				index++;
			}
			return list;
		}

		private static List<WsiTileFragment> ReadTileFragments(Stream stream, uint offset, uint? nextOffset, long basePosition, ref long fragmentCount)
		{
			List<WsiTileFragment> list = new List<WsiTileFragment>();
			if (!nextOffset.HasValue)
			{
				Tuple<bool, uint> lastHeader = ReadItemHeader(stream);
				WsiTileFragment lastItem = new WsiTileFragment
				{
					Index = list.Count,
					Length = lastHeader.Item2,
					Offset = basePosition + offset + 8
				};
				list.Add(lastItem);
				fragmentCount++;
				stream.Position += lastItem.Length;
				return list;
			}
			// Reads items until the stream reaches the next tile's start, base plus nextOffset.
			while (stream.Position < basePosition + nextOffset.Value)
			{
				if (stream.Position >= stream.Length)
				{
					break;
				}
				Tuple<bool, uint> tuple = ReadItemHeader(stream);
				uint length = tuple.Item2;
				// Items of zero length add no fragment, but the loop still moves on to the next
				// header.
				if (length != 0)
				{
					WsiTileFragment item = new WsiTileFragment
					{
						Index = list.Count,
						Length = tuple.Item2,
						Offset = stream.Position
					};
					list.Add(item);
					fragmentCount++;
				}
				stream.Position += length;
			}
			return list;
		}
	}
}
