/*
 * Builds a 3-D voxel volume either from the frames of one DICOM image or from a collection of
 * images, then run-length encodes its voxels along different axes. Constructors choose the slice
 * source and then set up the transformation matrices. Bits in Flags record which preparation steps
 * have already run, so ApplyVolumeFlags, BuildVolume and LoadPixelData skip a step once its bit is
 * set. AllocatePixelBuffers lends two scratch buffers to the axis encoders in turn. Each encoder
 * writes alternating background and foreground run lengths into CodeBuffer and the non-zero mapped
 * values into Payload, then copies exact-size results out and adds their size to EncodedSize.
 */
using System;
using System.Collections.Generic;

namespace WelroVo {
    /// <summary>
    /// Provides support for the creation and manipulation of 3-dimensional spatial regions within a DICOM image or series.
    /// </summary>
    public partial class DicomVolume {
        #region declarations
        internal Array RawData = null;
        internal Array VoxelsB = null;
        internal Array PermutedVolumeA = null;

        internal Array PermutedVolumeB = null;
        internal byte[] PackedPlaneA = null;
        internal byte[] PackedPlaneB = null;
        internal byte[] PackedPlaneC = null;
        internal byte[] CodeBytesA = null;
        internal byte[] CodeBytesB = null;
        internal byte[] CodeBytesC = null;
        internal int[] LineLengthsA = null;
        internal int[] SegmentOffsetsE = null;
        internal int[] SegmentOffsetsF = null;
        internal int[] LineLengthsB = null;
        internal int[] BlockOffsetsE = null;
        internal int[] BlockOffsetsF = null;
        internal byte[] CodeBuffer = null;
        internal byte[] Payload = null;
        private float ColorStop;

        internal int EncodedSize;

        internal int RowStride;

        internal int ColumnStride;

        internal int BufferLength;
        internal int StoredBits;
        internal int Depth;
        private const float threshold = 0.6f;

        private DicomImage primaryImage;
        internal DicomVolume.ImageFlags Flags;
        internal DicomVolume.ColorEntry[] CompactVoxelsByte;
        internal DicomVolume.ColorEntry[] ColumnSlices;
        internal DicomVolume.ColorEntry[] ColorTable;
        internal DicomVolume.ColorEntry[] ColorSamples;
        internal byte[] PackedData;
        internal byte[] Mask;
        internal byte[] PackedBytes;
        internal DicomVolume.RunRange[] FrameSetA;
        internal DicomVolume.RunRange[] SliceRanges;
        internal DicomVolume.RunRange[] FrameSetC;
        internal DicomVolume.RunRange[] ColumnRanges;
        internal DicomVolume.RunRange[] FrameSetE;
        internal DicomVolume.RunRange[] ColumnRanges2;

        private byte[] EncodeBuffer;
        internal bool HasData;
        internal ushort[] Intensities;
        internal ushort[] LookupB;
        internal ushort[] LookupC;
        internal ushort[] LookupD;

        internal float m_sign {
            get {
                return this.ColorStop;
            }
            set {
                this.ColorStop = value;
            }
        }

        /// <summary>
        /// Gets the stored bit depth rounded up to a whole number of bytes.
        /// </summary>
        internal int BitDepth {
            get {
                // A StoredBits of 12 gives (12 + 7) / 8 * 8 = 16, so 12-bit data takes the 16-bit
                // path in AllocatePixelBuffers. A value of 0 gives 0, which matches neither
                // encoding branch.
                return (this.StoredBits + 7) / 8 * 8;
            }
        }

        /// <summary>
        /// Gets the primary image of the volume.
        /// </summary>
        internal DicomImage PrimaryImage {
            get {
                return this.primaryImage;
            }
            private set {
                this.primaryImage = value;
            }
        }
        #endregion
        /// <summary>
        /// Initializes a new instance of the <see cref="DicomVolume"/> class, using the specified <see cref="DicomImage"/> as the primary image.
        /// </summary>
        /// <param name="Image">The primary image.</param>
        public DicomVolume(DicomImage Image)
            : this(Image, 1)
        {
        }

        internal int[] AxisCountsX = new int[3];
        internal int[] AxisCountsY = new int[3];
        internal int[] AxisCountsZ = new int[3];
        internal float[] Spacing = new float[3];
        internal float[] Origin = new float[3];
        /// <summary>
        /// Index 0 is the row length in voxels, since pixels are read at row * Dimensions[0] +
        /// column. Index 1 is the number of rows and index 2 the number of slices. The encoders
        /// below depend on this order.
        /// </summary>
        internal int[] Dimensions = new int[3];

        internal bool EvenSpacing = true;
        internal float[] OrientationMatrix = new float[16];
        internal float[] InverseMatrix = new float[16];
        internal float[] Offset = new float[3];

        /// <summary>
        /// The encoders index this list by slice number up to Dimensions[2], so it must hold at
        /// least that many slices with BytePixels filled.
        /// </summary>
        internal List<DicomVolume.Slice> Slices = new List<DicomVolume.Slice>();
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DicomVolume"/> class, using the specified <see cref="DicomImageCollection"/> as the set of images to form the volume, and the specified <see cref="DicomImage"/> as the primary image.
        /// </summary>
        /// <param name="Images">The collection of images to use as the volume.</param>
        /// <param name="EvenSpacing">Whether to ensure evenly spaced volume slices.</param>
        /// <param name="Spacing">The slice spacing to use when even spacing is requested.</param>
        public DicomVolume(DicomImageCollection Images, bool EvenSpacing, float Spacing) {
            PrimaryImage = Images[0];
            // A single image supplies its frames as slices; several images supply one slice each.
            if (Images.Count == 1) {
                this.Construct(PrimaryImage.FrameCount, true, PrimaryImage, null, 1, EvenSpacing, Spacing);
            } else {
                this.Construct(Images.Count, false, null, Images, 1, EvenSpacing, Spacing);
            }
            this.CreateDataTransformationMatrices();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DicomVolume"/> class, using the specified <see cref="DicomImage"/> as the primary image, and decimating the volume using the specified integer value.
        /// </summary>
        /// <param name="Image">The primary image.</param>
        /// <param name="Decimate">The decimation factor to use.</param>
        public DicomVolume(DicomImage Image, int Decimate) {
            // Decimate is passed through to Construct, and even spacing is turned off on this
            // path.
            this.Construct(Image.FrameCount, true, Image, null, Decimate, false, 0f);
            PrimaryImage = Image;
            this.CreateDataTransformationMatrices();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DicomVolume"/> class, using the specified <see cref="DicomImageCollection"/> as the set of images to form the volume.
        /// </summary>
        /// <param name="Images">The collection of images to use as the volume.</param>
        public DicomVolume(DicomImageCollection Images)
            : this(Images, 1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DicomVolume"/> class, using the specified <see cref="DicomImageCollection"/> as the set of images to form the volume.
        /// </summary>
        /// <param name="Images">The collection of images to use as the volume.</param>
        /// <param name="Decimate">The decimation factor to use.</param>
        public DicomVolume(DicomImageCollection Images, int Decimate) {
            PrimaryImage = Images[0];
            if (Images.Count == 1) {
                this.Construct(PrimaryImage.FrameCount, true, PrimaryImage, null, Decimate, false, 0f);
            } else {
                this.Construct(Images.Count, false, null, Images, Decimate, false, 0f);
            }
            this.CreateDataTransformationMatrices();
        }
        #endregion

        internal void ApplyVolumeFlags(DicomVolume.ImageFlags requested) {
            // Only bits that are requested but not yet set are acted on. For example, if
            // Alpha|Gamma is requested and Flags already has Alpha, missing is Gamma. Both
            // branches then run, so slice pixels are loaded again before the permuted views are
            // built.
            DicomVolume.ImageFlags missing = requested & ~this.Flags;
            if (missing.HasFlag(DicomVolume.ImageFlags.Alpha) || missing.HasFlag(DicomVolume.ImageFlags.Gamma)) {
                this.LoadSlicePixels();
                this.Flags |= DicomVolume.ImageFlags.Alpha;
            }
            if (missing.HasFlag(DicomVolume.ImageFlags.Gamma)) {
                this.BuildPermutedViews();
                this.Flags |= DicomVolume.ImageFlags.Gamma;
            }
        }

        internal void BuildVolume(ColorTable table, float step) {
            // A full collection and a wait for finalizers happen on every call, even when the Beta
            // step is then skipped.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (!this.Flags.HasFlag(DicomVolume.ImageFlags.Beta)) {
                this.Initialize(table, step);
                this.Flags |= DicomVolume.ImageFlags.Beta;
            }
        }
        #region Internals
        internal void LoadPixelData(byte[] lookup) {
            // Beta is shared with BuildVolume, so whichever of the two runs first blocks the
            // other.
            if (!this.Flags.HasFlag(DicomVolume.ImageFlags.Beta)) {
                this.SetPixelData(lookup);
                this.Flags |= DicomVolume.ImageFlags.Beta;
            }
        }
        #endregion

        internal void SetPixelData(byte[] lookup) {
            // The Beta bit is set unconditionally here, before any encoding. LoadPixelData is the
            // entry point that checks the bit first.
            this.Flags |= DicomVolume.ImageFlags.Beta;
            this.AllocatePixelBuffers(lookup);
        }

        internal void AllocatePixelBuffers(byte[] lookup) {
            // Both scratch buffers are shared by every encoder called below; each encoder restarts
            // its counts at zero and copies its results out. BufferLength must hold one whole
            // axis's code bytes and, separately, its payload bytes. The buffers are dropped at the
            // end of the method.
            CodeBuffer = new byte[this.BufferLength];
            this.Payload = new byte[this.BufferLength];
            // Only 8-bit and 16-bit depths are encoded; any other BitDepth leaves every encoded
            // array untouched.
            if (BitDepth == 8) {
                this.EncodeRleByteSlices(lookup);
                this.PackSecondAxis(lookup);
                this.PackFirstAxis(lookup);
            }
            if (BitDepth == 16) {
                this.EncodeRleMixedSlices(lookup);
                this.EncodeRleWordSlicesC(lookup);
                this.EncodeRleWordSlicesB(lookup);
            }
            CodeBuffer = null;
            this.Payload = null;
        }
        #region Main Methods
        /// <summary>
        /// Encodes lines that run along the row axis, one per column and slice, with column as the
        /// outermost loop. Each raw byte is mapped through lookup, and a mapped value of zero
        /// counts as background. lookup must have an entry for every byte value that occurs.
        /// </summary>
        private void PackFirstAxis(byte[] lookup) {
            // The order is line length, then lines per column, then column count.
            AxisCountsZ[0] = this.Dimensions[1];
            AxisCountsZ[1] = this.Dimensions[2];
            AxisCountsZ[2] = this.Dimensions[0];
            int rowLength = this.Dimensions[0];
            // Holds one pair per column: its start in the code bytes, then its start in the
            // payload.
            SegmentOffsetsF = new int[AxisCountsZ[2] * 2];
            BlockOffsetsF = new int[AxisCountsZ[2] * 2 * AxisCountsZ[1]];
            int payloadCount = 0;
            int codeCount = 0;
            for (int column = 0; column < AxisCountsZ[2]; column++) {
                SegmentOffsetsF[column * 2] = codeCount;
                SegmentOffsetsF[column * 2 + 1] = payloadCount;
                for (int slice = 0; slice < AxisCountsZ[1]; slice++) {
                    byte[] pixels = this.Slices[slice].BytePixels;
                    bool inBackground = true;
                    byte run = 0;
                    // Holds one pair per (column, slice) line at index (column * slices + slice) *
                    // 2, so a single line can be decoded without walking the ones before it.
                    BlockOffsetsF[(column * AxisCountsZ[1] + slice) * 2] = codeCount;
                    BlockOffsetsF[(column * AxisCountsZ[1] + slice) * 2 + 1] = payloadCount;
                    for (int row = 0; row < AxisCountsZ[0]; row++) {
                        byte value = lookup[pixels[row * rowLength + column]];
                        // Code bytes alternate background count then foreground count, starting
                        // with background. A line whose first voxel is non-zero therefore begins
                        // with a 0 code.
                        if (inBackground) {
                            if (value != 0) {
                                CodeBuffer[codeCount++] = run;
                                run = 1;
                                this.Payload[payloadCount++] = value;
                                inBackground = false;
                            } else if (run <= 254) {
                                run++;
                            } else {
                                // A background run past 255 is split into 255 background voxels, 0
                                // foreground voxels, and a new background run starting at 1. This
                                // keeps the background/foreground alternation intact.
                                CodeBuffer[codeCount++] = 255;
                                CodeBuffer[codeCount++] = 0;
                                run = 1;
                            }
                        } else {
                            if (value != 0) {
                                if (run <= 254) {
                                    run++;
                                    this.Payload[payloadCount++] = value;
                                } else {
                                    // A foreground run past 255 is split into 255 foreground
                                    // voxels, 0 background voxels, and a new foreground run. The
                                    // value is still stored in the payload.
                                    CodeBuffer[codeCount++] = 255;
                                    CodeBuffer[codeCount++] = 0;
                                    run = 1;
                                    this.Payload[payloadCount++] = value;
                                }
                            } else {
                                // A zero voxel closes the foreground count and starts a background
                                // run that already includes this voxel.
                                CodeBuffer[codeCount++] = run;
                                run = 1;
                                inBackground = true;
                            }
                        }
                    }
                    // The line is closed so its codes always end on a foreground count. For
                    // example, mapped values [0,0,5,7,0] give codes [2,2,1,0] and payload [5,7];
                    // the counts add up to the line length of 5.
                    if (inBackground) {
                        CodeBuffer[codeCount++] = run;
                        CodeBuffer[codeCount++] = 0;
                    } else {
                        CodeBuffer[codeCount++] = run;
                    }
                }
            }
            Array.Resize(ref SegmentOffsetsF, AxisCountsZ[2] * 2);
            // These exact-size copies become the persistent result, because the scratch buffers
            // are oversized and are reused by the next encoder.
            CodeBytesC = new byte[codeCount];
            PackedPlaneC = new byte[payloadCount];
            for (int index = 0; index < codeCount; index++) {
                CodeBytesC[index] = CodeBuffer[index];
            }
            for (int index = 0; index < payloadCount; index++) {
                PackedPlaneC[index] = this.Payload[index];
            }
            // EncodedSize is a running total across all encoders and is never reset here.
            this.EncodedSize += payloadCount + codeCount;
        }

        /// <summary>
        /// Encodes lines that run through the slices, one per (row, column) position, with row as
        /// the outermost loop. It uses the same background/foreground run coding and 255 split rule
        /// as PackFirstAxis.
        /// </summary>
        private void PackSecondAxis(byte[] lookup) {
            // The order is line length (slice count), then lines per row (row length), then row
            // count.
            AxisCountsY[0] = this.Dimensions[2];
            AxisCountsY[1] = this.Dimensions[0];
            AxisCountsY[2] = this.Dimensions[1];
            int rowLength = this.Dimensions[0];
            // Holds one pair per row, giving that row's start in the code bytes and in the
            // payload.
            SegmentOffsetsE = new int[AxisCountsY[2] * 2];
            // Holds one pair per (row, column) line at index (row * rowLength + column) * 2.
            BlockOffsetsE = new int[AxisCountsY[2] * 2 * AxisCountsY[1]];
            int payloadCount = 0;
            int codeCount = 0;
            for (int row = 0; row < AxisCountsY[2]; row++) {
                SegmentOffsetsE[row * 2] = codeCount;
                SegmentOffsetsE[row * 2 + 1] = payloadCount;
                for (int column = 0; column < AxisCountsY[1]; column++) {
                    bool inBackground = true;
                    byte run = 0;
                    BlockOffsetsE[(row * AxisCountsY[1] + column) * 2] = codeCount;
                    BlockOffsetsE[(row * AxisCountsY[1] + column) * 2 + 1] = payloadCount;
                    for (int slice = 0; slice < AxisCountsY[0]; slice++) {
                        // A slice's pixel array is fetched for every voxel here, because this line
                        // steps from slice to slice at a fixed pixel position.
                        byte[] pixels = this.Slices[slice].BytePixels;
                        byte value = lookup[pixels[row * rowLength + column]];
                        if (inBackground) {
                            if (value != 0) {
                                // The background count written here can be 0 when the first slice
                                // at this position maps to a non-zero value.
                                CodeBuffer[codeCount++] = run;
                                run = 1;
                                this.Payload[payloadCount++] = value;
                                inBackground = false;
                            } else if (run <= 254) {
                                run++;
                            } else {
                                CodeBuffer[codeCount++] = 255;
                                CodeBuffer[codeCount++] = 0;
                                run = 1;
                            }
                        } else {
                            if (value != 0) {
                                if (run <= 254) {
                                    run++;
                                    this.Payload[payloadCount++] = value;
                                } else {
                                    CodeBuffer[codeCount++] = 255;
                                    CodeBuffer[codeCount++] = 0;
                                    run = 1;
                                    this.Payload[payloadCount++] = value;
                                }
                            } else {
                                CodeBuffer[codeCount++] = run;
                                run = 1;
                                inBackground = true;
                            }
                        }
                    }
                    // As in PackFirstAxis, a line ending in background gets a trailing 0
                    // foreground count, so every line ends on a foreground count.
                    if (inBackground) {
                        CodeBuffer[codeCount++] = run;
                        CodeBuffer[codeCount++] = 0;
                    } else {
                        CodeBuffer[codeCount++] = run;
                    }
                }
            }
            Array.Resize(ref SegmentOffsetsE, AxisCountsY[2] * 2);
            // These exact-size copies are taken before PackFirstAxis reuses CodeBuffer and Payload
            // from index zero.
            CodeBytesB = new byte[codeCount];
            PackedPlaneB = new byte[payloadCount];
            for (int index = 0; index < codeCount; index++) {
                CodeBytesB[index] = CodeBuffer[index];
            }
            for (int index = 0; index < payloadCount; index++) {
                PackedPlaneB[index] = this.Payload[index];
            }
            this.EncodedSize += payloadCount + codeCount;
        }
        #endregion
    }
}
