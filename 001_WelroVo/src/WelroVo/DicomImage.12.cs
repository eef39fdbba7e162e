/*
 * Converts a DICOM image to and from other image formats and cuts out magnified sub-images. Export
 * picks one of three paths. An MPEG dataset with encapsulated pixels has its first frame copied as
 * is. A registered compressor gets an 8-bit rendering. Otherwise GDI+ saves `Bitmap()`. Import
 * tries a registered importer first and, unless the importer reports a lossy result, falls back to
 * decoding a `Bitmap` and copying its pixels, then records lossy-compression attributes.
 * `SubImage` clones the dataset, renders a region through a scale-then-translate matrix into a new
 * single-frame buffer, and remaps shutter coordinates the same way.
 */
namespace WelroVo
{
    using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.IO;
	using System.Threading;
    using WelroVo.DicomCodecs;
	using Enums;
	using Internal;

	public partial class DicomImage : IDisposable
	{
        [Obsolete("Bitmap().Save(...) is more powerful and flexible"), EditorBrowsable(EditorBrowsableState.Never)]
        public byte[]			Export(String Format, Object Quality)
        {
            // The stream lives in memory, so `ToArray` returns everything the private overload
            // wrote.
            MemoryStream		stream = new MemoryStream();

            Export(Format, Quality, stream);

            return stream.ToArray();
        }

		private void			Export(String Format, Object Quality, Stream Stream)
		{
			// For an MPEG transfer syntax the first encapsulated frame is copied byte for byte
			// with no re-encoding. If the pixels are not encapsulated, control falls through to
			// the codec path.
			if ((Format == "MPEG" || Format == "MPG") && DicomUtilities.IsMpegSyntax(DataSet.OriginalTS))
			{
				EncapsulatedFrames	frames = (Object)DataSet.Pixels as EncapsulatedFrames;

				if (frames != null)
				{
					DicomUtilities.CopyStream(frames.GetFrameStream(1, DataSet), Stream);
					return;
				}
			}

			// With no registered compressor the format string is mapped by extension to a GDI+
			// `ImageFormat`. An `int` `Quality` goes to the encoder; any other value saves with
			// default settings.
			ICompressor		compressor = CodecGlobal.FindCompressor(CodecOperation.Export, Format, false);

			if (compressor == null)
			{
				if (Quality is int)
				{
					Export(Stream, DicomUtilities.FormatFromExtension(Format), (Int32)Quality);
				}
				else
				{
					Bitmap().Save(Stream, DicomUtilities.FormatFromExtension(Format));
				}
				return;
			}

			// Picks one of two `PrinterImage` modes depending on whether overlays need refreshing.
			Int32			mode = ShouldRefreshOverlays(true) ? 3 : 1;
			// Renders the current frame at 8 bits over the display size of the current matrix,
			// giving a separate image whose dataset holds the pixels the compressor receives.
			DicomImage		dicomImage = PrinterImage(8, mode, true, 1F, new Rectangle(new Point(0, 0), DisplaySize(Matrix())), true, Frame, 0);
			// Frame numbers here start at 1, as with `GetFrameStream(1, ...)` above.
			Byte[]			bytes = dicomImage.DataSet.Pixels.ReadFrameAsUInt16(1, dicomImage.DataSet, null).ToByteArray();
			CompressionArguments	compressionArguments = new CompressionArguments((DicomDataSet)dicomImage, bytes, Stream, Format, Quality);

			compressor.Compress(compressionArguments);
		}

		public void				Export(String Filename, ImageFormat Format, Int32 Quality)
		{
	   		EncoderParameters	parameters = new EncoderParameters();

			// `new EncoderParameters()` holds exactly one slot, which carries the quality setting.
			parameters.Param[0] = new EncoderParameter(Encoder.Quality, Quality);

			Bitmap().Save(Filename, FindEncoder(Format), parameters);
		}

		public void				Export(Stream Stream, ImageFormat Format, Int32 Quality)
		{
			EncoderParameters parameters = new EncoderParameters();

			parameters.Param[0] = new EncoderParameter(Encoder.Quality, Quality);

			Bitmap().Save(Stream, FindEncoder(Format), parameters);
		}

		private static ImageCodecInfo FindEncoder(ImageFormat Format)
		{
			// Linear search of the installed GDI+ encoders comparing `FormatID` with the format's
			// Guid; the first match wins and null is returned when none match.
			ImageCodecInfo[] imageEncoders = ImageCodecInfo.GetImageEncoders();
			Int32 i = 0;

			while (i < imageEncoders.Length)
            {
                ImageCodecInfo codec = imageEncoders[i];
				if (codec.FormatID.Equals(Format.Guid)) return imageEncoders[i];
				i += 1;
			}

			return null;
		}

		[Obsolete("Bitmap().Save(...) is more powerful and flexible"), EditorBrowsable(EditorBrowsableState.Never)]
		public void				Export(String FileName, String Format, Object Quality)
		{
			// `FileMode.Create` truncates an existing file, and the stream is disposed even when
			// the export throws.
			using (FileStream stream = new FileStream(FileName, System.IO.FileMode.Create))
			{
				Export(Format, Quality, stream);
			}
		}

		public void				Import(Bitmap Bitmap)
		{
			// The bitmap is loaded into the dataset first; the importer or the fallback copy below
			// then sets the pixels.
			DataSet.ImportBitmap(Bitmap);

			String				lossyType = "";
			Int32				originalLength = 0;
			Boolean				lossy = false;
            // `Monitor.Enter` with the ref flag lets the finally block release the object only if
            // it was actually acquired, serialising this section with any other code locking the
            // same object.
            Object              locker = DicomUtilities.Sentinel();
            Boolean             lockWritten = false;

			try
			{
				Monitor.Enter(locker, ref lockWritten);

				// The importer is looked up by the bitmap's `RawFormat` Guid upper-cased, while
				// `ImportArguments` receives the Guid string in its original case.
				IImporter		importer = CodecGlobal.FindImporter(CodecOperation.Import, Bitmap.RawFormat.Guid.ToString().ToUpper(), false);

				if (importer != null)
				{
					MemoryStream memoryStream = new MemoryStream();
					// The importer is handed a JPEG re-encoding of the bitmap rather than its
					// original bytes.
					Bitmap.Save(memoryStream, ImageFormat.Jpeg);
					var importArguments = new ImportArguments(DataSet, memoryStream, Bitmap, Bitmap.RawFormat.Guid.ToString());
					lossy = importer.Import(importArguments);
					lossyType = importArguments.LossyType;
					originalLength = importArguments.OriginalLength;
				}

				// When no importer ran or it returned false, pixels come straight from the bitmap:
				// 1 byte per pixel for grayscale, 3 for colour, in a buffer sized by
				// `ExpandedFrameLength`.
				if (!lossy)
				{
					Boolean grayscale = DicomUtilities.IsGrayscaleBitmap(Bitmap);

					DataSet.SetPhotometricFromBitmap(Bitmap, grayscale);

					Byte[] bytes = DicomUtilities.AllocateBytes((long)DataSet.ExpandedFrameLength);

      				DicomDataSet.CopyBitmapToBuffer(Bitmap, bytes, grayscale ? 1 : 3);

	            	Pixels = bytes;
				}
			}
			finally
			{
				if (lockWritten) Monitor.Exit(locker);
			}

			// Runs after the lock is released; it does nothing unless an importer set both a lossy
			// type and an original length.
			AddLossyInfo(lossyType, originalLength);
		}

		public void				Import(String FileName)
		{
			// The extension without its dot, upper-cased, selects the importer. A name with no
			// extension gives an empty format.
			String				format = Path.GetExtension(FileName).ToUpper().TrimStart('.');

			// A file whose extension has an importer is opened read-only with shared reads and
			// disposed in the finally block. `AVI` without an importer goes to
			// `ImportUnsupported`; anything else is decoded by GDI+.
			if (CodecGlobal.FindImporter(CodecOperation.Import, format, false) != null)
			{
				FileStream fileStream = null;
				try
				{
					fileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
					Import(fileStream, format);
				}
				finally
				{
					if (fileStream != null) fileStream.Dispose();
				}
			}
			else if (format == "AVI")
			{
				ImportUnsupported(FileName, false, false);
			}
			else
			{
				using (Bitmap bitmap = new Bitmap(FileName))
				{
					Import(bitmap);
				}
			}
		}

		public void				Import(Stream Stream, String Format)
		{
			String				lossyType = "";
			Int32				originalLength = 0;
			Boolean				lossy = false;

			IImporter importer = CodecGlobal.FindImporter(CodecOperation.Import, Format, false);

			if (importer != null)
			{
				// No bitmap is passed, so the importer works from the stream alone.
				ImportArguments	importArguments = new ImportArguments(DataSet, Stream, null, Format);

				lossy = importer.Import(importArguments);
				lossyType = importArguments.LossyType;
				originalLength = importArguments.OriginalLength;
			}

			if (!lossy)
			{
				// The fallback decodes the same stream object the importer may have read and then
				// goes through `Import(Bitmap)`, which consults the importer registry again by the
				// bitmap's format Guid.
				Bitmap			bmp = DicomUtilities.LoadBitmap(Stream);

				Import(bmp);
			}

			AddLossyInfo(lossyType, originalLength);
		}

		private void			AddLossyInfo(String LossyType, Int32 OriginalLength)
		{
			// Both values are required, and a zero length would divide by zero below. With
			// `ExpandedFrameLength` 524288 and `OriginalLength` 65536 the ratio stored is 8.
			if (LossyType == "" || OriginalLength == 0) return;

			DataSet.Add(Keyword.LossyImageCompressionMethod, LossyType);
			DataSet.Add(Keyword.LossyImageCompression, "01");
			DataSet.Add(Keyword.LossyImageCompressionRatio, (Single)DataSet.ExpandedFrameLength / OriginalLength);
		}

		public DicomImage		SubImage(Point Offset, Size Size, Single Magnification, Int32 Frame)
		{
			return SubImage(Offset, Size, Magnification, Frame, ScaleMode.Unspecified);
		}

    	public DicomImage		SubImage(Point Offset, Size Size, Single Magnification, Int32 Frame, ScaleMode Scaling)
    	{
    		Rectangle	fromRect;

    		Matrix		matrix = Matrix(false);
    		DicomDataSet	dicomDataSet = DataSet.Clone(true, false) as DicomDataSet;

    		Size		size = dicomDataSet.Size;

			// A zero width or height means the dataset's full extent. `Size` is a struct
			// parameter, so only the local copy changes.
			if (Size.Width == 0)
			{
				Size.Width = size.Width;
			}

			if (Size.Height == 0)
			{
				Size.Height = size.Height;
			}

    		// The default mode appends the scale after the existing transform and takes `Offset`
    		// in magnified coordinates. The other two prepend it (`Scale`'s default order), and
    		// `doLabelScaleImage` also maps the requested rectangle through the scaled matrix.
    		if (Scaling == default(ScaleMode))
    		{
    			fromRect = new Rectangle(Offset, Size);
    			matrix.Scale(Magnification, Magnification, MatrixOrder.Append);
    		}
    		else if (Scaling == ScaleMode.doLabelScaleImage)
    		{
    			var rectangle = new Rectangle(Offset, Size);
    			matrix.Scale(Magnification, Magnification);
    			fromRect = MatrixExtensions.TransformRectangleInternal(matrix, rectangle, true);
    		}
    		else if (Scaling == ScaleMode.Unspecified)
    		{
    			fromRect = new Rectangle(Offset, Size);
    			matrix.Scale(Magnification, Magnification);
    		}
    		else
    		{
    			throw new DicomException(521, Scaling.ToString());
    		}

    		Size		toSize = fromRect.Size;
    		// Appending the translation moves the region's top-left corner to (0,0) in the output
    		// after scaling.
    		matrix.Translate(-fromRect.X, -fromRect.Y, MatrixOrder.Append);

    		// The result is one interleaved frame (planar configuration 0) whose rows and columns
    		// are the region's size.
    		dicomDataSet.AddString(Keyword.NumberOfFrames, "1");
    		dicomDataSet.SetPlanarConfiguration(0);
    		dicomDataSet.AddUShort(Keyword.Rows, (UInt16)fromRect.Height);
    		dicomDataSet.AddUShort(Keyword.Columns, (UInt16)fromRect.Width);
    		dicomDataSet.AddString(Keyword.PhotometricInterpretation, UncompressedPI);

    		// A 200x100 region with `Bytes` 2 and one plane gives 2 bytes per pixel and a
    		// 40000-byte buffer.
    		Int32		bytesPerPixel = Bytes * dicomDataSet.Planes;
    		Byte[]		pixelBytes;
    		pixelBytes = DicomUtilities.AllocateBytes((long)(toSize.Width * toSize.Height * bytesPerPixel));
    		DicomAttribute pixelAttribute = new DicomAttribute(Keyword.PixelData, pixelBytes, dicomDataSet);
    		dicomDataSet.Add(pixelAttribute);
    		dicomDataSet.AddSourceImageSequence();
    		// The sub-image gets a fresh `SOPInstanceUID` of its own.
    		dicomDataSet.AddString(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
    		dicomDataSet.SetMatrix(matrix);
    		Rectangle toRect;
    		toRect = DicomUtilities.CreateRectangle(new Point(0, 0), toSize);

    		Int32		bitsAllocated;
    		bitsAllocated = Convert.ToInt32(DataSet[Keyword.BitsAllocated].Value);
    		// `Render` fills `pixelBytes` one row at a time, with each row taking `fromRect.Width
    		// * bytesPerPixel` bytes; source and destination rectangles both start at the origin
    		// with the region's size.
    		Render(pixelBytes, null, toRect, DrawType.UNCHANGED, matrix, toRect, fromRect.Width * bytesPerPixel, bytesPerPixel, bitsAllocated, null, true, LookupTables2.High, Frame, true, null, false, false);

    		// A mask range for the frame marks the output's pixels as signed.
    		if (FindMaskRangeForFrame(Frame) != null)
    			dicomDataSet.AddUShort(Keyword.PixelRepresentation, (UInt16)1);

    		Keyword[]	pointKeywords = new Keyword[] {
				        Keyword.CenterOfCircularShutter,
				        Keyword.VerticesOfThePolygonalShutter,
                        Keyword.ShutterLeftVerticalEdge,
                        Keyword.ShutterRightVerticalEdge,
                        Keyword.ShutterUpperHorizontalEdge,
				        Keyword.ShutterLowerHorizontalEdge 
			    };

    		// Lengths such as the circular radius are scaled only, never offset; radius 30 at 2x
    		// becomes 60.
    		Keyword[]	lengthKeywords = new[]	
				{
					Keyword.RadiusOfCircularShutter};

		    for (Int32 j2 = 0; j2 < pointKeywords.Length; j2++)
		    {
		    	Keyword			keyword = pointKeywords[j2];
		    	DicomAttribute	dicomAttribute = dicomDataSet[keyword];

		    	if (dicomAttribute.ExistsWithValue)
		    	{
		    		String	text = "";
		    		String	value;

		    		// Shutter values are row/column pairs (vertical edges are single columns and
		    		// take Offset.X), so odd (1-based) indices are rows and
		    		// take Offset.Y, even ones are columns and take Offset.X. Scaling happens
		    		// before the offset is subtracted, so Offset is in magnified coordinates; e.g.
		    		// row 100 at 2x with Offset.Y 50 becomes 150.
		    		for (Int32 j = 1; (value = dicomAttribute.GetValueAt(j)) != ""; j++)
		    		{
		    			Int32	coordinate = Int32.Parse(value);
		    			Int32	offset = (j % 2 == 0 || keyword == Keyword.ShutterLeftVerticalEdge || keyword == Keyword.ShutterRightVerticalEdge) ? Offset.X : Offset.Y;
		    			// The cast truncates toward zero: column 101 at 1.5x with `Offset.X` 0
		    			// gives 151.5, stored as 151.
		    			coordinate = (Int32)(coordinate * Magnification - offset);

		    			if (j != 1) text += "\\";
		    			text += coordinate.ToString();
		    		}

		    		dicomDataSet.AddString(keyword, text);
		    	}
		    }

		    for (Int32 j2 = 0; j2 < lengthKeywords.Length; j2++)
		    {
		    	Keyword			keyword = lengthKeywords[j2];
		    	DicomAttribute	dicomAttribute = dicomDataSet[keyword];

		    	if (dicomAttribute.ExistsWithValue)
		    	{
		    		String	text = "";
		    		String	value;

		    		for (Int32 j3 = 1; (value = dicomAttribute.GetValueAt(j3)) != ""; j3++)
		    		{
		    			Int32	length = Int32.Parse(value);
		    			length = (Int32)(length * Magnification);

		    			if (j3 != 1) text += "\\";
		    			text += length.ToString();
		    		}

		    		dicomDataSet.AddString(keyword, text);
		    	}
		    }

    		// The image wraps the modified clone; the source dataset is left untouched.
    		return new DicomImage(dicomDataSet);
    	}
    }
}
