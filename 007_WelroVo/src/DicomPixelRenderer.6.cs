/*
 * Renders DICOM images with Direct3D 11 into textures or onto the current render target. For a 3D
 * frame, RenderVolume builds the render parameters and picks a pixel shader by render mode, then
 * draws the volume into a new texture. It then optionally converts that texture to display colours
 * or a rescaled format, and draws the 3D labels over it with a depth buffer. Other methods handle
 * smoothed 2D drawing, blend-state switching and layer-based conversion of a render target.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo;
using WelroVo.Enums;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

internal partial class DicomPixelRenderer : SharpDX.DisposeCollector, IRenderTarget
{
	internal Texture2DWrapper RenderVolume(ImageFrame frame, ViewportState viewport)
	{
		DicomImage3D image3D = frame.GetImage3D();
		RenderParams parameters = RenderParams.FromDicomImage(frame.Image, null);
		parameters.Background = VectorConverter.ToVector4(viewport.BackColor);
		float quality = viewport.Quality / 100f;
		// The rectangle has the viewport's scaled size and starts at the negated transform offset,
		// so the pan is applied by shifting the quad.
		Rectangle bounds = new Rectangle(new Point((int)(-viewport.Transform.OffsetX), (int)(-viewport.Transform.OffsetY)), viewport.ScaledSize);
		PointF[] points = BuildQuadPoints(ref parameters, bounds, new Matrix());

		// Data with more than 8 stored bits renders to 32-bit float, otherwise to 16-bit float. VR
		// output instead goes straight to the display format, and a viewport asking for R32_Float
		// overrides both choices.
		Format renderFormat = frame.Image.DataSet.BitsStored > 8 ? Format.R32_Float : Format.R16_Float;
		Texture2DDescription description = new Texture2DDescription();
		description.Format = image3D.RenderMode == RenderMode3D.VR ? DirectXRenderer.DisplayFormat : renderFormat;
		description.BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource;
		description.Width = bounds.Width;
		description.Height = bounds.Height;
		description.OptionFlags = ResourceOptionFlags.None;
		description.MipLevels = 1;
		description.ArraySize = 1;
		description.SampleDescription = new SampleDescription(1, 0);
		if (viewport.PixelFormat == Format.R32_Float)
			description.Format = viewport.PixelFormat;
		Texture2DWrapper texture = CreateTexture(description);

		if (viewport.Tool.HasFlag(RenderFlags.Windowing))
		{
			float windowWidth;
			float windowCentre;
			VoiLUTFunction voiFunction;
			// Windowing maps a sample v to v*Opacity+Bias. For example, width 400 and centre 40
			// give Opacity 0.0025 and Bias 0.4, so 40 maps to 0.5 and 240 to 1.0. A negated width
			// flips the ramp for inverted images.
			image3D.BuildVoiLut(null, 0f, 255f, out windowWidth, out windowCentre, out voiFunction);
			if (image3D.Invert)
				windowWidth *= -1f;
			parameters.Opacity = 1f / windowWidth;
			parameters.Bias = 0.5f - windowCentre / windowWidth;
		}
		else
		{
			parameters.Opacity = 1f;
			parameters.Bias = 0f;
		}

		// The shader receives a transposed copy of the transform, while the untransposed
		// TextureTransform is still used below to convert the step into texture space.
		parameters.Transform = image3D.Volume.TextureTransform;
		parameters.Transform.Transpose();
		// The ray step runs along the screen normal and is scaled by the smallest voxel size times
		// Step. Spacing holds its world length, and Position holds the same step in texture
		// coordinates.
		SharpDX.Vector3 step = image3D.ScreenNormal();
		step *= image3D.Volume.MinVoxelSize * image3D.Step;
		parameters.Spacing = step.Length();
		parameters.Position = SharpDX.Vector3.TransformNormal(step, image3D.Volume.TextureTransform);
		parameters.Direction = SharpDX.Vector3.TransformNormal(image3D.LightDirection, image3D.DisplayToWorld);
		parameters.Direction.Normalize();
		// Normal is the normalised sum of the light direction and the unit view step, a halfway
		// vector for specular lighting.
		SharpDX.Vector3 halfway = parameters.Position;
		halfway.Normalize();
		parameters.Normal = parameters.Direction + halfway;
		parameters.Normal.Normalize();
		parameters.Density = image3D.LightIntensity;
		parameters.Thickness = image3D.DiffuseReflection;
		parameters.Depth = image3D.SpecularIntensity;
		parameters.Radius = image3D.SpecularExponent;

		// When there is no pixel padding value, Quality carries int.MinValue. When there is no
		// range limit, Steps reuses whatever Quality holds, so the range collapses to a single
		// value.
		parameters.Quality = image3D.DataSet[Keyword.PixelPaddingValue].ExistsWithValue
			? image3D.DataSet[Keyword.PixelPaddingValue].ToInt32()
			: int.MinValue;
		parameters.Steps = image3D.DataSet[Keyword.PixelPaddingRangeLimit].ExistsWithValue
			? image3D.DataSet[Keyword.PixelPaddingRangeLimit].ToInt32()
			: parameters.Quality;

		using (DeviceContextPair context = GetRenderContext())
		{
			DeviceContext1 context3D = context.Context3D;
			AttachBackBufferTarget(context);
			context3D.InputAssembler.InputLayout = Config.inputLayout3D;
			context3D.VertexShader.Set(Config.vertexShader3D);
			BuildClipPlanes(frame);

			switch (image3D.RenderMode)
			{
				case RenderMode3D.MPR:
					context3D.PixelShader.Set(Config.psMPR);
					break;
				case RenderMode3D.Maximum:
					context3D.PixelShader.Set(Config.psMaximum);
					break;
				case RenderMode3D.Minimum:
					context3D.PixelShader.Set(Config.psMinimum);
					break;
				case RenderMode3D.VR:
					context3D.PixelShader.Set(Config.psVR);
					// The transfer function is built lazily on first VR render. Its window
					// replaces the one computed above: with min 100 and max 300, Opacity is 0.005
					// and Bias -0.5, mapping 100 to 0 and 300 to 1.
					if (image3D.transferColours == null)
						image3D.BuildDefaultTransferFunction();
					SetShaderResourceFromData(image3D.transferColours, 10, Format.R8G8B8A8_UNorm, context3D.PixelShader);
					parameters.Opacity = 1f / (image3D.transferMax - image3D.transferMin);
					parameters.Bias = -image3D.transferMin * parameters.Opacity;
					break;
				case RenderMode3D.Average:
					context3D.PixelShader.Set(Config.psAverage);
					break;
			}

			BindVolumeResource(image3D.Volume.Texture, context);
			// A non-null OverlayTransform takes precedence over the image's display-to-world
			// matrix when orienting the vertex buffer.
			CreateOrientedVertexBuffer(frame, quality, bounds.Size, points, step, viewport.OverlayTransform ?? frame.GetImage3D().DisplayToWorld);

			SharpDX.Rectangle targetRect = new SharpDX.Rectangle(0, 0, viewport.Bounds.Width, viewport.Bounds.Height);
			using (RenderTargetView renderTargetView = new RenderTargetView(Device, Texture2DWrapper.ToTexture(texture)))
			{
				DrawQuad(bounds, ref parameters, renderTargetView, targetRect);
			}

			// Both conversions replace texture through the ref parameter, so the labels below are
			// drawn onto the converted texture.
			if (viewport.PixelFormat == DirectXRenderer.DisplayFormat)
				ApplyColourMapping(viewport, image3D, ref parameters, ref texture);
			if (viewport.PixelFormat == Format.R16_UNorm)
				ApplyRescale(viewport, image3D, ref parameters, ref texture);

			// The depth buffer copies the final texture's size. It is cleared to depth 1 and
			// stencil 0 before the labels render so that the labels depth-test against one
			// another.
			Texture2DDescription depthDescription = texture.Description;
			depthDescription.Format = Format.D24_UNorm_S8_UInt;
			depthDescription.BindFlags = BindFlags.DepthStencil;
			using (Texture2D depthTexture = new Texture2D(Device, depthDescription))
			using (DepthStencilView depthView = new DepthStencilView(Device, depthTexture))
			using (RenderTargetView targetView = new RenderTargetView(Device, Texture2DWrapper.ToTexture(texture)))
			{
				context3D.ClearDepthStencilView(depthView, DepthStencilClearFlags.Depth | DepthStencilClearFlags.Stencil, 1f, 0);
				context3D.OutputMerger.SetRenderTargets(depthView, targetView);
				foreach (DicomLabel3D label in frame.GetImage3D().Labels3D)
				{
					label.Render(this, context, targetRect, frame.GetImage3D().DisplayToWorld);
				}
				// Targets are reset so that the temporary views disposed at the end of this block
				// are no longer bound to the context.
				context3D.OutputMerger.ResetTargets();
			}
			return texture;
		}
	}

	internal void ApplyColourMapping(ViewportState viewport, DicomImage image, ref RenderParams parameters, ref Texture2DWrapper texture)
	{
		// Textures already in the display format, such as VR output, are returned unchanged.
		if (texture.Description.Format == DirectXRenderer.DisplayFormat)
			return;

		if (image.ColourTable != null)
		{
			// The colour table must be uploaded before the colour-table shader samples it.
			image.UploadColourTable(this);
			texture = ComposeTile(viewport.ScaledSize, Config.psColourTable, texture, parameters, DirectXRenderer.DisplayFormat, null, true, 1, 1, false);
		}
		else
		{
			texture = ComposeTile(viewport.ScaledSize, Config.psFloatToRGBA, texture, parameters, DirectXRenderer.DisplayFormat, null, true, 1, 1, false);
		}
	}

	internal void ApplyRescale(ViewportState viewport, DicomImage image, ref RenderParams parameters, ref Texture2DWrapper texture)
	{
		if (texture.Description.Format == DirectXRenderer.DisplayFormat)
			return;

		// The identity scale and offset stop the rescale shader from applying the window a second
		// time.
		parameters.Opacity = 1f;
		parameters.Bias = 0f;
		texture = ComposeTile(viewport.ScaledSize, Config.psFloatRescale, texture, parameters, viewport.PixelFormat, null, true, 1, 1, false);
	}

	private Texture2DWrapper CreateTexture(Texture2DDescription description)
	{
		return new Texture2DWrapper(Resources.D3DDevice, description);
	}

	private Texture2DWrapper CreateTextureWithData(Texture2DDescription description, SharpDX.DataRectangle data)
	{
		return new Texture2DWrapper(Resources.D3DDevice, description, data);
	}

	/// <summary>
	/// The image is drawn through the smoothing shader onto the current render target, clipped to
	/// DirtyRegion. The quad is built from the full source size and translated to the viewport's
	/// top-left corner.
	/// </summary>
	internal void DrawSmoothedImage(Texture2DWrapper source, ImageFrame frame, ViewportState viewport)
	{
		RenderParams parameters = RenderParams.FromDicomImage(frame.Image, viewport);
		float quality = viewport.Quality / 100f;
		Rectangle bounds = viewport.Bounds;
		Matrix transform = new Matrix();
		transform.Translate(bounds.Left, bounds.Top);
		Rectangle sourceRect = new Rectangle(0, 0, source.Description.Width, source.Description.Height);
		parameters.Extent = SharpDX.Vector2.Zero;
		using (DeviceContextPair context = GetRenderContext())
		{
			DeviceContext1 context3D = context.Context3D;
			context3D.PixelShader.Set(Config.ps2DGPUSmoothing);
			BindShaderResource(source, 0, context);
			PointF[] points = BuildQuadPoints(ref parameters, sourceRect, transform);
			BindQuadVertexBuffer(quality, context3D, points, source.Description);
			context3D.InputAssembler.InputLayout = Config.inputLayout2D;
			context3D.VertexShader.Set(Config.vertexShader2D);
			DrawQuad(viewport.Viewport, ref parameters, RenderTarget, DirtyRegion);
		}
	}

	internal void EnableAlphaBlend(DeviceContext1 context)
	{
		// A sample mask of -1 enables every sample.
		context.OutputMerger.SetBlendState(Resources.BlendState, null, -1);
	}

	internal void DisableAlphaBlend(DeviceContext1 context)
	{
		// A null blend state restores the Direct3D default, which disables blending.
		context.OutputMerger.SetBlendState(null, null, -1);
	}

	/// <summary>
	/// The source is disposed right after it is added as a layer, so the caller must not use it
	/// after this call. The result comes from RenderImage using the given size, transform and
	/// smoothing.
	/// </summary>
	internal Texture2DWrapper ConvertRenderTarget(Texture2DWrapper source, ImageFrame frame, Size size, RenderParams parameters, Matrix transform, bool smoothing)
	{
		using (AttributeBuffer layers = new AttributeBuffer())
		{
			Rectangle area = layers != null
				? new Rectangle(0, 0, source.Description.Width, source.Description.Height)
				: new Rectangle(0, 0, size.Width, size.Height);
			layers.AddLayer(source, area);
			if (source != null)
				source.Dispose();
			return RenderImage(layers, frame, size, parameters, transform, smoothing);
		}
	}
}
