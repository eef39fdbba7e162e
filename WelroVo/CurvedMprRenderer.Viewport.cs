using System;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Rectangle = SharpDX.Rectangle;

/// <summary>
/// The swap chain of the viewer and the render targets drawn into it.
/// </summary>
internal partial class CurvedMprRenderer
{
	private void OnViewerSizeChanged(object sender, EventArgs e)
	{
		ResizeTargets(GraphicsExtensions.ToRectangle(viewer.ClientRectangle), false);
	}

	/// <summary>
	/// Sizes the swap chain of the viewer window to the clip rectangle, and makes its back buffer
	/// the Direct3D and Direct2D target. Without force, an unchanged size keeps the targets.
	/// </summary>
	private void ResizeTargets(Rectangle clip, bool force)
	{
		if (!force && clip == GetClipRectangle() && swapChain != null)
		{
			return;
		}
		SetClipRectangle(clip);
		if (viewer == null || clip.Width <= 0 || clip.Height <= 0)
		{
			return;
		}
		// The targets hold the back buffer, which must be released before the buffers resize.
		SetTargetBitmap(null);
		SetRenderTargetView(null);
		SetSurface(null);
		if (swapChain == null)
		{
			SwapChainDescription1 description = new SwapChainDescription1()
			{
				Width = clip.Width,
				Height = clip.Height,
				Format = GraphicsDevice.GetDisplayFormat(),
				SampleDescription = new SampleDescription(1, 0),
				Usage = Usage.RenderTargetOutput,
				BufferCount = 2,
				SwapEffect = SwapEffect.Discard,
				Scaling = Scaling.Stretch
			};
			using (SharpDX.DXGI.Device2 device = GetDevice().QueryInterface<SharpDX.DXGI.Device2>())
			using (Adapter adapter = device.Adapter)
			using (SharpDX.DXGI.Factory2 factory = adapter.GetParent<SharpDX.DXGI.Factory2>())
			{
				SetSwapChain(new SwapChain1(factory, GetDevice(), viewer.Handle, ref description));
				SetDisplayModes(adapter.GetOutput(0).GetDisplayModeList(GraphicsDevice.GetDisplayFormat(), DisplayModeEnumerationFlags.Interlaced));
			}
		}
		else
		{
			swapChain.ResizeBuffers(2, clip.Width, clip.Height, GraphicsDevice.GetDisplayFormat(), SwapChainFlags.None);
		}
		Texture2D backBuffer = Texture2D.FromSwapChain<Texture2D>(swapChain, 0);
		SetRenderTargetView(new RenderTargetView(GetDevice(), backBuffer));
		using (RenderContext context = State)
		using (Surface surface = backBuffer.QueryInterface<Surface>())
		{
			SetTargetBitmap(new Bitmap1(context.d2dContext, surface, GetBitmapProperties()));
		}
		SetSurface(new TextureWrapper(backBuffer));
		// The next present covers the whole new surface.
		resourcesCreated = false;
	}

	/// <summary>
	/// A Direct2D bitmap over a DXGI surface that can be drawn into but not drawn from.
	/// </summary>
	internal BitmapProperties1 GetBitmapProperties()
	{
		float dpi = GetRenderer().GetDpi();
		return new BitmapProperties1(new SharpDX.Direct2D1.PixelFormat(GraphicsDevice.GetDisplayFormat(), SharpDX.Direct2D1.AlphaMode.Premultiplied), dpi, dpi, BitmapOptions.Target | BitmapOptions.CannotDraw);
	}

	/// <summary>
	/// Makes the viewer's back buffer the target of both contexts, over the clip rectangle.
	/// </summary>
	private void PrepareContext(RenderContext context)
	{
		context.d2dContext.Target = GetTargetBitmap();
		context.d3dContext.OutputMerger.SetRenderTargets(GetRenderTargetView());
		Rectangle clip = GetClipRectangle();
		context.d3dContext.Rasterizer.SetViewport(new ViewportF(clip.X, clip.Y, clip.Width, clip.Height, 0.0f, 1.0f));
	}

	/// <summary>
	/// Maps the viewport's pixels onto clip space for the vertex shader (slot 0), with y down.
	/// </summary>
	private void SetOrthoProjection(Rectangle viewport)
	{
		Matrix projection = Matrix.OrthoOffCenterLH(viewport.Left, viewport.Right, viewport.Bottom, viewport.Top, 0f, 1f);
		SetVertexTransform(projection);
	}

	/// <summary>
	/// The model-view-projection matrix of a 3-D label, for the label vertex shader (slot 0).
	/// </summary>
	internal void SetLabelTransform(Matrix transform)
	{
		SetVertexTransform(transform);
	}

	private void SetVertexTransform(Matrix transform)
	{
		// Shaders read matrices column by column.
		transform.Transpose();
		using (Buffer buffer = new Buffer(GetDevice(), Utilities.SizeOf<Matrix>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0))
		using (RenderContext context = State)
		{
			context.d3dContext.UpdateSubresource(ref transform, buffer);
			context.d3dContext.VertexShader.SetConstantBuffer(0, buffer);
		}
	}
}
