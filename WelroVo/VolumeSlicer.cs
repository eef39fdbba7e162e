/*
 * Cuts a 2D slice view out of a DICOM volume and turns the slice's voxel values into display
 * bytes. The constructor copies the volume's orientation, inverse matrix and origin into the
 * inherited camera state, sizes an orthographic box to the volume's spacing, then works out a
 * pixel format code from the volume's depth and bit depth. AllocateBuffer sizes VoxelBuffer to the
 * slice's width and height, and the copy methods pick a typed loop from PixelFormat that maps each
 * voxel through a lookup table into a byte array. TryProjectCorners and its helpers find, in
 * screen pixels, where this slice's plane crosses another camera's plane.
 */
using System;
using System.Drawing;

using WelroVo;
using WelroVo.Enums;

internal class VolumeSlicer : Camera
{
	protected int SliceIndex;
	protected byte Channel;
	internal DicomVolume Volume;
	private InterpolationType3D interpolation;
	protected Array VoxelBuffer;
	internal int PixelFormat;

	/// <summary>
	/// Per-axis voxel range for the slice. The constructor sets it to -0.5 up to each dimension
	/// minus 0.51; for example, a dimension of 256 gives an upper bound of 255.49.
	/// </summary>
	protected float[] Offset = new float[3];
	protected float[] Extent = new float[3];
	/// <summary>
	/// Width and height of the slice that VoxelBuffer holds. Both start at 0, so the first
	/// AllocateBuffer call with a nonzero size always allocates.
	/// </summary>
	protected int[] Dimensions = new int[2];

	public VolumeSlicer(DicomVolume volume)
	{
		this.Volume = volume;

		// Take matrices from the volume as the same number needed
		Array.Copy(volume.OrientationMatrix, ReverseViewportMatrix, 16);
		// These copies must come before InitializeTransform, because that method reads
		// ReverseViewportMatrix.
		Array.Copy(volume.InverseMatrix, InverseViewMatrix, 16);
		Array.Copy(volume.Origin, ScreenOffset, 3);

		Offset[0] = -0.5f;
		Offset[1] = -0.5f;
		Offset[2] = -0.5f;

		Extent[0] = this.Volume.Dimensions[0] - 0.51f;
		Extent[1] = this.Volume.Dimensions[1] - 0.51f;
		Extent[2] = this.Volume.Dimensions[2] - 0.51f;

		// Nearest neighbour is set directly here. It stays in force when the volume's spacing is
		// uneven, because the Apply methods ignore requests in that case.
		Interpolation = InterpolationType3D.NearestNeighbour;
		InitializeTransform();
		Channel = 0;
		SliceIndex = 0;
		UpdateMatrices();
		ResolvePixelFormat();
	}

	internal InterpolationType3D Interpolation
	{
		get { return interpolation; }
		set { interpolation = value; }
	}

	public void SetChannel(byte channel)
	{
		Channel = channel;
	}

	public byte GetChannel()
	{
		return Channel;
	}

	public void ApplyInterpolation(InterpolationType3D type)
	{
		// When the spacing is uneven the request is ignored without any signal, and the current
		// interpolation remains.
		if (Volume.EvenSpacing)
		{
			Interpolation = type;
		}
	}

	public void ApplyInterpolationIndex(int value)
	{
		if (Volume.EvenSpacing)
		{
			Interpolation = (InterpolationType3D)value;
		}
	}

	public void ResetTransform()
	{
		GeometryMath.SetIdentity4(ViewMatrix);
		// Resets the rotation to (1, 0, 0, 0) and the zoom to 1. Nothing here rebuilds any matrix
		// derived from these values.
		Rotation[0] = 1f;
		Rotation[1] = 0f;
		Rotation[2] = 0f;
		Rotation[3] = 0f;
		ZoomFactor = 1f;
	}

	public bool TryProjectCorners(Camera camera, float[] first, float[] second, int[] size)
	{
		float[] point = new float[4];
		float[] direction = new float[4];
		float[] screenPoint = new float[4];
		float[] screenDirection = new float[4];

		// Finds the 3D line where the other camera's view plane meets this slice's plane. It fails
		// when the two planes are parallel.
		if (!TrySolveIntersection(camera, point, direction))
			return false;

		// Setting w to 1 makes the point pick up the translation. Setting w to 0 leaves the
		// direction untranslated.
		point[3] = 1f;
		direction[3] = 0f;

		float[] viewProjection = new float[16];
		GeometryMath.MultiplyMatrix4(viewProjection, Projection, ViewMatrix);
		GeometryMath.TransformVector4(viewProjection, point, screenPoint);
		GeometryMath.TransformVector4(viewProjection, direction, screenDirection);

		float[] halfSize = { size[0] / 2f, size[1] / 2f };
		float length = (float)Math.Sqrt(screenDirection[0] * screenDirection[0] + screenDirection[1] * screenDirection[1]);

		// A zero length means the line runs straight into the screen, so it has no 2D direction to
		// clip.
		if (length == 0f)
			return false;

		screenDirection[0] /= length;
		screenDirection[1] /= length;

		// Maps normalized device coordinates in -1..1 to pixels. For example, with a width of 512,
		// x = 0 becomes 256 and x = 1 becomes 512.
		screenPoint[0] = halfSize[0] * (screenPoint[0] + 1f);
		screenPoint[1] = halfSize[1] * (screenPoint[1] + 1f);

		// Doubles halfSize back to the full viewport size, because TryClipLine takes the full
		// size.
		halfSize[0] *= 2f;
		halfSize[1] *= 2f;

		return TryClipLine(screenPoint, screenDirection, halfSize, first, second);
	}

	/// <summary>
	/// Intersects an infinite 2D line with the four border lines of a size[0] by size[1] pixel rect
	/// and keeps the points that fall inside the rect. It returns true only when at least two
	/// points land inside. A later in-range hit overwrites second. A line through a corner can
	/// match two edges at the same point.
	/// </summary>
	internal bool TryClipLine(float[] origin, float[] direction, float[] size, float[] first, float[] second)
	{
		bool firstFound = false;
		bool secondFound = false;
		float[,] intersections = new float[4, 2];

		// Each edge of the slice: origin x, origin y, direction x, direction y
		float[,] edges =
		{
			{ 0f, 0f, 1f, 0f },
			{ 0f, size[1] - 1f, 1f, 0f },
			{ 0f, 0f, 0f, 1f },
			{ size[0] - 1f, 0f, 0f, 1f }
		};

		for (int edge = 0; edge < 4; edge++)
		{
			// This is the 2D cross product of the edge direction and the line direction. It is
			// zero when the two are parallel, and then that edge gets no intersection.
			float denom = edges[edge, 3] * direction[0] - direction[1] * edges[edge, 2];

			if (denom != 0f)
			{
				float t = (edges[edge, 2] * (origin[1] - edges[edge, 1]) - edges[edge, 3] * (origin[0] - edges[edge, 0])) / denom;
				intersections[edge, 0] = origin[0] + t * direction[0];
				intersections[edge, 1] = origin[1] + t * direction[1];
			}
			else
			{
				// The value -1 falls outside the -0.001 lower bound of the range test, so a
				// parallel edge can never count as a hit.
				intersections[edge, 0] = -1f;
				intersections[edge, 1] = -1f;
			}
		}

		for (int i = 0; i < 4; i++)
		{
			//See if it is in Range
			if (intersections[i, 0] >= -0.001f && intersections[i, 1] >= -0.001f &&
				intersections[i, 0] <= size[0] - 0.999 && intersections[i, 1] <= size[1] - 0.999)
			{
				if (firstFound)
				{
					second[0] = intersections[i, 0];
					second[1] = intersections[i, 1];
					secondFound = true;
				}
				else
				{
					first[0] = intersections[i, 0];
					first[1] = intersections[i, 1];
					firstFound = true;
				}
			}
		}

		return firstFound && secondFound;
	}

	/// <summary>
	/// Builds each plane as (normal, -dot(eye, forward)), using the other camera first and then
	/// this slice's own camera. It solves for their line of intersection and writes it into point
	/// and direction, overwriting the values GetEyeAndForward put there.
	/// </summary>
	internal bool TrySolveIntersection(Camera camera, float[] point, float[] direction)
	{
		camera.GetEyeAndForward(point, direction);
		float distance = GeometryMath.Dot3(point, direction);
		float[] plane1 = { direction[0], direction[1], direction[2], -distance };

		base.GetEyeAndForward(point, direction);
		distance = GeometryMath.Dot3(point, direction);
		float[] plane2 = { direction[0], direction[1], direction[2], -distance };

		float cosine = GeometryMath.Dot3(plane1, plane2);

		// The test catches exactly equal unit normals, where the planes are parallel. In that case
		// 1 - cosine² below would be zero.
		if (cosine == 1f)
			return false;

		// The line's direction is perpendicular to both plane normals.
		GeometryMath.Cross3(plane1, plane2, direction);

		// This is the closed form for a point on both planes, written as a weighted sum of their
		// normals, with d = -plane[3] for each. For unit normals, weight1 = (d1 - d2·cos) / (1 -
		// cos²) and weight2 is the mirror of it.
		float weight1 = (-plane1[3] + plane2[3] * cosine) / (1f - cosine * cosine);
		float weight2 = (-plane2[3] + plane1[3] * cosine) / (1f - cosine * cosine);
		point[0] = weight1 * plane1[0] + weight2 * plane2[0];
		point[1] = weight1 * plane1[1] + weight2 * plane2[1];
		point[2] = weight1 * plane1[2] + weight2 * plane2[2];

		return true;
	}

	/// <summary>
	/// Sizes a symmetric orthographic box and centres the volume at the origin. For half-width and
	/// half-height it uses the largest half-diagonal of the three faces built from the spacing
	/// values in Volume.Offset. For depth it uses half the 3D diagonal of those values.
	/// </summary>
	internal void InitializeTransform()
	{
		float sz1,sz2,sz3,size;

		sz1 = (float)Math.Sqrt( ((this.Volume.Offset[0] * this.Volume.Offset[0] + this.Volume.Offset[1]  * this.Volume.Offset[1])/4f) );
		sz2 = (float)Math.Sqrt( ((this.Volume.Offset[2] * this.Volume.Offset[2] + this.Volume.Offset[1]  * this.Volume.Offset[1])/4f) );
		sz3 = (float)Math.Sqrt( ((this.Volume.Offset[0] * this.Volume.Offset[0] + this.Volume.Offset[2]  * this.Volume.Offset[2])/4f) );

		size = Math.Max(Math.Max(sz1,sz2),sz3);

		float maxSize = (float)Math.Sqrt( this.Volume.Offset[0] * this.Volume.Offset[0] + this.Volume.Offset[1]  * this.Volume.Offset[1] + this.Volume.Offset[2] * this.Volume.Offset[2] ) / 2f;

		base.SetOrthographic(-size,size,-size,size,-maxSize,maxSize);
		Array.Copy(ReverseViewportMatrix,ViewportMatrix,16);

		// The negative half-dimensions with w = 0 are run through the orientation matrix, so only
		// its rotation and scale apply. For example, dimensions of 256×256×100 give (-128, -128,
		// -50).
		float[] modelCenter = {-this.Volume.Dimensions[0], -this.Volume.Dimensions[1], -this.Volume.Dimensions[2], 0};
		float[] outVector = new float[4];

		modelCenter[0] = 0.5f * modelCenter[0];
		modelCenter[1] = 0.5f * modelCenter[1];
		modelCenter[2] = 0.5f * modelCenter[2];

		GeometryMath.TransformVector4(ReverseViewportMatrix, modelCenter, outVector);

		// Writes the result into elements 12–14, which hold the translation in a column-major 4×4
		// matrix. This shifts the volume's centre to the origin.
		ViewportMatrix[ 0 + 3 * 4] = outVector[0];
		ViewportMatrix[ 1 + 3 * 4] = outVector[1];
		ViewportMatrix[ 2 + 3 * 4] = outVector[2];
	}

	public void GetTransform(float[] matrix)
	{
		Array.Copy(ViewMatrix, matrix, 16);
	}

	public void SetSliceIndex(int index)
	{
		SliceIndex = index;
	}

	public float GetSpacingX()
	{
		return this.Volume.Offset[0];
	}

	public float GetSpacingY()
	{
		return this.Volume.Offset[1];
	}

	public float GetSpacingZ()
	{
		return this.Volume.Offset[2];
	}

	/// <summary>
	/// Writes each pixel through lookup into a strided destination. When rgb is set, it then
	/// replaces each byte triple with the palette colour indexed by that triple's first byte.
	/// </summary>
	internal void CopySliceWithPalette(byte[] destination, byte[] lookup, Color[] palette, int rowStride, int pixelStride, bool rgb)
	{
		switch (PixelFormat)
		{
			case 0:
			case 4:
				CopyStridedByte(destination, VoxelBuffer as byte[], lookup, rowStride, pixelStride, rgb);
				break;
			case 1:
			case 5:
				CopyStridedUInt16(destination, VoxelBuffer as ushort[], lookup, rowStride, pixelStride, rgb);
				break;
			case 2:
			case 6:
				CopyStridedUInt32(destination, VoxelBuffer as uint[], lookup, rowStride, pixelStride, rgb);
				break;
			case 3:
			case 7:
				CopyStridedUInt64(destination, VoxelBuffer as ulong[], lookup, rowStride, pixelStride, rgb);
				break;
		}

		// The palette pass is skipped when there are fewer than 256 entries, because a lookup byte
		// can be as large as 255.
		if (!rgb || palette == null || palette.Length < 256)
			return;

		// The destination is read as packed 3-byte triples starting at index 0, stepping by
		// exactly 3.
		for (int i = 0; i < destination.Length; i += 3)
		{
			Color color = palette[destination[i]];
			destination[i] = color.R;
			destination[i + 1] = color.G;
			destination[i + 2] = color.B;
		}
	}

	/// <summary>
	/// Codes n and n + 4 share a loop, so only bit depth picks the element type. The number of
	/// pixels copied is destination.Length.
	/// </summary>
	internal void CopyPixels(byte[] destination, byte[] lookup)
	{
		switch (PixelFormat)
		{
			case 0:
			case 4:
				CopyByteIndexed(destination, VoxelBuffer as byte[], lookup);
				break;
			case 1:
			case 5:
				CopyUInt16Indexed(destination, VoxelBuffer as ushort[], lookup);
				break;
			case 2:
			case 6:
				CopyUInt32Indexed(destination, VoxelBuffer as uint[], lookup);
				break;
			case 3:
			case 7:
				CopyUInt64Indexed(destination, VoxelBuffer as ulong[], lookup);
				break;
		}
	}

	internal void CopyByteIndexed(byte[] destination, byte[] source, byte[] lookup)
	{
		for (int i = 0; i < destination.Length; i++)
			destination[i] = lookup[source[i]];
	}

	internal void CopySByteIndexed(byte[] destination, sbyte[] source, byte[] lookup)
	{
		for (int i = 0; i < destination.Length; i++)
			destination[i] = lookup[source[i]];
	}

	internal void CopyInt16Indexed(byte[] destination, short[] source, byte[] lookup)
	{
		for (int i = 0; i < destination.Length; i++)
			destination[i] = lookup[source[i]];
	}

	internal void CopyUInt16Indexed(byte[] destination, ushort[] source, byte[] lookup)
	{
		// The raw voxel value is the lookup index, so lookup needs an entry for every value that
		// can occur. For example, 16-bit data needs up to 65536 entries.
		for (int i = 0; i < destination.Length; i++)
			destination[i] = lookup[source[i]];
	}

	internal void CopyInt32Indexed(byte[] destination, int[] source, byte[] lookup)
	{
		for (int i = 0; i < destination.Length; i++)
			destination[i] = lookup[source[i]];
	}

	internal void CopyUInt32Indexed(byte[] destination, uint[] source, byte[] lookup)
	{
		for (int i = 0; i < destination.Length; i++)
			destination[i] = lookup[source[i]];
	}

	internal void CopyInt64Indexed(byte[] destination, long[] source, byte[] lookup)
	{
		for (int i = 0; i < destination.Length; i++)
			destination[i] = lookup[source[i]];
	}

	internal void CopyUInt64Indexed(byte[] destination, ulong[] source, byte[] lookup)
	{
		for (int i = 0; i < destination.Length; i++)
			destination[i] = lookup[source[i]];
	}

	/// <summary>
	/// Reads source in row-major order with a row width of Dimensions[0]. Each pixel goes to
	/// row·rowStride + column·pixelStride. For example, with rowStride 1536 and pixelStride 3, row
	/// 2, column 5 lands at 3087. With rgb set, the grey byte is repeated into the next two bytes.
	/// </summary>
	internal void CopyStridedByte(byte[] destination, byte[] source, byte[] lookup, int rowStride, int pixelStride, bool rgb)
	{
		int index = 0;
		for (int row = 0; row < Dimensions[1]; row++)
		{
			for (int column = 0; column < Dimensions[0]; column++)
			{
				int target = row * rowStride + column * pixelStride;
				destination[target] = lookup[source[index++]];
				if (rgb)
				{
					destination[target + 1] = destination[target];
					destination[target + 2] = destination[target];
				}
			}
		}
	}

	internal void CopyStridedSByte(byte[] destination, sbyte[] source, byte[] lookup, int rowStride, int pixelStride, bool rgb)
	{
		int index = 0;
		for (int row = 0; row < Dimensions[1]; row++)
		{
			for (int column = 0; column < Dimensions[0]; column++)
			{
				int target = row * rowStride + column * pixelStride;
				destination[target] = lookup[source[index++]];
				if (rgb)
				{
					destination[target + 1] = destination[target];
					destination[target + 2] = destination[target];
				}
			}
		}
	}

	internal void CopyStridedInt16(byte[] destination, short[] source, byte[] lookup, int rowStride, int pixelStride, bool rgb)
	{
		int index = 0;
		for (int row = 0; row < Dimensions[1]; row++)
		{
			for (int column = 0; column < Dimensions[0]; column++)
			{
				int target = row * rowStride + column * pixelStride;
				destination[target] = lookup[source[index++]];
				if (rgb)
				{
					destination[target + 1] = destination[target];
					destination[target + 2] = destination[target];
				}
			}
		}
	}

	internal void CopyStridedUInt16(byte[] destination, ushort[] source, byte[] lookup, int rowStride, int pixelStride, bool rgb)
	{
		int index = 0;
		for (int row = 0; row < Dimensions[1]; row++)
		{
			for (int column = 0; column < Dimensions[0]; column++)
			{
				int target = row * rowStride + column * pixelStride;
				destination[target] = lookup[source[index++]];
				if (rgb)
				{
					destination[target + 1] = destination[target];
					destination[target + 2] = destination[target];
				}
			}
		}
	}

	internal void CopyStridedInt32(byte[] destination, int[] source, byte[] lookup, int rowStride, int pixelStride, bool rgb)
	{
		int index = 0;
		for (int row = 0; row < Dimensions[1]; row++)
		{
			for (int column = 0; column < Dimensions[0]; column++)
			{
				int target = row * rowStride + column * pixelStride;
				destination[target] = lookup[source[index++]];
				if (rgb)
				{
					destination[target + 1] = destination[target];
					destination[target + 2] = destination[target];
				}
			}
		}
	}

	internal void CopyStridedUInt32(byte[] destination, uint[] source, byte[] lookup, int rowStride, int pixelStride, bool rgb)
	{
		int index = 0;
		for (int row = 0; row < Dimensions[1]; row++)
		{
			for (int column = 0; column < Dimensions[0]; column++)
			{
				int target = row * rowStride + column * pixelStride;
				destination[target] = lookup[source[index++]];
				if (rgb)
				{
					destination[target + 1] = destination[target];
					destination[target + 2] = destination[target];
				}
			}
		}
	}

	internal void CopyStridedInt64(byte[] destination, long[] source, byte[] lookup, int rowStride, int pixelStride, bool rgb)
	{
		int index = 0;
		for (int row = 0; row < Dimensions[1]; row++)
		{
			for (int column = 0; column < Dimensions[0]; column++)
			{
				int target = row * rowStride + column * pixelStride;
				destination[target] = lookup[source[index++]];
				if (rgb)
				{
					destination[target + 1] = destination[target];
					destination[target + 2] = destination[target];
				}
			}
		}
	}

	internal void CopyStridedUInt64(byte[] destination, ulong[] source, byte[] lookup, int rowStride, int pixelStride, bool rgb)
	{
		int index = 0;
		for (int row = 0; row < Dimensions[1]; row++)
		{
			for (int column = 0; column < Dimensions[0]; column++)
			{
				int target = row * rowStride + column * pixelStride;
				destination[target] = lookup[source[index++]];
				if (rgb)
				{
					destination[target + 1] = destination[target];
					destination[target + 2] = destination[target];
				}
			}
		}
	}

	/// <summary>
	/// Codes 0–3 are for Volume.Depth equal to 1 and codes 4–7 for any other depth, each rising
	/// with bit depth 8, 16, 32 or 64. Any other bit depth leaves PixelFormat unchanged.
	/// </summary>
	internal void ResolvePixelFormat()
	{
		int baseFormat = (this.Volume.Depth == 1) ? 0 : 4;

		switch (this.Volume.BitDepth)
		{
			case 8:
				PixelFormat = baseFormat;
				break;
			case 16:
				PixelFormat = baseFormat + 1;
				break;
			case 32:
				PixelFormat = baseFormat + 2;
				break;
			case 64:
				PixelFormat = baseFormat + 3;
				break;
		}
	}

	/// <summary>
	/// Does nothing when the requested size matches the current one. The buffer is rebuilt only
	/// when the slice size changes.
	/// </summary>
	internal void AllocateBuffer(int[] size)
	{
		if (Dimensions[0] == size[0] && Dimensions[1] == size[1])
			return;

		Dimensions[0] = size[0];
		Dimensions[1] = size[1];

		// The buffer holds one element per pixel. For example, 512×512 gives 262144.
		int length = size[0] * size[1];

		if (this.Volume.Depth == 1)
		{
			// A bit depth not listed here still updates Dimensions above but leaves VoxelBuffer as
			// it was.
			switch (this.Volume.BitDepth)
			{
				case 8:
					// A depth of 1 gives signed element types. Any other depth gives the unsigned
					// types below.
					VoxelBuffer = new sbyte[length];
					break;
				case 16:
					VoxelBuffer = new short[length];
					break;
				case 32:
					VoxelBuffer = new int[length];
					break;
				case 64:
					VoxelBuffer = new long[length];
					break;
			}
		}
		else
		{
			switch (this.Volume.BitDepth)
			{
				case 8:
					VoxelBuffer = new byte[length];
					break;
				case 16:
					VoxelBuffer = new ushort[length];
					break;
				case 32:
					VoxelBuffer = new uint[length];
					break;
				case 64:
					VoxelBuffer = new ulong[length];
					break;
			}
		}
	}
}
