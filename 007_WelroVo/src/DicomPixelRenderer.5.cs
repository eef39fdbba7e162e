/*
 * Renders DICOM overlay planes onto GPU image tiles with Direct3D 11 pixel shaders. Render finds
 * the overlay bits, either in a standalone overlay data element or in the high bits of the pixel
 * data. It fills a constant buffer with bit and placement values and hands the tiles to
 * ApplyPixelShader. ApplyPixelShader sends each tile through ComposeTile and CreateTileTarget,
 * which draw a transformed quad into a new render-target texture and swap it into the tile.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using WelroVo;

partial class DicomPixelRenderer : SharpDX.DisposeCollector, IRenderTarget, IDisposable
{
	/// <summary>
	/// Render an overlay
	/// </summary>
	private AttributeBuffer Render(ImageFrame frame, DicomDataSet ds, SharpDX.Direct3D11.DeviceContext1 dc, SharpDX.Direct3D11.Device1 dev, AttributeBuffer layers, RenderParams parameters, int overlay, SharpDX.Color4 pickLayer, AttributeBuffer lastLayer, float windowWidth)
	{
		SharpDX.Direct3D11.PixelShader ps = null;
		AttributeBuffer input = null;
		var image = frame.Image;
		// Overlays use the even DICOM repeating groups, so overlay 3 gives group 0x6006.
		ushort overlayBase = (ushort)(0x6000 + overlay * 2);

		//0x3000: OverlayData
		byte[] rawData;
		// The overlay data is looked up first in the supplied dataset and then in the frame's
		// image, and the first one that holds a value is used.
		if (ds[overlayBase, 0x3000].ExistsWithValue)
			rawData = ds[overlayBase, 0x3000].RawData as byte[];
		else if (image[overlayBase, 0x3000].ExistsWithValue)
			rawData = image[overlayBase, 0x3000].RawData as byte[];
		else
			rawData = null;

		// With no standalone overlay data, the overlay can only be embedded in the pixel data.
		if (rawData == null)
		{
			//0x0102: OverlayBitPosition
			if (!image[overlayBase, 0x0102].ExistsWithValue || image[overlayBase, 0x0102].o() < image.DataSet.BitsStored)
				return layers;
			input = lastLayer.g();
			// A PixelRepresentation of 0 selects the unsigned shader, and any other value selects
			// the signed one.
			ps = image.DataSet.PixelRepresentation == 0 ? Config().psOverlayPixelUint : Config().psOverlayPixelSint;
			// Later attribute reads come from the image's own dataset.
			ds = image.DataSet;
		}
		else
		{
			Texture2DWrapper primaryInput = CreateTextureFromBytes(rawData, SharpDX.DXGI.Format.R8_UInt);
			try
			{
				input = new AttributeBuffer { new BoundedScope(primaryInput, Rectangle.Empty) };
			}
			finally
			{
				primaryInput?.Dispose();
			}
			ps = Config().psOverlayStandAlone;
			// When the overlay data came from the image, the dataset is switched so the remaining
			// overlay tags are read from the same source.
			if (!ds[overlayBase, 0x3000].ExistsWithValue)
				ds = image.DataSet;
		}

		//0x0050: OverlayOrigin
		short[] size = ds[overlayBase, 0x0050].ExistsWithValue ? ds[overlayBase, 0x0050].Value as short[] : new short[] { 1, 1 };

		ImageLayout layout = default(ImageLayout);
		// A bit position of 12 gives a mask of 4096, and a missing position gives 0.
		layout.Index = ds[overlayBase, 0x0102].ExistsWithValue ? 1 << ds[overlayBase, 0x0102].o() : 0;
		layout.Count = ds[overlayBase, 0x0102].o();
		layout.BackgroundColor = pickLayer;
		// A window width of 400 gives a scale of 0.0025, and a width of zero gives positive
		// infinity.
		layout.Scale = 1f / windowWidth;
		//0x0011: OverlayColumns
		layout.Stride = ds[overlayBase, 0x0011].o();
		// Subtracting 1 turns the 1-based DICOM values into zero-based ones.
		layout.Mode = size[0] - 1;
		layout.Flags = size[1] - 1;

		SharpDX.Direct3D11.Buffer layoutBuffer = SharpDX.Direct3D11.Buffer.Create(dev, BindFlags.ConstantBuffer, ref layout);
		try
		{
			// Slot 3 is where the overlay shaders receive these layout values.
			dc.PixelShader.SetConstantBuffer(3, layoutBuffer);
		}
		finally
		{
			layoutBuffer?.Dispose();
		}

		// The layers are the tiles that get redrawn, and input is bound as the secondary texture
		// at slot 4. The result is the same layers collection, now holding the new textures.
		AttributeBuffer result = ApplyPixelShader(ps, layers, input, parameters, layers.d().Format);
		input?.Dispose();
		return result;
	}

	/// <summary>
	/// Applies the pixel shader to every item in <paramref name="next"/>
	/// </summary>
	/// <remarks>
	/// The matching item of <paramref name="layers"/>, if any, is bound as a secondary input
	/// </remarks>
	private AttributeBuffer ApplyPixelShader(SharpDX.Direct3D11.PixelShader psRoot, AttributeBuffer next, AttributeBuffer layers, RenderParams parameters, SharpDX.DXGI.Format sampleFormat, System.Drawing.Drawing2D.Matrix m = null, bool renderMips = false, int ssMultiple = 1, int yssMultiple = 1, bool dither = false)
	{
		Texture2DWrapper temp = null;
		Texture2DWrapper temp2 = null;
		int i = 0;
		while (i < next.Count)
		{
			temp = next[i].TakeInner();
			try
			{
				temp2 = layers != null ? layers.d(i) : null;
				try
				{
					// Each tile's left and top offset is passed to the shader through the Index
					// and Count fields.
					parameters.Index = next[i].Bounds.Left;
					parameters.Count = next[i].Bounds.Top;
					DeviceContextPair renderContext = GetRenderContext();
					try
					{
						// A secondary texture is bound only when the secondary collection has an
						// entry for this tile.
						if (temp2 != null)
							BindShaderResource(temp2, 4, renderContext);
						// The output size is the source size divided by the supersampling factors
						// using integer division, so a width of 1025 with ssMultiple 2 gives 512.
						Texture2DWrapper result = ComposeTile(new Size(temp.Description().Width / ssMultiple, temp.Description().Height / yssMultiple), psRoot, temp, parameters, sampleFormat, m, renderMips, ssMultiple, yssMultiple, dither);
						try
						{
							// The new texture replaces the tile's inner texture in place, and then
							// the local reference is released.
							next[i].SetInner(result);
						}
						finally
						{
							result?.Dispose();
						}
					}
					finally
					{
						renderContext?.Dispose();
					}
				}
				finally
				{
					temp2?.Dispose();
				}
			}
			finally
			{
				temp?.Dispose();
			}
			i++;
		}
		return next;
	}

	/// <summary>
	/// Rendering
	/// </summary>
	/// <remarks>
	/// Wraps a single texture and renders it into a new target.
	/// </remarks>
	private Texture2DWrapper ComposeTile(Size? s, SharpDX.Direct3D11.PixelShader psRoot, Texture2DWrapper gray, RenderParams parameters, SharpDX.DXGI.Format sampleFormat, System.Drawing.Drawing2D.Matrix tranform = null, bool mipMaps = false, int sW = 1, int sH = 1, bool dither = false)
	{
		AttributeBuffer output = new AttributeBuffer();
		try
		{
			// When gray is null, s must have a value, because the rectangle is taken from it.
			Rectangle gRect = gray == null
				? new Rectangle(0, 0, s.Value.Width, s.Value.Height)
				: new Rectangle(0, 0, gray.Description().Width, gray.Description().Height);
			output.d(gray, gRect);
			if (gray != null)
				gray.Dispose();
			// When no size is given, the target takes the source texture's size.
			return CreateTileTarget(s ?? gRect.Size, psRoot, output, parameters, sampleFormat, tranform, mipMaps, sW, sH, dither);
		}
		finally
		{
			output?.Dispose();
		}
	}

	/// <summary>
	/// Rendering
	/// </summary>
	/// <remarks>
	/// Renders every item of <paramref name="next"/> into a new texture
	/// </remarks>
	private Texture2DWrapper CreateTileTarget(Size s, SharpDX.Direct3D11.PixelShader psRoot, AttributeBuffer next, RenderParams parameters, SharpDX.DXGI.Format sampleFormat, System.Drawing.Drawing2D.Matrix affineTransform = null, bool mipMaps = false, int sW = 1, int sH = 1, bool dither = false)
	{
		SharpDX.Direct3D11.Texture2DDescription texDesc = default(SharpDX.Direct3D11.Texture2DDescription);
		Texture2DWrapper output = null;
		// Background pre-filling is used only when a transform is supplied and the shader is not
		// the one named psExternalShader.
		bool renderMips = true;
		if (affineTransform == null)
		{
			affineTransform = new System.Drawing.Drawing2D.Matrix();
			renderMips = false;
		}
		if (psRoot.DebugName == "psExternalShader")
			renderMips = false;
		texDesc.Format = sampleFormat;
		texDesc.BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget;
		texDesc.Width = s.Width;
		texDesc.Height = s.Height;
		// With mipMaps set, the texture has one level and no GenerateMipMaps flag. Otherwise
		// MipLevels is 0, which asks Direct3D 11 for a full chain. Setting dither adds the Shared
		// flag.
		texDesc.OptionFlags = (mipMaps ? ResourceOptionFlags.None : ResourceOptionFlags.GenerateMipMaps) | (dither ? ResourceOptionFlags.Shared : ResourceOptionFlags.None);
		texDesc.MipLevels = (mipMaps ? 1 : 0);
		texDesc.ArraySize = 1;
		texDesc.Usage = ResourceUsage.Default;
		texDesc.CpuAccessFlags = CpuAccessFlags.None;
		texDesc.SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0);
		if (renderMips)
			output = CreateColourToBackground(s, sampleFormat, mipMaps, parameters.Background, dither);
		else
			output = CreateTexture(texDesc);
		DeviceContextPair renderContext = GetRenderContext();
		try
		{
			DeviceContext1 dc = renderContext.Context3D;
			AttachBackBufferTarget(renderContext);
			dc.InputAssembler.InputLayout = Config().st;
			dc.VertexShader.Set(Config().vertexShader2D);
			dc.PixelShader.Set(psRoot);
			RenderTargetView rtv = new RenderTargetView(Device(), Texture2DWrapper.ToTexture(output));
			try
			{
				foreach (BoundedScope d in next)
				{
					Texture2DWrapper tex = d.TakeInner();
					try
					{
						Size t = d.Bounds.Size;
						if (tex != null)
							BindShaderResource(tex, 0, renderContext);
						// A tile of 800x600 with sW 2 and sH 1 gives 400x600.
						parameters.Width = t.Width / sW;
						parameters.Height = t.Height / sH;
						PointF[] vertexData = BuildQuadPoints(ref parameters, d.Bounds, affineTransform);
						BindQuadVertexBuffer(1f, dc, vertexData, texDesc);
						// The viewport covers the whole target, and the transformed vertices
						// decide where the tile lands in it.
						Rectangle ur = new Rectangle(0, 0, s.Width, s.Height);
						DrawQuad(ur, ref parameters, rtv, VectorConverter.b(ur));
					}
					finally
					{
						tex?.Dispose();
					}
				}
			}
			finally
			{
				rtv?.Dispose();
			}
		}
		finally
		{
			renderContext?.Dispose();
		}
		// The incoming collection is disposed here, so callers must not use it after this call.
		next.Dispose();
		return output;
	}

	/// <summary>
	/// Creates the four corner points of a rectangle
	/// </summary>
	/// <remarks>
	/// Applies the supplied transformation to the points
	/// </remarks>
	internal PointF[] BuildQuadPoints(ref RenderParams p, Rectangle imageRect, System.Drawing.Drawing2D.Matrix affineTransform)
	{
		// The corners are in Z order: top-left, top-right, bottom-left, bottom-right. The same
		// array is returned after TransformPoints has been applied to it.
		PointF[] result = new PointF[4]
		{
			new PointF(imageRect.X, imageRect.Y),
			new PointF(imageRect.Right, imageRect.Y),
			new PointF(imageRect.X, imageRect.Bottom),
			new PointF(imageRect.Right, imageRect.Bottom)
		};
		DicomUtilities.TransformPoints(affineTransform, result);
		return result;
	}
}
