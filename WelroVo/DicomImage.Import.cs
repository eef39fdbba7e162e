/*
 * Loads pixel data into this image from a file or stream and cuts a rendered single-frame
 * sub-image out of it. Import(string) takes the upper-cased file extension as the format and opens
 * the file for Import(Stream, Format) when a codec importer exists; otherwise it uses the WPF PNG
 * decoder (when the WpfPngImport setting is above zero) or System.Drawing. Import(Stream, Format)
 * tries the importer, falls back to System.Drawing, and then records lossy-compression attributes.
 * SubImage clones the dataset, builds a transform matrix, pre-fills a new pixel buffer through
 * FillBackground and renders one frame into it.
 */
using System;
using System.Linq;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;
using Drawing = System.Drawing;
using Windows = System.Windows;
using IO = System.IO;

namespace WelroVo
{
	public partial class DicomImage
	{
		public void Import(string FileName)
		{
			string format = string.Empty;
			// GetExtension keeps the leading dot, so "scan.jpg" gives ".JPG" and Substring(1)
			// gives "JPG"; a name with no extension leaves format empty.
			string extension = IO.Path.GetExtension(FileName).ToUpper();
			if (extension != null && !string.IsNullOrEmpty(extension.Trim()))
			{
				format = extension.Substring(1);
			}
			if (DicomCodecs.CodecGlobal.GetImporter(format, false) != null)
			{
				// The stream is not disposed here; on a successful import, Import(Stream, Format)
				// adds it to DataSet.Pixels.Streams.
				IO.FileStream fileStream = new IO.FileStream(FileName, IO.FileMode.Open, IO.FileAccess.Read, IO.FileShare.Read);
				Import(fileStream, format);
				return;
			}
			global::Logger.LogMessage(null, LogLevel.L_WARN, "No codec found for file extension: '" + format + "'");
			if (format == "PNG" && DicomGlobal.GetRegWord("WpfPngImport", 0) > 0)
			{
				ImportWpfPng(FileName);
				return;
			}
			if (DicomHelpers.IsVideoFileName(format))
			{
				throw new DicomException(999, "Video import failed, ensure codec is present");
			}
			// Embedded colour management is turned off only when the extension, as written,
			// contains lower-case "tif".
			using (Drawing.Image image = Drawing.Image.FromFile(FileName, !IO.Path.GetExtension(FileName).Contains("tif")))
			{
				Import(image);
			}
		}

		// Kept apart so that Import(string) compiles where WPF (PresentationCore) is missing.
		private void ImportWpfPng(string FileName)
		{
			Windows.Media.Imaging.BitmapSource bitmapSource = new Windows.Media.Imaging.PngBitmapDecoder(new IO.FileStream(FileName, IO.FileMode.Open, IO.FileAccess.Read, IO.FileShare.Read), Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, Windows.Media.Imaging.BitmapCacheOption.Default).Frames[0];
			int[] supportedDepths = new int[4] { 8, 16, 24, 48 };
			// Only depths of 8, 16, 24 and 48 bits without a palette are kept as decoded. Anything
			// else becomes Rgb24, except 64-bit input, which becomes Rgb48; for example, 32-bit
			// BGRA drops to 24-bit RGB.
			if (!supportedDepths.Contains(bitmapSource.Format.BitsPerPixel) || bitmapSource.Palette != null)
			{
				Windows.Media.PixelFormat pixelFormat = Windows.Media.PixelFormats.Rgb24;
				if (bitmapSource.Format.BitsPerPixel == 64)
				{
					pixelFormat = Windows.Media.PixelFormats.Rgb48;
				}
				bitmapSource = new Windows.Media.Imaging.FormatConvertedBitmap(bitmapSource, pixelFormat, null, 0.0);
			}
			// True only for the 8- and 16-bit single-channel results. SetColorModel runs first
			// because the next lines read DataSet.Planes.
			bool has_encoded_pixels = bitmapSource.Format.BitsPerPixel < 20;
			DataSet.SetColorModel(has_encoded_pixels);
			int bitsPerPixel = bitmapSource.Format.BitsPerPixel;
			// Bits per sample is the pixel depth split across planes, so 48-bit RGB gives 48 / 3 =
			// 16.
			DataSet.AddBitmapAttributes(bitmapSource.PixelWidth, bitmapSource.PixelHeight, 1, bitsPerPixel / DataSet.Planes);
			int bytes_per_pixel = Bytes * DataSet.Planes;
			byte[] array = new byte[bytes_per_pixel * bitmapSource.PixelWidth * bitmapSource.PixelHeight];
			// Rows are copied with no padding, using a stride of bytes_per_pixel × width.
			bitmapSource.CopyPixels(array, bytes_per_pixel * bitmapSource.PixelWidth, 0);
			Pixels = array;
		}

		public void Import(IO.Stream Stream, string Format)
		{
			string lossyType = "";
			long stream_len = 0L;
			bool imported = false;
			IImporter importer = DicomCodecs.CodecGlobal.GetImporter(Format, false);
			if (importer != null)
			{
				ImportArguments importArguments = new ImportArguments(DataSet, Stream, null, Format);
				imported = importer.Import(importArguments);
				// The lossy type and stream length are captured only on this path, so
				// AddLossyCompression adds nothing after a System.Drawing fallback.
				if (imported && DataSet.Pixels != null)
				{
					DataSet.Pixels.Streams.Add(Stream);
					lossyType = importArguments.LossyType;
					stream_len = Stream.Length;
				}
			}
			if (!imported)
			{
				using (Drawing.Bitmap img = DicomHelpers.LoadBitmap(Stream))
				{
					Import(img);
				}
			}
			AddLossyCompression(lossyType, stream_len);
		}

		private void AddLossyCompression(string LossyType, long compressed_length)
		{
			// The zero-length check also keeps the ratio from dividing by zero.
			if (string.IsNullOrEmpty(LossyType) || compressed_length == 0L)
			{
				return;
			}
			DataSet.Add(Keyword.LossyImageCompressionMethod, LossyType);
			DataSet.Add(Keyword.LossyImageCompression, "01");
			// The ratio is the expanded frame size over the compressed size; for example, 524288 /
			// 52428 ≈ 10.0.
			DataSet.Add(Keyword.LossyImageCompressionRatio, DataSet.ExpandedFrameLength / (float)compressed_length);
		}

		public DicomImage SubImage(Drawing.Point Offset, Drawing.Size Size, float Magnification, int Frame)
		{
			return SubImage(Offset, Size, Magnification, Frame, ScaleMode.Unspecified);
		}

		public virtual DicomImage SubImage(Drawing.Point Offset, Drawing.Size Size, float Magnification, int Frame, ScaleMode Scaling)
		{
			Drawing.Rectangle sub_area;
			Drawing.Drawing2D.Matrix matrix;
			if (Frame == 0)
			{
				throw new DicomException(999, "'Frame' parameter is 1-index not 0, first frame number should be 1");
			}
			if (Angle != 0f)
			{
				// Rotated images are rejected before any cloning work.
				throw new DicomException(568);
			}
			DicomDataSet dicomDataSet = DataSet.Clone(true, false) as DicomDataSet;
			dicomDataSet.RemoveMatchingAttributes(false);
			dicomDataSet.SetTransferSyntax(DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			// The clone will hold exactly one frame, because NumberOfFrames is set to "1" below.
			dicomDataSet.CachedFrameCount = 0;
			Drawing.Size size = dicomDataSet.Size;
			// A zero width or height means the full source dimension.
			if (Size.Width == 0)
			{
				Size.Width = size.Width;
			}
			if (Size.Height == 0)
			{
				Size.Height = size.Height;
			}
			if (Scaling == default(ScaleMode))
			{
				// Here Offset and Magnification go into CoreMatrix, and the requested rectangle is
				// taken as given in output pixels.
				matrix = CoreMatrix(Size, false, StretchModes.NoStretch, Magnification, null, Offset, false, true);
				sub_area = new Drawing.Rectangle(Offset, Size);
			}
			else if (Scaling == ScaleMode.doLabelScaleImage || Scaling == ScaleMode.Unspecified)
			{
				// Here the matrix starts at unit scale, is magnified, and the requested rectangle
				// is mapped through it, so a 100×100 request at 2× yields about 200×200 output
				// pixels. The four-argument overload lands here with Unspecified.
				matrix = CoreMatrix(Size, false, StretchModes.NoStretch, 1f, null, Drawing.Point.Empty, false, true);
				Drawing.Rectangle requested_area = new Drawing.Rectangle(Offset, Size);
				matrix.Scale(Magnification, Magnification);
				sub_area = MatrixExtensions.TransformRectangle(matrix, requested_area, true);
			}
			else
			{
				throw new DicomException(521, Scaling.ToString());
			}
			Drawing.Size size2 = sub_area.Size;
			Drawing.Rectangle proc_area = new Drawing.Rectangle(Drawing.Point.Empty, size2);
			// Shifts the sub-area's top-left corner to 0,0 so rendering fills proc_area in the new
			// buffer.
			matrix.Translate(-sub_area.X, -sub_area.Y, Drawing.Drawing2D.MatrixOrder.Append);
			dicomDataSet.AddStringAttribute(Keyword.NumberOfFrames, "1");
			dicomDataSet.SetPlanarConfiguration(0);
			dicomDataSet.AddUShortAttribute(Keyword.Rows, (ushort)sub_area.Height);
			dicomDataSet.AddUShortAttribute(Keyword.Columns, (ushort)sub_area.Width);
			dicomDataSet.AddStringAttribute(Keyword.PhotometricInterpretation, UncompressedPI);
			byte[] array = DicomHelpers.CreateByteArray(size2.Width * size2.Height * Bytes * dicomDataSet.Planes);
			// The buffer is pre-filled so any area the render does not cover shows
			// CaptureBackColour.
			FillBackground(array, DataSet.DetermineDrawType());
			int bytes = Bytes * dicomDataSet.Planes;
			dicomDataSet.Add(new DicomAttribute(Keyword.PixelData, array, dicomDataSet));
			int bitsStored = Convert.ToInt32(DataSet[Keyword.BitsStored].Value);
			// The row stride is sub_area.Width × bytes per pixel, matching the packed buffer
			// allocated above.
			RenderImage(array, null, proc_area, DrawType.UNCHANGED, matrix, proc_area, sub_area.Width * bytes, bytes, bitsStored, null, true, DrawTarget.High, Frame, true, false, false, true);
			// Width and Level are copied from this image's current window settings.
			dicomDataSet.Add(Keyword.WindowWidth, Width);
			dicomDataSet.Add(Keyword.WindowCenter, Level);
			dicomDataSet.AddSourceImageSequence();
			dicomDataSet.AddStringAttribute(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
			dicomDataSet.ApplyShutters(matrix, this);
			dicomDataSet.CopyFrameGroups(Frame);
			// Bit-depth attributes are copied from the source after rendering, so the clone keeps
			// the source sample layout.
			dicomDataSet.AddUShortAttribute(Keyword.BitsAllocated, (ushort)DataSet.BitsAllocated);
			dicomDataSet.AddUShortAttribute(Keyword.BitsStored, (ushort)DataSet.BitsStored);
			dicomDataSet.AddUShortAttribute(Keyword.HighBit, (ushort)DataSet.HighBit);
			dicomDataSet.AddUShortAttribute(Keyword.PixelRepresentation, (ushort)DataSet.PixelRepresentation);
			return new DicomImage(dicomDataSet);
		}

		public Drawing.Color CaptureBackColour
		{
			get
			{
				return this.backColour;
			}
			set
			{
				this.backColour = value;
			}
		}

		private void FillBackground(byte[] output_buffer, DrawType OutputType)
		{
			switch (OutputType)
			{
			case DrawType.MONO32:
			{
				byte grey = DicomHelpers.ToGray8(CaptureBackColour);
				for (int index = 0; index < output_buffer.Length; index++)
				{
					output_buffer[index] = grey;
				}
				break;
			}
			case DrawType.MONO16:
			{
				// The two bytes from BitConverter are written in swapped order, last byte first.
				byte[] grey_bytes = BitConverter.GetBytes(DicomHelpers.ToGray16(CaptureBackColour));
				for (int index = 0; index < output_buffer.Length - 1; index += 2)
				{
					output_buffer[index] = grey_bytes[1];
					output_buffer[index + 1] = grey_bytes[0];
				}
				break;
			}
			case DrawType.YBR:
			case DrawType.YBR_ICT:
				// Only the two chroma bytes of each triple are set to neutral 128; the luma byte
				// is left as created. The Length − 2 bound skips a trailing partial triple.
				for (int index = 0; index < output_buffer.Length - 2; index += 3)
				{
					output_buffer[index + 2] = 128;
					output_buffer[index + 1] = 128;
				}
				break;
			case DrawType.MONO8:
			{
				byte grey = DicomHelpers.ToGray8(CaptureBackColour);
				for (int index = 0; index < output_buffer.Length; index++)
				{
					output_buffer[index] = grey;
				}
				break;
			}
			case DrawType.RGB:
			case DrawType.BGR:
				// Any DrawType not listed in this switch leaves the buffer unchanged.
				for (int index = 0; index < output_buffer.Length - 2; index += 3)
				{
					output_buffer[index] = CaptureBackColour.R;
					output_buffer[index + 1] = CaptureBackColour.G;
					output_buffer[index + 2] = CaptureBackColour.B;
				}
				break;
			}
		}
	}
}
