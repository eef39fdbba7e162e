/*
 * Runs the GPU passes that turn DICOM pixel layers into rendered images. Each pass draws a source
 * texture through a pixel shader into a new layer, with ImageParameters and other values passed in
 * constant buffers. ApplyShaderPass runs one shader over every PageScope in a DrawList and
 * attaches each result back to its scope. ConvertToFloat* pick a signed or unsigned conversion
 * shader from the pixel representation. BuildOverlayLayers finds overlay data, fills a TileVertex
 * in constant buffer slot 3 and runs the overlay shader over the layers, while CombineSurfaces
 * binds its second surface to slot 4 before drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Matrix = System.Drawing.Drawing2D.Matrix;
using Rectangle = System.Drawing.Rectangle;

internal partial class ImageRenderer
{
	/// <summary>
	/// Gives each page scope a new surface the size of its bounds, built from the background colour
	/// by CreateBackgroundSurface, and attaches it to that scope.
	/// </summary>
	private void RenderLayers(DrawList layers, Format format, Color4 background)
	{
		using (List<PageScope>.Enumerator enumerator = layers.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				PageScope pageScope = enumerator.Current;
				pageScope.Attach(this.CreateBackgroundSurface(pageScope.Bounds.Size, format, false, (Vector4)background, false));
			}
		}
	}

	/// <summary>
	/// Layers are handled in list order: each source texture is bound to pixel shader slot 0 and
	/// its mip chain is generated, with each layer rebinding the same slot.
	/// </summary>
	private void BindLayerTextures(DeviceContext1 deviceContext, DrawList layers)
	{
		foreach (PageScope pageScope in layers)
		{
			using (Texture2DResource source = pageScope.GetSource())
			{
				using (ShaderResourceView shaderResourceView = new ShaderResourceView(this.Device(), Texture2DResource.ToTexture2D(source)))
				{
					deviceContext.PixelShader.SetShaderResource(0, shaderResourceView);
					deviceContext.GenerateMips(shaderResourceView);
				}
			}
		}
	}

	/// <summary>
	/// Builds a 256-entry table mapping each 8-bit level i to (i/255)^gamma and binds it as a
	/// one-dimensional R32_Float texture at slot 5 of the given stage. For gamma 2, entry 128 is
	/// (128/255)^2, about 0.252. For any positive gamma, entry 0 is 0 and entry 255 is 1.
	/// </summary>
	private void UploadGammaTable(float gamma, PixelShaderStage stage)
	{
		float[] array = ImageUtilities.NewFloatArray(256L);
		for (int i = 0; i < 256; i++)
		{
			array[i] = (float)Math.Pow((double)((float)i / 255f), (double)gamma);
		}
		this.BindTexture1DFromSequence<float>(array, 5, Format.R32_Float, stage);
	}

	/// <summary>
	/// Converts an integer surface to the float format from SelectTextureFormat in one pass.
	/// PixelRepresentation 0 selects the unsigned shader, and any other value selects the signed
	/// one.
	/// </summary>
	private Texture2DResource ConvertToFloatSurface(ImageParameters parameters, DicomImage image, bool flag, Texture2DResource surface)
	{
		if (image.DataSet.PixelRepresentation == 0)
		{
			surface = this.CreateLayer(null, this.Context().psUintToFloat, surface, parameters, DirectXContext.SelectTextureFormat(), null, flag, 1, 1, false);
		}
		else
		{
			surface = this.CreateLayer(null, this.Context().psSintToFloat, surface, parameters, DirectXContext.SelectTextureFormat(), null, flag, 1, 1, false);
		}
		return surface;
	}

	/// <summary>
	/// Makes the same signed or unsigned choice as ConvertToFloatSurface, but applies it to every
	/// layer through ApplyShaderPass; the list returned is the one passed in.
	/// </summary>
	private DrawList ConvertToFloatLayers(ImageParameters parameters, DicomImage image, bool flag, DrawList layers)
	{
		if (image.DataSet.PixelRepresentation == 0)
		{
			layers = this.ApplyShaderPass(this.Context().psUintToFloat, layers, null, parameters, DirectXContext.SelectTextureFormat(), null, flag, 1, 1, false);
		}
		else
		{
			layers = this.ApplyShaderPass(this.Context().psSintToFloat, layers, null, parameters, DirectXContext.SelectTextureFormat(), null, flag, 1, 1, false);
		}
		return layers;
	}

	/// <summary>
	/// Creates a constant buffer sized for one matrix, binds it to pixel shader slot 4 and copies
	/// the transform into it.
	/// </summary>
	private void UpdateTransform(SharpDX.Matrix transform)
	{
		using (SharpDX.Direct3D11.Buffer buffer = new SharpDX.Direct3D11.Buffer(this.Device(), Utilities.SizeOf<SharpDX.Matrix>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0))
		{
			using (RenderContext context = this.Owner())
			{
				context.d3dContext.PixelShader.SetConstantBuffer(4, buffer);
				context.d3dContext.UpdateSubresource<SharpDX.Matrix>(ref transform, buffer, 0, 0, 0, null);
			}
		}
	}

	private void DrawQuad(Rectangle scissor, ref ImageParameters parameters, RenderTargetView target, SharpDX.Rectangle viewport)
	{
		using (RenderContext context = this.Owner())
		{
			DeviceContext1 deviceContext = context.d3dContext;
			// The parameters are copied into a new constant buffer on each draw and bound to slot
			// 2 for both the pixel and the vertex shader stages.
			this.stagingBuffer = SharpDX.Direct3D11.Buffer.Create<ImageParameters>(this.Device(), BindFlags.ConstantBuffer, ref parameters, 0, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
			using (this.stagingBuffer)
			{
				deviceContext.PixelShader.SetConstantBuffer(2, this.stagingBuffer);
				deviceContext.VertexShader.SetConstantBuffer(2, this.stagingBuffer);
			}
			ViewportF viewportF = new ViewportF((float)viewport.X, (float)viewport.Y, (float)viewport.Width, (float)viewport.Height, 0f, 1f);
			deviceContext.Rasterizer.SetViewport(viewportF);
			deviceContext.OutputMerger.SetRenderTargets(target);
			this.UpdateProjectionMatrix(viewport);
			// The scissor is passed as its left, top, right and bottom edges, not as a width and
			// height.
			deviceContext.Rasterizer.SetScissorRectangle(scissor.Left, scissor.Top, scissor.Right, scissor.Bottom);
			deviceContext.Draw(4, 0);
			// Inputs and targets are unbound after the draw so that the next pass does not find a
			// texture bound both as an input and as an output.
			deviceContext.PixelShader.SetShaderResource(0, null);
			deviceContext.PixelShader.SetShaderResource(1, null);
			deviceContext.PixelShader.SetShaderResource(4, null);
			deviceContext.OutputMerger.ResetTargets();
		}
	}

	/// <summary>
	/// Only the two 8-bit normalised formats use the colour background shader; every other format
	/// uses the float one. No source texture is passed, only the size and the background colour.
	/// </summary>
	internal Texture2DResource CreateBackgroundSurface(Size size, Format format, bool flag, Vector4 background, bool extraFlag)
	{
		ImageParameters parameters = ImageParameters.Create(size);
		parameters.Background = background;
		if (format == Format.B8G8R8A8_UNorm || format == Format.R8G8B8A8_UNorm)
		{
			return this.CreateLayer(new Size?(size), this.Context().psColourToBackground, null, parameters, format, null, flag, 1, 1, extraFlag);
		}
		return this.CreateLayer(new Size?(size), this.Context().psFloatToBackground, null, parameters, format, null, flag, 1, 1, extraFlag);
	}

	internal Texture2DResource CombineSurfaces(Size size, Texture2DResource first, Texture2DResource second, float scale, Color4 background)
	{
		Texture2DResource result;
		using (RenderContext context = this.Owner())
		{
			ImageParameters parameters = ImageParameters.Create(size);
			parameters.Background = (Vector4)background;
			this.BindShaderResource(second, 4, context);
			parameters.Scale = scale;
			// Surfaces with different formats go through the combining shader, and equal formats
			// go through the adding shader. The second surface is read from slot 4, and the result
			// takes the first surface's format.
			if (first.Description().Format != second.Description().Format)
			{
				result = this.CreateLayer(new Size?(size), this.Context().psFloatColourCombine, first, parameters, first.Description().Format, null, true, 1, 1, false);
			}
			else
			{
				result = this.CreateLayer(new Size?(size), this.Context().psColourAdd, first, parameters, first.Description().Format, null, true, 1, 1, false);
			}
		}
		return result;
	}

	private DrawList BuildOverlayLayers(ImageFrame frame, DicomDataSet dataSet, DeviceContext1 deviceContext, SharpDX.Direct3D11.Device1 device, DrawList layers, ImageParameters parameters, int overlayIndex, Color4 colour, DrawList pixelLayers)
	{
		DicomImage image = frame.image;
		_ = image.Size;
		// Overlay groups are two apart: overlayIndex 0 gives 24576, 1 gives 24578 and 2 gives
		// 24580.
		ushort num = (ushort)(24576 + overlayIndex * 2);
		DrawList overlay = null;
		PixelShader pixelShader = null;
		byte[] array;
		// Raw overlay bytes are taken from the passed data set first and from the image second.
		// When found, they are uploaded as an R8_UInt texture.
		if (dataSet[(int)num, 12288].ExistsWithValue)
		{
			array = dataSet[(int)num, 12288].RawData as byte[];
		}
		else if (image[(int)num, 12288].ExistsWithValue)
		{
			array = image[(int)num, 12288].RawData as byte[];
		}
		else
		{
			array = null;
		}
		if (array != null)
		{
			using (Texture2DResource texture = this.CreateTextureFromBytes(array, Format.R8_UInt))
			{
				overlay = new DrawList
				{
					new PageScope(texture, Rectangle.Empty)
				};
			}
			pixelShader = this.Context().psOverlayStandAlone;
			// When the bytes came from the image, the image's data set also supplies the remaining
			// overlay attributes.
			if (!dataSet[(int)num, 12288].ExistsWithValue)
			{
				dataSet = image.DataSet;
			}
		}
		else
		{
			// Without raw bytes, the element under 258 must exist and be at least BitsStored;
			// otherwise the layers are returned unchanged.
			if (!image[(int)num, 258].ExistsWithValue || image[(int)num, 258].AsInt() < image.DataSet.BitsStored)
			{
				return layers;
			}
			// The overlay is read from a copy of the pixel layers, using the shader that matches
			// the pixel sign.
			overlay = pixelLayers.Duplicate();
			if (image.DataSet.PixelRepresentation != 0)
			{
				pixelShader = this.Context().psOverlayPixelSint;
			}
			else
			{
				pixelShader = this.Context().psOverlayPixelUint;
			}
			dataSet = image.DataSet;
		}
		// The origin defaults to (1,1). Both values are made zero-based below, so an origin of
		// (1,1) gives a Count of 0 and Flags of 0.
		short[] origin = (dataSet[(int)num, 80].ExistsWithValue ? (dataSet[(int)num, 80].Value as short[]) : new short[]
		{
			1,
			1
		});
		TileVertex tileVertex = default(TileVertex);
		// Index is a single-bit mask, so a value of 12 gives 4096; it is 0 when the element is
		// absent.
		tileVertex.Index = (dataSet[(int)num, 258].ExistsWithValue ? (1 << dataSet[(int)num, 258].AsInt()) : 0);
		tileVertex.Offset = dataSet[(int)num, 258].AsInt();
		tileVertex.Color = colour;
		tileVertex.Length = dataSet[(int)num, 16].AsInt();
		tileVertex.Stride = dataSet[(int)num, 17].AsInt();
		tileVertex.Count = (int)origin[0] - 1;
		tileVertex.Flags = (int)origin[1] - 1;
		using (SharpDX.Direct3D11.Buffer buffer = SharpDX.Direct3D11.Buffer.Create<TileVertex>(device, BindFlags.ConstantBuffer, ref tileVertex, 0, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0))
		{
			deviceContext.PixelShader.SetConstantBuffer(3, buffer);
		}
		// The output keeps the layers' format. The overlay list is disposed after the pass, and
		// the updated layers are returned.
		DrawList result = this.ApplyShaderPass(pixelShader, layers, overlay, parameters, layers.GetDescription().Format, null, false, 1, 1, false);
		if (overlay != null)
		{
			overlay.Dispose();
		}
		return result;
	}

	private DrawList ApplyShaderPass(PixelShader shader, DrawList layers, DrawList overlays, ImageParameters parameters, Format format, Matrix transform = null, bool flag = false, int divisorX = 1, int divisorY = 1, bool extraFlag = false)
	{
		for (int i = 0; i < layers.Count; i++)
		{
			using (Texture2DResource source = layers[i].GetSource())
			{
				using (Texture2DResource overlay = (overlays != null) ? overlays.GetSurface(i) : null)
				{
					// The left and top of each layer's bounds are passed to the shader in the
					// ColorMode and Interpolation fields.
					parameters.ColorMode = layers[i].Bounds.Left;
					parameters.Interpolation = layers[i].Bounds.Top;
					using (RenderContext context = this.Owner())
					{
						if (overlay != null)
						{
							this.BindShaderResource(overlay, 4, context);
						}
						// The output size is the source size divided by the divisors using integer
						// division, so a 513-wide source with divisorX 2 gives a width of 256.
						using (Texture2DResource result = this.CreateLayer(new Size?(new Size(source.Description().Width / divisorX, source.Description().Height / divisorY)), shader, source, parameters, format, transform, flag, divisorX, divisorY, extraFlag))
						{
							layers[i].Attach(result);
						}
					}
				}
			}
		}
		return layers;
	}
}
