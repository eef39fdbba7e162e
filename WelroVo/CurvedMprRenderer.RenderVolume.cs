/*
 * Renders a 3D volume into a GPU texture for one view. RenderVolume sizes an off-screen target
 * from the view size divided by the image's downsample factor, then fills a RenderState with
 * windowing, voxel transform, ray step, lighting and padding values. It then picks a pixel shader
 * by render mode and draws a view quad into the target. The result goes through filtering,
 * optional output passes for the view's pixel format and an optional external shader. Finally, 3D
 * labels are drawn over it against a fresh depth-stencil buffer, and the last texture in that
 * chain is returned.
 */
using System;
using WelroVo;
using WelroVo.Enums;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

internal partial class CurvedMprRenderer : DisposeCollector, IViewerSurface, IDisposable
{
    internal TextureWrapper RenderVolume(ImageFrame request, ViewState viewState)
    {
        DicomImage3D image = request.GetImage3D();
        RenderState state = RenderState.CreateFromImage(request.Image, null);
        state.BackgroundColour = (Vector4)GraphicsExtensions.ToColor4(viewState.GetBackColor());
        // Frame count as a fraction of 100, e.g. 50 frames gives 0.5; it is passed on to
        // CreateViewQuadBuffer.
        float frameScale = viewState.GetFrameCount() / 100f;

        System.Drawing.Size size = viewState.GetSize();
        // Integer casts truncate: an 801x600 view with DownSample 2 gives a 400x300 target.
        size.Width = (int)(size.Width / request.GetImage3D().DownSample);
        size.Height = (int)(size.Height / request.GetImage3D().DownSample);
        System.Drawing.Rectangle area = new System.Drawing.Rectangle(System.Drawing.Point.Empty, size);
        System.Drawing.PointF[] points = TransformPoints(ref state, area, new System.Drawing.Drawing2D.Matrix());

        bool highBitDepth = request.Image.DataSet.BitsStored > 16;
        Format floatFormat;
        // 65504 is the largest finite half-float value, so data outside that range, or with more
        // than 16 stored bits, needs 32-bit floats; otherwise 16-bit floats are used.
        if (highBitDepth || request.Image.DataSet.MinAdjustedPixelValue < -65504 || request.Image.DataSet.MaxAdjustedPixelValue > 65504)
            floatFormat = Format.R32_Float;
        else
            floatFormat = Format.R16_Float;

        Texture2DDescription description = new Texture2DDescription();
        // VR output is stored in the display format; the other modes store one float channel per
        // pixel.
        description.Format = image.RenderMode == RenderMode3D.VR ? GraphicsDevice.GetDisplayFormat() : floatFormat;
        description.BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget;
        description.Width = area.Width;
        description.Height = area.Height;
        description.OptionFlags = ResourceOptionFlags.None;
        description.MipLevels = 1;
        description.ArraySize = 1;
        description.SampleDescription = new SampleDescription(1, 0);

        if (viewState.GetPixelFormat() == Format.R32_Float)
            description.Format = viewState.GetPixelFormat();

        TextureWrapper target = CreateTexture(description);

        // The window becomes the linear map v/width + 0.5 - centre/width. For example, width 400
        // and centre 40 give Opacity 0.0025 and Offset 0.4, so 40 maps to 0.5 and 240 to 0.9.
        // Negating width for Invert reverses the slope.
        if ((viewState.GetViewLayout() & RenderOptions.Bottom) != 0)
        {
            float width;
            float centre;
            VoiLUTFunction function;
            image.ApplyVoiWindow(null, 0f, 255f, out width, out centre, out function);
            if (image.Invert)
                width *= -1f;
            state.Opacity = 1f / width;
            state.Offset = 0.5f - centre / width;
        }
        else
        {
            state.Opacity = 1f;
            state.Offset = 0f;
        }

        state.Transform = image.Volume.WorldToVoxel;
        state.Transform.Transpose();
        // The step vector's length is MinVoxelSize*Step*VoxelScale times the normal's length; for
        // a unit normal with 0.5, 1 and 2 that is 1. Shift holds that world length, and Origin
        // holds the same step in voxel space.
        Vector3 step = image.ScreenNormal();
        step *= image.Volume.MinVoxelSize * image.Step * image.VoxelScale;
        state.Shift = step.Length();
        state.Origin = Vector3.TransformNormal(step, image.Volume.WorldToVoxel);
        state.Rotation = Vector3.TransformNormal(image.LightDirection, image.DisplayToWorld);
        state.Rotation.Normalize();
        Vector3 stepDirection = state.Origin;
        stepDirection.Normalize();
        // The normalised sum of the two unit vectors is their bisector.
        state.Target = state.Rotation + stepDirection;
        state.Target.Normalize();
        state.Distance = image.LightIntensity;
        state.Zoom = image.DiffuseReflection;
        state.Tilt = image.SpecularIntensity;
        state.Spread = image.SpecularExponent;

        // int.MinValue stands for no padding value. The range limit defaults to the padding value,
        // so the range then covers that one value.
        state.Sample = image.DataSet[Keyword.PixelPaddingValue].ExistsWithValue
            ? image.DataSet[Keyword.PixelPaddingValue].AsInt()
            : int.MinValue;
        state.Pass = image.DataSet[Keyword.PixelPaddingRangeLimit].ExistsWithValue
            ? image.DataSet[Keyword.PixelPaddingRangeLimit].AsInt()
            : state.Sample;

        using (RenderContext context = State)
        {
            DeviceContext1 deviceContext = context.d3dContext;
            PrepareContext(context);
            deviceContext.InputAssembler.InputLayout = GetDeviceState().Layout3D;
            deviceContext.VertexShader.Set(GetDeviceState().vertexShader3D);
            BuildClipPlanes(request);

            // A mode not listed here leaves whatever pixel shader was already bound.
            switch (image.RenderMode)
            {
                case RenderMode3D.MPR:
                    deviceContext.PixelShader.Set(GetDeviceState().psMPR);
                    break;
                case RenderMode3D.Maximum:
                    deviceContext.PixelShader.Set(GetDeviceState().psMaximum);
                    break;
                case RenderMode3D.Minimum:
                    deviceContext.PixelShader.Set(GetDeviceState().psMinimum);
                    break;
                case RenderMode3D.VR:
                    deviceContext.PixelShader.Set(GetDeviceState().psVR);
                    break;
                case RenderMode3D.Average:
                    deviceContext.PixelShader.Set(GetDeviceState().psAverage);
                    break;
            }

            if (viewState.GetIsEditable())
            {
                if (image.colourTable2 == null)
                    image.BuildDefaultTransferFunction();
                // The colour table goes to slot 10 and is built with defaults first if absent.
                UploadLookupTable<SharpDX.Color>(image.colourTable2, 10, Format.R8G8B8A8_UNorm, deviceContext.PixelShader);
                if (image.UserSetTransferFunction && image.RenderMode == RenderMode3D.VR)
                {
                    // A user-set VR transfer function replaces the windowing: min 100 and max 300
                    // give Opacity 0.005 and Offset -0.5, mapping 100 to 0 and 300 to 1.
                    state.Opacity = 1f / (image.transferMax - image.transferMin);
                    state.Offset = -image.transferMin * state.Opacity;
                }
            }

            BindVolumeTextures(context, image.Volume.Textures);

            Matrix? clipMatrix = viewState.GetClipMatrix();
            // A clip matrix from the view takes precedence over the image's DisplayToWorld.
            Matrix worldMatrix = clipMatrix.HasValue ? clipMatrix.GetValueOrDefault() : request.GetImage3D().DisplayToWorld;
            CreateViewQuadBuffer(request, frameScale, area.Size, points, step, worldMatrix);

            // The viewport spans the full view bounds, not the downsampled area.
            Rectangle viewport = new Rectangle(0, 0, viewState.GetBounds().Width, viewState.GetBounds().Height);
            using (RenderTargetView targetView = new RenderTargetView(GetDevice(), TextureWrapper.ToTexture2D(target)))
            {
                DrawQuad(area, ref state, targetView, viewport, null);
            }

            // A clone is used so the view's own transform is left as it is. The translation moves
            // the bounds origin to zero, and the scale by DownSample maps the reduced target back
            // up to view size.
            System.Drawing.Drawing2D.Matrix transform = viewState.GetTransform().Clone();
            transform.Translate(-viewState.GetBounds().Left, -viewState.GetBounds().Top, System.Drawing.Drawing2D.MatrixOrder.Append);
            transform.Scale(request.GetImage3D().DownSample, request.GetImage3D().DownSample);
            target = FilterTexture(target, request, viewState.GetSize(), state, transform, false);

            // These passes run only for the matching pixel format, and each may replace target.
            if (viewState.GetPixelFormat() == GraphicsDevice.GetDisplayFormat())
                RenderImage(viewState, image, ref state, ref target);

            if (viewState.GetPixelFormat() == Format.R16_UNorm)
                RenderRescaled(viewState, image, ref state, ref target);

            if (image.externalShader != null)
                target = RenderToSize(viewState.GetSize(), image.externalShader, target, state, GraphicsDevice.GetDisplayFormat(), null, true, 1, 1, false);

            // The depth buffer copies the final target's size, since target may have been replaced
            // by the passes above.
            Texture2DDescription depthDescription = target.Description;
            depthDescription.Format = Format.D24_UNorm_S8_UInt;
            depthDescription.BindFlags = BindFlags.DepthStencil;

            using (Texture2D depthTexture = new Texture2D(GetDevice(), depthDescription))
            using (DepthStencilView depthView = new DepthStencilView(GetDevice(), depthTexture))
            using (RenderTargetView labelTarget = new RenderTargetView(GetDevice(), TextureWrapper.ToTexture2D(target)))
            {
                // Depth is cleared to 1 and stencil to 0 so labels from an earlier draw cannot
                // occlude these.
                deviceContext.ClearDepthStencilView(depthView, DepthStencilClearFlags.Depth | DepthStencilClearFlags.Stencil, 1f, 0);
                deviceContext.OutputMerger.SetRenderTargets(depthView, labelTarget);
                foreach (DicomLabel3D label in request.GetImage3D().Labels3D)
                {
                    label.Draw2(this, context, viewport, request.GetImage3D().DisplayToWorld);
                }
                // Unbinding here stops the label target from staying bound to the output merger
                // after its view is disposed.
                deviceContext.OutputMerger.ResetTargets();
            }
        }

        return target;
    }
}
