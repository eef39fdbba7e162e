/*
 * Builds GPU input for the curved MPR renderer: vertex buffers for a screen quad, either with
 * plain texture coordinates or with a per-corner ray start and direction, and textures made from
 * CPU arrays (byte blobs, 1D sequences, sequences wrapped into rows, and 2D grids) that are bound
 * to shader slots. Both vertex builders store the new buffer in the shared transformBuffer field
 * and bind it at input slot 0, so whichever runs last decides the bound geometry. The texture
 * helpers write values into a DataStream in row-major order before creating the resource.
 */
using WelroVo;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Buffer = SharpDX.Direct3D11.Buffer;
using Rectangle = System.Drawing.Rectangle;

internal partial class CurvedMprRenderer : Component, IRenderer
{
	/// <summary>
	/// Four matrices grouped in one struct, in this field order.
	/// </summary>
	private struct ColorMatrices
	{
		public Matrix WorldMatrix;

		public Matrix ViewMatrix;

		public Matrix ProjectionMatrix;

		public Matrix OrthoMatrix;
	}

	/// <summary>
	/// Per-render state for filling viewport tiles; Tiles and Images are matched by index.
	/// </summary>
	private sealed class ImageRenderState
	{
		public ViewportState[] Tiles;

		public List<DicomImage> Images;

		public DicomViewer Viewer;

		internal void RenderTile(int index)
		{
			ViewportState tile = Tiles[index];
			DicomImage image = Images[index];
			// If Viewer.a returns false for this index and image, the tile is left unchanged.
			if (!Viewer.a(index, default(Rectangle?), image))
			{
				return;
			}
			// Tiles with an empty clip area, images with no pixel data and projection images are
			// skipped before any texture work.
			Rectangle bounds = tile.ClipBounds();
			if (bounds.Width <= 0 || bounds.Height <= 0)
			{
				return;
			}
			if (image.DataSet.Pixels == null)
			{
				return;
			}
			if (image is IProjection)
			{
				return;
			}
			// The frame list is disposed when this block ends, so the tile is given a copy rather
			// than the list itself.
			using (FrameList frames = CurvedMprRenderer.CreateTiledTexture(new ImageFrame(image), true))
			{
				tile.Source(frames.Copy());
			}
		}
	}

	/// <summary>
	/// Each corner vertex is 12 floats: screen position (corner X, Y, depth, 1), ray start point (w
	/// = 1) and ray direction (w = 0). corners must hold at least four points, in the order
	/// top-left, top-right, bottom-left, bottom-right.
	/// </summary>
	private void UpdateOverlayGeometry(ImageFrame frame, float depth, Size size, PointF[] corners, Vector3 direction, Matrix transform)
	{
		// Half-extents are scaled by the shorter side, so that side spans -1..1. Example: 800x600
		// gives minSide 600, halfWidth 1.333 and halfHeight 1.
		int minSide = Math.Min(size.Width, size.Height);
		float halfWidth = (float)size.Width / (float)minSide;
		float halfHeight = (float)size.Height / (float)minSide;
		Vector3 topLeft = Vector3.TransformCoordinate(new Vector3(-halfWidth, -halfHeight, 0f), transform);
		Vector3 topRight = Vector3.TransformCoordinate(new Vector3(halfWidth, -halfHeight, 0f), transform);
		Vector3 bottomLeft = Vector3.TransformCoordinate(new Vector3(-halfWidth, halfHeight, 0f), transform);
		Vector3 bottomRight = Vector3.TransformCoordinate(new Vector3(halfWidth, halfHeight, 0f), transform);
		Vector3 topLeftRay = direction;
		Vector3 topRightRay = direction;
		Vector3 bottomLeftRay = direction;
		Vector3 bottomRightRay = direction;
		// With a parallel view, every corner keeps the same ray, the given direction, and only the
		// start points differ.
		if (!frame.AsImage3D().ParallelView)
		{
			Vector3 origin = Vector3.TransformCoordinate(Vector3.Zero, transform);
			Vector3 normal = frame.AsImage3D().ScreenNormal();
			Vector3 diagonal = topLeft - bottomRight;
			// For a perspective view, an eye point is placed along the screen normal at three
			// times the quad diagonal from the centre. Each ray becomes that corner's offset plus
			// the eye offset, and all rays start at the transformed centre.
			Vector3 eye = origin + normal * diagonal.Length() * 3f;
			topLeftRay = topLeft + eye - origin;
			topRightRay = topRight + eye - origin;
			bottomLeftRay = bottomLeft + eye - origin;
			bottomRightRay = bottomRight + eye - origin;
			topLeft = origin;
			topRight = origin;
			bottomLeft = origin;
			bottomRight = origin;
		}
		// Each ray is normalized and then scaled to the length of direction, so every corner steps
		// the same distance.
		topRightRay.Normalize();
		topRightRay *= direction.Length();
		topLeftRay.Normalize();
		topLeftRay *= direction.Length();
		bottomLeftRay.Normalize();
		bottomLeftRay *= direction.Length();
		bottomRightRay.Normalize();
		bottomRightRay *= direction.Length();
		float[] vertices = new float[]
		{
			corners[0].X,
			corners[0].Y,
			depth,
			1f,
			topLeft.X,
			topLeft.Y,
			topLeft.Z,
			1f,
			topLeftRay.X,
			topLeftRay.Y,
			topLeftRay.Z,
			0f,
			corners[1].X,
			corners[1].Y,
			depth,
			1f,
			topRight.X,
			topRight.Y,
			topRight.Z,
			1f,
			topRightRay.X,
			topRightRay.Y,
			topRightRay.Z,
			0f,
			corners[2].X,
			corners[2].Y,
			depth,
			1f,
			bottomLeft.X,
			bottomLeft.Y,
			bottomLeft.Z,
			1f,
			bottomLeftRay.X,
			bottomLeftRay.Y,
			bottomLeftRay.Z,
			0f,
			corners[3].X,
			corners[3].Y,
			depth,
			1f,
			bottomRight.X,
			bottomRight.Y,
			bottomRight.Z,
			1f,
			bottomRightRay.X,
			bottomRightRay.Y,
			bottomRightRay.Z,
			0f
		};
		using (Buffer bufferToDispose = transformBuffer = Buffer.Create<float>(Device(), BindFlags.VertexBuffer, vertices, 0, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0))
		{
			// Stride is 12 floats (48 bytes), matching the vertex layout above.
			VertexBufferBinding vertexBufferBinding = new VertexBufferBinding(transformBuffer, Utilities.SizeOf<float>() * 12, 0);
			using (RenderContexts contexts = CreateRenderContext())
			{
				contexts.Context3D.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);
			}
		}
	}

	/// <summary>
	/// Each vertex is 6 floats: position (x, y, depth, 1) and texture coordinates, which run from
	/// (0,0) at corners[0] to (1,1) at corners[3]. Stride is 24 bytes.
	/// </summary>
	private void BindQuadVertices(float depth, DeviceContext1 context, PointF[] corners, Texture2DDescription description)
	{
		float[] data = new float[]
		{
			corners[0].X,
			corners[0].Y,
			depth,
			1f,
			0f,
			0f,
			corners[1].X,
			corners[1].Y,
			depth,
			1f,
			1f,
			0f,
			corners[2].X,
			corners[2].Y,
			depth,
			1f,
			0f,
			1f,
			corners[3].X,
			corners[3].Y,
			depth,
			1f,
			1f,
			1f
		};
		using (Buffer bufferToDispose = transformBuffer = Buffer.Create<float>(Device(), BindFlags.VertexBuffer, data, 0, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0))
		{
			VertexBufferBinding vertexBufferBinding = new VertexBufferBinding(transformBuffer, Utilities.SizeOf<float>() * 6, 0);
			context.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);
		}
	}

	private Texture2DHandle CreateTextureFromBytes(byte[] data, Format format)
	{
		// Rows are rounded up so that every byte fits: 2500 bytes gives 3 rows, which is a
		// 3072-byte stream.
		int rows = (data.Length + 1024 - 1) / 1024;
		using (DataStream dataStream = new DataStream(1024 * rows, false, true))
		{
			dataStream.Write(data, 0, data.Length);
			Texture2DDescription desc = new Texture2DDescription
			{
				ArraySize = 1,
				Format = format,
				Usage = ResourceUsage.Default,
				BindFlags = BindFlags.ShaderResource,
				Width = 1024,
				Height = rows,
				CpuAccessFlags = CpuAccessFlags.None,
				MipLevels = 1,
				SampleDescription = new SampleDescription(1, 0)
			};
			// The row pitch of 1024 bytes equals the width, so one texel per byte is assumed.
			return CreateTextureWithData(desc, new DataRectangle(dataStream.DataPointer, 1024));
		}
	}

	internal void BindSequenceTexture1D<T>(IEnumerable<T> values, int slot, Format format, CommonShaderStage stage) where T : struct
	{
		// Sequences longer than 8192 entries throw a DicomException with code 567 and the count.
		// values is counted several times here, so it is enumerated more than once.
		if (values.Count<T>() > 8192)
		{
			throw new DicomException(567, values.Count<T>());
		}
		// The texture width equals the number of values, and the bytes are written in enumeration
		// order.
		using (DataStream dataStream = new DataStream(values.Count<T>() * Marshal.SizeOf(typeof(T)), true, true))
		{
			foreach (T value in values)
			{
				dataStream.Write<T>(value);
			}
			Texture1DDescription desc = new Texture1DDescription
			{
				ArraySize = 1,
				Format = format,
				Usage = ResourceUsage.Default,
				BindFlags = BindFlags.ShaderResource,
				Width = values.Count<T>(),
				CpuAccessFlags = CpuAccessFlags.None,
				MipLevels = 1
			};
			using (Texture1D texture = new Texture1D(Device(), desc, new DataStream[] { dataStream }))
			{
				using (ShaderResourceView view = new ShaderResourceView(Device(), texture))
				{
					stage.SetShaderResource(slot, view);
				}
			}
		}
	}

	private void BindSequenceTexture2D<T>(IEnumerable<T> values, int slot, Format format, int width, CommonShaderStage stage) where T : struct
	{
		// Values wrap into rows of width entries, rounded up: 10 values with width 4 give 3 rows.
		// The stream is sized for full rows, so the last row has 2 unwritten slots.
		int rows = (values.Count<T>() + width - 1) / width;
		using (DataStream dataStream = new DataStream(width * rows * Marshal.SizeOf(typeof(T)), true, true))
		{
			foreach (T value in values)
			{
				dataStream.Write<T>(value);
			}
			Texture2DHandle texture = CreateTextureWithData(new Texture2DDescription
			{
				ArraySize = 1,
				Format = format,
				Usage = ResourceUsage.Default,
				BindFlags = BindFlags.ShaderResource,
				Width = width,
				Height = rows,
				CpuAccessFlags = CpuAccessFlags.None,
				MipLevels = 1,
				SampleDescription = new SampleDescription(1, 0)
			}, new DataRectangle(dataStream.DataPointer, width * Marshal.SizeOf(typeof(T))));
			using (ShaderResourceView view = new ShaderResourceView(Device(), Texture2DHandle.ToTexture(texture)))
			{
				stage.SetShaderResource(slot, view);
			}
		}
	}

	/// <summary>
	/// The first array index is x (texture width) and the second is y (height). The resulting view
	/// is bound to the pixel shader only.
	/// </summary>
	private void BindGridTexture2D<T>(T[,] grid, int slot, Format format) where T : struct
	{
		using (DataStream dataStream = new DataStream(grid.Length * Marshal.SizeOf(typeof(T)), true, true))
		{
			int width = grid.GetLength(0);
			int height = grid.GetLength(1);
			// Writing with y in the outer loop puts grid[0..width-1, y] in texture row y, matching
			// a row pitch of width times the element size.
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					dataStream.Write<T>(grid[x, y]);
				}
			}
			Texture2DHandle texture = CreateTextureWithData(new Texture2DDescription
			{
				ArraySize = 1,
				Format = format,
				Usage = ResourceUsage.Default,
				BindFlags = BindFlags.ShaderResource,
				Width = grid.GetLength(0),
				Height = grid.GetLength(1),
				CpuAccessFlags = CpuAccessFlags.None,
				MipLevels = 1,
				SampleDescription = new SampleDescription(1, 0)
			}, new DataRectangle(dataStream.DataPointer, grid.GetLength(0) * Marshal.SizeOf(typeof(T))));
			using (ShaderResourceView view = new ShaderResourceView(Device(), Texture2DHandle.ToTexture(texture)))
			{
				using (RenderContexts contexts = CreateRenderContext())
				{
					contexts.Context3D.PixelShader.SetShaderResource(slot, view);
				}
			}
		}
	}
}
