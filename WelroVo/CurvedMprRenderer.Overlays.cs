/*
 * Draws one overlay plane onto a list of rendered layers, taking the bitmap either from a separate
 * overlay data element or from high bits of the pixel data itself. BuildOverlay picks the source
 * and shader, fills an ImageLayout constant buffer and hands off to RenderLayers. RenderLayers
 * renders each layer through RenderToSize and CreateOverlayTarget, then swaps the result back into
 * that layer. TransformPoints supplies the four quad corners for each draw.
 */
using WelroVo;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Rectangle = System.Drawing.Rectangle;

internal partial class CurvedMprRenderer : DisposeCollector, IViewerSurface
{
	private RenderItemList BuildOverlay(ImageFrame request, DicomDataSet dataSet, DeviceContext1 context, SharpDX.Direct3D11.Device1 device, RenderItemList layers, RenderState state, int overlayIndex, Color4 colour, RenderItemList pixelLayers, float scale)
	{
		DicomImage image = request.Image;
		// Each overlay index has its own group, two apart from the last: index 0 gives 24576 and
		// index 2 gives 24580.
		ushort group = (ushort)(24576 + overlayIndex * 2);
		RenderItemList overlayItems = null;
		PixelShader pixelShader;
		byte[] overlayData;
		// The frame's data set is checked before the image's own, so frame-level overlay bytes win
		// when both exist.
		if (dataSet[group, 12288].ExistsWithValue)
		{
			overlayData = dataSet[group, 12288].RawData as byte[];
		}
		else if (image[group, 12288].ExistsWithValue)
		{
			overlayData = image[group, 12288].RawData as byte[];
		}
		else
		{
			overlayData = null;
		}
		if (overlayData != null)
		{
			TextureWrapper texture = this.CreateTextureFromBytes(overlayData, Format.R8_UInt);
			try
			{
				// The local wrapper is disposed as soon as it is in the list; the list is disposed
				// after RenderLayers has used it.
				overlayItems = new RenderItemList()
				{
					new RectangleHandle(texture, Rectangle.Empty)
				};
			}
			finally
			{
				if (texture != null)
				{
					((IDisposable)texture).Dispose();
				}
			}
			pixelShader = this.GetDeviceState().psOverlayStandAlone;
			// When the bytes came from the image, the later origin, bit and stride reads must also
			// use the image's data set.
			if (!dataSet[group, 12288].ExistsWithValue)
			{
				dataSet = image.DataSet;
			}
		}
		else
		{
			// With no separate bytes, the overlay must sit at or above the stored bits. With
			// BitsStored 12, a value of 11 returns the layers untouched, while 12 goes on.
			if (!image[group, 258].ExistsWithValue || image[group, 258].AsInt() < image.DataSet.BitsStored)
			{
				return layers;
			}
			overlayItems = pixelLayers.Clone();
			// A nonzero PixelRepresentation selects the signed-pixel shader; zero selects the
			// unsigned one.
			if (image.DataSet.PixelRepresentation != 0)
			{
				pixelShader = this.GetDeviceState().psOverlayPixelSint;
			}
			else
			{
				pixelShader = this.GetDeviceState().psOverlayPixelUint;
			}
			dataSet = image.DataSet;
		}
		short[] origin;
		if (dataSet[group, 80].ExistsWithValue)
		{
			origin = dataSet[group, 80].Value as short[];
		}
		else
		{
			// With no origin element the default is row 1, column 1, which becomes 0, 0 once
			// shifted below.
			origin = new short[] { 1, 1 };
		}
		if (origin.Length == 1)
		{
			// A one-value origin is used for both axes, so {4} becomes {4, 4}.
			origin = origin.Append(origin.First()).ToArray();
		}
		ImageLayout tag = default(ImageLayout);
		if (dataSet[group, 258].ExistsWithValue)
		{
			// The bit number becomes a mask, so bit 12 gives 4096. When the element is absent the
			// mask stays 0.
			tag.Index = 1 << dataSet[group, 258].AsInt();
		}
		else
		{
			tag.Index = 0;
		}
		tag.Count = dataSet[group, 258].AsInt();
		tag.BackgroundColor = colour;
		tag.Scale = 1f / scale;
		tag.Stride = dataSet[group, 17].AsInt();
		// Origin values are one-based and the shader fields are zero-based, so {5, 3} gives Mode 4
		// and Flags 2.
		tag.Mode = origin[0] - 1;
		tag.Flags = origin[1] - 1;
		ImageLayout constants = tag;
		SharpDX.Direct3D11.Buffer buffer = SharpDX.Direct3D11.Buffer.Create<ImageLayout>(device, BindFlags.ConstantBuffer, ref constants, 0, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
		try
		{
			// Bound to slot 3 of the pixel stage before RenderLayers runs, so the chosen overlay
			// shader sees these constants on every layer it draws.
			context.PixelShader.SetConstantBuffer(3, buffer);
		}
		finally
		{
			if (buffer != null)
			{
				((IDisposable)buffer).Dispose();
			}
		}
		// Every layer is redrawn in its own format with no transform. Because no transform is
		// passed, CreateOverlayTarget starts from a blank texture rather than a background fill.
		RenderItemList result = this.RenderLayers(pixelShader, layers, overlayItems, state, layers.TextureDescription.Format, null, false, 1, 1, false);
		if (overlayItems != null)
		{
			overlayItems.Dispose();
		}
		return result;
	}

	private RenderItemList RenderLayers(PixelShader pixelShader, RenderItemList layers, RenderItemList sources, RenderState state, Format format, System.Drawing.Drawing2D.Matrix transform = null, bool singleMipLevel = false, int divisorX = 1, int divisorY = 1, bool shared = false)
	{
		for (int i = 0; i < layers.Count; i++)
		{
			TextureWrapper layer = layers[i].GetInner();
			try
			{
				TextureWrapper source = (sources == null) ? null : sources.GetSurface(i);
				try
				{
					// The layer's bounds Left and Top carry its layer and slice numbers into the
					// render state, not pixel offsets.
					state.Layer = layers[i].Bounds.Left;
					state.Slice = layers[i].Bounds.Top;
					RenderContext renderContext = this.State;
					try
					{
						if (source != null)
						{
							// Slot 4 holds the matching source, such as the overlay bitmap or a
							// pixel layer, alongside the layer itself, which RenderToSize binds at
							// slot 0.
							this.BindShaderResource(source, 4, renderContext);
						}
						// The target is the layer size divided by the divisors, so a 512-wide
						// layer with divisorX 2 renders at 256.
						TextureWrapper rendered = this.RenderToSize(new Size?(new Size(layer.Description.Width / divisorX, layer.Description.Height / divisorY)), pixelShader, layer, state, format, transform, singleMipLevel, divisorX, divisorY, shared);
						try
						{
							// The freshly rendered texture takes the place of the old one inside
							// the same list entry, so the caller's list is updated in place.
							layers[i].ReplaceInner(rendered);
						}
						finally
						{
							if (rendered != null)
							{
								((IDisposable)rendered).Dispose();
							}
						}
					}
					finally
					{
						if (renderContext != null)
						{
							((IDisposable)renderContext).Dispose();
						}
					}
				}
				finally
				{
					if (source != null)
					{
						((IDisposable)source).Dispose();
					}
				}
			}
			finally
			{
				if (layer != null)
				{
					((IDisposable)layer).Dispose();
				}
			}
		}
		return layers;
	}

	private TextureWrapper RenderToSize(Size? size, PixelShader pixelShader, TextureWrapper source, RenderState state, Format format, System.Drawing.Drawing2D.Matrix transform = null, bool singleMipLevel = false, int divisorX = 1, int divisorY = 1, bool shared = false)
	{
		RenderItemList items = new RenderItemList();
		try
		{
			Rectangle rectangle;
			if (source == null)
			{
				// Without a source, the draw area comes from the requested size, which must then
				// be set.
				rectangle = new Rectangle(0, 0, size.Value.Width, size.Value.Height);
			}
			else
			{
				rectangle = new Rectangle(0, 0, source.Description.Width, source.Description.Height);
			}
			items.AddItem(source, rectangle);
			if (source != null)
			{
				source.Dispose();
			}
			// A given size wins; otherwise the target matches the source's own dimensions.
			return this.CreateOverlayTarget(size ?? rectangle.Size, pixelShader, items, state, format, transform, singleMipLevel, divisorX, divisorY, shared);
		}
		finally
		{
			if (items != null)
			{
				((IDisposable)items).Dispose();
			}
		}
	}

	private TextureWrapper CreateOverlayTarget(Size size, PixelShader pixelShader, RenderItemList items, RenderState state, Format format, System.Drawing.Drawing2D.Matrix transform = null, bool singleMipLevel = false, int divisorX = 1, int divisorY = 1, bool shared = false)
	{
		TextureWrapper target;
		Texture2DDescription texture2DDescription;
		RenderContext renderContext;
		// A background fill is used only when a transform is supplied and the shader is not the
		// external one.
		bool useBackground = true;
		if (transform == null)
		{
			transform = new System.Drawing.Drawing2D.Matrix();
			useBackground = false;
		}
		if (pixelShader.DebugName == "psExternalShader")
		{
			useBackground = false;
		}
		texture2DDescription = new Texture2DDescription()
		{
			Format = format,
			BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
			Width = size.Width,
			Height = size.Height,
			OptionFlags = (singleMipLevel ? ResourceOptionFlags.None : ResourceOptionFlags.GenerateMipMaps) | (shared ? ResourceOptionFlags.Shared : ResourceOptionFlags.None),
			MipLevels = (singleMipLevel ? 1 : 0),
			ArraySize = 1,
			Usage = ResourceUsage.Default,
			CpuAccessFlags = CpuAccessFlags.None,
			SampleDescription = new SampleDescription(1, 0)
		};
		if (useBackground)
		{
			target = this.ConvertToBackground(size, format, singleMipLevel, state.BackgroundColour, shared);
		}
		else
		{
			target = this.CreateTexture(texture2DDescription);
		}
		renderContext = this.State;
		try
		{
			DeviceContext1 deviceContext1 = renderContext.d3dContext;
			this.BindVolumeTextures(renderContext);
			deviceContext1.InputAssembler.InputLayout = this.GetDeviceState().Layout2D;
			deviceContext1.VertexShader.Set(this.GetDeviceState().vertexShader2D);
			deviceContext1.PixelShader.Set(pixelShader);
			RenderTargetView renderTargetView = new RenderTargetView(this.GetDevice(), TextureWrapper.ToTexture2D(target));
			try
			{
				using (List<RectangleHandle>.Enumerator enumerator = items.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						RectangleHandle item = enumerator.Current;
						TextureWrapper texture = item.GetInner();
						try
						{
							if (texture != null)
							{
								this.BindShaderResource(texture, 0, renderContext);
							}
							Size itemSize = item.Bounds.Size;
							// Divisors are applied as floats, so a 3-pixel width with divisor 2
							// gives 1.5, not 1.
							state.Width = itemSize.Width / (float)divisorX;
							state.Height = itemSize.Height / (float)divisorY;
							System.Drawing.PointF[] points = this.TransformPoints(ref state, item.Bounds, transform);
							this.BindQuadVertices(1f, deviceContext1, points);
							// Each item is drawn across the whole target. Its position comes from
							// the transformed corner points, not from this rectangle.
							Rectangle rectangle = new Rectangle(0, 0, size.Width, size.Height);
							this.DrawQuad(rectangle, ref state, renderTargetView, GraphicsExtensions.ToRectangle(rectangle), null);
						}
						finally
						{
							if (texture != null)
							{
								((IDisposable)texture).Dispose();
							}
						}
					}
				}
			}
			finally
			{
				if (renderTargetView != null)
				{
					((IDisposable)renderTargetView).Dispose();
				}
			}
		}
		finally
		{
			if (renderContext != null)
			{
				((IDisposable)renderContext).Dispose();
			}
		}
		// The caller's item list is disposed here once all quads are drawn.
		items.Dispose();
		return target;
	}

	internal System.Drawing.PointF[] TransformPoints(ref RenderState state, Rectangle bounds, System.Drawing.Drawing2D.Matrix transform)
	{
		// Corners are listed top-left, top-right, bottom-left, then bottom-right.
		System.Drawing.PointF[] pointFArray = new System.Drawing.PointF[] { new System.Drawing.PointF(bounds.X, bounds.Y), new System.Drawing.PointF(bounds.Right, bounds.Y), new System.Drawing.PointF(bounds.X, bounds.Bottom), new System.Drawing.PointF(bounds.Right, bounds.Bottom) };
		// The same array is returned after this call without being reassigned, so the corners come
		// back as the call leaves them.
		DicomHelpers.TransformPoints2(transform, pointFArray);
		return pointFArray;
	}
}
