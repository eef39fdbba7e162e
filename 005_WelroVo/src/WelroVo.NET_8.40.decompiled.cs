/*
 * Renders curved multiplanar reformats and 2D resampling passes on the GPU through Direct3D 11.
 * RenderCurvedMpr wraps one texture in a frame list and hands it to RenderWithSmoothing, which
 * picks a pixel shader from the texture format and filter mode. For explicit filters it uploads a
 * 256-entry weight table from BuildKernelWeights to constant buffer slot 1. RenderCurvedSlice
 * creates a render target, folds window/level into the layout's scale and offset, binds the curve
 * and volume, builds a four-vertex quad, draws it and applies a colour lookup. UpdateClipPlanes
 * collects bounding, cut and near planes, maps them with TransformPlane and binds them as a 1D
 * texture.
 */
using System;
using SharpDX;
using System.Runtime.CompilerServices;
using SharpDX.DXGI;
using System.Drawing;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using WelroVo;
using WelroVo.Enums;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;
using FilterMode = WelroVo.Enums.FilterMode;
using Matrix = System.Drawing.Drawing2D.Matrix;
using Rectangle = System.Drawing.Rectangle;

internal partial class CurvedMprRenderer : Component, IRenderer, IDisposable
{
    /// <summary>
    /// Sets the device manager's shared blend state on the output merger. Pair it with
    /// ClearBlendState so later draws on the same context do not keep blending.
    /// </summary>
    internal void ApplyBlendState(DeviceContext1 context)
    {
        context.OutputMerger.SetBlendState(this.GetDeviceManager().BlendState);
    }

    internal void ClearBlendState(DeviceContext1 context)
    {
        // Null restores the Direct3D default blend state, which does no blending.
        context.OutputMerger.SetBlendState(null);
    }

    internal Texture2DHandle RenderCurvedMpr(Texture2DHandle texture, ImageFrame frame, Size size, ImageLayout layout, Matrix transform, bool flag)
    {
        using (FrameList frames = new FrameList())
        {
            // The region covers the whole texture, read from its description before the handle is
            // disposed below.
            Rectangle roi = new Rectangle(0, 0, texture.Description().Width, texture.Description().Height);
            frames.AddItem(texture, roi);
            // The caller's texture is disposed here after being added, so callers must not use it
            // after this call.
            if (texture != null)
            {
                texture.Dispose();
            }

            return this.RenderWithSmoothing(frames, frame, size, layout, transform, flag);
        }
    }

    internal Texture2DHandle RenderWithSmoothing(FrameList frames, ImageFrame frame, Size size, ImageLayout layout, Matrix transform, bool flag)
    {
        PixelShader psGPUSmoothing;
        // A 16-bit single-channel texture always takes a GPU shader path, using the float variant.
        bool isSixteenBit = frames.TextureDescription().Format == Format.R16_UNorm;
        // Zoom above 1 selects the magnification mode. Exactly 1 or below selects the minification
        // mode.
        FilterMode filterMode = DicomGlobal.Zoom(transform) > 1f ? frame.Image.MagnificationMode : frame.Image.MinificationMode;
        bool useGpu = filterMode == FilterMode.MovingAverage || filterMode == FilterMode.Default || filterMode == FilterMode.Gpu || ArrayFactory.b(transform);
        if (useGpu || isSixteenBit)
        {
            // GPU shaders get a zero Scale2D. The explicit path instead stores the kernel's
            // half-texel offset here.
            layout.Scale2D = Vector2.Zero;
            if (isSixteenBit)
            {
                psGPUSmoothing = this.Backend().ps2DGPUSmoothingFloat;
            }
            else
            {
                psGPUSmoothing = this.Backend().ps2DGPUSmoothing;
            }
        }
        else
        {
            Vector2 offset;
            // Each of the 256 entries holds four tap weights for one fractional sample position.
            Vector4[] array = this.BuildKernelWeights(256, filterMode, frame.Image.CubicSplineAlpha, out offset);
            layout.Scale2D = offset;
            using (Buffer buffer = new Buffer(this.Device(), Utilities.SizeOf<Vector4>() * 256, ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0))
            {
                using (RenderContexts contexts = this.CreateRenderContext())
                {
                    // Binds the buffer to pixel shader slot 1, then fills it with the weight
                    // table.
                    contexts.Context3D.PixelShader.SetConstantBuffer(1, buffer);
                    contexts.Context3D.UpdateSubresource(array, buffer);
                }
            }

            psGPUSmoothing = this.Backend().ps2DExplicitSmoothing;
        }

        return this.RenderItemsToTexture(size, psGPUSmoothing, frames, layout, frames.TextureDescription().Format, transform, !flag, 1, 1, false);
    }

    internal Texture2DHandle RenderScaled(Texture2DHandle texture, Size size, Format format)
    {
        PixelShader psGPUSmoothing;
        ImageLayout layout;
        // Only R16_UNorm gets the float smoothing shader. Every other format uses the standard
        // one.
        if (format != Format.R16_UNorm)
        {
            psGPUSmoothing = this.Backend().ps2DGPUSmoothing;
        }
        else
        {
            psGPUSmoothing = this.Backend().ps2DGPUSmoothingFloat;
        }

        layout = ImageLayout.FromSize(size);
        return this.RenderLayer(size, psGPUSmoothing, texture, layout, format, new Matrix(), true, 1, 1, true);
    }

    private void UpdateClipPlanes(ImageFrame frame)
    {
        // Two planes per axis, with offsets 1 and 0, bound the volume along x, y and z.
        List<Vector4> list = new List<Vector4>
        {
            new Vector4(1f, 0f, 0f, 1f),
            new Vector4(-1f, 0f, 0f, 0f),
            new Vector4(0f, 1f, 0f, 1f),
            new Vector4(0f, -1f, 0f, 0f),
            new Vector4(0f, 0f, 1f, 1f),
            new Vector4(0f, 0f, -1f, 0f)
        };
        // User cut planes go through the volume's i matrix. The planes from d() below are added
        // unchanged.
        foreach (Vector4 item in frame.AsImage3D().CutPlanes)
        {
            list.Add(TransformPlane(item, frame.AsImage3D().Volume.i));
        }

        list.AddRange(frame.AsImage3D().d());
        // For perspective views, this adds a near plane facing along the negated screen normal, 50
        // units from the display origin in world space. For a unit normal, the distance is dot(n,
        // eye) minus 50.
        float zNear = 50f;
        if (!frame.AsImage3D().ParallelView)
        {
            Vector3 vector = -frame.AsImage3D().ScreenNormal();
            Vector4 vector2 = Vector3.Transform(Vector3.Zero, frame.AsImage3D().DisplayToWorld);
            float distance = Vector3.Dot(vector, (Vector3)vector2 - vector * zNear);
            Vector4 plane = new Vector4(vector, distance);
            list.Add(TransformPlane(plane, frame.AsImage3D().Volume.i));
        }

        using (RenderContexts contexts = this.CreateRenderContext())
        {
            // Bound as a float4 1D texture at slot 2. The order is the six bounding planes, then
            // cut planes, extra planes and the optional near plane.
            this.BindSequenceTexture1D(list, 2, Format.R32G32B32A32_Float, contexts.Context3D.PixelShader);
        }
    }

    /// <summary>
    /// Treats xyz as the normal and W as the distance along it, and takes normal*W as a point on
    /// the plane. The point is moved by the matrix and the normal by its inverse transpose, then
    /// renormalised. Example: plane (1,0,0,2) with an x-translation of 3 gives point (5,0,0),
    /// normal (1,0,0) and result (1,0,0,5).
    /// </summary>
    private static Vector4 TransformPlane(Vector4 v, SharpDX.Matrix matrix)
    {
        Vector4 vector = new Vector4((Vector3)v * v.W, 1f);
        Vector4 val = new Vector4((Vector3)v, 0f);
        Vector3 result = (Vector3)Vector4.Transform(vector, matrix);
        Vector3 vector2 = (Vector3)Vector4.Transform(val, SharpDX.Matrix.Transpose(SharpDX.Matrix.Invert(matrix)));
        vector2.Normalize();
        return new Vector4(vector2, Vector3.Dot(vector2, result));
    }

    /// <summary>
    /// Samples count positions t evenly from 0 to 1 inclusive. With 256 entries, i=255 gives t=1.
    /// </summary>
    internal Vector4[] BuildKernelWeights(int count, FilterMode mode, float alpha, out Vector2 offset)
    {
        Vector4[] result = new Vector4[count];
        // Every filter uses a -0.5 offset except the default case, which resets it to zero.
        offset = new Vector2(-0.5f, -0.5f);
        for (int i = 0; i < count; i++)
        {
            float t = (float)i / (float)(count - 1);
            float t2 = t * t;
            float t3 = t * t2;
            switch (mode)
            {
            case FilterMode.BSpline:
                result[i].W = t3 / 6f;
                result[i].Z = (float)(ArrayFactory.b((double)(t + 1f)) / 6.0 - t3 * 2f / 3f);
                result[i].Y = (float)(ArrayFactory.b((double)(t - 1f)) * 2.0 / 3.0 + ArrayFactory.b((double)(2f - t)) / 6.0);
                // X is whatever makes the four weights sum to 1.
                result[i].X = 1f - result[i].W - result[i].Y - result[i].Z;
                break;
            // This is cubic convolution with parameter alpha. At t=0 the weights are (0,1,0,0) and
            // at t=1 they are (0,0,1,0), so original samples are reproduced exactly.
            case FilterMode.CubicSpline:
                result[i].W = -alpha * t3 + alpha * t2;
                result[i].Z = (-alpha - 2f) * t3 + (2f * alpha + 3f) * t2 - alpha * t;
                result[i].Y = (alpha + 2f) * t3 - (alpha + 3f) * t2 + 1f;
                result[i].X = 1f - result[i].W - result[i].Y - result[i].Z;
                break;
            case FilterMode.MovingAverage:
                // Equal quarter weights at every t give a plain four-tap average.
                result[i].X = 0.25f;
                result[i].Y = 0.25f;
                result[i].Z = 0.25f;
                result[i].W = 0.25f;
                break;
            case FilterMode.BSpline2:
                // The four weights sum to 1 for every t. At t=0 they give (0,1,0,0).
                result[i].X = (-t3 + 2f * t2 - t) / 2f;
                result[i].Y = (3f * t3 - 5f * t2 + 2f) / 2f;
                result[i].Z = (-3f * t3 + 4f * t2 + t) / 2f;
                result[i].W = (t3 - t2) / 2f;
                break;
            default:
                offset = Vector2.Zero;
                // Puts all weight on the Y tap with no offset, for any mode not listed.
                result[i] = new Vector4(0f, 1f, 0f, 0f);
                break;
            }
        }

        return result;
    }

    internal Texture2DHandle RenderCurvedSlice(ImageFrame frame, ViewportState viewport)
    {
        // The frame's image must be a DicomImageCurvedMPR. Any other type leaves curved null.
        DicomImageCurvedMPR curved = frame.Image as DicomImageCurvedMPR;
        ImageLayout layout = ImageLayout.FromImage(frame.Image, viewport);
        // The channel divided by 100 becomes the vertex depth, so 50 gives 0.5.
        float depth = viewport.Channel() / 100f;
        Rectangle bounds = viewport.ImageBounds();
        PointF[] corners = this.BuildQuadCorners(ref layout, bounds, new Matrix());
        SampleDescription sampleDescription = new SampleDescription(1, 0);
        Texture2DDescription description = new Texture2DDescription
        {
            Format = DirectXContext.SelectTextureFormat(),
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            Width = bounds.Width,
            Height = bounds.Height,
            OptionFlags = ResourceOptionFlags.None,
            MipLevels = 1,
            ArraySize = 1,
            SampleDescription = sampleDescription
        };
        Texture2DHandle texture = this.CreateTexture(description);
        float windowWidth;
        float windowCentre;
        VoiLUTFunction voiLUTFunction;
        curved.BuildVoiTransform((DicomDataSet)null, 0f, 255f, out windowWidth, out windowCentre, out voiLUTFunction);
        // Maps value v to (v - C)/W + 0.5. With C=40 and W=400, v=40 maps to 0.5 and v=240 maps to
        // 1.0.
        layout.Scale = 1f / windowWidth;
        layout.Offset = 0.5f - windowCentre / windowWidth;
        layout.Transform = curved.Volume.i;
        layout.Transform.Transpose();
        using (RenderContexts contexts = this.CreateRenderContext())
        {
            DeviceContext1 context = contexts.Context3D;
            this.AttachBitmap(contexts);
            context.InputAssembler.InputLayout = this.Backend().c;
            context.VertexShader.Set(this.Backend().vertexShader3D);
            context.PixelShader.Set(this.Backend().psCurvedMPR);
            this.c(curved.Curve, 10, Format.R32G32B32A32_Float);
            this.BindVolumeResource(curved.Volume.beq, contexts);
            float top = 0f;
            float left = 0f;
            float bottom = 1f;
            float right = 1f;
            Size renderedSize = curved.RenderedSize;
            float renderedWidth = renderedSize.Width;
            renderedSize = curved.RenderedSize;
            // This is the rendered aspect ratio divided by the bounds aspect ratio. For 200x100
            // rendered into 100x100, aspect is 2, so top=-0.5 and bottom=1.5. For 100x200,
            // left=-0.5 and right=1.5. Texture coordinates run past 0..1 on the short axis to
            // letterbox.
            float aspect = renderedWidth / renderedSize.Height / bounds.Width * bounds.Height;
            if (!(aspect > 1f))
            {
                left = (1f - 1f / aspect) / 2f;
                right = 1f - left;
            }
            else
            {
                top = (1f - aspect) / 2f;
                bottom = 1f - top;
            }

            // Each vertex has 12 floats: position xyzw, texture coordinates (u,v,0,1) and four
            // zeros, giving a 48-byte stride. The corners run top-left, top-right, bottom-left,
            // bottom-right.
            using (this.transformBuffer = Buffer.Create(this.Device(), BindFlags.VertexBuffer, new float[]
            {
                corners[0].X, corners[0].Y, depth, 1f, left, top, 0f, 1f, 0f, 0f, 0f, 0f,
                corners[1].X, corners[1].Y, depth, 1f, right, top, 0f, 1f, 0f, 0f, 0f, 0f,
                corners[2].X, corners[2].Y, depth, 1f, left, bottom, 0f, 1f, 0f, 0f, 0f, 0f,
                corners[3].X, corners[3].Y, depth, 1f, right, bottom, 0f, 1f, 0f, 0f, 0f, 0f
            }))
            {
                VertexBufferBinding binding = new VertexBufferBinding(this.transformBuffer, Utilities.SizeOf<float>() * 12, 0);
                context.InputAssembler.SetVertexBuffers(0, binding);
            }
        }

        // The render target wraps the new texture. The viewport is sized to the screen bounds.
        using (RenderTargetView renderTargetView = new RenderTargetView(this.Device(), Texture2DHandle.ToTexture(texture)))
        {
            this.DrawQuad(bounds, ref layout, renderTargetView, new SharpDX.Rectangle(0, 0, viewport.ScreenBounds().Width, viewport.ScreenBounds().Height));
        }

        // The texture is passed by ref, so the returned handle is whatever ApplyColourLookup
        // leaves in it.
        this.ApplyColourLookup(viewport, frame.Image, ref layout, ref texture);
        return texture;
    }
}
