/*
 * Renders a DICOM image to a cached WPF bitmap or a Direct3D texture, and builds the modality, VOI
 * and presentation lookup tables used in rendering. Texture rendering clears the texture when
 * there is nothing new to draw, and for a locked viewport it draws overlays into the texture
 * through Direct2D. Each Build*Lut method looks for a table in a fixed order: the presentation
 * state (only if it differs from DataSet and the image is uncompressed or a registry flag allows
 * it), then an explicit table, then the dataset returned by GetPresentationState. When no table
 * loads, it returns null and fills its out parameters with linear values (slope and intercept,
 * window, or inversion).
 */
using SharpDX.Direct3D11;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Returns the cached image held in Logger, building it only when ForceRender is set or
        /// nothing is cached. Any exception is logged and gives null.
        /// </summary>
        public BitmapImage BitmapImage(bool ForceRender)
        {
            BitmapImage result;
            try
            {
                if (ForceRender)
                {
                    // Dropping the cache makes the block below rebuild the image.
                    Logger = null;
                }
                if (Logger == null)
                {
                    Bitmap bitmap = Bitmap();
                    MemoryStream memoryStream = new MemoryStream();
                    try
                    {
                        bitmap.Save(memoryStream, ImageFormat.Bmp);
                        // Rewinds the stream so BitmapImage decodes the BMP from its start.
                        memoryStream.Position = 0;
                        Logger = new BitmapImage();
                        Logger.BeginInit();
                        // OnLoad makes EndInit read the whole stream, which is why the stream can
                        // be disposed in the finally block.
                        Logger.CacheOption = BitmapCacheOption.OnLoad;
                        Logger.StreamSource = memoryStream;
                        Logger.EndInit();
                    }
                    finally
                    {
                        memoryStream?.Dispose();
                    }
                }
                result = Logger;
            }
            catch (Exception exception)
            {
                global::Logger.Log(null, LogLevel.L_ERROR, "Error while rendering BitmapImage: " + exception.Message);
                result = null;
            }
            return result;
        }

        /// <summary>
        /// The base class always reports 1, meaning no downsampling. Subclasses may override it.
        /// </summary>
        internal virtual float EffectiveDownSample()
        {
            return 1f;
        }

        /// <summary>
        /// Redraws through MainDxRender only if the viewport is dirty and pixels exist. Otherwise
        /// it returns a texture of the scaled size cleared to transparent black. A locked viewport
        /// then gets its overlays drawn into that same texture.
        /// </summary>
        internal Texture2DWrapper RenderToSurface(DicomPixelRenderer renderer, ImageFrame frame, ViewportState viewport)
        {
            Texture2DWrapper result;
            if (viewport.IsDirty() && DataSet.Pixels != null)
            {
                result = MainDxRender(renderer, frame, viewport);
            }
            else
            {
                result = renderer.CreateColourToBackground(viewport.ScaledSize(), viewport.PixelFormat(), true, new SharpDX.Vector4(0f, 0f, 0f, 0f), false);
            }
            if (viewport.IsLocked())
            {
                using (var context = renderer.GetRenderContext())
                {
                    using (var previousTarget = context.Context2D.Target)
                    {
                        // Wraps the texture's DXGI surface in a Direct2D bitmap so the 2D context
                        // can draw into it.
                        using (var surface = ((SharpDX.ComObject)Texture2DWrapper.ToTexture(result)).QueryInterface<SharpDX.DXGI.Surface>())
                        {
                            using (var target = new SharpDX.Direct2D1.Bitmap1(context.Context2D, surface, renderer.GetBitmapProperties()))
                            {
                                context.Context2D.Target = target;
                                var rectangle = viewport.Bounds();
                                var location = rectangle.Location;
                                // Shifts drawing so the bounds origin lands at the texture's
                                // origin. The matching pan below undoes it, e.g. bounds at (40,25)
                                // pans by (-40,-25) and then by (+40,+25).
                                viewport.Pan(-location.X, -location.Y);
                                RenderWithViewState(viewport, (IRenderTarget) renderer, viewport.Viewport(), new System.Drawing.Drawing2D.Matrix());
                                viewport.Pan(location.X, location.Y);
                            }
                        }
                        // Puts the 2D context's earlier target back before the using block
                        // disposes it.
                        context.Context2D.Target = previousTarget;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Switches to NoStretch without moving the image on screen. The zoom is taken from the
        /// current matrix. Scroll is then zeroed, the new matrix is measured, and scroll is set to
        /// the offset difference. For example, old OffsetX 120 and new OffsetX 80 give Scroll.X 40.
        /// Scroll must be empty before the second Matrix call.
        /// </summary>
        public void CurrentToNoStretch(DicomViewer Viewer)
        {
            var matrix = Matrix(Viewer);
            StretchMode = StretchModes.NoStretch;
            Zoom = DicomGlobal.Zoom(matrix);
            Scroll = Point.Empty;
            var matrix2 = Matrix(Viewer);
            Scroll = new PointF(matrix.OffsetX - matrix2.OffsetX, matrix.OffsetY - matrix2.OffsetY);
        }

        /// <summary>
        /// Builds the pixel shader from compiled bytecode on the shared DirectXRenderer device.
        /// Null removes the external shader. Display buffers are cleared in both cases.
        /// </summary>
        public void SetExternalShader(byte[] code)
        {
            if (code != null)
            {
                externalShader = new PixelShader(DirectXRenderer.GetInstance().D3DDevice, code) {
                    DebugName = "psExternalShader"
                };
            }
            else
            {
                externalShader = null;
            }
            ClearDisplayBuffers();
        }

        /// <summary>
        /// Brackets drawing between source.b2/b3 and target.BeginDraw2/EndDraw2, drawing overlays
        /// and then the shutter outline. The finally blocks run b1, EndDraw2, b3 and dispose the
        /// context even when drawing throws.
        /// </summary>
        private void RenderWithViewState(ViewportState viewport, IRenderTarget target, Rectangle bounds, System.Drawing.Drawing2D.Matrix transform)
        {
            var source = viewport.Source();
            source.b2();
            var disposable = target.GetRenderContext();
            try
            {
                target.BeginDraw2(disposable);
                source.b0(bounds);
                source.bu(transform);
                try
                {
                    // Passes RenderOverlays a clone rather than the viewport's own matrix object.
                    System.Drawing.Drawing2D.Matrix matrix = viewport.Transform().Clone();
                    RenderOverlays(viewport, source, matrix);
                    DrawShutterOutline(viewport, bounds);
                }
                finally
                {
                    source.b1();
                    target.EndDraw2(disposable);
                    source.b3();
                }
            }
            finally
            {
                disposable?.Dispose();
            }
        }

        /// <summary>
        /// Slope 1 and intercept 0 are defaults, replaced only when no table loads and the rescale
        /// values are read instead.
        /// </summary>
        internal PixelDataLoader BuildModalityLut(DicomDataSet dataSet, out float slope, out float intercept)
        {
            slope = 1f;
            intercept = 0f;
            var presentationState = GetPresentationState(dataSet, PresentationStateFeatures.ModalityTransform);
            var usePresentationState = IsUncompressed() && presentationState != DataSet;
            var loader = new PixelDataLoader();
            // Uses the presentation state's table only when it is allowed and uses the modality
            // transform feature.
            if (usePresentationState && IsPresentationFeatureUsed(PresentationStateFeatures.ModalityTransform))
            {
                loader.LoadFromDataSet(presentationState, Keyword.ModalityLUTSequence, ModalityLUT);
            }
            else if (ExplicitModalityLUT != null)
            {
                loader.LoadFromLookupTable(ExplicitModalityLUT);
            }
            else
            {
                loader.LoadFromDataSet(presentationState, Keyword.ModalityLUTSequence, ModalityLUT);
            }
            if (loader.PixelBuffer != null)
            {
                return loader;
            }
            // Reads rescale slope and intercept for the current Frame from the chosen dataset.
            // Null tells the caller to use them instead of a table.
            presentationState.GetRescaleSlopeAndIntercept(out slope, out intercept, true, Frame);
            return null;
        }

        /// <summary>
        /// When the presentation state applies, the VOI source becomes the dataset referenced by
        /// its SoftcopyVOILUTSequence, which may be null.
        /// </summary>
        internal PixelDataLoader BuildVoiLut(DicomDataSet dataSet, float minimum, float maximum, out float width, out float center,
            out VoiLUTFunction function)
        {
            width = center = 0f;
            function = VoiLUTFunction.Linear;
            var presentationState = GetPresentationState(dataSet, PresentationStateFeatures.VoiTransform);
            var usePresentationState = (IsUncompressed() || DicomGlobal.GetRegWord("AllowColourPSWindowing") > 0)
                                       && presentationState != DataSet;
            var loader = new PixelDataLoader();
            var source = presentationState;
            if (usePresentationState)
            {
                var dicomAttribute = presentationState.GetAttributeByKeyword(Keyword.SoftcopyVOILUTSequence);
                source = FindReferencedDataSet(dicomAttribute, false);
            }

            if (usePresentationState && source != null)
            {
                // Forces the item index to at least 1, so a VoiLUT of 0 selects item 1.
                loader.LoadFromDataSet(source, Keyword.VOILUTSequence, Math.Max(1, (int) VoiLUT));
            }
            else if (ExplicitVOILUT != null)
            {
                loader.LoadFromLookupTable(ExplicitVOILUT);
            }
            else if (source != null)
            {
                loader.LoadFromDataSet(source, Keyword.VOILUTSequence, VoiLUT);
            }

            if (loader.PixelBuffer != null)
            {
                return loader;
            }

            function = VoiLUTFunction.Linear;
            // Without a presentation state, the window and VOI function come from the image
            // itself.
            if (!usePresentationState)
            {
                TryGetWindow(out center, out width, true);
                function = VOILUTFunction;
                return null;
            }

            if (source != null)
            {
                var centerAttribute = source.GetAttributeByKeyword(Keyword.WindowCenter);
                var widthAttribute = source.GetAttributeByKeyword(Keyword.WindowWidth);
                function = source.VoiLUTFunction;
                if (centerAttribute.ExistsWithValue && widthAttribute.ExistsWithValue)
                {
                    // Takes value 1 of the multi-valued window attributes.
                    center = DicomUtilities.ParseFloat(centerAttribute.GetValueAt(1));
                    width = DicomUtilities.ParseFloat(widthAttribute.GetValueAt(1));
                }
            }

            // A zero width means no window was found. A registry flag picks the image's own
            // window; otherwise the window spans the data range, e.g. minimum -1024 and maximum
            // 3071 give width 4095 and center 1023.5.
            if (width == 0f)
            {
                if (DicomGlobal.GetRegWord("UseImageWLIfMissingFromPS", 0) > 0)
                {
                    TryGetWindow(out center, out width, true);
                }
                else
                {
                    width = Math.Abs(maximum - minimum);
                    center = (maximum + minimum) / 2f;
                }
            }

            return null;
        }

        internal virtual DicomImage LabelImage(DicomLabel l)
        {
            return this;
        }

        /// <summary>
        /// Chooses a presentation table in the same order as the modality table, with its own
        /// registry flag for colour images. When a table loads, invert is simply the Invert
        /// setting.
        /// </summary>
        internal PixelDataLoader BuildPresentationLut(DicomDataSet dataSet, out bool invert)
        {
            var presentationState = GetPresentationState(dataSet, PresentationStateFeatures.PresentationTransform);
            var usePresentationState = (IsUncompressed() || DicomGlobal.GetRegWord("AllowColourPSInvert") > 0)
                                       && presentationState != DataSet;
            var loader = new PixelDataLoader();
            if (usePresentationState && IsPresentationFeatureUsed(PresentationStateFeatures.PresentationTransform))
            {
                loader.LoadFromDataSet(presentationState, Keyword.PresentationLUTSequence, PresentationLUT);
            }
            else if (ExplicitPresentationLUT != null)
            {
                loader.LoadFromLookupTable(ExplicitPresentationLUT);
            }
            else
            {
                loader.LoadFromDataSet(presentationState, Keyword.PresentationLUTSequence, PresentationLUT);
            }

            if (loader.PixelBuffer != null)
            {
                invert = Invert;
                return loader;
            }

            if (usePresentationState && IsPresentationFeatureUsed(PresentationStateFeatures.PresentationTransform))
            {
                var dicomAttribute = presentationState.GetAttributeByKeyword(Keyword.PresentationLUTShape);
                // Inverts only when PresentationLUTShape is exactly "INVERSE".
                invert = dicomAttribute.ExistsWithValue && dicomAttribute.String == "INVERSE";
            }
            else
            {
                // A MONOCHROME1 image is inverted by default, and Invert flips that. With Invert
                // false and MONOCHROME1 the result is true; with both it is false.
                invert = Invert ^ (DataSet.EffectivePhotometricInterpretation == "MONOCHROME1");
            }

            return null;
        }
    }
}
