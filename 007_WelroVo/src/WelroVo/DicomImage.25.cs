/*
 * Part of DicomImage that finds a frame's cached pixels, decides whether a DirectX viewer draws
 * from the texture cache, and provides a DirectX-only Blt that renders two image regions to
 * textures, blends them and builds a new image from a staging copy. Static defaults are set here,
 * along with nested helpers: per-row state holders that forward one row at a time to rendering
 * routines, small sample decoders and scalers, a plane-geometry record, a cache record and a
 * browser control that deletes its temp file on disposal. ResolveSource checks UsesTextureCache
 * before the pixel reader's cache, and Blt requires CaptureMode to report DirectX before it
 * creates a renderer.
 */
namespace WelroVo
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using System.Windows.Media.Media3D;

    /// <summary>
    /// Represents a DICOM image and provides methods to render image data onto a graphics surface.
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Returns a frame only when one is already held by the pixel reader for the current Frame.
        /// The result is null when there is no pixel reader, when the viewer draws from the texture
        /// cache, or when TryGetCachedFrame reports failure.
        /// </summary>
        internal PixelFrame ResolveSource(DicomViewer viewer)
        {
            PixelDataReader pixels = DataSet.Pixels;
            if (pixels == null)
            {
                return null;
            }
            if (this.UsesTextureCache(viewer))
            {
                return null;
            }
            PixelFrame frame;
            if (pixels.TryGetCachedFrame(Frame, out frame, null, DataSet))
            {
                return frame;
            }
            return null;
        }

        /// <summary>
        /// True only when both conditions hold: the viewer is in DirectX mode and CacheMode
        /// includes the Texture flag. A GDI viewer always gets false, whatever the cache flags.
        /// </summary>
        internal bool UsesTextureCache(DicomViewer viewer)
        {
            if (viewer.ViewerMode != Enums.ViewerMode.DirectX)
            {
                return false;
            }
            return this.HasTextureCache();
        }

        internal bool HasTextureCache()
        {
            return CacheMode.HasFlag(Enums.CacheTypes.Texture);
        }

        /// <summary>
        /// Blends a section of another image over a section of this image at the given opacity and
        /// returns the result as a new DicomImage. Only available when capturing in DirectX mode.
        /// </summary>
        /// <param name="sourceImage">The image whose section is drawn over this image.</param>
        /// <param name="baseAreaOffset">The offset within the current image of the area that is to be copied.</param>
        /// <param name="bltAreaOffset">The offset within the source image of the area that is drawn over the copied section.</param>
        /// <param name="outputSize">The size of the section that is copied and the size of the returned image.</param>
        /// <param name="opacity">The opacity with which the source image is rendered (0 to 1).</param>
        /// <returns>A new DicomImage holding the blended section.</returns>
        public DicomImage Blt(DicomImage sourceImage, Point baseAreaOffset, Point bltAreaOffset, Size outputSize, float opacity = 1f)
        {
            // The check runs before any renderer or session is created, so a non-DirectX capture
            // throws without allocating anything.
            if (CaptureMode() != Enums.ViewerMode.DirectX)
            {
                throw new DicomException(999, "Blt is not supported in Gdi mode, set PreferredBitmapMode to Dx if possible");
            }

            using (DicomPixelRenderer renderer = new DicomPixelRenderer())
            using (BltSession session = new BltSession(renderer))
            {
                int planes = DataSet.Planes;
                int bitsAllocated = DataSet.BitsAllocated;

                // A size of zero in either dimension means no area was given, so only the size is
                // replaced with this image's display size and the offset is kept.
                Rectangle baseArea = DicomUtilities.Normalize(new Rectangle(baseAreaOffset, outputSize));
                if (baseArea.Right == 0 || baseArea.Bottom == 0)
                {
                    baseArea.Size = DisplaySize(CreateScrollMatrix(true));
                }
                // A zoom of zero would give a zero-sized target. It is replaced with 1 on the
                // image itself, so the change remains after Blt returns.
                if (Zoom == 0)
                {
                    Zoom = 1;
                }

                // The target is the area scaled by zoom. For example, a 200x100 area at Zoom 1.5
                // gives a 300x150 target.
                Rectangle baseTarget = new Rectangle(0, 0, (int)(baseArea.Width * Zoom), (int)(baseArea.Height * Zoom));
                Matrix matrix = CoreMatrix(baseTarget.Size, true, Enums.StretchModes.NoStretch, Zoom, null, PointF.Empty, true);
                // Prepending the translation applies the area offset first, in image coordinates,
                // before the core matrix's zoom and other transforms.
                matrix.Translate(baseArea.Left, baseArea.Top, MatrixOrder.Prepend);

                using (Texture2DWrapper baseTexture = this.RenderPrinterImage(renderer, session, bitsAllocated, planes, matrix, baseTarget, 1f))
                {
                    Rectangle bltArea = DicomUtilities.Normalize(new Rectangle(bltAreaOffset, outputSize));
                    if (bltArea.Right == 0 || bltArea.Bottom == 0)
                    {
                        // The same defaulting as for the base area, but it uses the source image's
                        // display size and scroll matrix.
                        bltArea.Size = sourceImage.DisplaySize(sourceImage.CreateScrollMatrix(true));
                    }
                    if (sourceImage.Zoom == 0)
                    {
                        sourceImage.Zoom = 1;
                    }

                    Rectangle bltTarget = new Rectangle(0, 0, (int)(bltArea.Width * sourceImage.Zoom), (int)(bltArea.Height * sourceImage.Zoom));
                    Matrix bltMatrix = sourceImage.CoreMatrix(bltTarget.Size, true, Enums.StretchModes.NoStretch, sourceImage.Zoom, null, PointF.Empty, true);
                    bltMatrix.Translate(bltAreaOffset.X, bltAreaOffset.Y, MatrixOrder.Prepend);

                    // The source is rendered with this image's bits allocated and plane count, not
                    // its own. Opacity is passed to the render and, clamped, to the blend.
                    using (Texture2DWrapper bltTexture = sourceImage.RenderPrinterImage(renderer, session, bitsAllocated, planes, bltMatrix, bltTarget, opacity))
                    using (Texture2DWrapper blended = renderer.BlendRegion(bltArea, baseTexture, bltTexture, DicomUtilities.ClampOpacity(opacity), VectorConverter.ToColor4(CaptureBackColour), null))
                    using (Texture2DWrapper staged = renderer.CreateStagingCopy(blended, SharpDX.DXGI.Format.Unknown))
                    {
                        // The new image is built from the staging copy using the base matrix. The
                        // using blocks dispose all textures only after BuildImage returns.
                        return this.BuildImage(staged, bitsAllocated, renderer, matrix);
                    }
                }
            }
        }

        /// <summary>
        /// Runs once, before first use of DicomImage, to give the class-wide defaults and code
        /// tables their starting values.
        /// </summary>
        static DicomImage()
        {
            defaultCacheSize = 1024;
            cacheModeValue = Enums.CacheTypes.Display | Enums.CacheTypes.PixelData | Enums.CacheTypes.LookupTables | Enums.CacheTypes.Texture;
            defaultFilter = 1;
            defaultModalityLutValue = 1;
            defaultPresentationLutValue = 1;
            KnownCodes = new string[] { "LE", "RT", "PR", "DI", "PA", "PL", "CR", "CD", "D", "V", "R", "M", "L" };
            emptyBytes = new byte[] { 1, 2, 4, 8, 16, 32, 64, 128 };
        }

        private bool IsInViewer(DicomViewer viewer)
        {
            return viewer.Images.Contains(this);
        }

        /// <summary>
        /// Keeps frame within 1..FrameCount. For example, 0 becomes 1, and 10 with FrameCount 5
        /// becomes 5. Max is applied last, so a FrameCount of 0 still yields 1.
        /// </summary>
        private int ClampFrame(int frame)
        {
            return System.Math.Max(System.Math.Min(frame, FrameCount), 1);
        }

        private float UnscaleZoom(float value)
        {
            // Divides by the contrast field, the reverse of multiplying a value by it.
            return value / this.contrast;
        }

        internal class ImagePlaneMapping
        {
            public double Angle2;

            public double Distance;

            public Point3D Origin;

            public SizeF PlaneSize;

            public bool IsFlipped;

            public Vector3D Axis1;

            public Vector3D Axis2;

            /// <summary>
            /// The normal is perpendicular to both axes, and its length is the product of their
            /// lengths times the sine of the angle between them. Swapping Axis1 and Axis2 reverses
            /// its direction.
            /// </summary>
            [SpecialName]
            public Vector3D SurfaceNormal()
            {
                return Vector3D.CrossProduct(Axis1, Axis2);
            }
        }

        internal class CacheEntry
        {
            internal Point[] Points = null;

            internal int[] Indices = null;

            internal string Key = "";

            internal DateTime Timestamp;

            internal Matrix Transform = null;

            internal Point[] Outline = null;

            internal int[] Weights = null;
        }

        internal class CdaBrowser : WebBrowser
        {
            internal string TempFilePath = null;

            /// <summary>
            /// The temp file is deleted before the base control is disposed. File.Exists returns
            /// false for a null path, so an unset TempFilePath skips deletion without error.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (File.Exists(TempFilePath))
                {
                    File.Delete(TempFilePath);
                }
                base.Dispose(disposing);
            }
        }

        private sealed class DrawState
        {
            public DrawType Kind;

            public int Count;

            public byte[] Bytes3;

            public int Stride;

            public int Rows;

            public int Columns;

            public float[] Floats;

            public int OffsetX;

            public int OffsetY;

            public float[] Coefficients;

            public int[] Indices;

            public byte[] Masks;

            public ushort[] Shorts;

            public Rectangle SourceRect;

            public Rectangle DestRect;

            public int Channels;

            public int Depth;

            public int Pitch;

            public int Flags;

            public bool IsInverted;

            public float[] Gains;

            public int[] Lookup;

            public int StartRow;

            public int EndRow;

            /// <summary>
            /// Passes the range row to row + 1, so each call projects exactly one row. All other
            /// arguments come from fields that must be set before it is invoked.
            /// </summary>
            internal void RenderRows(int row)
            {
                DicomImage.ProjectSamplesToFloat(this.Kind, this.Count, this.Bytes3, this.Stride, this.Rows, this.Columns, this.Floats, row, row + 1, this.OffsetX, this.OffsetY, this.Coefficients, this.Indices);
            }

            /// <summary>
            /// Handles one row per call, like RenderRows, forwarding the stored masks, rectangles,
            /// gains and lookup along with the overall StartRow and EndRow.
            /// </summary>
            internal void RenderMasked(int row)
            {
                DicomImage.RenderWeightedRows(this.Masks, this.Shorts, this.SourceRect, this.DestRect, this.Kind, this.Channels, this.Depth, this.Pitch, this.Stride, this.Rows, this.Floats, this.Flags, this.IsInverted, this.Gains, this.Lookup, row, row + 1, this.StartRow, this.EndRow);
            }
        }

        private sealed class ModalityContext
        {
            public int Mask;

            public int Offset;

            public LookupMapper Lookup;

            /// <summary>
            /// Masks off the unused bits, then flips and subtracts the Offset bit to sign-extend.
            /// With Mask 0xFFF and Offset 0x800, 0xFFF gives 0x7FF minus 0x800, which is -1. With
            /// Offset 0 the value is only masked.
            /// </summary>
            internal int Decode(byte value)
            {
                return (value & Mask ^ Offset) - (Offset);
            }

            internal int Decode(ushort value)
            {
                return ((int)value & Mask ^ Offset) - (Offset);
            }

            internal int Decode(uint value)
            {
                return ((int)value & Mask ^ Offset) - (Offset);
            }

            /// <summary>
            /// The lookup table is indexed relative to its low index. For example, with LowIndex
            /// -1024, the value -1000 reads element 24.
            /// </summary>
            internal float Decode(int value)
            {
                return Lookup.Values()[value - Lookup.LowIndex()];
            }
        }

        private sealed class LinearScale
        {
            public float Slope;

            public float Intercept;

            /// <summary>
            /// A linear transform. For example, with Slope 2 and Intercept -1024, the value 100
            /// gives -824.
            /// </summary>
            internal float Scale(int value)
            {
                return value * Slope + Intercept;
            }
        }

        [Serializable]
        private sealed class CineFilterCache
        {
            /// <summary>
            /// A single shared instance, created in the static constructor, whose methods can back
            /// the static delegate fields below.
            /// </summary>
            public static readonly DicomImage.CineFilterCache Instance;

            public static Converter<int, float> IntToFloat;

            public static Func<char, bool> CharFilter;

            public static Func<byte, bool> ByteFilter;

            public static Func<ushort, int> UShortWidener;

            public static Func<ushort, int> UShortIndexer;

            public static Func<float, bool> FloatFilter;

            static CineFilterCache()
            {
                Instance = new DicomImage.CineFilterCache();
            }

            public CineFilterCache()
            {
            }

            internal float Convert(int value)
            {
                return ((float)value);
            }

            /// <summary>
            /// Accepts every character except '.'.
            /// </summary>
            internal bool Convert(char value)
            {
                return !(value == '.');
            }

            /// <summary>
            /// True for any nonzero byte.
            /// </summary>
            internal bool Convert(byte value)
            {
                return value > 0;
            }

            internal int Convert(ushort value)
            {
                return ((int)value);
            }

            /// <summary>
            /// Widens exactly like Convert(ushort).
            /// </summary>
            internal int ConvertAlt(ushort value)
            {
                return (int)(value);
            }

            /// <summary>
            /// True for any value other than zero, including NaN, because NaN never compares equal
            /// to 0.
            /// </summary>
            internal bool Convert(float value)
            {
                return !(value == 0);
            }
        }

        private sealed class RenderState
        {
            public DicomImage Owner;

            public byte[] Bytes4;

            public ushort[] Shorts;

            public DrawType Kind;

            public int Width2;

            public int Height;

            public int Stride;

            public int Pitch;

            public DrawType Mode;

            public byte[] ByteRows;

            public ushort[] ShortRows;

            public uint[] UIntRows;

            public int StartRow;

            public int EndRow;

            public DisplayState LookupSource;

            public int[] Offsets;

            public int[] Strides;

            public int Flags;

            public int Gain;

            /// <summary>
            /// Renders only the range row to row + 1 through the owner, passing 0 for one argument.
            /// Every other value comes from the fields.
            /// </summary>
            internal void RenderSlice(int row)
            {
                Owner.RenderRowRange(Bytes4, Shorts, Kind, Width2, Height, Stride, Pitch, Mode, ByteRows, ShortRows, UIntRows, StartRow, EndRow, LookupSource, Offsets, Strides, Flags, 0, Gain, row, row + 1);
            }
        }

        internal enum RenderSource
        {
            Nearest = 0,

            Bilinear = 1,

            Bicubic = 2,

            Lanczos = 3,

            Box = 4
        }

        internal delegate void CineClock(object sender, DicomImage image, RectangleF area, DicomLabel label, bool A_4, bool A_5);

        /// <summary>
        /// The values are explicit, so Unset is the default value of a new EdgeAxis.
        /// </summary>
        private enum EdgeAxis
        {
            Major = 2,

            Minor = 1,

            Unset = 0
        }
    }
}
