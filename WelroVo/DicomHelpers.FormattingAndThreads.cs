/*
 * Gathers static helpers for a DICOM helper class. They copy pixel rows out of the frames of a
 * GDI+ image into one flat byte buffer, convert angles and fill float point arrays, and format
 * values (dates by VR). They also parse numbers without regard to culture, derive flip and
 * rotation from a transform matrix, wait on handles, raise the thread-pool minimum and log HTTP
 * requests with credential headers masked. The only shared state touched here is the instanceCount
 * counter that NextSequenceNumber bumps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using WelroVo;
using WelroVo.Internal;
using WelroVo.Exceptions;

internal static partial class DicomHelpers
{
    /// <summary>
    /// Frames are packed back to back, with offset advancing rowLength bytes per row, so a 512x512
    /// one-byte grey image needs 262144 buffer bytes per frame and the caller must size buffer for
    /// frameCount frames.
    /// </summary>
    internal static void CopyPixelData(Image image, byte[] buffer, int samplesPerPixel, int frameCount, int bytesPerSample, Size size)
    {
        int rowLength;
        PixelFormat format;
        bool isColour;
        if (samplesPerPixel == 1)
        {
            rowLength = image.Width * bytesPerSample;
            // Single-sample images are locked as 8bpp indexed, so each copied byte is a palette
            // index until the mapping below replaces it.
            format = PixelFormat.Format8bppIndexed;
            isColour = false;
        }
        else
        {
            rowLength = image.Width * 3 * bytesPerSample;
            // Colour uses 24bpp for one-byte samples and 48bpp for two-byte samples, matching
            // rowLength's three samples per pixel.
            if (bytesPerSample == 1)
            {
                format = PixelFormat.Format24bppRgb;
            }
            else
            {
                format = PixelFormat.Format48bppRgb;
            }

            isColour = true;
        }

        var bitmap = image as System.Drawing.Bitmap;
        // LockBits exists only on Bitmap, so any other Image is wrapped in a new Bitmap.
        if (!(image is System.Drawing.Bitmap))
        {
            bitmap = new System.Drawing.Bitmap(image);
        }

        int offset = 0;
        // Frames are stepped along the image's first frame dimension only.
        var dimension = new FrameDimension(image.FrameDimensionsList[0]);
        int frameLength = rowLength * image.Height;
        int frame = 0;
        while ((frame < frameCount))
        {
            image.SelectActiveFrame(dimension, frame);
            // Every frame must match the size the caller expects, otherwise a DicomException is
            // thrown.
            if (image.Width != size.Width || image.Height != size.Height)
                throw new DicomException(DicomExceptionType.WPFDisplayDoesntMatchFiles);

            var data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, format);
            var scan = data.Scan0;
            int row = 0;
            while ((row < image.Height))
            {
                // GDI+ pads each row to a multiple of four bytes, so only rowLength bytes are
                // copied and the pointer advances by Stride to skip padding: a 3-pixel 24bpp row
                // has rowLength 9 but Stride 12.
                Marshal.Copy(scan, buffer, offset, rowLength);
                scan = new IntPtr(scan.ToInt64() + data.Stride);
                offset = offset + rowLength;
                row += 1;
            }

            bitmap.UnlockBits(data);

            // The frame just copied occupies the frameLength bytes ending at offset; colour frames
            // pass through SwapSampleBytes and are written back in place, since GDI+ stores colour
            // pixels in blue-green-red order.
            if (isColour)
            {
                var frameBytes = new byte[frameLength];
                Array.Copy(buffer, offset - frameLength, frameBytes, 0, frameLength);
                SwapSampleBytes(frameBytes, bytesPerSample, frameLength);
                Array.Copy(frameBytes, 0, buffer, offset - frameLength, frameLength);
            }

            var entries = image.Palette.Entries;
            if (samplesPerPixel == 1)
            {
                // Grey frames with a palette have each index replaced by its entry's green value,
                // turning a grey palette's indexes into intensities.
                var hasPalette = (bool)(image.Palette?.Entries?.Any());
                if (hasPalette)
                {
                    var index = offset - frameLength;
                    while ((index < offset))
                    {
                        buffer[index] = entries[buffer[index]].G;
                        index += 1;
                    }
                }
            }

            frame += 1;
        }
    }

    /// <summary>
    /// For example, 180 degrees gives about 3.14159f.
    /// </summary>
    public static float DegreesToRadians(double degrees)
    {
        return (float)(degrees * Math.PI / 180);
    }

    /// <summary>
    /// Advances the caller's index by two, so repeated calls fill consecutive x,y pairs; SetPoint
    /// writes the same pair without moving the caller's index.
    /// </summary>
    internal static void AppendPoint(float[] points, ref int index, double x, double y)
    {
        points[index] = (float)x;
        points[index + 1] = (float)y;
        index = index + 2;
    }

    internal static void SetPoint(float[] points, int index, double x, double y)
    {
        points[index++] = (float)x;
        points[index] = (float)y;
    }

    internal static string FormatValue(object value, WelroVo.CVRType vr)
    {
        // Null and empty strings both give an empty result.
        if (value == null || (value is string && (string)value == ""))
        {
            return "";
        }

        string result = default;
        try
        {
            bool isDate;
            DateTime date;
            if (value is DateTime)
            {
                date = (DateTime)value;
                isDate = true;
            }
            else
            {
                // Strings that parse as dates are reformatted too; parsing follows the current
                // culture.
                isDate = DateTime.TryParse(value.ToString(), out date);
            }

            if (isDate)
            {
                // For a VR without a date format, parsed strings fall back to trimmed text but
                // DateTime values give null.
                result = FormatDateTime(date, vr) ?? (value is DateTime ? null : value.ToString().Trim());
            }
            else
            {
                result = value.ToString().Trim();
            }
        }
        catch
        {
            // Any failure while formatting falls back to the trimmed text.
            result = value.ToString().Trim();
        }

        return result;
    }

    internal static string FormatDateTime(DateTime value, WelroVo.CVRType vr)
    {
        switch (vr)
        {
            case WelroVo.CVRType.DA:
                return value.ToString("yyyyMMdd");

            case WelroVo.CVRType.DT:
                return value.ToString("yyyyMMddHHmmss.ffffff");

            case WelroVo.CVRType.TM:
                return value.ToString("HHmmss.ffffff");
        }

        // Any VR other than DA, DT or TM gives null, so FormatValue returns null for DateTime
        // values under other VRs.
        return null;
    }

    internal static ushort NextSequenceNumber()
    {
        // Interlocked makes concurrent calls get distinct counts; the cast to ushort wraps, so a
        // count of 65536 returns 0.
        return (ushort)Interlocked.Increment(ref instanceCount);
    }

    internal static float ParseFloatInvariant(string text)
    {
        // Replacing a comma with a dot lets "1,5" parse as 1.5 whatever the current culture is.
        return float.Parse(text.Replace(',', '.'), System.Globalization.NumberFormatInfo.InvariantInfo);
    }

    internal static double ParseDoubleInvariant(string text)
    {
        return double.Parse(text.Replace(',', '.'), System.Globalization.NumberFormatInfo.InvariantInfo);
    }

    internal static float GetRotationAngle(Matrix matrix, float scale = 1.0F)
    {
        // Uses atan2 of matrix elements m21 and m22, so the identity gives 0; a positive scale
        // multiplies both and leaves the angle unchanged.
        return RadiansToDegrees(Math.Atan2((double)(matrix.Elements[2] * scale), (double)(matrix.Elements[3] * scale)));
    }

    internal static void GetOrientation(Matrix matrix, out string flip, out int rotation)
    {
        int angle = (int)Math.Round(GetRotationAngle(matrix, 1.0F));
        if (!MatrixExtensions.Inverted(matrix))
        {
            flip = "N";
        }
        else
        {
            flip = "Y";
            // For an inverted matrix, quarter-turn angles are shifted by 180 degrees, so 90
            // becomes 270.
            if (Math.Abs(angle % 180) == 90)
            {
                angle += 180;
            }
        }

        // Adding 720 keeps the result non-negative for angles down to -720: -90 gives 630 % 360 =
        // 270.
        rotation = (720 + angle) % 360;
    }

    internal static void WaitForAll(System.Threading.EventWaitHandle[] handles)
    {
        var index = 0;
        while ((index < handles.Length))
        {
            // Waits on each handle in order with no timeout, returning only after every handle has
            // been signalled.
            handles[index].WaitOne();
            index += 1;
        }
    }

    internal static void EnsureMinThreads(int minimum)
    {
        System.Threading.ThreadPool.GetMinThreads(out int workerThreads, out int completionPortThreads);
        // Only raises the worker minimum, never lowers it, and keeps the completion-port minimum
        // as it was.
        if (minimum > workerThreads)
        {
            System.Threading.ThreadPool.SetMinThreads(minimum, completionPortThreads);
        }
    }

    internal static void CopyStream(Stream source, Stream destination)
    {
        source.CopyTo(destination);
    }

    internal static System.Drawing.RectangleF NormalizeRectangle(System.Drawing.Rectangle rectangle, Size size)
    {
        // Scales edges to fractions of size: rectangle 10,20 to 110,220 in 200x400 gives 0.05,0.05
        // to 0.55,0.55.
        return System.Drawing.RectangleF.FromLTRB(rectangle.Left / (float)size.Width, rectangle.Top / (float)size.Height, rectangle.Right / (float)size.Width, rectangle.Bottom / (float)size.Height);
    }

    internal static string GetLoggableName(ILoggable loggable)
    {
        if ((loggable == null))
        {
            // A dash stands in for a missing object so log lines keep a field.
            return "-";
        }

        return loggable.Name;
    }

    internal static void LogRequest(HttpRequestMessage request)
    {
        StringBuilder text;
        List<KeyValuePair<string, string>> queryPairs = default;
        // Logging happens only when the LogWebRequest setting is above zero; the default of 0
        // leaves it off.
        if ((DicomGlobal.GetRegWord("LogWebRequest", 0) > 0))
        {
            try
            {
                text = new StringBuilder();
                text.AppendLine(string.Format("{0} {1}", request.Method, request.RequestUri));
                text.AppendLine("=== Headers ===");
                foreach (var header in request.Headers)
                    text.AppendLine("  " + header.Key + " : " + (IsSecretHeader(header.Key) ? "***" : string.Join(", ", header.Value)));

                queryPairs = new List<KeyValuePair<string, string>>(request.GetQueryNameValuePairs());
                if (queryPairs.Any())
                {
                    text.AppendLine("=== QueryStrings ===");
                    foreach (var pair in queryPairs)
                        text.AppendLine("  " + pair.Key + " : " + string.Join(", ", pair.Value));
                }

                DicomGlobal.Log(text.ToString());
            }
            catch (Exception ex)
            {
                // Logging failures are recorded rather than thrown, so the request itself is
                // unaffected.
                DicomGlobal.Log("Error Logging Http Request: " + ex.Message);
            }
        }
    }

    private static bool IsSecretHeader(string name)
    {
        return string.Equals(name, "Authorization", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Proxy-Authorization", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Cookie", StringComparison.OrdinalIgnoreCase);
    }

    internal static IPAddress[] ResolveHostAddresses(string host, AddressFamily family)
    {
        var result = new List<IPAddress>();
        // DNS lookup failures propagate to the caller.
        IPAddress[] addresses = System.Net.Dns.GetHostAddresses(host);
        {
            var last = addresses.Length - 1;
            int index = 0;
            while ((index <= last))
            {
                {
                    var address = addresses[index];
                    // Keeps resolver order and returns an empty array when no address has the
                    // requested family.
                    if ((address.AddressFamily == family))
                    {
                        result.Add(address);
                    }
                }

                index += 1;
            }
        }

        return result.ToArray();
    }
}
