using System;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Windows.Forms;

#if !__MOBILE__ && !CS4
using System.Drawing;
#endif

using WelroVo;
using WelroVo.Enums;
using static WelroVo.DicomUIDs.TransferSyntaxes;
using static WelroVo.DicomUIDs.SOPClasses;

using DataStream = SharpDX.DataStream;

internal static partial class DicomHelpers
{
  internal static void CopyBytes(Array src, int srcIdx, byte[] dst, int dstIdx, uint len)
  {
    Array.Copy(src, srcIdx, dst, dstIdx, len);
  }

  internal static void CopyElements<T>(T[] src, long srcIdx, T[] dst, int dstIdx, long count)
  {
    Array.Copy(src, (int)srcIdx, dst, dstIdx, count);
  }

  internal static ushort GetGroup(Keyword kw) => (ushort)((uint)kw >> 16);

  internal static ushort GetElement(Keyword kw) => (ushort)((uint)kw & 0xffff);

  internal static bool NeedsPixelTranscoding(string s) => IsMpeg2Syntax(s) || IsMpeg4Syntax(s) || !IsNonNativeSyntax(s) || s == "IMPORT";

  internal static bool IsMpeg2Syntax(string s) => s == (string)MPEG2 || s == (string)MPEG2_HL;

  internal static bool IsMpeg4Syntax(string s) => s == (string)MPEG4 || s == (string)MPEG4_BD || s == (string)HEVCMP51;

  internal static bool IsMpegSyntax(string s) => IsMpeg2Syntax(s) || IsMpeg4Syntax(s);

  internal static bool IsUncompressedSyntax(string s) => s == (string)ImplicitVRLittleEndian || s == (string)ExplicitVRLittleEndian || s == (string)ExplicitVRBigEndian;

  internal static bool IsJpegSyntax(string s) => s == (string)JPEGBaseline || s == (string)JPEGExtended || s == (string)JPEG2000Lossy;

  internal static void WriteArray(DataStream ds, Array value)
  {
    if (value is byte[])
      ds.Write(value as byte[], 0, value.Length);
    else
      ds.WriteRange(value as ushort[]);
  }

  internal static DataStream CreateDataStream(Array pixelArr, int len = 0)
  {
    switch (pixelArr)
    {
      case byte[] pixeln: return DataStream.Create(pixeln, false, false, len);
      case ushort[] pixel16: return DataStream.Create(pixel16, false, false, len / 2);
      case uint[] pixel32: return DataStream.Create(pixel32, false, false, len / 4);
      default: throw new DicomException(999, "Unsupported data type: " + pixelArr.GetType().Name);
    }
  }

  internal static long AlignToEven(long x) => (x + 1) & (-2);

  internal static uint AlignToEvenUInt(uint x) => (x + 1) & (uint.MaxValue - 1);

  internal static uint AlignToEvenInt(int x) => AlignToEvenUInt((uint)x);

  internal static string UnquoteString(string s)
  {
    if (!string.IsNullOrEmpty(s) && s.Length >= 2 && s[0] == '"')
      s = s.Substring(1, s.Length - 2);
    return s;
  }

  internal static string GetMediaTypeParameter(MediaTypeHeaderValue mtvh, string parameter)
  {
    return UnquoteString(mtvh.Parameters.FirstOrDefault(nvhv => string.Equals(parameter, nvhv.Name, StringComparison.OrdinalIgnoreCase))?.Value);
  }

  internal static float NormalizeDegrees(float f) => ((f % 360) + 360) % 360;

  internal static IntPtr AddOffset(IntPtr a, int b) => a + b;

  internal static uint GetJpegSampleMax(string ts)
  {
    switch (ts)
    {
      case "1.2.840.10008.1.2.4.50": return 255;
      case "1.2.840.10008.1.2.4.51": return 4095;
      default: return uint.MaxValue;
    }
  }

  internal static void ShowMessage(string text, string caption, MessageBoxIcon icon)
  {
    try
    {
      MessageBox.Show(text, caption, MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
    }
    catch
    {
      Console.WriteLine(caption + " - " + text);
    }
  }

  internal static Bitmap LoadBitmap(Stream stream)
  {
    try
    {
      return new Bitmap(stream);
    }
    catch (ArgumentException ex)
    {
      throw new DicomException(726, ex);
    }
  }

  internal static float MeasureRotationAngle(Func<PointF, PointF> t)
  {
    var a = t.Invoke(new PointF(0.0f, 0.0f));
    var b = t.Invoke(new PointF(1.0f, 0.0f));
    return RadiansToDegrees(Math.Atan2(b.Y - a.Y, b.X - a.X));
  }

  internal static bool IsPetImageClass(string abstractusid)
  {
    return abstractusid == (string)EnhancedPETImage ||
      abstractusid == (string)PositronEmissionTomography;
  }
}
