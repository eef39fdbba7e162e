/*
 * Extends DicomImage with frame extraction, DirectX blending of two images, and small nested
 * helper types. Blt renders this image and a second image into textures through one shared
 * renderer and device context, blends the second over the first by opacity, and turns the blended
 * texture into a new DicomImage; it needs DirectX capture mode. FrameSubSets removes duplicate
 * frame indices and hands each one to FrameCollector.CollectFrame in parallel, then reads that
 * collector's concurrent bag and orders the images by Tag when every one has a Tag. The nested
 * classes hold the state used by per-row drawing delegates, bit masking, linear rescaling and
 * cached geometry.
 */
namespace WelroVo
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using System.Windows.Media.Media3D;

    using WelroVo.Enums;

    using Point = System.Drawing.Point;
    using Size = System.Drawing.Size;

    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Runs once, before the type is first used. Each BitMasks entry has a single bit set, from
        /// bit 0 to bit 7, so BitMasks[n] tests bit n of a byte.
        /// </summary>
        static DicomImage()
        {
            DefaultCacheSize = 1024;
            ColourDefaults = 1;
            DefaultFrameStep = 1;
            ColorConverter = 1;
            OrientationWords = new string[] { "LE", "RT", "PR", "DI", "PA", "PL", "CR", "CD", "D", "V", "R", "M", "L" };
            BitMasks = new byte[] { 1, 2, 4, 8, 16, 32, 64, 128 };
        }

        /// <summary>
        /// The viewer mode is checked first, so the cache flag is read only for DirectX viewers.
        /// </summary>
        internal bool CanRenderDirectX(DicomViewer viewer)
        {
            if (viewer.ViewerMode == ViewerMode.DirectX)
                return IsTextureCached();
            return false;
        }

        internal bool IsTextureCached()
        {
            // CacheMode is a flag set, so other cache bits being set or clear does not change the
            // result.
            return (CacheMode & CacheTypes.Texture) != 0;
        }

        public DicomImage Blt(DicomImage sourceImage, Point baseAreaOffset, Point bltAreaOffset, Size outputSize, float opacity = 1f)
        {
            // Precondition: the capture mode must be DirectX, otherwise no texture is built.
            if (CaptureMode() != ViewerMode.DirectX)
                throw new DicomException(999, "Blt is not supported in Gdi mode, set PreferredBitmapMode to Dx if possible");

            // Every texture below is disposed in inner using blocks, before this renderer and
            // context are released.
            using (CurvedMprRenderer renderer = new CurvedMprRenderer())
            using (DeviceRenderContext context = new DeviceRenderContext(renderer))
            {
                // Both images are rendered with the base image's planes and bits allocated, and
                // the output uses the same format.
                int planes = DataSet.Planes;
                int bitsAllocated = DataSet.BitsAllocated;

                Rectangle baseArea = DicomHelpers.Normalize(new Rectangle(baseAreaOffset, outputSize));
                // An area whose right or bottom edge lands at zero counts as unspecified, so its
                // size becomes the displayed size while the offset is kept. For example, offset
                // (0,0) with size (0,0) renders the whole displayed image.
                if (baseArea.Right == 0 || baseArea.Bottom == 0)
                    baseArea.Size = DisplaySize(CreateScrollMatrix(true));
                // A zero zoom would give an empty target. The reset to 1 is written back to the
                // image and stays after this call.
                if (Zoom == 0)
                    Zoom = 1f;

                // The target is the area scaled by the zoom and truncated: 200x100 at zoom 1.5
                // gives 300x150.
                Rectangle baseTarget = new Rectangle(0, 0, (int)(baseArea.Width * Zoom), (int)(baseArea.Height * Zoom));
                Matrix baseMatrix = CoreMatrix(baseTarget.Size, true, StretchModes.NoStretch, Zoom, null, PointF.Empty, true, true);
                // Prepending makes the translation act on points before the core matrix, so the
                // area's top-left corner is rendered at the target's origin.
                baseMatrix.Translate(baseArea.Left, baseArea.Top, MatrixOrder.Prepend);

                using (TextureWrapper baseTexture = RenderFrame(renderer, context, bitsAllocated, planes, baseMatrix, baseTarget))
                {
                    Rectangle bltArea = DicomHelpers.Normalize(new Rectangle(bltAreaOffset, outputSize));
                    if (bltArea.Right == 0 || bltArea.Bottom == 0)
                        bltArea.Size = sourceImage.DisplaySize(sourceImage.CreateScrollMatrix(true));
                    if (sourceImage.Zoom == 0)
                        sourceImage.Zoom = 1f;

                    Rectangle sourceTarget = new Rectangle(0, 0, (int)(bltArea.Width * sourceImage.Zoom), (int)(bltArea.Height * sourceImage.Zoom));
                    Matrix sourceMatrix = sourceImage.CoreMatrix(sourceTarget.Size, true, StretchModes.NoStretch, sourceImage.Zoom, null, PointF.Empty, true, true);
                    sourceMatrix.Translate(bltAreaOffset.X, bltAreaOffset.Y, MatrixOrder.Prepend);
                    TextureWrapper sourceTexture = sourceImage.RenderFrame(renderer, context, bitsAllocated, planes, sourceMatrix, sourceTarget);

                    // The layers are combined over the region of bltArea, with opacity clamped to
                    // the unit range and the capture back colour as background. The result is then
                    // copied with an unknown format before it is converted.
                    using (sourceTexture)
                    using (TextureWrapper combined = renderer.CombineLayers(bltArea, baseTexture, sourceTexture, DicomHelpers.ClampUnit(opacity), GraphicsExtensions.ToColor4(CaptureBackColour), null))
                    using (TextureWrapper converted = renderer.CopyTexture(combined, SharpDX.DXGI.Format.Unknown))
                    {
                        // baseMatrix is passed, so the new image's geometry follows the base image
                        // and not the source image.
                        return ConvertToDicom(converted, bitsAllocated, renderer, baseMatrix);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a single image that holds only the chosen frames of this image's data set.
        /// </summary>
        public DicomImage FrameSubSet(IEnumerable<uint> Frames)
        {
            return new DicomImage(DataSet.FrameSubSet(Frames));
        }

        public DicomImageCollection FrameSubSets(IEnumerable<uint> Frames)
        {
            FrameCollector collector = new FrameCollector();
            collector.Source = this;

            // Null or empty input throws a plain Exception before any parallel work starts.
            if (Frames == null || !Frames.Any())
                throw new Exception("Frames cannot be null or empty");

            // Duplicates are dropped and first-seen order is kept: {3,1,3} becomes {3,1}.
            collector.FrameIndices = Frames.Distinct().ToArray();
            collector.Frames = new ConcurrentBag<DicomImage>();
            // At most DicomGlobal.ThreadCount indices run at once. The order in which they finish
            // is not fixed, and the bag keeps no order.
            Parallel.For(0, collector.FrameIndices.Length, new ParallelOptions { MaxDegreeOfParallelism = DicomGlobal.ThreadCount }, collector.CollectFrame);

            DicomImageCollection result = new DicomImageCollection();
            // Images are sorted by Tag only when every Tag is non-null; a single null Tag leaves
            // the bag's order. OrderBy uses the default comparer, so the tags must be comparable
            // with one another. An empty bag passes All and adds nothing.
            if (collector.Frames.All(image => image.Tag != null))
                result.Add(collector.Frames.OrderBy(image => image.Tag));
            else
                result.Add(collector.Frames);
            return result;
        }

        private bool IsInViewer(DicomViewer viewer)
        {
            return viewer.Images.Contains(this);
        }

        /// <summary>
        /// Frames are numbered from one: 0 becomes 1, and 50 becomes 40 when there are 40 frames.
        /// Max is applied last, so a zero FrameCount still gives 1.
        /// </summary>
        private int ClampFrameIndex(int frame)
        {
            return Math.Max(Math.Min(frame, FrameCount), 1);
        }

        /// <summary>
        /// This converts a frame time in seconds to the milliseconds the cine clock counts, sped
        /// up by the rate. For example, 0.04 at a rate of 2 gives 20. A zero rate gives infinity,
        /// or NaN when value is also zero.
        /// </summary>
        private float ToCineTime(float value)
        {
            return value * 1000f / CineRate;
        }

        internal class ImageGeometry
        {
            public double Scale;
            public double Offset;
            public Point3D Origin;
            public SizeF Dimensions;
            public bool IsEnabled;
            public Vector3D FirstVector;
            public Vector3D SecondVector;

            /// <summary>
            /// The result is perpendicular to both vectors, and its length is the product of their
            /// lengths times the sine of the angle between them, so parallel vectors give zero.
            /// </summary>
            public Vector3D CrossProduct()
            {
                return Vector3D.CrossProduct(FirstVector, SecondVector);
            }
        }

        internal class CacheEntry
        {
            internal Point[] SourcePoints;
            internal int[] SourceIndices;
            internal DateTime CachedAt;
            internal Matrix Transform;
            internal Point[] TargetPoints;
            internal int[] TargetIndices;
            /// <summary>
            /// Key starts empty rather than null, so string comparisons on it do not need a null
            /// check.
            /// </summary>
            internal string Key = "";
        }

        internal class DocumentBrowser : WebBrowser
        {
            internal string TempPath;

            /// <summary>
            /// The temporary file is deleted before the base control is disposed. File.Exists
            /// returns false for a null path, so nothing is deleted when TempPath is unset.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (File.Exists(TempPath))
                    File.Delete(TempPath);
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// The shared Instance supplies instance methods whose signatures match the static delegate
        /// fields. GetStreamSize and GetStreamLength both return the stream's Length, and HasTag
        /// and GetTag test and read the same Tag that FrameSubSets orders by.
        /// </summary>
        [Serializable]
        private sealed class ConverterCache
        {
            public static readonly ConverterCache Instance = new ConverterCache();
            public static Func<KeyValuePair<int, Stream>, long> StreamSizeSelector;
            public static Func<KeyValuePair<int, Stream>, long> StreamLengthSelector;
            public static Converter<int, float> IntToFloatConverter;
            public static Func<char, bool> CharFilter;
            public static Func<byte, bool> BytePredicate;
            public static Func<ushort, int> UshortMapper;
            public static Func<ushort, int> UshortMapperAlt;
            public static Func<float, bool> FloatPredicate;
            public static Func<DicomImage, bool> HasTagPredicate;
            public static Func<DicomImage, object> TagSelector;

            internal long GetStreamSize(KeyValuePair<int, Stream> entry)
            {
                return entry.Value.Length;
            }

            internal long GetStreamLength(KeyValuePair<int, Stream> entry)
            {
                return entry.Value.Length;
            }

            internal float ToFloat(int value)
            {
                return value;
            }

            internal bool IsNotDecimalPoint(char value)
            {
                return value != '.';
            }

            internal bool IsPositiveByte(byte value)
            {
                return value > 0;
            }

            internal int ToIntValue(ushort value)
            {
                return value;
            }

            internal int ToIntValueAlt(ushort value)
            {
                return value;
            }

            internal bool IsNonZero(float value)
            {
                return value != 0f;
            }

            internal bool HasTag(DicomImage image)
            {
                return image.Tag != null;
            }

            internal object GetTag(DicomImage image)
            {
                return image.Tag;
            }
        }

        /// <summary>
        /// Packs the many arguments of the filtering routines so that a method taking only a row
        /// index can be passed as a delegate. Each call covers the half-open range [row, row + 1),
        /// and StartRow and EndRow are passed through unchanged.
        /// </summary>
        private sealed class BlitState
        {
            public DrawType Kind;
            public int Columns;
            public byte[] Pixels2;
            public int Rows;
            public int SampleCount;
            public int Depth;
            public float[] Scales;
            public int StartRow;
            public int EndRow;
            public float[] Offsets;
            public int[] Lookup;
            public byte[] Bytes2;
            public ushort[] Words;
            public Rectangle SourceRect;
            public Rectangle TargetRect;
            public int Stride;
            public int BitDepth;
            public int Channel;
            public int Flags;
            public bool IsSigned;
            public float[] Ratios;
            public int[] Indexes;
            public int Minimum;
            public int Maximum;

            internal void DrawRow(int row)
            {
                ComputeFilteredSums(Kind, Columns, Pixels2, Rows, SampleCount, Depth, Scales, row, row + 1, StartRow, EndRow, Offsets, Lookup);
            }

            internal void DrawRegion(int row)
            {
                WriteFilteredPixels(Bytes2, Words, SourceRect, TargetRect, Kind, Stride, BitDepth, Channel, Rows, SampleCount, Scales, Flags, IsSigned, Ratios, Indexes, row, row + 1, Minimum, Maximum);
            }
        }

        private sealed class ScaleContext
        {
            public int Mask;
            public int Shift;
            public PixelWindow Source;

            internal int MapByte(byte value)
            {
                // Keeps the bits in Mask and, when Shift is the top bit kept, sign-extends the
                // result. With Mask 0xFFF and Shift 0x800, 0xFFF gives 0x7FF - 0x800 = -1 and
                // 0x7FF stays 2047. A zero Shift only masks.
                return ((value & Mask) ^ Shift) - Shift;
            }

            internal int MapUshort(ushort value)
            {
                return ((value & Mask) ^ Shift) - Shift;
            }

            internal int MapUint(uint value)
            {
                // In this overload the uint and the int mask are widened to long for the
                // arithmetic before the result is cast back to int.
                return (int)((value & Mask) ^ Shift) - Shift;
            }

            internal float MapIndex(int value)
            {
                // Indices are relative to the window's first sample: with SampleIndex 100, value
                // 105 reads Pixels[5].
                return Source.Pixels[value - Source.SampleIndex];
            }
        }

        private sealed class LinearScale
        {
            public float Slope;
            public float Intercept;

            internal float Apply(int value)
            {
                // Slope 2 and Intercept -1024 map 1000 to 976.
                return value * Slope + Intercept;
            }
        }

        private sealed partial class ConversionContext
        {
            public int FrameIndex;
            public int Bias;
            public bool Clamp;
            public bool IsLast;
            public PixelWindow Lookup;
            public float Position;
            public float Duration;
        }
    }
}
