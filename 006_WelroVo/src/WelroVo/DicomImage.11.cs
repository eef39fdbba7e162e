/*
 * Works out display settings and pixel sources for a DICOM image: the default window centre and
 * width, expanded palette colour lookup tables, histograms, and pixel data taken from a file or a
 * per-frame callback. ApplyWindowDefaults picks the window from dataset values, the computed pixel
 * range or the bit depth, and sets the two flags that let TryGetWindow skip waiting for decoding.
 * BuildPaletteLookup turns normal, large or segmented palette data into 16-bit tables indexed by
 * stored value, using FillLutRange to expand segments, and SplitPixelBytes cuts those tables down
 * to 8 bits. The pixel-source methods add a new pixel attribute to DataSet, and
 * SetPixelDataAndImport then reads frame 1 back to record lossy compression.
 */
using System;
using System.IO;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;
using System.ComponentModel;
using WelroVo.DicomUIDs;

namespace WelroVo
{
	/// <summary>
	/// Represents a DICOM single image instance (a DICOM object that contains one or more pixel frames).
	/// </summary>
	public partial class DicomImage : IDisposable
	{
		/// <summary>
		/// Returns the current Width and Level, first waiting for the frame to decode unless both
		/// flags set by ApplyWindowDefaults are already true; with wait false and decoding pending
		/// it returns false with zeros.
		/// </summary>
		internal bool TryGetWindow(out float level, out float width, bool wait)
		{
			if (DataSet != null && !(hasLevelOverride && defaultsApplied))
			{
				IDecodeSession unpack = DataSet.GetDecompressor(DataSet.OriginalTS, Frame, false) as IDecodeSession;
				PixelRequest time = DataSet.CreateDefaultPixelRequest(wait ? RequestType.Synchronous : RequestType.Asynchronous);
				if (unpack != null && !unpack.IsReady(time))
				{
					// Queues background decoding of this frame; the synchronous caller then blocks
					// on the request's event until it is signalled.
					JpipWorkerPool.EnqueueItem(new PixelFrameSource(this, time, 6000, true, true));
					if (!wait)
					{
						width = 0;
						level = 0;
						return false;
					}
					time.Event.WaitOne();
				}
			}
			width = Width;
			level = Level;
			// A zero width is reported as 1, so callers can divide by it.
			if (width == 0)
				width = 1;
			return true;
		}
		/// <summary>
		/// Sets a file to use for the pixel data.
		/// </summary>
		/// <param name="FileName">The file containing the image pixels</param>
		/// <param name="InitialOffset">The number of bytes to skip prior to reading pixel data</param>
		/// <param name="FrameOffset">The number of bytes between frame data</param>
		public void SetPixelFile(string FileName, long InitialOffset, long FrameOffset)
		{
			StreamPixelDecoder externalPixelFile;
			DicomAttribute dicomAttribute;
			externalPixelFile = new StreamPixelDecoder();
			// Pixels read from the file are treated as explicit VR little endian, starting
			// InitialOffset bytes in, with FrameOffset bytes between frames.
			externalPixelFile.OpenFile(FileName, InitialOffset, FrameOffset, TransferSyntaxes.ExplicitVRLittleEndian);
			dicomAttribute = new DicomAttribute(this, externalPixelFile);
			DataSet.Add(dicomAttribute);
		}
		/// <summary>
		/// With preserveExisting false both stored values are replaced and the lookup tables are
		/// invalidated; with it true, a value is kept once its flag is set.
		/// </summary>
		internal void ApplyWindowDefaults(bool preserveExisting)
		{
			float center;
			float width;
			if (DataSet.BitsAllocated == 1)
			{
				width = 1;
				center = 0.5f;
			}
			else
			{
				VOILUTFunction = DataSet.VoiLUTFunction;
				// Only the first value of each attribute is used. If parsing throws, fromDataSet
				// stays false, though center may already hold the parsed value.
				DicomAttribute centerAttribute = DataSet.FindAttribute(Keyword.FrameVOILUTSequence, Keyword.WindowCenter, 1);
				DicomAttribute widthAttribute = DataSet.FindAttribute(Keyword.FrameVOILUTSequence, Keyword.WindowWidth, 1);
				center = 0;
				width = 0;
				bool fromDataSet = false;
				if (centerAttribute != null && widthAttribute != null && centerAttribute.ExistsWithValue && widthAttribute.ExistsWithValue)
				{
					try
					{
						center = ImageUtilities.ParseFloat(centerAttribute.GetValueAt(1));
						width = ImageUtilities.ParseFloat(widthAttribute.GetValueAt(1));
						fromDataSet = true;
					}
					catch
					{
					}
				}
				if (HasValidData())
				{
					// A width of 0 here means the dataset gave no usable window, so the window
					// spans the measured pixel range, e.g. min 100 and max 300 give center 200 and
					// width 200.
					if (width == 0)
					{
						float minimum;
						float maximum;
						DataSet.ComputeMinAndMax(out minimum, out maximum, DicomGlobal.GetRegWord("HistogramTail", 0) / 1000f, modalityLut > 0, true, DataSet.CreateDefaultPixelRequest(RequestType.Synchronous));
						DataSet.GetAttributeByKeyword(Keyword.RescaleSlope);
						center = (minimum + maximum) / 2;
						width = Math.Abs(maximum - minimum);
						if (width == 0)
							width = 1;
					}
				}
				else if (!fromDataSet && DataSet.EffectivePhotometricInterpretation == "PALETTE COLOR")
				{
					center = 128;
					width = 256;
				}
				else if (!fromDataSet)
				{
					// Subtraction binds before the shift, so 12 bits stored give center 2048 and
					// width 4095; signed pixels (representation 1) centre on 0 instead.
					center = 1 << DataSet.BitsStored - 1;
					width = (1 << DataSet.BitsStored) - 1;
					if (DataSet[Keyword.PixelRepresentation].GetFirstUInt16() == 1)
						center = 0;
				}
				DicomAttribute recommendedViewingMode = DataSet.GetAttributeByKeyword(Keyword.RecommendedViewingMode);
				// A "SUB" viewing mode centres a computed window on 0, but never changes a window
				// read from the dataset.
				if (!fromDataSet && recommendedViewingMode.ExistsWithValue && recommendedViewingMode.String == "SUB")
					center = 0;
			}
			// The width is guarded by hasLevelOverride and the centre by defaultsApplied; both
			// flags are set afterwards, so a second preserving call changes neither.
			if (!preserveExisting || !hasLevelOverride)
				windowWidth = width;
			if (!preserveExisting || !defaultsApplied)
				scaleFactor = center;
			defaultsApplied = true;
			hasLevelOverride = true;
			if (!preserveExisting)
				InvalidateLookupTables();
		}
		internal void SplitPixelBytes(out byte[] redBytes, out byte[] greenBytes, out byte[] blueBytes)
		{
			int count;
			ushort[] red;
			ushort[] green;
			ushort[] blue;
			BuildPaletteLookup(out red, out green, out blue);
			// More than 9 bits allocated needs a 65536-entry table, otherwise 256 entries,
			// matching BuildPaletteLookup.
			if (DataSet.BitsAllocated > 9)
				count = 65536;
			else
				count = 256;
			redBytes = ImageUtilities.NewByteArray(count);
			greenBytes = ImageUtilities.NewByteArray(count);
			blueBytes = ImageUtilities.NewByteArray(count);
			for (int i = 0; i < count; i++)
			{
				// Keeps the high byte of each 16-bit entry, e.g. 0xFF00 becomes 0xFF.
				redBytes[i] = (byte)(red[i] >> 8);
				greenBytes[i] = (byte)(green[i] >> 8);
				blueBytes[i] = (byte)(blue[i] >> 8);
			}
		}
		internal void BuildPaletteLookup(out ushort[] redLut, out ushort[] greenLut, out ushort[] blueLut)
		{
			ushort[] red;
			ushort[] green;
			ushort[] blue;
			// Only the red descriptor is read; its first mapped value and entry count set the
			// range for all three channels.
			DicomAttribute descriptor = DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableDescriptor);
			int shift = 0;
			int count;
			if (DataSet.BitsAllocated > 9)
				count = 65536;
			else
				count = 256;
			int firstValue = 0;
			int lastValue = count;
			if (descriptor.ExistsWithValue)
			{
				ushort[] values = ImageUtilities.BytesToUShorts(descriptor.ByteArrayData);
				// Descriptor words are entry count (0 meaning 65536), first mapped value, then
				// bits per entry.
				int bits = values[2];
				int entries = values[0];
				if (entries == 0)
					entries = 65536;
				// If the data holds at least two bytes per entry it is read as 16-bit whatever the
				// descriptor says; e.g. 256 entries with 8 bits and 256 bytes of data keep shift
				// 8, but 512 bytes force 16 bits.
				if (DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ExistsWithValue && DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ByteArrayData.Length >= 2 * entries)
					bits = 16;
				shift = 16 - bits;
				firstValue = values[1];
				lastValue = firstValue + entries;
			}
			if (DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ExistsWithValue)
			{
				// Shift 8 means one byte per entry, so 256 bytes are copied directly instead of
				// being paired into 16-bit words.
				if (shift == 8)
				{
					byte[] array = DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ByteArrayData;
					byte[] array2 = DataSet.GetAttributeByKeyword(Keyword.GreenPaletteColorLookupTableData).ByteArrayData;
					byte[] array3 = DataSet.GetAttributeByKeyword(Keyword.BluePaletteColorLookupTableData).ByteArrayData;
					red = ImageUtilities.NewUShortArray(256);
					green = ImageUtilities.NewUShortArray(256);
					blue = ImageUtilities.NewUShortArray(256);
					for (int i = 0; i < 256; i++)
					{
						red[i] = array[i];
						green[i] = array2[i];
						blue[i] = array3[i];
					}
				}
				else
				{
					red = ImageUtilities.BytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.RedPaletteColorLookupTableData).ByteArrayData);
					green = ImageUtilities.BytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.GreenPaletteColorLookupTableData).ByteArrayData);
					blue = ImageUtilities.BytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.BluePaletteColorLookupTableData).ByteArrayData);
				}
			}
			else if (DataSet.GetAttributeByKeyword(Keyword.LargeRedPaletteColorLookupTableData).ExistsWithValue)
			{
				red = ImageUtilities.BytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.LargeRedPaletteColorLookupTableData).ByteArrayData);
				green = ImageUtilities.BytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.LargeGreenPaletteColorLookupTableData).ByteArrayData);
				blue = ImageUtilities.BytesToUShorts(DataSet.GetAttributeByKeyword(Keyword.LargeBluePaletteColorLookupTableData).ByteArrayData);
			}
			else if (DataSet.GetAttributeByKeyword(Keyword.SegmentedRedPaletteColorLookupTableData).ExistsWithValue)
			{
				red = ReadLutValues(Keyword.RedPaletteColorLookupTableDescriptor, Keyword.SegmentedRedPaletteColorLookupTableData);
				green = ReadLutValues(Keyword.GreenPaletteColorLookupTableDescriptor, Keyword.SegmentedGreenPaletteColorLookupTableData);
				blue = ReadLutValues(Keyword.BluePaletteColorLookupTableDescriptor, Keyword.SegmentedBluePaletteColorLookupTableData);
			}
			else
			{
				// No normal, large or segmented palette data exists, so no table can be built.
				throw new DicomException((ErrorContext)null, 475);
			}
			if (lastValue > count)
				lastValue = count;
			redLut = ImageUtilities.NewUShortArray(count);
			greenLut = ImageUtilities.NewUShortArray(count);
			blueLut = ImageUtilities.NewUShortArray(count);
			int minimum;
			int maximum;
			// The shift is recomputed from the red maximum so the largest entry fills 16 bits; a
			// maximum of 255 stops at shift 8 and 4095 at shift 4. Green and blue use the same
			// shift.
			ImageUtilities.FindMinMax(red, out minimum, out maximum, false, 0, 65535, false);
			shift = 16;
			while (1 << 16 - shift < maximum)
				shift--;
			// Stored values below the first mapped value take the first entry and those past the
			// table take the last; e.g. first value 100 with 50 entries maps 100 to 149 through
			// the table, 0 to 99 to entry 0 and 150 upwards to entry 49.
			for (int i = 0; i < firstValue; i++)
			{
				redLut[i] = (ushort)(red[0] << shift);
				greenLut[i] = (ushort)(green[0] << shift);
				blueLut[i] = (ushort)(blue[0] << shift);
			}
			for (int i = firstValue; i < lastValue; i++)
			{
				redLut[i] = (ushort)(red[i - firstValue] << shift);
				greenLut[i] = (ushort)(green[i - firstValue] << shift);
				blueLut[i] = (ushort)(blue[i - firstValue] << shift);
			}
			for (int i = lastValue; i < count; i++)
			{
				redLut[i] = (ushort)(red[lastValue - firstValue - 1] << shift);
				greenLut[i] = (ushort)(green[lastValue - firstValue - 1] << shift);
				blueLut[i] = (ushort)(blue[lastValue - firstValue - 1] << shift);
			}
		}
		private ushort[] ReadLutValues(Keyword descriptorKeyword, Keyword dataKeyword)
		{
			ushort[] descriptor = ImageUtilities.BytesToUShorts(DataSet.GetAttributeByKeyword(descriptorKeyword).ByteArrayData);
			DicomAttribute data = DataSet.GetAttributeByKeyword(dataKeyword);
			ushort[] segments = ImageUtilities.BytesToUShorts(data.ByteArrayData);
			// Words are counted from the attribute's byte length, and FillLutRange clamps this to
			// the converted array.
			int segmentEnd = (int)data.ByteLength / 2;
			int entries = descriptor[0];
			if (entries == 0)
				entries = 65536;
			ushort[] result = ImageUtilities.NewUShortArray(entries);
			int position = 0;
			// The top level may run up to 65535 segments; indirect segments pass their own count
			// as the limit.
			FillLutRange(ref result, ref position, entries, segments, 0, segmentEnd, 65535);
			return result;
		}
		private void FillLutRange(ref ushort[] table, ref int position, int length, ushort[] segments, int index, int end, int maxSegments)
		{
			if (end > segments.Length)
				end = segments.Length;
			if (length > table.Length)
				length = table.Length;
			// Each segment needs at least its opcode and count words, hence index + 1 < end.
			// Opcodes other than 0, 1 and 2 have these two words consumed and are skipped.
			for (int segment = 0; position < length && index + 1 < end && segment < maxSegments; segment++)
			{
				int segmentStart = index;
				int opcode = segments[index++];
				int count = segments[index++];
				switch (opcode)
				{
					case 0:
						// Discrete segment: copies count values, stopping early at the data end or
						// a full table.
						for (int i = 0; i < count && index < end && position < length; i++)
							table[position++] = segments[index++];
						break;
					case 1:
						{
							if (index >= end)
							{
								index = end;
								break;
							}
							int target = segments[index++];
							// Linear segment: ramps from the last written entry, or from the
							// target if the table is empty, in count steps ending on the target;
							// start 0, target 100 and count 4 give 25, 50, 75, 100. A count of 0
							// writes nothing.
							int start = position > 0 ? table[position - 1] : target;
							for (int step = 1; step <= count && position < length; step++)
								table[position++] = (ushort)(start + (target - start) * step / count);
							break;
						}
					case 2:
						{
							if (index + 1 >= end)
							{
								index = end;
								break;
							}
							// Indirect segment: a 32-bit byte offset, low word first, halved to a
							// word index.
							long offset = segments[index++];
							offset += (long)segments[index++] << 16;
							offset /= 2;
							// Only earlier offsets are followed, and the replay ends at this
							// segment's start, so each nested call covers a shorter range and the
							// recursion ends.
							if (offset >= 0 && offset < segmentStart)
								FillLutRange(ref table, ref position, length, segments, (int)offset, segmentStart, count);
							break;
						}
				}
			}
		}
		/// <summary>
		/// Gets a histogram of the pixel values of the image.
		/// </summary>
		public int[] Histogram(int MinValue, int MaxValue, int BinSize)
		{
			// Builds a synchronous full-image request at the current zoom for DataSet to gather
			// the counts.
			PixelRequest request = new PixelRequest(PixelRequest.UnitBounds, Zoom, RequestType.Synchronous, 1, 1);
			return DataSet.BuildLookupTable(MinValue, MaxValue, BinSize, DataSet, request);
		}
		internal int[] GetHistogramBins(int minValue, int maxValue, int binSize, PixelRequest request)
		{
			return DataSet.ReadPixelValues(minValue, maxValue, binSize, DataSet, request);
		}
		/// <summary>
		/// Sets the window and level to the default values specified in the data set, or if not available to default values based on the data set type.
		/// </summary>
		public void SetDefaultWindows()
		{
			// Discards any stored window and rebuilds the lookup tables.
			ApplyWindowDefaults(false);
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void SetPixelDataAndImport(string TransferSyntax, int FrameCount, Func<int, Stream> GetData)
		{
			// NumberOfFrames is added before the callback source so frame requests know how many
			// frames exist.
			DataSet.Add(Keyword.NumberOfFrames, FrameCount);
			SetPixelData(TransferSyntax, GetData);
			IImporter importer = CodecGlobal.CreateImporter(TransferSyntax, true);
			// Works only after SetPixelData, since DataSet.Pixels must now be a
			// CallbackPixelSource; frame 1's stream is what the importer inspects.
			Stream pixels = (DataSet.Pixels as CallbackPixelSource).GetFrameStream(1, DataSet);
			ImportArguments importArguments = new ImportArguments(DataSet, pixels, null, TransferSyntax);
			// The importer reads the stream without taking its pixels in, then its LossyType and
			// the stream length are recorded as lossy compression.
			importArguments.ImportPixelData = false;
			importer.Import(importArguments);
			SetLossyCompression(importArguments.LossyType, pixels.Length);
		}
		/// <summary>
		/// Sets compressed pixel data, supplied frame by frame through a callback.
		/// </summary>
		/// <param name="TransferSyntax">The transfer syntax of the compressed data</param>
		/// <param name="GetData">Returns the stream holding the compressed data of a frame</param>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void SetPixelData(string TransferSyntax, Func<int, Stream> GetData)
		{
			CallbackPixelSource pxa;
			DicomAttribute dicomAttribute;
			// Frames are fetched by calling GetData with a frame number when needed; the new
			// attribute is added to DataSet as its pixel source.
			pxa = new CallbackPixelSource(TransferSyntax, GetData);
			dicomAttribute = new DicomAttribute(this, pxa);
			DataSet.Add(dicomAttribute);
		}
	}
}
