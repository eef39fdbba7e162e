using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace WelroVo
{
    /// <summary>
    /// Adds a method to BitmapImage that allows it to be easily encoded to many
    /// common image formats (jpg, bmp, png, gif, tif and wmp)
    /// If the image format is not recognised or not supported, a NotSupported
    /// exception is thrown. 
    /// </summary>
    public static class BitmapImageExtensions
    {
        /// <summary>
        /// Saves a BitmapImage to a stream with the specified image format. (e.g. JPG, BMP, PNG)
        /// </summary>
        /// <param name="BitmapImg">The BitmapImage to convert</param>
        /// <param name="OutputStream">The stream to save the encoded image to</param>
        /// <param name="Format">The image format to use (full format name or abbreviation). 
        /// formats supported are jpg, bmp, png, gif, tif and wmp
        /// If the format is not recognised, a NotSupported exception is thrown</param>
        public static void Save(this BitmapImage BitmapImg, Stream OutputStream, string Format)
        {
            BitmapEncoder encoder;
            // Format matching ignores case, so "JPG", "Png" and "TIFF" select the same encoders as
            // their lower-case forms. A null Format throws before any encoder is chosen.
            switch (Format.ToLower())
            {
                case "jpg":
                case "jpeg": encoder = new JpegBitmapEncoder(); break;
                case "bmp": encoder = new BmpBitmapEncoder(); break;
                case "png": encoder = new PngBitmapEncoder(); break;
                case "gif": encoder = new GifBitmapEncoder(); break;
                case "tiff":
                case "tif": encoder = new TiffBitmapEncoder(); break;
                case "wmp": encoder = new WmpBitmapEncoder(); break;
                // Only this unrecognised-format path throws; failures during encoding are caught
                // and logged by the private overload instead.
                default: throw new NotSupportedException("File format not supported");
            }
            Save(BitmapImg, OutputStream, encoder);
        }


        /// <summary>
        /// Encoding errors never reach the caller. They are logged and swallowed, so the output
        /// stream may hold partial or no data after a failure.
        /// </summary>
        static void Save(BitmapImage BitmapImg, Stream OutputStream, BitmapEncoder encoder)
        {
            try
            {
                // A single frame is added, so multi-frame formats such as gif and tif receive
                // exactly one image.
                var frame = BitmapFrame.Create(BitmapImg);
                encoder.Frames.Add(frame);
                // The encoder writes from the stream's current position and does not close or
                // rewind the stream.
                encoder.Save(OutputStream);
            }
            catch (Exception E)
            {
                Logger.b((Internal.Loggable)null, Enums.LogLevel.L_ERROR, "Exception while saving BitmapImage");
                Logger.b((Internal.Loggable)null, Enums.LogLevel.L_ERROR, E.Message);
            }
        }
    }
}
