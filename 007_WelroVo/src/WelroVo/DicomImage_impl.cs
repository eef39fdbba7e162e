/*
 * Loads pixel data into this image's data set from a file or stream, and builds new single-frame
 * images cut, magnified and re-rendered from this one. A file import first tries a codec chosen by
 * extension. If there is none, it uses a WPF PNG decoder when a registry switch is set, and
 * otherwise a System.Drawing image. A stream import tries the codec, falls back to a bitmap, and
 * then may record lossy compression attributes. SubImage clones the data set and rewrites its
 * geometry as one uncompressed frame. It then renders pixels either in software into a new byte
 * array or through a DirectX surface that is read back via a staging texture.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

using WelroVo.DicomCodecs;
using WelroVo.Enums;
using SWM = System.Windows.Media;

namespace WelroVo
	{
	public partial class DicomImage:IDisposable
		{
        
        #region Aquiring an image

		/// <summary>
		/// Imports an image from a file using Input formatting
		/// </summary>
		/// <param name="FileName">source image file</param>
		public void Import(string FileName)
			{
			string ext = string.Empty;
			// Path.GetExtension keeps the leading dot, so "scan.png" gives ".PNG" and the
			// Substring below makes ext "PNG"; a name without an extension leaves ext empty.
			string fileExt = Path.GetExtension(FileName).ToUpper();

			if (fileExt != null && !string.IsNullOrEmpty(fileExt.Trim())) ext = fileExt.Substring(1);

			if (CodecGlobal.GetImporter(ext, false) != null)
				{
				FileStream stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
				Import(stream, ext);
				return;
				}

			global::Logger.Log(null, LogLevel.L_WARN, "No codec found for file extension: '" + ext + "'");

			// This PNG path is taken only when the "WpfPngImport" registry word is above zero.
			if (ext == "PNG" && DicomGlobal.GetRegWord("WpfPngImport", 0) > 0)
				{
				FileStream stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
				PngBitmapDecoder decoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
				BitmapSource bmp = decoder.Frames[0];
				// Other pixel sizes are converted first: 64-bit formats to Rgb48, everything else
				// to Rgb24.
				int[] supportedBits = new int[] { 8, 16, 24, 48 };
				if (!supportedBits.Contains(bmp.Format.BitsPerPixel))
					{
					SWM.PixelFormat targetFormat = SWM.PixelFormats.Rgb24;
					if (bmp.Format.BitsPerPixel == 64)
						{
						targetFormat = SWM.PixelFormats.Rgb48;
						}
					bmp = new FormatConvertedBitmap(bmp, targetFormat, null, 0);
					}
				// 8 and 16 bits per pixel are below 20 and count as single-channel, while 24 and
				// 48 count as colour.
				DataSet.SetPhotometric(bmp.Format.BitsPerPixel < 20);
				// Bits per sample is bits per pixel divided by the plane count, so 48 bits over
				// three planes is 16.
				DataSet.AddImageAttributes(bmp.PixelWidth, bmp.PixelHeight, 1, bmp.Format.BitsPerPixel / DataSet.Planes);
				// Bytes depends on the attributes added just above, so this must follow them; rows
				// are copied packed, with a stride of bytesPerPixel times width.
				int bytesPerPixel = Bytes * DataSet.Planes;
				byte[] data = new byte[bytesPerPixel * bmp.PixelWidth * bmp.PixelHeight];
				bmp.CopyPixels(data, bytesPerPixel * bmp.PixelWidth, 0);
				Pixels = data;
				return;
				}

			using (System.Drawing.Image bmp = System.Drawing.Image.FromFile(FileName, true))
				Import(bmp);
			}

        /// <summary>
		/// Imports an image from a Stream using the specified Input formatting
		/// </summary>
    	public void Import(Stream Stream, string Format)
			{
			string lossyType = "";
			long fileLength = 0;
			bool useDataSet = false;
			IImporter codec = CodecGlobal.GetImporter(Format,false);
			if (codec != null)
				{
  				ImportArguments args = new ImportArguments( DataSet, Stream, null, Format );
				// The codec reports whether it filled the data set; only then, and with pixels
				// present, is the stream kept and its length taken for the compression ratio.
				useDataSet = codec.Import( args );
				if (useDataSet && DataSet.Pixels != null)
					{
					DataSet.Pixels.px.Add(Stream);
					lossyType = args.LossyType;
					fileLength = Stream.Length;
					}
				}
			if (!useDataSet)
				{
                 using (Bitmap bitmap = DicomUtilities.LoadBitmap(Stream))
				    Import(bitmap); 
				}	
            
			// Runs on both paths and adds nothing when lossyType is empty or the length is zero.
			SetLossyCompression(lossyType, fileLength);
			}
		
		/// <summary>
		/// Support for lossy images
		/// </summary>
		void SetLossyCompression( string LossyType, long FileLength )
			{
			if( !string.IsNullOrEmpty(LossyType) && FileLength != 0 )
				{
				DataSet.Add( Keyword.LossyImageCompressionMethod, LossyType );
				DataSet.Add( Keyword.LossyImageCompression, "01" );
				// Ratio example: an expanded frame of 524288 bytes from a 65536-byte file gives 8.
				DataSet.Add( Keyword.LossyImageCompressionRatio,
				    (float)DataSet.ExpandedFrameLength / FileLength );
				}
			}
			
		#endregion

		#region Producing required subimages
		/// <summary>
		/// Creates a new image from a region of this image.
		/// </summary>
		/// <param name="Offset">Defines an area of this image to be copied to a new image.</param>
		/// <param name="Size">Specifies the Size of the new image.</param>
		/// <param name="Magnification">Magnification to apply to the image as it is copied to the new image.</param>
		/// <param name="Frame">The frame of a multi-frame image, 1-based.</param>
		/// <returns>A new image.</returns>
		public DicomImage SubImage( Point Offset, Size Size, float Magnification, int Frame )
			{
			return SubImage(Offset, Size, Magnification, Frame, ScaleMode.Unspecified);
			}

		public virtual DicomImage SubImage(Point Offset, Size Size, float Magnification, int Frame, ScaleMode Scaling)
			{
			// Rotated images are rejected with error 568.
			if( Angle != 0 )
				{
				throw new DicomException(568);
				}
			bool directX = CaptureMode() == ViewerMode.DirectX;
			DicomDataSet dataSet = DataSet.Clone(true, false) as DicomDataSet;
			dataSet.RemoveMatching(false);
			dataSet.SetTransferSyntax(DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			// The cached frame count is reset because the frame count is rewritten to 1 below.
			dataSet.CachedFrameCount = 0;
			Size originalSize = dataSet.Size;
			// A zero width or height means the original image's full extent.
			if( Size.Width == 0 )
				{
				Size.Width = originalSize.Width;
				}
			if( Size.Height == 0 )
				{
				Size.Height = originalSize.Height;
				}
			Matrix tf;
			Rectangle sourceArea;
			switch( Scaling )
				{
				case ScaleMode.DoRemoveAnnotations:
                    {
					// Magnification and offset go straight into the matrix, and the source area is
					// simply Offset and Size.
					tf = CoreMatrix(Size, false, StretchModes.NoStretch, Magnification, null, Offset, false);
					sourceArea = new Rectangle(Offset, Size);
					}
					break;
				case ScaleMode.doLabelScaleImage:
				case ScaleMode.Unspecified:
					{
					// The matrix is built at unit scale with no offset and then scaled, and the
					// destination rectangle is mapped through it to find the area covered.
					tf = CoreMatrix(Size, false, StretchModes.NoStretch, 1.0f, null, Point.Empty, false);	

					Rectangle dest = new Rectangle(Offset, Size);

					tf.Scale(Magnification, Magnification);

					sourceArea = MatrixExtensions.TransformRectangle(tf, dest, true);
					}
					break;
				default:
					throw new DicomException(521, Scaling.ToString());
				}

			Size destSize = sourceArea.Size;
			Rectangle destRect = new Rectangle(Point.Empty, destSize);
			// An appended translation moves the area's corner to (0,0), so rendering fills the new
			// buffer from its top-left.
			tf.Translate(-sourceArea.X, -sourceArea.Y, MatrixOrder.Append);
			dataSet.SetString(Keyword.NumberOfFrames, "1");
			dataSet.SetPlanarConfiguration(0);
			dataSet.SetUShort(Keyword.Rows, (ushort)sourceArea.Height);
			dataSet.SetUShort(Keyword.Columns, (ushort)sourceArea.Width);
			dataSet.SetString(Keyword.PhotometricInterpretation, UncompressedPI);

			if (!directX)
				{
				// The buffer is width × height × Bytes × planes; for example, 256×256 with 2 bytes
				// and 1 plane gives 131072 bytes.
				byte[] data = DicomUtilities.CreateByteArray(destSize.Width * destSize.Height * Bytes * dataSet.Planes);
				FillBackground(data, DataSet.GetDrawType());
	   			// Here stride is bytes per pixel; the row stride passed to RenderPixels is this
	   			// times the area width.
	   			int stride = Bytes * dataSet.Planes;
	   			DicomAttribute attrib = new DicomAttribute( Keyword.PixelData, data, dataSet );
				dataSet.Add( attrib );
				dataSet.AddReferencedImageSequence();

				// A new SOP instance UID keeps the sub-image distinct from its source.
				dataSet.SetString( Keyword.SOPInstanceUID, DicomGlobal.NewUID() );

				dataSet.ApplyShutterGeometry( tf, this );
				dataSet.PopulateFrameGroups( Frame );

				int bitsStored = Convert.ToInt32( DataSet[Keyword.BitsAllocated].Value );

				RenderPixels( data, null, destRect, DrawType.UNCHANGED, tf, destRect, sourceArea.Width * stride, stride, bitsStored, null, true, RenderSource.Lanczos, Frame, true, false, false );
				// When a mask range exists for the frame, the result is marked with pixel
				// representation 1.
				if (GetMaskRange(Frame) != null)
					{
					dataSet.SetUShort(Keyword.PixelRepresentation, 1);
					}
                return new DicomImage(dataSet);
				}

			using (DicomPixelRenderer renderer = new DicomPixelRenderer())
			using (BltSession session = new BltSession(renderer))
				{
				ViewportState state = new ViewportState(session, tf, destRect, destRect, CaptureBackColour, Frame, 0, null, 1f, RenderFlags.j);
				state.IsLocked(false);
				// One plane renders as 16-bit unorm; three planes are allowed only up to 8 bits
				// stored, and any other plane count throws.
				if (dataSet.Planes == 1)
					{
					state.PixelFormat(SharpDX.DXGI.Format.R16_UNorm);
					}
				else if (dataSet.Planes == 3)
					{
					if (dataSet.BitsStored > 8)
						{
						throw new DicomException(570);
						}
					state.PixelFormat(DirectXRenderer.DisplayFormat);
					}
				else
					{
					throw new DicomException(571, (long)dataSet.Planes);
					}
				ImageFrame frame = new ImageFrame(this, state.GridSize(), null);
				// The GPU surface is copied to a staging texture that BuildImage can read; both
				// are disposed once the image is built.
				using (Texture2DWrapper surface = RenderToSurface(renderer, frame, state))
				using (Texture2DWrapper staging = renderer.CreateStagingCopy(surface, SharpDX.DXGI.Format.Unknown))
					{
					return BuildImage(staging, dataSet.BitsStored, renderer, tf);
					}
				}
			}

		#endregion

		/// <summary>
		/// Background colour used when capturing sub-images
		/// </summary>
		public Color CaptureBackColour
			{
			get
				{
				// The background colour that the DirectX capture path passes to ViewportState.
				return backColour;
				}
			set
				{
				backColour = value;
				}
			}
		}
	}
