/*
 * Encodes a WPF BitmapImage into a stream in a format picked by a short extension-style name: the
 * public Save maps the name to a new encoder, and the private overload wraps the image in one
 * frame and writes it.
 */
namespace WelroVo
{
	using System;
	using System.IO;
	using System.Windows.Media.Imaging;

	using WelroVo.Enums;

	public static class BitmapImage_Extensions
	{
		
		public static void Save(this BitmapImage BitmapImg, Stream OutputStream, string Format)
		{
			BitmapEncoder Encoder = null;

			// Matching ignores case, so "PNG" and "png" choose the same encoder; a null Format
			// throws here before any encoder exists.
			switch (Format.ToLower())
			{
				case "bmp":
					Encoder = new BmpBitmapEncoder();
					break;
				case "tif" :
				case "tiff":
					Encoder = new TiffBitmapEncoder();
					break;
				case "jpg":
				case "jpeg":
					Encoder = new JpegBitmapEncoder();
					break;
				case "png":
					Encoder = new PngBitmapEncoder();
					break;
				case "wmp":
					Encoder = new WmpBitmapEncoder();
					break;
				case "gif":
					Encoder = new GifBitmapEncoder();
					break;
				default:
					throw new NotSupportedException("File format not supported");
			}

			Save(BitmapImg, OutputStream, Encoder);
		}

		/// <summary>
		/// Exceptions raised while encoding are logged and rethrown to the caller; the stream may
		/// hold partial output.
		/// </summary>
		static void Save(BitmapImage BitmapImg, Stream OutputStream, BitmapEncoder Encoder)
		{
			try
			{
				// The encoder is created per call, so it holds only this frame.
				BitmapFrame Frame = BitmapFrame.Create(BitmapImg);
				Encoder.Frames.Add(Frame);
				Encoder.Save(OutputStream);
			}
			catch (Exception ex)
			{
				Logger.Log(null, LogLevel.L_ERROR, "Exception while saving BitmapImage");
				Logger.Log(null, LogLevel.L_ERROR, ex.Message);
				throw;
			}
		}
	}
}
