/*
 * Renders DICOM image data through Direct3D 11 pixel shaders. RenderImage chooses between a GPU
 * smoothing shader and an explicit convolution shader, based on zoom and filter mode. For the
 * convolution shader it uploads a 256-entry weight table from BuildKernelWeights before handing
 * off to CreateTileTarget. BuildClipPlanes collects box, cut, view and perspective near planes,
 * maps them into texture space with TransformPlane, and binds them as a shader resource.
 * RenderCurvedMpr draws a curved reformat into a new float texture, using scale and bias taken
 * from the window settings, and then applies colour mapping.
 */
using WelroVo;
using WelroVo.Enums;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Collections.Generic;
using Buffer = SharpDX.Direct3D11.Buffer;
using Matrix = System.Drawing.Drawing2D.Matrix;
using PointF = System.Drawing.PointF;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

internal partial class DicomPixelRenderer : DisposeCollector, IRenderTarget, IDisposable
{
	internal Texture2DWrapper RenderImage(AttributeBuffer source, ImageFrame frame, Size size, RenderParams parameters,
		Matrix transform, bool flip)
	{
		bool isR16 = source.Description().Format == Format.R16_UNorm;

		// Zoom above 1 means the image is enlarged, so the magnification mode applies; otherwise
		// the minification mode does.
		FilterMode filterMode = DicomGlobal.Zoom(transform) > 1f
			? frame.Image.MagnificationMode
			: frame.Image.MinificationMode;

		bool simple;
		// MovingAverage, Default and Gpu always use the built-in smoothing shader. Other modes
		// need the explicit kernel only when the transform actually resamples, that is, when it is
		// not the identity.
		if (filterMode == FilterMode.MovingAverage | filterMode == FilterMode.Default)
			simple = true;
		else if (filterMode == FilterMode.Gpu)
			simple = true;
		else
			simple = DicomUtilities.IsIdentity(transform);

		PixelShader shader;
		// R16 sources always take the smoothing path. A zero Extent tells the shader there is no
		// kernel offset.
		if (simple | isR16)
		{
			parameters.Extent = Vector2.Zero;
			shader = isR16 ? Config().ps2DGPUSmoothingFloat : Config().ps2DGPUSmoothing;
		}
		else
		{
			Vector2 offset;
			// The table length must match the constant buffer size below: 256 Vector4 values of 16
			// bytes each, 4096 bytes in total.
			Vector4[] weights = BuildKernelWeights(256, filterMode, frame.Image.CubicSplineAlpha, out offset);
			parameters.Extent = offset;
			using (var weightBuffer = new Buffer(Device(), Utilities.SizeOf<Vector4>() * 256,
				ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0))
			{
				using (DeviceContextPair context = GetRenderContext())
				{
					// The kernel table goes to pixel shader constant buffer slot 1, where
					// ps2DExplicitSmoothing reads it.
					context.Context3D.PixelShader.SetConstantBuffer(1, weightBuffer);
					context.Context3D.UpdateSubresource(weights, weightBuffer);
				}
			}
			shader = Config().ps2DExplicitSmoothing;
		}

		// The vertical flip flag is passed inverted.
		return CreateTileTarget(size, shader, source, parameters, source.Description().Format, transform, !flip, 1, 1, false);
	}

	internal Texture2DWrapper RenderResampled(Texture2DWrapper source, Size size, Format format)
	{
		// R16 textures need the float variant of the smoothing shader.
		PixelShader shader = format == Format.R16_UNorm
			? Config().ps2DGPUSmoothingFloat
			: Config().ps2DGPUSmoothing;
		RenderParams parameters = RenderParams.FromSize(size);
		return ComposeTile(new Size?(size), shader, source, parameters, format, new Matrix(), true, 1, 1, true);
	}

	private void BuildClipPlanes(ImageFrame frame)
	{
		// Each axis gets a pair of opposing unit normals with distances 1 and 0, which describe
		// the unit texture cube.
		var planes = new List<Vector4>
		{
			new Vector4(1f, 0f, 0f, 1f),
			new Vector4(-1f, 0f, 0f, 0f),
			new Vector4(0f, 1f, 0f, 1f),
			new Vector4(0f, -1f, 0f, 0f),
			new Vector4(0f, 0f, 1f, 1f),
			new Vector4(0f, 0f, -1f, 0f)
		};

		// Cut planes are given outside texture space, so each one is mapped through the volume's
		// texture transform.
		foreach (Vector4 cutPlane in frame.GetImage3D().CutPlanes)
			planes.Add(TransformPlane(cutPlane, frame.GetImage3D().Volume.TextureTransform));

		planes.AddRange(frame.GetImage3D().ViewClipPlanes());
		float nearDistance = 50f;

		// Only perspective views get a near plane, placed nearDistance units from the eye along
		// the negated screen normal.
		if (!frame.GetImage3D().ParallelView)
		{
			Vector3 normal = -frame.GetImage3D().ScreenNormal();
			Vector4 eye = Vector3.Transform(Vector3.Zero, frame.GetImage3D().DisplayToWorld);
			float distance = Vector3.Dot(normal, (Vector3)eye - normal * nearDistance);
			planes.Add(TransformPlane(new Vector4(normal, distance), frame.GetImage3D().Volume.TextureTransform));
		}

		using (DeviceContextPair context = GetRenderContext())
		{
			SetShaderResourceFromData(planes, 2, Format.R32G32B32A32_Float, context.Context3D.PixelShader);
		}
	}

	private static Vector4 TransformPlane(Vector4 plane, SharpDX.Matrix matrix)
	{
		// W times the normal gives a point on the plane when the normal is unit length. Normals
		// are carried through the inverse transpose so they stay perpendicular after non-uniform
		// scaling.
		var point = new Vector4((Vector3)plane * plane.W, 1f);
		var normal = new Vector4((Vector3)plane, 0f);
		Vector3 transformedPoint = (Vector3)Vector4.Transform(point, matrix);
		Vector3 transformedNormal = (Vector3)Vector4.Transform(normal, SharpDX.Matrix.Transpose(SharpDX.Matrix.Invert(matrix)));
		transformedNormal.Normalize();
		return new Vector4(transformedNormal, Vector3.Dot(transformedNormal, transformedPoint));
	}

	/// <summary>
	/// Entry i holds four tap weights (X to W) for the fractional position i/(size-1), which runs
	/// from 0 to 1. Non-default modes shift sampling by half a texel.
	/// </summary>
	internal Vector4[] BuildKernelWeights(int size, FilterMode filterMode, float alpha, out Vector2 offset)
	{
		var w = new Vector4[size];
		offset = new Vector2(-0.5f, -0.5f);
		for (var i = 0; i < size; i++)
		{
			float dist = (float)i / (float)(size - 1);
			float dist2 = dist * dist;
			float dist3 = dist * dist2;
			switch (filterMode)
			{
			case FilterMode.BSpline:
				w[i].W = dist3 / 6f;
				w[i].Z = (float)(DicomUtilities.Cube(dist + 1f) / 6d - dist3 * 2f / 3f);
				w[i].Y = (float)(DicomUtilities.Cube(dist - 1f) * 2d / 3d + DicomUtilities.Cube(2f - dist) / 6d);
				// X is set to the remainder so the four weights sum to 1. At dist 0: W=0, Z=1/6,
				// Y=-2/3+8/6=2/3, so X=1/6.
				w[i].X = 1f - w[i].W - w[i].Y - w[i].Z;
				break;
			case FilterMode.CubicSpline:
				var a = alpha;
				// At dist 0 this yields X=0, Y=1, Z=0, W=0, so the centre sample passes through
				// unchanged for any alpha.
				w[i].W = -a * dist3 + a * dist2;
				w[i].Z = (-a - 2f) * dist3 + (2f * a + 3f) * dist2 - a * dist;
				w[i].Y = (a + 2f) * dist3 - (a + 3f) * dist2 + 1f;
				w[i].X = 1f - w[i].W - w[i].Y - w[i].Z;
				break;
			case FilterMode.MovingAverage:
				w[i].X = w[i].Y = w[i].Z = w[i].W = 0.25f;
				break;
			case FilterMode.BSpline2:
				// These four polynomials already sum to exactly 1 for every dist, so no remainder
				// is needed.
				w[i].X = (-dist3 + 2f * dist2 - dist) / 2f;
				w[i].Y = (3f * dist3 - 5f * dist2 + 2f) / 2f;
				w[i].Z = (-3f * dist3 + 4f * dist2 + dist) / 2f;
				w[i].W = (dist3 - dist2) / 2f;
				break;
			default:
				offset = Vector2.Zero;
				// Any other mode uses only the second tap, with no offset, which gives a plain
				// point sample.
				w[i] = new Vector4(0f, 1f, 0f, 0f);
				break;
			}
		}
		return w;
	}

	internal Texture2DWrapper RenderCurvedMpr(ImageFrame frame, ViewportState viewport)
	{
		var curved = frame.Image as DicomImageCurvedMPR;
		RenderParams parameters = RenderParams.FromDicomImage(frame.Image, viewport);
		// Viewport quality, given as a percentage, becomes the quad's depth.
		float depth = viewport.Quality() / 100f;
		Rectangle bounds = viewport.ScaledBounds();
		PointF[] points = BuildQuadPoints(ref parameters, bounds, new Matrix());

		// Data stored with more than 8 bits gets a 32-bit float target; otherwise 16-bit float is
		// used.
		Format format = frame.Image.DataSet.BitsStored > 8 ? Format.R32_Float : Format.R16_Float;

		var description = new Texture2DDescription
		{
			Format = format,
			BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
			Width = bounds.Width,
			Height = bounds.Height,
			OptionFlags = ResourceOptionFlags.None,
			MipLevels = 1,
			ArraySize = 1,
			SampleDescription = new SampleDescription(1, 0)
		};
		Texture2DWrapper target = CreateTexture(description);

		float windowWidth, windowCentre;
		VoiLUTFunction voiFunction;
		curved.GetWindowParameters((DicomDataSet)null, 0f, 255f, out windowWidth, out windowCentre, out voiFunction);
		// A value v maps to (v-centre)/width+0.5. For example, with width 100 and centre 50, v=50
		// gives 0.5 and v=0 gives 0.
		parameters.Opacity = 1f / windowWidth;
		parameters.Bias = 0.5f - windowCentre / windowWidth;
		parameters.Transform = curved.Volume.TextureTransform;
		parameters.Transform.Transpose();

		using (DeviceContextPair context = GetRenderContext())
		{
			DeviceContext1 context3D = context.Context3D;
			AttachBackBufferTarget(context);
			context3D.InputAssembler.InputLayout = Config().InputLayout;
			context3D.VertexShader.Set(Config().vertexShader3D);
			context3D.PixelShader.Set(Config().psCurvedMPR);
			SetShaderResourceFromData(curved.Curve, 10, Format.R32G32B32A32_Float);
			BindVolumeResource(curved.Volume.VolumeTexture, context);

			float top = 0f;
			float left = 0f;
			float bottom = 1f;
			float right = 1f;
			// This is the rendered aspect ratio divided by the bounds aspect ratio. A 200x100
			// curve in 100x100 bounds gives aspect 2, top=-0.5 and bottom=1.5, so the texture
			// coordinates are letterboxed vertically.
			float aspect = (float)curved.RenderedSize.Width / curved.RenderedSize.Height / bounds.Width * bounds.Height;
			if (aspect > 1f)
			{
				top = (1f - aspect) / 2f;
				bottom = 1f - top;
			}
			else
			{
				left = (1f - 1f / aspect) / 2f;
				right = 1f - left;
			}

			// Each vertex has 12 floats: position (x, y, depth, 1), texture coordinate (u, v, 0,
			// 1), and four zeros. This gives the 48-byte stride used in the binding.
			using (Buffer vertexBuffer = constantBuffer = Buffer.Create<float>(Device(), BindFlags.VertexBuffer, new float[]
			{
				points[0].X, points[0].Y, depth, 1f, left, top, 0f, 1f, 0f, 0f, 0f, 0f,
				points[1].X, points[1].Y, depth, 1f, right, top, 0f, 1f, 0f, 0f, 0f, 0f,
				points[2].X, points[2].Y, depth, 1f, left, bottom, 0f, 1f, 0f, 0f, 0f, 0f,
				points[3].X, points[3].Y, depth, 1f, right, bottom, 0f, 1f, 0f, 0f, 0f, 0f
			}, 0, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0))
			{
				var binding = new VertexBufferBinding(constantBuffer, Utilities.SizeOf<float>() * 12, 0);
				context3D.InputAssembler.SetVertexBuffers(0, binding);
			}
		}

		// The target view wraps the newly created texture. Drawing covers the full unscaled
		// viewport bounds.
		using (var targetView = new RenderTargetView(Device(), Texture2DWrapper.ToTexture(target)))
		{
			DrawQuad(bounds, ref parameters, targetView,
				new SharpDX.Rectangle(0, 0, viewport.Bounds().Width, viewport.Bounds().Height));
		}

		// Colour mapping takes the target by ref, so the texture returned may differ from the one
		// drawn into.
		ApplyColourMapping(viewport, frame.Image, ref parameters, ref target);
		return target;
	}
}
