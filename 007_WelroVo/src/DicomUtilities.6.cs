/*
 * Static helpers that parse numbers regardless of culture, derive rotation angles from matrices
 * and point transforms, wait on or tune threads, classify transfer syntax and SOP class UIDs, copy
 * arrays into SharpDX streams, pad lengths to even values and read media type parameters. Most
 * methods stand alone, but a few build on each other: GetMatrixRotation feeds
 * ResolveRotationFlags, the MPEG checks feed IsMpegSyntax and IsSpecialTransferSyntax, and
 * UnquoteString finishes GetMediaTypeParameter. NextSequenceNumber is the only method here that
 * uses the shared instanceCount counter, which it increments atomically.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Linq;

using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal static partial class DicomUtilities
{
	internal static ushort NextSequenceNumber()
	{
		// The cast keeps only the low 16 bits, so the returned number wraps to 0 after 65535.
		return (ushort)Interlocked.Increment(ref instanceCount);
	}

	internal static float ParseFloat(string text)
	{
		// A comma is turned into a point so "1,5" parses as 1.5 under invariant rules; input such
		// as "1,234.5" becomes "1.234.5" and fails to parse.
		return float.Parse(text.Replace(',', '.'), NumberFormatInfo.InvariantInfo);
	}

	internal static double ParseDouble(string text)
	{
		return double.Parse(text.Replace(',', '.'), NumberFormatInfo.InvariantInfo);
	}

	internal static float GetMatrixRotation(Matrix matrix, float scale = 1f)
	{
		// Atan2 uses the matrix's m21 and m22 elements; a positive scale leaves the angle
		// unchanged, while a negative one turns it by 180 degrees.
		return ToDegrees(Math.Atan2(matrix.Elements[2] * scale, matrix.Elements[3] * scale));
	}

	internal static void ResolveRotationFlags(Matrix matrix, out string flip, out int rotation)
	{
		int angle = (int)Math.Round(GetMatrixRotation(matrix, 1f));
		if (!MatrixExtensions.GetInverse(matrix))
		{
			flip = "N";
		}
		else
		{
			flip = "Y";
			// When GetInverse is true, a ±90 angle is turned by 180, so -90 becomes 90.
			if (Math.Abs(angle % 180) == 90)
			{
				angle += 180;
			}
		}
		// Adding 720 keeps the dividend positive for angles down to -720, giving 0–359; for
		// example -90 without the turn gives 630 % 360 = 270.
		rotation = (720 + angle) % 360;
	}

	internal static void WaitForAllHandles(EventWaitHandle[] handles)
	{
		EventWaitHandle[] waitHandles = handles;
		// Handles are waited on one after another, so this returns only once every handle has been
		// signaled; an empty array returns at once.
		for (int i = 0; i < waitHandles.Length; i++)
		{
			waitHandles[i].WaitOne();
		}
	}

	internal static void EnsureMinimumThreads(int minimum)
	{
		ThreadPool.GetMinThreads(out int workerThreads, out int completionPortThreads);
		// The pool minimum is only ever raised, never lowered, and the completion port count is
		// kept as it was.
		if (minimum > workerThreads)
		{
			ThreadPool.SetMinThreads(minimum, completionPortThreads);
		}
	}

	internal static void CopyStream(Stream source, Stream destination)
	{
		source.CopyTo(destination);
	}

	internal static RectangleF NormalizeRectangle(Rectangle rectangle, Size size)
	{
		// Each edge is divided by the size, e.g. (10,20,50,40) in 100×200 gives left 0.1, top 0.1,
		// right 0.6, bottom 0.3; a zero width or height yields infinity or NaN instead of an
		// exception.
		return RectangleF.FromLTRB((float)rectangle.Left / (float)size.Width, (float)rectangle.Top / (float)size.Height, (float)rectangle.Right / (float)size.Width, (float)rectangle.Bottom / (float)size.Height);
	}

	internal static string GetLoggableName(Loggable loggable)
	{
		if (loggable == null)
		{
			return "-";
		}
		return loggable.Name;
	}

	internal static IPAddress[] ResolveHostAddresses(string host, AddressFamily family)
	{
		List<IPAddress> addresses = new List<IPAddress>();
		// The result holds only addresses of the requested family and is empty if none match.
		IPAddress[] hostAddresses = Dns.GetHostAddresses(host);
		for (int i = 0; i < hostAddresses.Length; i++)
		{
			IPAddress iPAddress = hostAddresses[i];
			if (iPAddress.AddressFamily == family)
			{
				addresses.Add(iPAddress);
			}
		}
		return addresses.ToArray();
	}

	internal static void CopyRawArray(Array source, int sourceIndex, byte[] destination, int destinationIndex, uint length)
	{
		Array.Copy(source, sourceIndex, destination, destinationIndex, length);
	}

	internal static void CopyTypedArray<T>(T[] source, long sourceIndex, T[] destination, int destinationIndex, long length)
	{
		Array.Copy(source, (int)sourceIndex, destination, destinationIndex, length);
	}

	internal static ushort GetTagGroup(Keyword keyword)
	{
		// The keyword value carries group and element in its high and low 16 bits, e.g. 0x00100010
		// gives group 0x0010.
		return (ushort)((uint)keyword >> 16);
	}

	internal static ushort GetTagElement(Keyword keyword)
	{
		return (ushort)((uint)keyword & 65535);
	}

	internal static bool IsSpecialTransferSyntax(string syntax)
	{
		if (IsMpeg2Syntax(syntax))
		{
			return true;
		}
		if (IsMpeg4Syntax(syntax))
		{
			return true;
		}
		if (!IsNonStandardSyntax(syntax))
		{
			return true;
		}
		return syntax == "IMPORT";
	}

	internal static bool IsMpeg2Syntax(string syntax)
	{
		if (syntax == DicomUIDs.TransferSyntaxes.MPEG2)
		{
			return true;
		}
		return syntax == DicomUIDs.TransferSyntaxes.MPEG2_HL;
	}

	internal static bool IsMpeg4Syntax(string syntax)
	{
		if (syntax == DicomUIDs.TransferSyntaxes.MPEG4)
		{
			return true;
		}
		return syntax == DicomUIDs.TransferSyntaxes.MPEG4_BD;
	}

	internal static bool IsMpegSyntax(string syntax)
	{
		if (IsMpeg2Syntax(syntax))
		{
			return true;
		}
		return IsMpeg4Syntax(syntax);
	}

	internal static bool IsJpegSyntax(string syntax)
	{
		if (syntax == DicomUIDs.TransferSyntaxes.JPEGBaseline)
		{
			return true;
		}
		if (syntax == DicomUIDs.TransferSyntaxes.JPEGExtended)
		{
			return true;
		}
		// Any syntax other than the three listed returns false.
		if (syntax != DicomUIDs.TransferSyntaxes.JPEG2000Lossy)
		{
			return false;
		}
		return true;
	}

	internal static void WriteArray(SharpDX.DataStream stream, Array data)
	{
		if (data is byte[])
		{
			stream.Write(data as byte[], 0, data.Length);
		}
		else
		{
			// Any array that is not a byte array is written as ushort values.
			ushort[] words = data as ushort[];
			stream.WriteRange(words);
		}
	}

	internal static SharpDX.DataStream CreateDataStream(Array data, int offset = 0)
	{
		if (!(data is byte[] bytes))
		{
			if (!(data is ushort[] words))
			{
				if (data is uint[] integers)
				{
					// The byte offset becomes an element index by dividing by the element size, so
					// offset 6 gives index 3 for ushort and index 1 for uint.
					return SharpDX.DataStream.Create(integers, false, false, offset / 4, true);
				}
				throw new DicomException(999, "Unsupported data type: " + data.GetType().Name);
			}
			return SharpDX.DataStream.Create(words, false, false, offset / 2, true);
		}
		return SharpDX.DataStream.Create(bytes, false, false, offset, true);
	}

	internal static long RoundUpToEvenLong(long value)
	{
		// Clearing the lowest bit after adding one rounds odd values up: 7 gives 8, 8 stays 8.
		return (value + 1) & -2L;
	}

	internal static uint RoundUpToEvenUnsigned(uint value)
	{
		// 0xFFFFFFFF wraps to 0.
		return (value + 1u) & 0xFFFFFFFEu;
	}

	internal static uint RoundUpToEvenFromInt(int value)
	{
		// A negative int is reinterpreted as unsigned, so -1 becomes 0.
		return RoundUpToEvenUnsigned((uint)value);
	}

	internal static string UnquoteString(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return text;
		}
		if (text.Length <= 1)
		{
			return text;
		}
		// Only the first character is checked: both ends are dropped, so "\"abc\"" gives "abc" and
		// a lone "\"" is returned unchanged.
		if (text[0] == '"')
		{
			text = text.Substring(1, text.Length - 2);
		}
		return text;
	}

	internal static string GetMediaTypeParameter(System.Net.Http.Headers.MediaTypeHeaderValue mediaType, string parameterName)
	{
		DicomUtilities.MediaParameterFilter filter = new DicomUtilities.MediaParameterFilter();
		filter.HeaderName = parameterName;
		IEnumerable<System.Net.Http.Headers.NameValueHeaderValue> source = mediaType.Parameters.Where(filter.MatchesName);
		System.Net.Http.Headers.NameValueHeaderValue nameValueHeaderValue = source.FirstOrDefault();
		// Returns null when no parameter matches, since UnquoteString passes null through.
		return UnquoteString(nameValueHeaderValue?.Value);
	}

	internal static float NormalizeDegrees(float angle)
	{
		// Adding 360 after the first modulo lifts negatives: -90 gives 270 and 450 gives 90.
		return (angle % 360f + 360f) % 360f;
	}

	internal static IntPtr OffsetPointer(IntPtr pointer, int offset)
	{
		return pointer + offset;
	}

	internal static uint GetJpegMaximumValue(string syntax)
	{
		if (syntax == "1.2.840.10008.1.2.4.51")
		{
			return 4095u;
		}
		if (syntax == "1.2.840.10008.1.2.4.50")
		{
			return 255u;
		}
		// Returns 4095 and 255 for the two listed syntaxes, and uint.MaxValue for any other.
		return uint.MaxValue;
	}

	internal static void ShowMessage(string text, string caption, MessageBoxIcon icon)
	{
		try
		{
			MessageBox.Show(text, caption, MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
		}
		catch
		{
			// If the dialog cannot be shown for any reason, the message goes to the console as
			// "caption - text".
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
			// Unreadable image data raises ArgumentException from the Bitmap constructor, which is
			// rethrown as DicomException 726.
			throw new DicomException(726, ex);
		}
	}

	internal static float GetTransformAngle(Func<PointF, PointF> transform)
	{
		PointF pointF = transform(new PointF(0f, 0f));
		PointF pointF2 = transform(new PointF(1f, 0f));
		// This is the angle of the transformed unit x axis; a transform mapping (1,0) to (0,1)
		// with the origin fixed gives atan2(1,0), or 90 degrees.
		return ToDegrees(Math.Atan2(pointF2.Y - pointF.Y, pointF2.X - pointF.X));
	}

	internal static bool IsPositronEmissionSop(string sopClass)
	{
		// True for either of the two PET SOP class UIDs.
		if (!(sopClass == DicomUIDs.SOPClasses.EnhancedPETImage))
		{
			return sopClass == DicomUIDs.SOPClasses.PositronEmissionTomography;
		}
		return true;
	}
}
