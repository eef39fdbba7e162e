/*
 * Adds JPEG support on top of SimpleCodec: it imports standalone JPEG files into a dataset,
 * prepares datasets for lossy output, and encodes and decodes JPEG pixel data. Import drops the
 * leading comment and APP0 segments, reads the frame header to fill in the image attributes, and
 * stores the trimmed bytes as one encapsulated fragment. PrepareFunction sets the offset, scale
 * and attributes that Compress later relies on. Compress turns a 1–100 quality into an encoder
 * scale. Decompress chooses between 16-bit decoding, the internal 8-bit decoder and the system
 * bitmap decoder.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using WelroVo;
using WelroVo.Internal;
using WelroVo.Enums;
using WelroVo.DicomCodecs;

class JpegCodec: SimpleCodec, IImporter, ICodecBase {

	/// <summary>
	/// Stays null when the parameterless constructor is used, so MaximumBits then reports 8.
	/// </summary>
	readonly string Transfersyntax;

	public JpegCodec(string Transfersyntax): base(0, true) {
		this.Transfersyntax = Transfersyntax;
	}

	public JpegCodec() : base(0, true) { }

	public override int MaximumBits {
		get {
			if (Transfersyntax == DicomUIDs.TransferSyntaxes.JPEGExtended)
				return 16;  // 12 bit stored as 16 bits in JE
			return 8;
		}
	}

	public bool Import(ImportArguments args) {

		args.SourceStream.Seek(0, SeekOrigin.Begin);
		byte[] bb = ImageUtilities.NewByteArray(args.SourceStream.Length);
		args.SourceStream.Read(bb, 0, (int)args.SourceStream.Length);

		// Starts at 2 to step over the start-of-image marker. Each segment length is big-endian
		// and counts its own two bytes but not the marker, so skip + 2 clears the whole segment: a
		// length of 16 at t = 2 moves t to 20. The scan stops at the first other marker, or at a
		// length that runs past the end.
		int t = 2;
		while (t + 3 < bb.Length)
			if (bb[t] == 255 && bb[t + 1] == 254) { // comment
				int skip = (bb[t + 2] << 8) + bb[t + 3];
				if (t + skip + 2 > bb.Length)
					break;
				t = t + skip + 2;
			}
			else if (bb[t] == 255 && bb[t + 1] == 224) { // APP0
				int skip = (bb[t + 2] << 8) + bb[t + 3];
				if (t + skip + 2 > bb.Length)
					break;
				t = t + skip + 2;
			}
			else
				break;

		// drop the skipped segments, keeping the start of image marker
		int left = bb.Length - t + 2;
		// Holds the two kept start-of-image bytes plus everything from t onward. For a 1000-byte
		// file with t = 20, left is 982.
		Byte[] vv = ImageUtilities.NewByteArray(left);
		Array.Copy(bb, vv, 2);
		Array.Copy(bb, t, vv, 2, left - 2);

		args.LossyType = "ISO_10918_1";
		JpegStreamCodec jpeg2 = new JpegStreamCodec(new MemoryStream(vv), null, args.DataSet.EffectivePhotometricInterpretation, new ReadBehaviours());
		jpeg2.ParseNextMarker(true);

		// Unless the AllowProgressiveImport registry word is nonzero, any frame other than SOF0 or
		// SOF1 makes Import return false before any attribute is added.
		if (jpeg2.currentMarker != ImageCodecBase.JpegMarker.StartOfFrame0
			&& jpeg2.currentMarker != ImageCodecBase.JpegMarker.StartOfFrame1
			&& DicomGlobal.GetRegWord("AllowProgressiveImport") == 0) {
			Logger.LogMessage(null, LogLevel.L_WARN, "Non-standard JPEG - will be decompressed");
			return false;
		}

		args.DataSet.Add(Keyword.Rows, jpeg2.frameHeight);
		args.DataSet.Add(Keyword.Columns, jpeg2.frameWidth);
		args.DataSet.Add(Keyword.BitsAllocated, 8);
		args.DataSet.Add(Keyword.BitsStored, 8);
		args.DataSet.Add(Keyword.HighBit, 7);
		args.DataSet.Add(Keyword.PixelRepresentation, 0);
		args.DataSet.Add(Keyword.DigitalImageFormatAcquired, "JPEG Import");

		// Any component count other than 1 is labelled as three-sample YBR_FULL_422 with
		// interleaved planes.
		if (jpeg2.frameComponentCount == 1) {
			args.DataSet.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
			args.DataSet.Add(Keyword.SamplesPerPixel, 1);
		} else {
			args.DataSet.Add(Keyword.PhotometricInterpretation, "YBR_FULL_422");
			args.DataSet.Add(Keyword.SamplesPerPixel, 3);
			args.DataSet.SetPlanarConfiguration(0);
		}

		args.DataSet.SetTransferSyntax(DicomUIDs.TransferSyntaxes.JPEGBaseline);

		// Without pixel import, only the attributes and the transfer syntax are set.
		if (!args.ImportPixelData)
			return true;

		EncapsulatedPixelReader im = new EncapsulatedPixelReader(DicomUIDs.TransferSyntaxes.JPEGBaseline);
		im.AppendFragment(vv);
		DicomAttribute da = new DicomAttribute(Keyword.PixelData, args.DataSet);
		da.pixels = im;
		args.DataSet.Add(da);

		return true;
	}

	public override string DecompressedPhotmetricInterpretation(DicomDataSet ds) {
		if (ds[Keyword.SamplesPerPixel].Exists)
			if (Convert.ToInt32(ds[Keyword.SamplesPerPixel].Value) == 3)
				return "RGB";
			else {
				// An empty string is returned for any sample count other than 3, and also when the
				// attribute is absent.
				return "";
			}

		return "";
	}

	public override void Decompress(DecompressionArguments args) {
		Array data = args.DestinationArray;

		// A BitsAllocated of 9–16 means two bytes per sample. A byte[] destination is decoded
		// through a ushort buffer of half its length and then block-copied byte for byte.
		if ((args.BitsAllocated + 7) / 8 != 1) {
			if (data is byte[]) {
				ushort[] uu = ImageUtilities.NewUShortArray(data.Length / 2);
				JpegStreamCodec jpeg = new JpegStreamCodec(args.SourceStream, uu, args.DataSet.EffectivePhotometricInterpretation, args.ReadBehaviour);
				jpeg.ParseNextMarker(false);
				Buffer.BlockCopy(uu, 0, data, 0, data.Length);
				return;
			}
			JpegStreamCodec jpeg2 = new JpegStreamCodec(args.SourceStream, data, args.DataSet.EffectivePhotometricInterpretation, args.ReadBehaviour);
			jpeg2.ParseNextMarker(false);
			return;
		}

		bool decoded = false;
		// The internal decoder runs only when configured or for RGB data. If it is skipped or
		// returns false, a bitmap loaded from the same SourceStream supplies the pixels.
		if (JpegLossy.DecompressionType == JpegDecompressionType.Internal || args.DataSet.EffectivePhotometricInterpretation == "RGB") {
			JpegStreamCodec jpeg3 = new JpegStreamCodec(args.SourceStream, data, args.DataSet.EffectivePhotometricInterpretation, args.ReadBehaviour);
			decoded = jpeg3.ParseNextMarker(false);
		}

		if (!decoded) {
			// fall back to the system decoder
			using (Bitmap bitmap = ImageUtilities.LoadBitmap(args.SourceStream)) {
				ImageUtilities.ExtractPixels(bitmap, args.DestinationArray as byte[], args.DataSet.Planes, 1, args.DataSet.Bytes, args.DataSet.Size);
			}
		}
	}

	public override void PrepareFunction(ModificationArguments ModificationArgs) {

		DicomDataSet ds = ModificationArgs.DataSet;

		if (ModificationArgs.PhotometricInterpretation.StartsWith("MONO")) {
			Single MinPixelValue = 0;
			Single MaxPixelValue = 0;
			ds.GetMinAndMax(out MinPixelValue, out MaxPixelValue, 0f, false);

			Int32 Smallest = (Int32)MinPixelValue;
			Int32 Largest = (Int32)MaxPixelValue;

			// Suppose the pixels range from -3000 to 3000. Then scale = 4095/6000 ≈ 0.6825 and
			// offset = 2048, so -3000 maps to about 0.5 and 3000 to about 4095.5, which roughly
			// fills 0–4095. Values within -2048..2047 are only shifted by 2048. Math.Min keeps
			// scale from rising above 1.
			if (Smallest < 0 || Largest > 4095) {
				if (Smallest < -2048 || Largest > 2047) {
					// scale to fit the 12 bit range
					Single scale = Math.Min(1, 4095f / (Largest - Smallest));
					ModificationArgs.offset = 2048 - (Largest + Smallest) * scale / 2f;
					ModificationArgs.scale = scale;
				} else
					ModificationArgs.offset = 2048;  // shift so negative values become unsigned
			} else if (ds[Keyword.PixelPaddingValue].Exists) {
				ModificationArgs.offset = 1e-9f;  // 0 seems to trigger defaults, 1e-9 undetectably small value
				ModificationArgs.scale = 1;
			}
		} else {
			// Colour input is requested as RGB while the dataset is labelled as 8-bit unsigned
			// YBR_FULL_422.
			ModificationArgs.RequestedColourSpace = "RGB";
			ds.Add(Keyword.SamplesPerPixel, 3);
			ds.Add(Keyword.PhotometricInterpretation, "YBR_FULL_422");
			ds.Add(Keyword.BitsAllocated, 8);
			ds.Add(Keyword.BitsStored, 8);
			ds.Add(Keyword.HighBit, 7);
			ds.Add(Keyword.PixelRepresentation, 0);
		}

		if (ModificationArgs.OutputTransferSyntax.Equals("1.2.840.10008.1.2.4.51")) {
			// For this output syntax, BitsStored is rounded up to 8 or 12, and HighBit and
			// PixelRepresentation follow from it.
			int BitsStored = Convert.ToInt16(ds[Keyword.BitsStored].Value) <= 8 ? 8 : 12;
			ds.Add(Keyword.BitsStored, BitsStored);
			ds.Add(Keyword.HighBit, BitsStored - 1);
			ds.Add(Keyword.PixelRepresentation, 0);
		}

		ModificationArgs.LossyDescription = "Lossy JPEG";
		ModificationArgs.LossyMethod = "ISO_10918_1";
	}

	public override void Compress(CompressionArguments args) {
		int bytes = (args.BitsAllocated + 7) / 8;
		ushort[] uu;
		Array data = args.SourceArray;
		JpegStreamCodec jepg;

		// The array goes straight to the encoder when its element type matches the sample width.
		// Otherwise its bytes are reinterpreted as a ushort array of half the length.
		if ((bytes == 1 && data is byte[]) || (bytes == 2 && data is ushort[]))
			jepg = new JpegStreamCodec(data, args.DestinationStream, args.WriteBehaviour);
		else {
			uu = ImageUtilities.NewUShortArray(data.Length / 2);
			Buffer.BlockCopy(data, 0, uu, 0, data.Length);
			jepg = new JpegStreamCodec(uu, args.DestinationStream, args.WriteBehaviour);
		}

		jepg.ApplyDataSet(args.DataSet);
		jepg.Baseline = args.OutputTransferSyntax == DicomUIDs.TransferSyntaxes.JPEGBaseline;
		// Extended monochrome applies only to non-baseline scans with one component.
		jepg.ExtendedMonochrome = jepg.Baseline ? false : jepg.scanComponentCount == 1;

		if (bytes > 1 && jepg.Baseline)
			throw new DicomException(512);  // baseline JPEG only supports 8 bits

		jepg.comments.Add("Compressed by WelroVo: " + DicomGlobal.FileVersion);

		// An out-of-range or zero quality becomes 95. Quality 95 gives scale 10, 75 gives 50, 50
		// gives 100, and 25 gives 200.
		int quality = Convert.ToInt16(args.Quality);
		if (quality <= 0 || quality > 100)
			quality = 95;

		int scale;
		if (quality > 50)
			scale = 200 - quality * 2;
		else
			scale = 5000 / quality;
		jepg.Encode(scale);

		if ((args.DestinationStream.Length & 1) == 1)
			args.DestinationStream.WriteByte(0); // pad to even length
	}
}
