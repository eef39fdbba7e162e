#region Using Directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;
using Format = SharpDX.DXGI.Format;
using SampleDescription = SharpDX.DXGI.SampleDescription;

#endregion

internal partial class CurvedMprRenderer : SharpDX.DisposeCollector, IViewerSurface, IDisposable
{
	#region Helpers

	/// <summary>
	/// Copies the pixels of a texture back into memory.
	/// </summary>
	/// <param name="texture"></param>
	/// <returns></returns>
	internal byte[] ReadPixels(TextureWrapper texture)
	{
		// The GPU texture cannot be read by the CPU directly, so its pixels are first placed in a
		// staging copy that can be mapped for reading.
		TextureWrapper staging = this.CopyTexture(texture, Format.Unknown);
		DataBox box;

		using (RenderContext context = this.State)
		{
			box = context.d3dContext.MapSubresource(TextureWrapper.ToTexture2D(staging), 0, MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
		}

		// Bytes per pixel are inferred from the row pitch, which may include padding, so the
		// quotient can overstate the true pixel size; it is capped at 4 and a result of 3 is
		// treated as 2.
		int pixelSize = box.RowPitch / texture.Description.Width;
		pixelSize = Math.Min(pixelSize, 4);
		if (pixelSize == 3)
			pixelSize = 2;

		// Create an array to hold our incoming data
		byte[] data = new byte[texture.Description.Width * texture.Description.Height * pixelSize];

		// Rows are copied one at a time because the mapped rows are RowPitch bytes apart, while
		// the output array packs them tightly at Width * pixelSize bytes per row.
		for (int y = 0; y < texture.Description.Height; ++y)
		{
			Marshal.Copy(
				DicomHelpers.AddOffset(box.DataPointer, y * box.RowPitch),
				data,
				y * texture.Description.Width * pixelSize,
				texture.Description.Width * pixelSize);
		}

		// The staging texture stays mapped until every row has been copied; unmapping earlier
		// would leave DataPointer pointing at memory that is no longer mapped.
		using (RenderContext context = this.State)
		{
			context.d3dContext.UnmapSubresource(TextureWrapper.ToTexture2D(staging), 0);
		}
		return data;
	}

	/// <summary>
	/// Copies the pixels of the first item of a list back into memory.
	/// </summary>
	/// <param name="items"></param>
	/// <returns></returns>
	internal byte[] ReadFirstFrame(RenderItemList items)
	{
		return this.ReadPixels(items[0].GetInner());
	}

	/// <summary>
	/// Creates a direct3d texture from an array of bytes.
	/// </summary>
	/// <param name="data"></param>
	/// <param name="format"></param>
	/// <returns></returns>
	private TextureWrapper CreateTextureFromBytes(byte[] data, Format format)
	{
		// The data is laid out in rows of 1024 elements and the row count is rounded up, e.g. 2500
		// bytes gives h = 3, so the last row is only partly filled.
		int h = (data.Length + 1024 - 1) / 1024;

		// Create the texture resource
		using (var stream = new DataStream(1024 * h, false, true))
		{
			// Only data.Length bytes are written; the remainder of the last row is never written
			// by this method.
			stream.Write(data, 0, data.Length);

			// The row pitch passed here is 1024, which matches the width only when each element of
			// the format is one byte wide.
			return this.CreateTextureFromData(new Texture2DDescription()
			{
				ArraySize = 1,
				Format = format,
				Usage = ResourceUsage.Default,
				BindFlags = BindFlags.ShaderResource,
				Width = 1024,
				Height = h,
				CpuAccessFlags = CpuAccessFlags.None,
				MipLevels = 1,
				SampleDescription = new SampleDescription(1, 0),
			}, new DataRectangle(stream.DataPointer, 1024));
		}
	}
	#endregion

	private void CreateViewQuadBuffer(ImageFrame request, float offset, Size desktop, PointF[] texCoords, Vector3 up, Matrix transform)
	{  // create the triangles from the region of the screen
		// Both axes are scaled by the shorter screen side, so the shorter side spans -1..1 and the
		// longer one extends further, e.g. 1600x900 gives ws = 1.78 and hs = 1.
		int max = Math.Min(desktop.Width, desktop.Height);

		float ws = desktop.Width / (float)max;
		float hs = desktop.Height / (float)max;

		var tl = new Vector3(-ws, -hs, 0);
		tl = Vector3.TransformCoordinate(tl, transform);
		var tr = new Vector3(ws, -hs, 0);
		tr = Vector3.TransformCoordinate(tr, transform);
		var bl = new Vector3(-ws, hs, 0);
		bl = Vector3.TransformCoordinate(bl, transform);
		var br = new Vector3(ws, hs, 0);
		br = Vector3.TransformCoordinate(br, transform);

		var utl = up;
		var utr = up;
		var ubl = up;
		var ubr = up;

		if (!request.GetImage3D().ParallelView)
		{  // perspective view: rays start at the centre and point away from the eye
			var centre = Vector3.TransformCoordinate(Vector3.Zero, transform);
			var normal = request.GetImage3D().ScreenNormal();
			var diagonal = tl - br;
			// The eye is placed along the screen normal at three times the quad's diagonal length,
			// and each corner ray is taken as that corner's offset from the eye.
			var eye = centre + normal * diagonal.Length() * 3f;

			utl = tl + eye - centre;
			utl.Normalize();
			utl *= up.Length();
			utr = tr + eye - centre;
			utr.Normalize();
			utr *= up.Length();
			ubl = bl + eye - centre;
			ubl.Normalize();
			ubl *= up.Length();
			ubr = br + eye - centre;
			ubr.Normalize();
			ubr *= up.Length();

			// In perspective mode every ray starts at the transformed centre, so all four corner
			// positions are collapsed onto that point.
			br = centre;
			bl = centre;
			tr = centre;
			tl = centre;
		}

		// Every corner direction is rescaled to the length of up, so rays keep the same step
		// length whichever branch produced them.
		utr.Normalize();
		utr *= up.Length();
		utl.Normalize();
		utl *= up.Length();
		ubl.Normalize();
		ubl *= up.Length();
		ubr.Normalize();
		ubr *= up.Length();

		using (var buffer = this.vertexBuffer = Buffer.Create(this.GetDevice(), BindFlags.VertexBuffer, new float[]
		{ 
			//    V               Norm       Usage
			texCoords[0].X, texCoords[0].Y, offset, 1, tl.X, tl.Y, tl.Z, 1, utl.X, utl.Y, utl.Z, 0,
			texCoords[1].X, texCoords[1].Y, offset, 1, tr.X, tr.Y, tr.Z, 1, utr.X, utr.Y, utr.Z, 0,
			texCoords[2].X, texCoords[2].Y, offset, 1, bl.X, bl.Y, bl.Z, 1, ubl.X, ubl.Y, ubl.Z, 0,
			texCoords[3].X, texCoords[3].Y, offset, 1, br.X, br.Y, br.Z, 1, ubr.X, ubr.Y, ubr.Z, 0
		}))
		{
			// Each vertex is 12 floats (48 bytes): texture coordinate with offset, position, and
			// ray direction, each padded to four components.
			var binding = new VertexBufferBinding(this.vertexBuffer, Utilities.SizeOf<float>() * 12, 0);
			using (RenderContext context = this.State)
			{
				context.d3dContext.InputAssembler.SetVertexBuffers(0, binding);
			}
		}
	}

	private void BindQuadVertices(float offset, DeviceContext1 context, PointF[] texCoords)
	{  // create the triangles from the region of the screen
		using (var buffer = this.vertexBuffer = Buffer.Create(this.GetDevice(), BindFlags.VertexBuffer, new float[]
		{ 
			//    V                       Usage
			texCoords[0].X, texCoords[0].Y, offset, 1, 0, 0,
			texCoords[1].X, texCoords[1].Y, offset, 1, 1, 0,
			texCoords[2].X, texCoords[2].Y, offset, 1, 0, 1,
			texCoords[3].X, texCoords[3].Y, offset, 1, 1, 1
		}))
		{
			// The stride is 24 bytes: a four-float position followed by a two-float corner
			// coordinate, matching the six floats per vertex above.
			context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(this.vertexBuffer, Utilities.SizeOf<Vector4>() + Utilities.SizeOf<Vector2>(), 0));
		}
	}

	/// <summary>
	/// Load a shader resource view from a texture, setup for a particular render stage.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="points"></param>
	/// <param name="count"></param>
	/// <param name="format"></param>
	/// <param name="stage"></param>
	internal void UploadLookupTable<T>(IEnumerable<T> points, int count, Format format, CommonShaderStage stage) where T : struct
	{
		// Create the data
		DataStream data;

		// If we have more than 8192 values, we cannot create a 1 dimensional texture.
		if (points.Count() > 8192)
			throw new WelroVo.DicomException(567, points.Count());
		else
			data = new DataStream(points.Count() * Marshal.SizeOf(typeof(T)), true, true);

		// The stream's position has to be at its start when it is passed to the texture
		// constructor, so it is written only once here.
		using (data)
		{
			foreach (var point in points)
				data.Write(point);

			// Create the texture resource.
			using (var tex = new Texture1D(this.GetDevice(), new Texture1DDescription()
			{
				ArraySize = 1,
				Format = format,
				Usage = ResourceUsage.Default,
				BindFlags = BindFlags.ShaderResource,
				Width = points.Count(),
				CpuAccessFlags = CpuAccessFlags.None,
				MipLevels = 1
			}, new DataStream[] { data }))
			{  // Create the shader resource view
				using (var resv = new ShaderResourceView(this.GetDevice(), tex))
				{  // set the shader resource.
					// The count argument is used as the shader resource slot index.
					stage.SetShaderResource(count, resv);
				}
			}
		}
	}

	/// <summary>
	/// Load a shader resource view from a 2D texture of the given width, setup for a particular render stage.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="points"></param>
	/// <param name="count"></param>
	/// <param name="format"></param>
	/// <param name="width"></param>
	/// <param name="stage"></param>
	private void UploadTexture2D<T>(IEnumerable<T> points, int count, Format format, int width, CommonShaderStage stage) where T : struct
	{
		// determine the height...
		int height = (points.Count() + width - 1) / width;

		// create a datastream to store the points
		var data = new DataStream(width * height * Marshal.SizeOf(typeof(T)), true, true);

		using (data)
		{
			foreach (var point in points)
			{
				data.Write(point);
			}

			// Create the texture resource
			var resource = this.CreateTextureFromData(new Texture2DDescription()
			{
				ArraySize = 1,
				Format = format,
				Usage = ResourceUsage.Default,
				BindFlags = BindFlags.ShaderResource,
				Width = width,
				Height = height,
				CpuAccessFlags = CpuAccessFlags.None,
				MipLevels = 1,
				SampleDescription = new SampleDescription(1, 0),
			}, new DataRectangle(data.DataPointer, width * Marshal.SizeOf(typeof(T))));

			// create the shader resource view
			using (var texture2D = TextureWrapper.ToTexture2D(resource))
			using (var resv = new ShaderResourceView(this.GetDevice(), texture2D))
			{  // prepare to sample the array of points
				stage.SetShaderResource(count, resv);
			}
		}
	}
}
