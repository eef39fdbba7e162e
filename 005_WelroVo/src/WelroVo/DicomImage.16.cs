/*
 * Works out the three grayscale display stages of an image (modality, VOI and presentation) and
 * provides frame-access helpers, plus a few nested types for geometry, render caching and
 * temporary-file browsing. Each Build method first resolves a source data set, then takes its
 * lookup table from the first that applies: a presentation state, an explicit table set on the
 * image, or the resolved data set. When a method returns a table, the caller gets it directly.
 * When it returns null, the numeric fallback in its out parameters applies instead: rescale slope
 * and intercept, window width, center and function, or an invert flag.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Media.Media3D;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        internal delegate void LabelDrawHandler(object sender, DicomImage image, RectangleF area, DicomLabel label, bool firstFlag, bool secondFlag);

        internal enum ChannelId
        {
            Channel0 = 0,
            Channel1 = 1,
            Channel2 = 2,
            Channel3 = 3,
            Channel4 = 4
        }

        private enum Priority
        {
            High = 2,
            Medium = 1,
            Low = 0
        }

        /// <summary>
        /// The normal is Row × Column, so the operand order sets its sign: row (1,0,0) and column
        /// (0,1,0) give (0,0,1), and swapping them gives (0,0,-1).
        /// </summary>
        internal class SliceGeometry
        {
            public double Depth;
            public double Thickness;
            public Point3D Origin;
            public SizeF PixelSpacing;
            public bool IsFlipped;
            public Vector3D RowDirection;
            public Vector3D ColumnDirection;

            public Vector3D NormalDirection()
            {
                return Vector3D.CrossProduct(this.RowDirection, this.ColumnDirection);
            }
        }

        internal class CachedRender
        {
            internal Point[] Vertices;
            internal int[] VertexIndices;
            internal DateTime CachedAt;
            internal Matrix Transform;
            internal Point[] SourceVertices;
            internal int[] SourceIndices;
            internal string CacheKey = "";
        }

        /// <summary>
        /// Deletes the file at TempFilePath before base disposal; File.Exists returns false for a
        /// null path, so disposing with no path set does not throw.
        /// </summary>
        internal class TempFileBrowser : WebBrowser
        {
            internal string TempFilePath;

            protected override void Dispose(bool disposing)
            {
                if (File.Exists(this.TempFilePath))
                {
                    File.Delete(this.TempFilePath);
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Each entry of bitMasks at index i equals 1 &lt;&lt; i; for example, index 3 holds 8.
        /// </summary>
        static DicomImage()
        {
            defaultCacheLimit = 1024;
            defaultCacheType = CacheTypes.Display | CacheTypes.PixelData | CacheTypes.LookupTables | CacheTypes.Texture;
            defaultModalityLut = 1;
            defaultModalityLut2 = 1;
            defaultPresentationLut = 1;
            ValueTokens = new string [] { "LE","RT","PR","DI","PA","PL","CR","CD","D","V","R","M","L" } ;
            bitMasks = new byte [] { 1, 2, 4, 8, 16, 32, 64, 128 } ;
        }

        /// <summary>
        /// The frame calls before the try are paired with the calls in the finally block, so the
        /// frame state and the render contexts are restored even if drawing throws.
        /// </summary>
        private void RenderTransformed(ViewportState viewport, IRenderer renderer, Rectangle bounds, Matrix transform)
        {
            viewport.Frame().ca() ;

            using (RenderContexts contexts = renderer.a2())
            {
                renderer.a5(contexts);

                viewport.Frame().b8(bounds);
                viewport.Frame().b2(transform);

                try
                {
                    // Drawing receives a clone, so changes made to the matrix during drawing
                    // affect the copy and not the matrix Transform() returned.
                    Matrix matrix = viewport.Transform().Clone();

                    this.a(viewport, viewport.Frame(), matrix);
                    this.a(viewport, bounds);
                }
                finally
                {
                    viewport.Frame().b9();
                    renderer.a6(contexts);
                    viewport.Frame().cb() ;
                }
            }
        }

        /// <summary>
        /// Returns a loaded table, or null with slope and intercept read from the data set's
        /// rescale values; the preset 1 and 0 are the identity mapping.
        /// </summary>
        internal LookupTableBuffer BuildModalityTransform(DicomDataSet source, out float slope, out float intercept)
        {
            slope = 1f;
            intercept = 0f;
            DicomDataSet dataSet = this.a(source, PresentationStateFeatures.ModalityTransform);

            // True only when the image has pixel data and the resolved data set is a different
            // object from the image's own data set.
            bool fromPresentationState = this.HasPixelData() && !object.ReferenceEquals(dataSet, this.DataSet);
            LookupTableBuffer lut = new LookupTableBuffer();

            if (fromPresentationState && this.HasFeature(PresentationStateFeatures.ModalityTransform))
            {
                lut.LoadPixelData(dataSet, Keyword.ModalityLUTSequence, (int)this.ModalityLUT);
            }
            else if (this.ExplicitModalityLUT != null)
            {
                lut.LoadLookupTable(this.ExplicitModalityLUT);
            }
            else
            {
                lut.LoadPixelData(dataSet, Keyword.ModalityLUTSequence, (int)this.ModalityLUT);
            }

            if (lut.Values != null)
            {
                return lut;
            }

            // Reached only when no table was loaded, so the rescale values replace the 1 and 0
            // defaults.
            dataSet.GetRescaleParameters(out slope, out intercept, true, this.Frame);
            return null;
        }

        /// <summary>
        /// Returns a VOI table, or null with width, center and function for a window. A zero width
        /// from the presentation state counts as missing, and a window is then derived from the
        /// image or from the minimum and maximum.
        /// </summary>
        internal LookupTableBuffer BuildVoiTransform(DicomDataSet source, float minimum, float maximum, out float width, out float center, out VoiLUTFunction function)
        {
            center = width = 0f;
            function = VoiLUTFunction.Linear;
            DicomDataSet dataSet = this.a(source, PresentationStateFeatures.VoiTransform);

            bool fromPresentationState;
            // A registry setting allows presentation-state windowing for images without pixel
            // data.
            if (this.HasPixelData() || DicomGlobal.GetRegWord("AllowColourPSWindowing") > 0)
            {
                fromPresentationState = !object.ReferenceEquals(dataSet, this.DataSet);
            }
            else
            {
                fromPresentationState = false;
            }

            LookupTableBuffer lut = new LookupTableBuffer();
            DicomDataSet lutSource = dataSet;

            if (fromPresentationState)
            {
                DicomAttribute softcopySequence = dataSet.GetAttribute(Keyword.SoftcopyVOILUTSequence);
                // If no frame entry is found, lutSource becomes null, and the later branches fall
                // back to the explicit table or to no table.
                lutSource = this.FindFrameDataSet(softcopySequence, false);
            }

            if (fromPresentationState && lutSource != null)
            {
                // Raises the table index to at least 1, so a VoiLUT of 0 loads entry 1 on this
                // path only.
                lut.LoadPixelData(lutSource, Keyword.VOILUTSequence, Math.Max(1, (int)this.VoiLUT));
            }
            else if (this.ExplicitVOILUT != null)
            {
                lut.LoadLookupTable(this.ExplicitVOILUT);
            }
            else if (lutSource != null)
            {
                lut.LoadPixelData(lutSource, Keyword.VOILUTSequence, (int)this.VoiLUT);
            }

            if (lut.Values != null)
            {
                return lut;
            }

            function = VoiLUTFunction.Linear;

            // Outside a presentation state, the window and function come from the image itself.
            if (!fromPresentationState)
            {
                this.TryGetWindow(out center, out width, true);
                function = this.VOILUTFunction;
                return null;
            }

            if (lutSource != null)
            {
                DicomAttribute centerAttribute = lutSource.GetAttribute(Keyword.WindowCenter);
                DicomAttribute widthAttribute = lutSource.GetAttribute(Keyword.WindowWidth);
                function = lutSource.VoiLUTFunction;

                // Both attributes must hold values; otherwise width stays 0 and the fallback below
                // runs.
                if (centerAttribute.ExistsWithValue && widthAttribute.ExistsWithValue)
                {
                    center = BufferAllocator.h(centerAttribute.GetValueAt(1));
                    width = BufferAllocator.h(widthAttribute.GetValueAt(1));
                }
            }

            if (width != 0f)
            {
                return null;
            }

            if (DicomGlobal.GetRegWord("UseImageWLIfMissingFromPS", 0) > 0)
            {
                this.TryGetWindow(out center, out width, true);
            }
            else
            {
                // For example, minimum -1024 and maximum 3071 give width 4095 and center 1023.5;
                // Math.Abs keeps the width positive if the bounds arrive reversed.
                width = Math.Abs(maximum - minimum);
                center = (maximum + minimum) / 2f;
            }
            return null;
        }

        internal virtual DicomImage LabelImage(DicomLabel l)
        {
            return this ;
        }

        /// <summary>
        /// The same source order as the modality stage, but a registry setting can also enable
        /// presentation-state inversion for images without pixel data.
        /// </summary>
        internal LookupTableBuffer BuildPresentationTransform(DicomDataSet source, out bool inverted)
        {
            DicomDataSet dataSet = this.a(source, PresentationStateFeatures.PresentationTransform);

            bool fromPresentationState;
            if (this.HasPixelData() || DicomGlobal.GetRegWord("AllowColourPSInvert") > 0)
            {
                fromPresentationState = !object.ReferenceEquals(dataSet, this.DataSet);
            }
            else
            {
                fromPresentationState = false;
            }

            LookupTableBuffer lut = new LookupTableBuffer();

            if (fromPresentationState && this.HasFeature(PresentationStateFeatures.PresentationTransform))
            {
                lut.LoadPixelData(dataSet, Keyword.PresentationLUTSequence, (int)this.PresentationLUT);
            }
            else if (this.ExplicitPresentationLUT != null)
            {
                lut.LoadLookupTable(this.ExplicitPresentationLUT);
            }
            else
            {
                lut.LoadPixelData(dataSet, Keyword.PresentationLUTSequence, (int)this.PresentationLUT);
            }

            if (lut.Values != null)
            {
                // A loaded table is used as is, so inversion follows only the Invert property.
                inverted = this.Invert;
                return lut;
            }

            if (fromPresentationState && this.HasFeature(PresentationStateFeatures.PresentationTransform))
            {
                DicomAttribute dicomAttribute = dataSet.GetAttribute(Keyword.PresentationLUTShape);
                // Only the exact shape string "INVERSE" inverts; a missing or other value leaves
                // the image uninverted.
                inverted = dicomAttribute.ExistsWithValue && dicomAttribute.String == "INVERSE";
            }
            else
            {
                // Acts as an exclusive OR: MONOCHROME1 already displays inverted, so Invert false
                // with MONOCHROME1 gives true, and Invert true with MONOCHROME1 gives false.
                inverted = (this.Invert != (this.DataSet.EffectivePhotometricInterpretation == "MONOCHROME1"));
            }
            return null;
        }

        /// <summary>
        /// Returns null in three cases: the data set has no pixels, DirectX rendering with a
        /// texture cache is active, or the frame cannot be fetched.
        /// </summary>
        internal PixelSurface GetDisplayFrame(DicomViewer viewer)
        {
            PixelDataSource pixels = this.DataSet.Pixels;

            if (pixels == null)
            {
                return null;
            }

            if (this.IsDirectXRendering(viewer))
            {
                return null;
            }

            PixelSurface result;
            if (pixels.TryGetPixelFrame(this.Frame, out result, null, this.DataSet))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Both DirectX viewer mode and a texture flag in CacheMode are required.
        /// </summary>
        internal bool IsDirectXRendering(DicomViewer viewer)
        {
            if (viewer.ViewerMode != ViewerMode.DirectX)
            {
                return false;
            }

            return this.HasTextureCache();
        }

        internal bool HasTextureCache()
        {
            return this.CacheMode.HasFlag(CacheTypes.Texture);
        }

        private int ClampFrame(int frame)
        {
            // Min is applied before Max, so the result is at least 1 even when FrameCount is 0:
            // with FrameCount 10, frame 0 gives 1 and frame 12 gives 10.
            return Math.Max(Math.Min(frame, this.FrameCount), 1);
        }

        private float ScaleByZoom(float value)
        {
            // Divides by GraphicsContext, so a value of 20 with GraphicsContext 2 becomes 10.
            return value / this.GraphicsContext;
        }
    }
}
