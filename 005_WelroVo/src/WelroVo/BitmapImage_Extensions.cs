/*
 * Encodes a WPF BitmapImage into a stream in a format picked by a case-insensitive name. The
 * public Save maps the name to a WPF encoder and throws NotSupportedException for names it does
 * not know. The private overload then wraps the image in one frame, encodes it, and logs any
 * failure before rethrowing it.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo
{
  public static class BitmapImage_Extensions
  {
    public static void Save(this BitmapImage BitmapImg, Stream OutputStream, string Format)
    {
      BitmapEncoder Encoder = null;
      // A null Format throws NullReferenceException here, before any encoder is chosen.
      string FormatKey = Format.ToLower();

      switch (FormatKey)
      {
        case "jpeg":
        case "jpg": { Encoder = new JpegBitmapEncoder(); break; }

        case "bmp": { Encoder = new BmpBitmapEncoder(); break; }
        case "tiff":
        case "tif": { Encoder = new TiffBitmapEncoder(); break; }
        case "png": { Encoder = new PngBitmapEncoder(); break; }
        case "gif": { Encoder = new GifBitmapEncoder(); break; }
        case "wmp": { Encoder = new WmpBitmapEncoder(); break; }

        default: break;
      }

      if (Encoder == null)
        throw new NotSupportedException("File format not supported");

      Save(BitmapImg, OutputStream, Encoder);
    }

    private static void Save(BitmapImage Source, Stream outputStream, BitmapEncoder Encoder)
    {
      // Encoding failures are logged and rethrown to the caller; the stream may hold partial
      // output.
      try
      {
        BitmapFrame frame = BitmapFrame.Create(Source);

        // Each call builds a new encoder, so the output holds just this one frame.
        Encoder.Frames.Add(frame);
        Encoder.Save(outputStream);
      }
      catch (Exception Ex)
      {
        LogWriter.LogMessage((Loggable)null, LogLevel.L_ERROR, "Exception while saving BitmapImage");
        LogWriter.LogMessage((Loggable)null, LogLevel.L_ERROR, Ex.Message);
        throw;
      }
    }
  }
}
