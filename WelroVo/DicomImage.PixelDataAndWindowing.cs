using System;
using WelroVo.Enums;
using WelroVo.DicomCodecs;
using WelroVo.DicomUIDs;
using System.IO;
using Math=System.Math;

namespace WelroVo
{
	public partial class DicomImage : IDisposable
	{
		/// <summary>
		/// Sets the pixel data to be read from the specified file.
		/// </summary>
		/// <param name="FileName">The file name containing the pixel data.</param>
		/// <param name="TransferSyntax">The transfer syntax of the file.</param>
		/// <param name="InitialOffset">The offset into the file of the data.</param>
		/// <param name="FrameOffset">The length of each frame in the data.</param>
		public void SetPixelFile(string FileName, string TransferSyntax, long InitialOffset, long FrameOffset)
		{
			if (DicomHelpers.IsNonNativeSyntax(TransferSyntax))
			{
				// The file is reopened for each frame that is requested, so it must still exist
				// when the frames are read.
				var external = new StreamCache(TransferSyntax, frame => new FileStream(FileName, FileMode.Open, FileAccess.Read), CacheMode);
				var da = new DicomAttribute((DicomDataSet)this, external);
				DataSet.Add(da);
				DataSet.transferSyntax = TransferSyntax;
			}
			else
			{
				var internalpt = new StreamPixelData();
				internalpt.OpenFile(FileName, InitialOffset, FrameOffset, TransferSyntax);
				DataSet.Add(new DicomAttribute((DicomDataSet)this, internalpt));
			}
		}


		/// <summary>
		/// Sets the pixel data using a function that fetches the data, then runs the importer for the
		/// transfer syntax over the first frame.
		/// </summary>
		/// <param name="TransferSyntax">Transfer syntax of the data</param>
		/// <param name="FrameCount">The number of frames</param>
		/// <param name="GetData">A function that returns the data for a frame number</param>
		public void SetPixelDataAndImport(string TransferSyntax, int FrameCount, Func<int, Stream> GetData)
		{
			// NumberOfFrames is set before the importer runs, so the importer sees the frame
			// count.
			DataSet.Add(Keyword.NumberOfFrames, FrameCount);

			SetPixelData(TransferSyntax, GetData);

			var importer = CodecGlobal.GetImporter(TransferSyntax, true);
			var m = (DataSet.Pixels as StreamCache).OpenFrameStream(1, DataSet);
			var args = new ImportArguments(DataSet, m, null, TransferSyntax)
							   {
								   ImportPixelData = false
							   };
			importer.Import(args);

			// The size of the first frame is used as the compressed length for the
			// lossy-compression record.
			AddLossyCompression(args.LossyType, m.Length);
		}

		/// <summary>
		/// Sets the pixel data using a function that fetches the data.
		/// </summary>
		/// <param name="TransferSyntax">Transfer syntax of the data</param>
		/// <param name="GetData">A function that returns the data for a frame number</param>
		public void SetPixelData(String TransferSyntax, Func<int,Stream> GetData)
		{
			var nonnative = DicomHelpers.IsNonNativeSyntax(TransferSyntax);

			if (nonnative)
			{
				var ext=new StreamCache(TransferSyntax, GetData, CacheMode);

				var da = new DicomAttribute((DicomDataSet)this, ext);
				DataSet.Add(da);
				DataSet.transferSyntax = TransferSyntax;
			}
			else
			{
				var geti = new CachedFrameStore(TransferSyntax, GetData, CacheMode);

				var da = new DicomAttribute((DicomDataSet)this, geti);
				DataSet.Add(da);
				DataSet.transferSyntax = TransferSyntax;
			}
		}

		private ushort[] ReadLookupTable(Keyword Lut, Keyword Data)
		{
			var LUT = DicomHelpers.BytesToUShortCopy(DataSet.GetAttributeByKeyword(Lut).ByteArrayData);
			var attdata = DataSet.GetAttributeByKeyword(Data);
			var Aa_bits = DicomHelpers.BytesToUShortCopy(attdata.ByteArrayData);
			var Aa_bits_length = (Int32)attdata.DataLength / 2;

			// The first descriptor word is the number of entries, and zero means 65536.
			int limit = LUT[0];
			if (limit == 0) limit = 0x10000;

			var Ba_bits = DicomHelpers.CreateUShortArray(limit);
			var n = 0;
			// Passes ushort.MaxValue as the segment limit, so only the table length and data
			// length end the top-level expansion.
			ExpandLookupSegments(ref Ba_bits, ref n, limit, Aa_bits, 0, Aa_bits_length, ushort.MaxValue);
			return Ba_bits;
		}

		/// <summary>
		/// Expands segmented lookup data into Ba_bits, starting at index n, which is advanced and
		/// shared with recursive calls. Each segment is an opcode word and a length word, then
		/// data. Stops on any truncated or out-of-range segment, leaving the remaining entries as
		/// created.
		/// </summary>
		private void ExpandLookupSegments(ref ushort[] Ba_bits, ref int n, int Ba_length, ushort[] Aa_bits, int Aa_bits_n, int Aa_bits_length, int maxSegments)
		{
			var count = 0;

			Ba_length = Math.Min(Ba_length, Ba_bits.Length);
			Aa_bits_length = Math.Min(Aa_bits_length, Aa_bits.Length);

			while (n < Ba_length && Aa_bits_n < Aa_bits_length && count < maxSegments)
			{
				var segmentStart = Aa_bits_n;
				if (Aa_bits_n + 2 > Aa_bits_length)
					return;
				int opcode = Aa_bits[Aa_bits_n++];
				int length = Aa_bits[Aa_bits_n++];

				switch (opcode)
				{
					// discrete segment, copy the values
					case 0:
						for (var i = 0; i < length; i++)
						{
							if (n >= Ba_length || Aa_bits_n >= Aa_bits_length)
								return;
							Ba_bits[n++] = Aa_bits[Aa_bits_n++];
						}
						break;

					// linear segment, interpolate from the last value
					case 1:
						{
							// A linear segment needs a previous output value to start from, so it
							// cannot come first.
							if (Aa_bits_n >= Aa_bits_length || n == 0)
								return;
							int currentValue = Aa_bits[Aa_bits_n++];
							int lastValue = Ba_bits[n - 1];
							for (var bucks = 1; bucks <= length && n < Ba_length; bucks++)
								Ba_bits[n++] = (ushort)(lastValue + (long)(currentValue - lastValue) * bucks / length);
						}
						break;

					// indirect segment, 32-bit offset to earlier segments
					case 2:
						{
							if (Aa_bits_n + 2 > Aa_bits_length)
								return;
							// The offset is two 16-bit words, low word first, giving a byte
							// offset. Dividing by two turns it into a word index, so words 0x0008
							// and 0x0000 give byte 8, word 4.
							long offset = Aa_bits[Aa_bits_n++];
							offset += ((long)Aa_bits[Aa_bits_n++] << 16);
							offset /= 2;
							// Only segments that start before this one may be referenced, which
							// stops an indirect segment pointing at itself or forward and
							// recursing without end.
							if (offset >= segmentStart)
								return;
							int explicitlength = (int)offset;
							// Replays the earlier segments up to this one, with the segment length
							// used as the number of segments to expand rather than a number of
							// entries.
							ExpandLookupSegments(ref Ba_bits, ref n, Ba_length, Aa_bits, explicitlength, segmentStart, length);
						}
						break;
				}

				count++;
			}
		}

		internal bool TryGetWindowRange(out float Level, out float Width, bool Legacy)
		{
			// Decoding runs only if the window range may not have been computed yet. When an
			// explicit level and area are both already set, the stored values are returned
			// directly.
			if (DataSet != null && (!areaDirty || !hasExplicitLevel))
			{
				var decoder = DataSet.GetFrameDecompressor(DataSet.OriginalTS, Frame, false) as IPixelDecoder;
				var ds = DataSet;
				var request = ds.CreatePixelRequest(Legacy ? RequestType.Synchronous : RequestType.Background);

				if (decoder != null && !decoder.TryDecode(request))
				{
					JpipWorkers.Register(new FrameRequest2(this, request, 6000, true, true));
					// In asynchronous mode the caller is told that no values are ready yet, and
					// the registered request finishes the decode later. In legacy mode the caller
					// blocks until the decode signals.
					if (!Legacy)
					{
						Level = Width = 0;
						return false;
					}
					request.Event.WaitOne();
				}
			}

			Width = this.Width;
			Level = this.Level;
			// A zero width is replaced by 1 so that later division by the width cannot fail.
			if (Width == 0)
				Width = 1;
			return true;
		}

	/// <summary>
	/// Sets the default window level and width for the image.
	/// </summary>
	public void SetDefaultWindows()
	{
		ComputeWindowing(false);
	}

	internal void ComputeWindowing(bool Legacy)
	{
		float center, width;

		if (DataSet.BitsAllocated == 1)
		{
			center = 0.5f;
			width = 1;
		}
		else
		{
			var fvl = DataSet.FindAttribute(Keyword.FrameVOILUTSequence, Keyword.WindowCenter, 1);
			var fvw = DataSet.FindAttribute(Keyword.FrameVOILUTSequence, Keyword.WindowWidth, 1);
			var ds = DataSet.FunctionalGroupDataSet(Keyword.FrameVOILUTSequence, 1);

			if (ds != null)
				VOILUTFunction = ds.VoiLUTFunction;
			else
				VOILUTFunction = DataSet.VoiLUTFunction;

			center = 0;
			width = 0;
			var found = false;

			if (fvl != null && fvw != null && fvl.ExistsWithValue && fvw.ExistsWithValue)
			{
				try
				{
					center = DicomHelpers.ParseFloatInvariant(fvl.GetValueAt(1));
					width = DicomHelpers.ParseFloatInvariant(fvw.GetValueAt(1));
					found = true;
				}
				catch (Exception e)
				{
					global::Logger.LogException(null, e, "Error in SetDefaultWindows");
				}
			}

			if (HasUncompressedData())
			{
				if (width == 0)
				{
					// HistogramTail is read in thousandths, so a setting of 5 trims 0.005 from the
					// range.
					DataSet.ComputePixelRange(out float min, out float max, DicomGlobal.GetRegWord("HistogramTail", 0) / 1000f, ModalityLUT > 0, true, DataSet.CreatePixelRequest(RequestType.Synchronous));
					center = (min + max) / 2;
					width = Math.Abs(max - min);
					if (width == 0)
						width = 1;
				}
			}
			// A stored window applies to monochrome images only; others get a default.
			else if (DataSet.EffectivePhotometricInterpretation == "PALETTE COLOR")
			{
				center = 128;
				width = 256;
			}
			else
			{
				// The default centre is the middle of the stored range, for example BitsStored 12
				// gives centre 2048 and width 4095. Signed data has its centre at 0.
				center = 1 << DataSet.BitsStored - 1;
				width = (1 << DataSet.BitsStored) - 1;
				if (DataSet[Keyword.PixelRepresentation].ReadUInt16() == 1)
					center = 0;
			}

			var recommendViewing = DataSet.GetAttributeByKeyword(Keyword.RecommendedViewingMode);
			// A subtraction image with no stored window is centred on zero.
			if (!found && recommendViewing.ExistsWithValue && recommendViewing.String == "SUB")
				center = 0;
		}

		// In legacy mode, values that were already set explicitly are kept. In all other cases
		// they are overwritten.
		if (!Legacy || !areaDirty)
			zoomFactor = width;
		if (!Legacy || !hasExplicitLevel)
			levelValue = center;

		hasExplicitLevel = true;
		areaDirty = true;

		if (!Legacy)
			ResetLookupTableCache();
	}


	/// <summary>
	/// Returns the palette colour lookup tables as three 8-bit arrays, one for each colour.
	/// </summary>
	/// <param name="Red">A reference to a byte array for the red values.</param>
	/// <param name="Green">A reference to a byte array for the green values.</param>
	/// <param name="Blue">A reference to a byte array for the blue values.</param>
	internal void SplitPaletteChannels(out byte[] Red, out byte[] Green, out byte[] Blue)
	{
		GetPaletteColorLookup(out var R, out var G, out var B);

		int length;
		// More than 9 allocated bits uses a 65536-entry table, and anything else uses 256. Each
		// 16-bit entry keeps only its high byte, so 0xABCD becomes 0xAB.
		if (DataSet.BitsAllocated > 9)
			length = 0x10000;
		else
			length = 256;

		Red = DicomHelpers.CreateByteArray(length);
		Green = DicomHelpers.CreateByteArray(length);
		Blue = DicomHelpers.CreateByteArray(length);

		for (var n = 0; n < length; n++)
		{
			Red[n] = (byte)(R[n] >> 8);
			Green[n] = (byte)(G[n] >> 8);
			Blue[n] = (byte)(B[n] >> 8);
		}
	}

	}
}
