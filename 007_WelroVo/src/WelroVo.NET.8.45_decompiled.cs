/*
 * Helpers for DICOM image display: mapping a transfer syntax UID string to a MIME type, plus
 * PointF, SizeF and RectangleF arithmetic. BuildEllipsePoints traces an ellipse as a closed
 * polygon. TransformBounds and TransformEdges map a rectangle through a caller-supplied point
 * function. The methods hold no shared state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

internal static partial class DicomUtilities
{
	internal static string GetMimeType(string transferSyntax)
	{
		// Only the listed UIDs get a specific type; any other string, including null, falls to the
		// default.
		switch (transferSyntax)
		{
			case "1.2.840.10008.1.2.4.50":
			case "1.2.840.10008.1.2.4.51":
			case "1.2.840.10008.1.2.4.57":
			case "1.2.840.10008.1.2.4.70":
				return "image/jpeg";
			case "1.2.840.10008.1.2.4.80":
			case "1.2.840.10008.1.2.4.81":
				return "image/x-jls";
			case "1.2.840.10008.1.2.4.90":
			case "1.2.840.10008.1.2.4.91":
				return "image/jp2";
			case "1.2.840.10008.1.2.4.92":
			case "1.2.840.10008.1.2.4.93":
				return "image/jpx";
			case "1.2.840.10008.1.2.4.100":
			case "1.2.840.10008.1.2.4.101":
				return "video/mpeg2";
			case "1.2.840.10008.1.2.4.102":
			case "1.2.840.10008.1.2.4.103":
			case "1.2.840.10008.1.2.4.104":
			case "1.2.840.10008.1.2.4.105":
			case "1.2.840.10008.1.2.4.106":
				return "video/mp4";
			case "1.2.840.10008.1.2.5":
				return "image/x-dicom-rle";
			default:
				return "application/octet-stream";
		}
	}

	internal static PointF[] GetEllipsePoints(RectangleF bounds)
	{
		return BuildEllipsePoints(bounds.GetCenter(), bounds.Size);
	}

	internal static PointF[] BuildEllipsePoints(PointF center, SizeF size)
	{
		float radiusX = System.Math.Abs(size.Width / 2f);
		float radiusY = System.Math.Abs(size.Height / 2f);
		// The point count per quadrant grows with the radii and is rounded; for radii 20 and 20:
		// (PI*80 - 80)/40 ≈ 4.28, giving 4, so 16 points plus a closing copy.
		int quarter = (int)System.Math.Round((float)(Math.PI * (3f * radiusX + radiusY) - System.Math.Sqrt((3f * radiusX + radiusY) * (radiusX + 3f * radiusY))) / 40f);
		int half = quarter * 2;
		int count = quarter * 4;
		PointF[] points = new PointF[count + 1];
		float step = (float)(Math.PI * 2.0 / count);
		// Only the first quadrant (0 to 90 degrees) is computed; the loops below build the rest by
		// mirroring it.
		for (int i = 0; i <= quarter; i++)
		{
			points[i].X = radiusX * (float)System.Math.Cos(i * step);
			points[i].Y = radiusY * (float)System.Math.Sin(i * step);
		}
		// Mirrors the first quadrant across the Y axis into indices quarter+1 to half-1, in
		// reverse order so the outline stays continuous.
		for (int i = 1; i < quarter; i++)
		{
			points[i + quarter].X = 0f - points[quarter - i].X;
			points[i + quarter].Y = points[quarter - i].Y;
		}
		// Point-reflects the top half through the origin to fill half to count-1; it also writes
		// index half, which the previous loop skips.
		for (int i = 0; i < half; i++)
		{
			points[i + half].X = 0f - points[i].X;
			points[i + half].Y = 0f - points[i].Y;
		}
		// The centre is added only after mirroring, because the reflections negate coordinates
		// about the origin.
		for (int i = 0; i < count; i++)
		{
			points[i].X += center.X;
			points[i].Y += center.Y;
		}
		// Repeats the first point so a polyline through the array closes the outline.
		points[count] = points[0];
		return points;
	}

	public static PointF Subtract(PointF left, PointF right)
	{
		return new PointF(left.X - right.X, left.Y - right.Y);
	}

	public static PointF Add(PointF left, PointF right)
	{
		return new PointF(left.X + right.X, left.Y + right.Y);
	}

	public static PointF Subtract(PointF point, SizeF size)
	{
		return new PointF(point.X - size.Width, point.Y - size.Height);
	}

	public static PointF Add(PointF point, SizeF size)
	{
		return new PointF(point.X + size.Width, point.Y + size.Height);
	}

	public static PointF GetCenter(this RectangleF rectangle)
	{
		return new PointF((rectangle.Left + rectangle.Right) / 2f, (rectangle.Top + rectangle.Bottom) / 2f);
	}

	/// <summary>
	/// Gives non-negative width and height; for X=10 and Width=-4, Left becomes 6 and Width becomes
	/// 4.
	/// </summary>
	public static RectangleF Normalize(RectangleF rectangle)
	{
		float left = System.Math.Min(rectangle.Left, rectangle.Right);
		float top = System.Math.Min(rectangle.Top, rectangle.Bottom);
		return new RectangleF(left, top, System.Math.Abs(rectangle.Width), System.Math.Abs(rectangle.Height));
	}

	public static Rectangle Normalize(Rectangle rectangle)
	{
		int left = System.Math.Min(rectangle.Left, rectangle.Right);
		int top = System.Math.Min(rectangle.Top, rectangle.Bottom);
		return new Rectangle(left, top, System.Math.Abs(rectangle.Width), System.Math.Abs(rectangle.Height));
	}

	/// <summary>
	/// Grows by dx on both the left and right sides and by dy on the top and bottom; negative
	/// values shrink the rectangle.
	/// </summary>
	public static void Inflate(ref RectangleF rectangle, float dx, float dy)
	{
		rectangle.X -= dx;
		rectangle.Width += dx * 2f;
		rectangle.Y -= dy;
		rectangle.Height += dy * 2f;
	}

	internal static RectangleF TransformBounds(this RectangleF rectangle, Func<PointF, PointF> transform)
	{
		PointTransform pointTransform = new PointTransform();
		pointTransform.a = transform;
		PointF[] corners = ((IEnumerable<PointF>)ToCorners(rectangle)).Select(pointTransform.b).ToArray();
		SizeF firstEdge = SizeF.Subtract(new SizeF(corners[1]), new SizeF(corners[0]));
		SizeF secondEdge = SizeF.Subtract(new SizeF(corners[2]), new SizeF(corners[1]));
		// Edge lengths come from the transformed corners, but each keeps the sign of the source
		// size. A flipped source rectangle therefore stays flipped, and a zero size yields zero.
		float width = GetDiagonal(firstEdge) * (float)System.Math.Sign(rectangle.Width);
		float height = GetDiagonal(secondEdge) * (float)System.Math.Sign(rectangle.Height);
		// The centre is the midpoint of corners 0 and 2, taken after the transform.
		PointF center = new PointF((corners[0].X + corners[2].X) / 2f, (corners[0].Y + corners[2].Y) / 2f);
		return new RectangleF(center.X - width / 2f, center.Y - height / 2f, width, height);
	}

	internal static RectangleF TransformEdges(this RectangleF rectangle, Func<PointF, PointF> transform)
	{
		// Only two corners are mapped, so the result stays axis-aligned and can have a negative
		// size if the transform flips either axis.
		PointF topLeft = transform(rectangle.Location);
		PointF bottomRight = transform(GetBottomRightF(rectangle));
		return RectangleF.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
	}

	/// <summary>
	/// The argument order is x1, x2, y1, y2, not point by point.
	/// </summary>
	public static float Distance(float x1, float x2, float y1, float y2)
	{
		return (float)System.Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
	}
}
