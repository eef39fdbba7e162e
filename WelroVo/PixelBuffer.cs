/*
 * A cached block of pixel bytes together with its region, extent, transform and kind; its size for
 * the cache is the length of the byte array.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;

internal class PixelBuffer : CacheItem, IComparable<PixelBuffer>
{
	public static PixelBuffer Empty;
	public byte[] Pixels;
	public Rectangle Region;
	public Rectangle Extent;
	public Matrix Transform;
	public int Kind;
	public int Depth;
	public int Stride;

	[SpecialName]
	public override int GetSize()
	{
		return this.Pixels.Length;
	}

	/// <summary>
	/// Returns 0 only when the transforms are equal, this region contains the other's and the kinds
	/// match; otherwise 1, never a negative value.
	/// </summary>
	public int CompareTo(PixelBuffer other)
	{
		if (!other.Transform.Equals(this.Transform))
		{
			return 1;
		}
		if (!this.Region.Contains(other.Region))
		{
			return 1;
		}
		if (this.Kind != other.Kind)
		{
			return 1;
		}
		return 0;
	}

	/// <summary>
	/// Allocates Stride × Extent.Height bytes, and only when no array is present yet.
	/// </summary>
	internal void AllocatePixels()
	{
		if (this.Pixels == null)
		{
			this.Pixels = DicomUtilities.AllocateBytes(this.Stride * this.Extent.Height);
		}
	}

	static PixelBuffer()
	{
		// A shared instance with empty rectangles and no pixel array.
		PixelBuffer.Empty = new PixelBuffer();
		PixelBuffer.Empty.Region = Rectangle.Empty;
		PixelBuffer.Empty.Extent = Rectangle.Empty;
	}
}
