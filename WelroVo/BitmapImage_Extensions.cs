using System;
using System.IO;
using System.Windows.Media.Imaging;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;


namespace WelroVo
{
	public static class BitmapImage_Extensions
	{

		/// <summary>
		/// Format is matched case-insensitively, and "jpg"/"jpeg" and "tif"/"tiff" are synonyms. A
		/// null Format throws NullReferenceException from ToLower before any matching happens.
		/// </summary>
		public static void Save (this BitmapImage BitmapImg, Stream OutputStream, string Format)
		{
			BitmapEncoder encoder;
			string s;

			s = Format.ToLower ();
			switch (s) {
				case "gif":
					encoder = new GifBitmapEncoder ();
					save (BitmapImg, OutputStream, encoder);
					break;
				case "jpg":
				case "jpeg":
					encoder = new JpegBitmapEncoder ();
					save (BitmapImg, OutputStream, encoder);
					break;
				case "bmp":
					encoder = new BmpBitmapEncoder ();
					save (BitmapImg, OutputStream, encoder);
					break;
				case "png":
					encoder = new PngBitmapEncoder ();
					save (BitmapImg, OutputStream, encoder);
					break;
				case "wmp":
					encoder = new WmpBitmapEncoder ();
					save (BitmapImg, OutputStream, encoder);
					break;
				case "tif":
				case "tiff":
					encoder = new TiffBitmapEncoder ();
					save (BitmapImg, OutputStream, encoder);
					break;

				// Unknown formats throw, as do encoding failures, which are also logged.
				default:
					throw new System.NotSupportedException ("File format not supported");
			}
		}

		/// <summary>
		/// Encodes the image as a single frame. Any exception is logged and rethrown, so a caller
		/// learns when the stream was not written, fully or in part.
		/// </summary>
		private static void save (BitmapImage image, Stream stream, BitmapEncoder encoder)
		{
			try {

				BitmapFrame frame = BitmapFrame.Create (image);
				// Each encoder here is newly created, so the frame collection holds only this one
				// frame.
				encoder.Frames.Add (frame);
				encoder.Save (stream);

			} catch (Exception e) {
				Logger.LogMessage (null, LogLevel.L_ERROR, "Exception while saving BitmapImage");
				Logger.LogMessage (null, LogLevel.L_ERROR, e.Message);
				throw;
			}

		}

	}

}
