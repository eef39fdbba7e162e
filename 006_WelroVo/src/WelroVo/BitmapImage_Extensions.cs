/*
 * Writes a WPF BitmapImage to a stream in an image format chosen by a short name such as "png" or
 * "jpeg". The public Save picks the matching WPF encoder for that name. The private Save then
 * wraps the image in a BitmapFrame, adds it to the encoder and encodes it into the caller's
 * stream.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using WelroVo.Enums;

namespace WelroVo
{
    public static class BitmapImage_Extensions
    {
        public static void Save(this BitmapImage BitmapImg, Stream OutputStream, string Format)
        {
            BitmapEncoder Encoder = null;

            // The format name is matched case-insensitively, so "PNG" and "Png" both select the
            // PNG encoder; a null Format throws here, before any encoder is created.
            switch (Format.ToLower())
            {
                case "png":
                    Encoder = new PngBitmapEncoder();
                    Save(BitmapImg, OutputStream, Encoder);
                    break;
                case "wmp":
                    Encoder = new WmpBitmapEncoder();
                    Save(BitmapImg, OutputStream, Encoder);
                    break;
                // Both spellings lead to the same JPEG encoder; the tif and tiff cases below work
                // the same way.
                case "jpg":
                case "jpeg":
                    Encoder = new JpegBitmapEncoder();
                    Save(BitmapImg, OutputStream, Encoder);
                    break;
                case "tif":
                case "tiff":
                    Encoder = new TiffBitmapEncoder();
                    Save(BitmapImg, OutputStream, Encoder);
                    break;
                case "bmp":
                    Encoder = new BmpBitmapEncoder();
                    Save(BitmapImg, OutputStream, Encoder);
                    break;
                case "gif":
                    Encoder = new GifBitmapEncoder();
                    Save(BitmapImg, OutputStream, Encoder);
                    break;
                // Any other name throws before anything is written to the stream.
                default:
                    throw new NotSupportedException("File format not supported");
            }
        }

        private static void Save(BitmapImage BitmapImage, Stream OutputStream, BitmapEncoder Encoder)
        {
            // Errors while encoding or writing are logged and rethrown to the caller; the stream
            // may hold partial output.
            try
            {
                // Each call gets a freshly created encoder, so the output holds exactly this one
                // frame.
                BitmapFrame outputFrame = BitmapFrame.Create(BitmapImage);
                Encoder.Frames.Add(outputFrame);
                Encoder.Save(OutputStream);
            }
            catch (Exception Ex)
            {
                Logger.LogMessage(null, LogLevel.L_ERROR, "Exception while saving BitmapImage");
                Logger.LogMessage(null, LogLevel.L_ERROR, Ex.Message);
                throw;
            }
        }
    }
}
