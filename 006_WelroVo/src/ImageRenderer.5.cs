/*
 * Renders image layers through Direct3D 11 with SharpDX: resampling filters, clip planes for 3D
 * volumes, and curved MPR slices. RenderToTarget wraps a single texture in a draw list and passes
 * it to ApplySmoothingShader. ApplySmoothingShader picks a pixel shader from the zoom-dependent
 * filter mode and the texture format before calling CreateLayerPass. For explicit filters it first
 * uploads a weight table from BuildFilterWeights. UploadCutPlanes collects planes through
 * TransformPlane and binds them as a 1D texture. RenderCurvedMpr draws one quad sampling the
 * volume along a curve into a new texture, then applies the colour table to it.
 */
using System.Collections.Generic;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using DeviceContext1 = SharpDX.Direct3D11.DeviceContext1;
using Matrix = System.Drawing.Drawing2D.Matrix;
using PixelShader = SharpDX.Direct3D11.PixelShader;
using Rectangle = System.Drawing.Rectangle;
using RenderTargetView = SharpDX.Direct3D11.RenderTargetView;
using Texture2DDescription = SharpDX.Direct3D11.Texture2DDescription;
using Vector2 = SharpDX.Vector2;
using Vector3 = SharpDX.Vector3;
using Vector4 = SharpDX.Vector4;

internal partial class ImageRenderer : Component, IViewerRenderer
{
    /// <summary>
    /// Passing null restores the Direct3D default blend state on the output merger.
    /// </summary>
    internal void ResetBlendState(DeviceContext1 deviceContext)
    {
        deviceContext.OutputMerger.SetBlendState(null);
    }

    /// <summary>
    /// This method disposes inputTexture, so the caller must not use it after the call; the
    /// returned texture comes from the smoothing pass.
    /// </summary>
    internal Texture2DResource RenderToTarget(Texture2DResource inputTexture, ImageFrame renderRequest, Size viewportSize, ImageParameters mcr,
         Matrix worldTransform, bool noInitialClear)
    {
        Texture2DResource result;
        using (DrawList drawList = new DrawList())
        {
            // The destination rectangle covers the whole input at its own size, so the draw list
            // holds it one to one before the smoothing pass.
            Rectangle destRect = new Rectangle(0, 0, inputTexture.Description().Width, inputTexture.Description().Height);
            drawList.AddItem(inputTexture, destRect);
            if (inputTexture != null)
            {
                inputTexture.Dispose();
            }

            result = ApplySmoothingShader(drawList, renderRequest, viewportSize, mcr, worldTransform, noInitialClear);
        }

        return result;
    }

    internal Texture2DResource ApplySmoothingShader(DrawList inputTexture, ImageFrame renderRequest, Size viewportSize, ImageParameters mcr, Matrix worldTransform, bool noInitialClear)
    {
        // An R32_Float input always takes the float GPU smoothing shader, whatever filter mode is
        // set.
        bool isSingleChannel = inputTexture.GetDescription().Format == Format.R32_Float;

        FilterMode filterMode = FilterMode.Default;
        // Only a zoom above 1 uses the magnification mode, so zoom 2 picks MagnificationMode while
        // zoom 1 or 0.5 picks MinificationMode.
        if (DicomGlobal.Zoom(worldTransform) > 1f)
        {
            filterMode = renderRequest.image.MagnificationMode;
        }
        else
        {
            filterMode = renderRequest.image.MinificationMode;
        }

        bool useGpuSmoothing;
        // MovingAverage and Default never use the explicit weight table; any other non-Gpu mode is
        // decided by ImageUtilities.b on the transform.
        if (filterMode == FilterMode.MovingAverage || filterMode == FilterMode.Default)
        {
            useGpuSmoothing = true;
        }
        else if (filterMode == FilterMode.Gpu)
        {
            // Always use GPU smoothing when 'Gpu' is specified as the filter mode.

            useGpuSmoothing = true;
        }
        else
        {
            useGpuSmoothing = ImageUtilities.b(worldTransform);
        }

        PixelShader pixelShader;
        if (useGpuSmoothing || isSingleChannel)
        {
            // Range is cleared because the GPU shaders get no weight table; the explicit branch
            // stores the offset from BuildFilterWeights instead.
            mcr.Range = Vector2.Zero;

            if (isSingleChannel)
            {
                // Float textures are most easily supported by GPU smoothing which computes
                // higher order filters on-the-fly.

                pixelShader = Context().ps2DGPUSmoothingFloat;
            }
            else
            {
                pixelShader = Context().ps2DGPUSmoothing;
            }
        }
        else
        {
            Vector2 l;
            // The table has 256 rows of four tap weights, one row per fractional sample position;
            // l comes back as (-0.5, -0.5) for the spline and moving-average modes and zero
            // otherwise.
            Vector4[] constants = BuildFilterWeights(256, filterMode, renderRequest.image.CubicSplineAlpha, out l);
            mcr.Range = l;

            // The size is 256 Vector4 values of 16 bytes each, 4096 bytes, matching the table
            // length.
            using (Buffer coefficientBuffer = new Buffer(Device(), Utilities.SizeOf<Vector4>()*256, ResourceUsage.Default,
                                                         BindFlags.ConstantBuffer, CpuAccessFlags.None,
                                                         ResourceOptionFlags.None, 0))
            {
                using (RenderContext context = Owner())
                {
                    // The weights go to pixel shader constant slot 1 and are then copied in from
                    // the array by UpdateSubresource.
                    context.d3dContext.PixelShader.SetConstantBuffer(1, coefficientBuffer);
                    context.d3dContext.UpdateSubresource(constants, coefficientBuffer);
                }
            }

            pixelShader = Context().ps2DExplicitSmoothing;
        }

        // The pass keeps the input's format, and it clears the target first unless noInitialClear
        // is set.
        return CreateLayerPass(viewportSize, pixelShader, inputTexture, mcr, inputTexture.GetDescription().Format, worldTransform,
                 !noInitialClear, 1, 1, false);
    }

    internal Texture2DResource PrepareSmoothingPass(Texture2DResource source, Size targetSize, Format format)
    {
        ImageParameters info = ImageParameters.af(targetSize);

        // Only the GPU smoothing pixel shader will work with this code since we just ignore
        // the pan and zoom.  It's working with a new sized image so we don't care.

        PixelShader pixelShader;
        // The shader follows the format alone, using the same float test as ApplySmoothingShader;
        // the filter mode is never consulted here.
        if (format == Format.R32_Float)
        {
            pixelShader = Context().ps2DGPUSmoothingFloat;
        }
        else
        {
            pixelShader = Context().ps2DGPUSmoothing;
        }

        return CreateLayer(targetSize, pixelShader, source, info, format, new Matrix(), true, 1, 1, true);
    }

    private void UploadCutPlanes(ImageFrame renderRequest)
    {
        // World distance by which the extra perspective plane sits behind the view centre along
        // the view direction.
        float wallThickness = 50;

        // Each Vector4 is a normal with W as its offset, so these six describe the unit cube: x =
        // 1 and x = 0 with opposite normals, and likewise for y and z.
        var borderClip =
            new List<Vector4>
                {
                    new Vector4(1, 0, 0, 1), new Vector4(-1, 0, 0, 0), new Vector4(0, 1, 0, 1), new Vector4(0, -1, 0, 0),
                    new Vector4(0, 0, 1, 1), new Vector4(0, 0, -1, 0)
                };

        // Cut planes are mapped with Volume.i through TransformPlane before they join the list,
        // after the six cube planes.
        foreach (Vector4 clipPlane in renderRequest.Image3D().CutPlanes)
        {
            borderClip.Add(TransformPlane(clipPlane, renderRequest.Image3D().Volume.i));
        }

        borderClip.AddRange(renderRequest.Image3D().d());

        // Perspective views only. With n = (0,0,1) and the view centre at (0,0,200), the plane's W
        // is n·(c − 50n) = 150, so it passes 50 units back from the centre.
        if (!renderRequest.Image3D().ParallelView)
        {
            Vector3 screenNormalVector = -renderRequest.Image3D().ScreenNormal();
            Vector4 viewCenterWorldCoords =
                Vector3.Transform(Vector3.Zero, renderRequest.Image3D().DisplayToWorld);
            float planeDistance = Vector3.Dot(screenNormalVector,
                                              (Vector3)viewCenterWorldCoords - screenNormalVector*wallThickness);
            Vector4 fixedClipPlane = new Vector4(screenNormalVector, planeDistance);
            borderClip.Add(TransformPlane(fixedClipPlane, renderRequest.Image3D().Volume.i));
        }

        using (RenderContext context = Owner())
        {
            // The list goes, in order, to 1D texture slot 2 as float4 texels, so the cube planes
            // come first and the optional view plane last.
            BindTexture1DFromSequence(borderClip, 2, Format.R32G32B32A32_Float, context.d3dContext.PixelShader);
        }
    }

    /// <summary>
    /// A point on the plane moves with the matrix and the normal with its inverse transpose, and W
    /// is recomputed as normal·point. The point is normal×W, which lies on the plane only for unit
    /// normals. Example: (1,0,0,1) under a scale of 2 gives point (2,0,0), normal (1,0,0), W = 2.
    /// </summary>
    private static Vector4 TransformPlane(Vector4 plane, SharpDX.Matrix displayToWorld)
    {
        var point = new Vector4((Vector3)plane * plane.W, 1f);
        var normal = new Vector4((Vector3)plane, 0);
        Vector3 worldPoint = (Vector3)Vector4.Transform(point, displayToWorld);
        Vector3 worldNormal = (Vector3)Vector4.Transform(normal, SharpDX.Matrix.Transpose(SharpDX.Matrix.Invert(displayToWorld)));

        worldNormal.Normalize();

        return new Vector4(worldNormal, Vector3.Dot(worldNormal, worldPoint));
    }

    /// <summary>
    /// Row i is for position t = i/(numSamples − 1), so t runs from 0 to 1 inclusive; a numSamples
    /// of 1 makes t 0/0.
    /// </summary>
    internal Vector4[] BuildFilterWeights(int numSamples, FilterMode filterMode, float a, out Vector2 adj)
    {
        float power, powerSquared, powerCubed;
        var result = new Vector4[numSamples];
        adj = new Vector2(-0.5f, -0.5f);

        for (int i = 0; i < numSamples; ++i)
        {
            power = (float)i/(float)(numSamples - 1);
            powerSquared = power*power;
            powerCubed = power*powerSquared;

            switch (filterMode)
            {
                // Cubic convolution with parameter a, where X takes whatever makes the four
                // weights sum to 1; at t = 0 the row is (0, 1, 0, 0).
                case FilterMode.CubicSpline:
                    result[i].W = -a*powerCubed + a*powerSquared;
                    result[i].Z = (-a - 2f)*powerCubed + (2f*a + 3f)*powerSquared - a*power;
                    result[i].Y = (a + 2f)*powerCubed - (a + 3f)*powerSquared + 1f;
                    result[i].X = 1f - result[i].W - result[i].Y - result[i].Z;

                    break;
                // X again completes the sum to 1; W is t³/6, so the last row has W = 1/6.
                case FilterMode.BSpline:
                    result[i].W = powerCubed/6f;
                    result[i].Z = (float)(ImageUtilities.b((double)(power + 1f))/6d - powerCubed*2f/3f);
                    result[i].Y = (float)(ImageUtilities.b((double)(power - 1f))*2d/3d + ImageUtilities.b((double)(2f - power))/6d);
                    result[i].X = 1f - result[i].W - result[i].Y - result[i].Z;

                    break;
                // Every row gets equal quarter weights, whatever t is.
                case FilterMode.MovingAverage:
                    result[i][0] =
                        result[i][1] =
                        result[i][2] = result[i][3] = 1f/4f;
                    break;
                // These are the Catmull-Rom cubic weights, which sum to 1 for any t without a
                // correction; t = 0 gives (0, 1, 0, 0).
                case FilterMode.BSpline2:
                    result[i].X = (-powerCubed + 2f*powerSquared - power)/2f;
                    result[i].Y = (3f*powerCubed - 5f*powerSquared + 2f)/2f;
                    result[i].Z = (-3f*powerCubed + 4f*powerSquared + power)/2f;
                    result[i].W = (powerCubed - powerSquared)/2f;
                    break;
                // Any other mode gives a pass-through row that keeps only the Y tap, and it clears
                // adj.
                default:
                    adj = Vector2.Zero;
                    result[i] = new Vector4(0f, 1f, 0f, 0f);
                    break;
            }
        }

        return result;
    }

    internal Texture2DResource RenderCurvedMpr(ImageFrame frame, PageViewport viewport)
    {
        DicomImageCurvedMPR curvedImage = frame.image as DicomImageCurvedMPR;

        ImageParameters vis = ImageParameters.af(frame.image, viewport);
        // The slice depth is the page index over 100, for example 25 → 0.25, and becomes the z of
        // all four vertices.
        float slice = viewport.PageIndex()/100f;

        Rectangle sliceSize = viewport.NormalizedBounds();
        PointF[] coords = ComputeQuadPoints(ref vis, sliceSize, new Matrix());

        // The texture is both a render target and a shader resource, so it can be drawn into here
        // and read as a texture afterwards.
        Texture2DDescription desc = new Texture2DDescription
        {
            Format = DirectXContext.SelectTextureFormat(),
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            Width = sliceSize.Width,
            Height = sliceSize.Height,
            OptionFlags = ResourceOptionFlags.None,
            MipLevels = 1,
            ArraySize = 1,
            SampleDescription = new SampleDescription(1, 0)
        };

        Texture2DResource output = CreateTexture(desc);

        float displayWidth, level;
        VoiLUTFunction lutFunction;
        curvedImage.BuildVoiLut(null, 0f, 255f, out displayWidth, out level, out lutFunction);

        // A value v becomes (v − level)/width + 0.5, which puts level at 0.5. With width 400 and
        // level 40, Gain is 0.0025 and Offset is 0.4.
        vis.Gain = 1f/displayWidth;
        vis.Offset = 0.5f - level/displayWidth;
        vis.Transform = curvedImage.Volume.i;
        vis.Transform.Transpose();

        using (RenderContext context = Owner())
        {
            var deviceContext = context.d3dContext;

            AttachBitmap(context);

            deviceContext.InputAssembler.InputLayout = Context().c;
            deviceContext.VertexShader.Set(Context().vertexShader3D);
            deviceContext.PixelShader.Set(Context().psCurvedMPR);

            // The curve points go to 1D texture slot 10 before the volume texture is bound.
            BindTexture1DFromSequence(curvedImage.Curve, 10, Format.R32G32B32A32_Float);
            BindVolumeTexture(curvedImage.Volume.bdk, context);

            float top = 0f;
            float left = 0f;
            float bottom = 1f;
            float right = 1f;

            // This is the rendered aspect ratio over the slice aspect ratio. With 2, top is −0.5
            // and bottom 1.5; with 0.5, left is −0.5 and right 1.5, so the texture range widens
            // past 0..1 on one axis.
            float pixelsToClip = (float)curvedImage.RenderedSize.Width/curvedImage.RenderedSize.Height/sliceSize.Width*sliceSize.Height;
            if (pixelsToClip > 1)
            {
                top = (1.0f - pixelsToClip)/2.0f;
                bottom = 1.0f - top;
            }
            else
            {
                left = (1.0f - 1.0f/pixelsToClip)/2.0f;
                right = 1.0f - left;
            }

            // Each vertex is 12 floats: position (x, y, slice, 1), texture coordinate (u, v, 0, 1)
            // and four zeros. The 48-byte stride in the binding matches this layout. Vertex order
            // is top-left, top-right, bottom-left, bottom-right.
            using (
                Buffer verts = constantBuffer = Buffer.Create(Device(), BindFlags.VertexBuffer,
                                             new float[]
                                                 {
                                                     coords[0].X, coords[0].Y, slice, 1f, left, top, 0f, 1f, 0f, 0f, 0f, 0f,
                                                     coords[1].X, coords[1].Y, slice, 1f, right, top, 0f, 1f, 0f, 0f, 0f, 0f,
                                                     coords[2].X, coords[2].Y, slice, 1f, left, bottom, 0f, 1f, 0f, 0f, 0f, 0f,
                                                     coords[3].X, coords[3].Y, slice, 1f, right, bottom, 0f, 1f, 0f, 0f, 0f, 0f
                                                 }))
            {
                var binding = new VertexBufferBinding(constantBuffer, Utilities.SizeOf<float>()*12, 0);
                deviceContext.InputAssembler.SetVertexBuffers(0, binding);
            }
        }

        // The view targets the new output texture, so DrawQuad writes the slice there through a
        // viewport sized to ViewBounds.
        using (RenderTargetView renderTargetView = new RenderTargetView(Device(), Texture2DResource.ToTexture2D(output)))
        {
            DrawQuad(sliceSize, ref vis, renderTargetView, new SharpDX.Rectangle(0, 0, viewport.ViewBounds().Width, viewport.ViewBounds().Height));
        }

        // output is passed by ref, so the texture returned is whatever ApplyColourTable leaves in
        // it.
        ApplyColourTable(viewport, frame.image, ref vis, ref output);

        return output;
    }
}
