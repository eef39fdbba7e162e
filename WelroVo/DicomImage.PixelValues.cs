/*
 * Turns DICOM frames into caller buffers and pixel value arrays. TraceCachedLine maps a
 * destination region's first row and first column through a transform to clamped source points and
 * byte offsets, and keeps each result in a shared list under a lock so matching requests reuse it.
 * RenderToArray picks an 8-bit mono, RGB or 16-bit mono draw type from the requested sample depth
 * and renders a frame into the given array. The pixel value methods decode a frame, trim it to its
 * sample count, and convert it with or without the modality transform, either as floats or in the
 * decoded element type.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using WelroVo.Internal;
using WelroVo.Enums;


namespace WelroVo
{
  /// <summary>
  /// A top-level container for a DICOM image.
  /// </summary>
  public partial class DicomImage : IDisposable
  {
      /// <summary>
      /// Finds, for a region of columns by rows starting at (left, top), the source point and byte
      /// offset of each column along the top row and of each row down the left column. Offsets are
      /// X*pixelStride + Y*lineStride. Row offsets are stored relative to columnOffsets[0], so one
      /// row offset and one column offset can be added to combine both displacements.
      /// </summary>
      private void TraceCachedLine(out int[] rowOffsets, out int[] columnOffsets, out Point[] rowPoints, out Point[] columnPoints, int left, int top, int pixelStride, int lineStride, int columns, int rows, Matrix transform, bool variant, Size size)
        {
            // The whole lookup and the insert happen under this lock, so two threads cannot both
            // miss and add the same entry at once.
            lock (cacheEntries)
            {
                // For left 10, top 5, pixelStride 2, lineStride 1024, 512 columns, 512 rows and
                // variant false the key is "10/5/2/1024/512/512/False". The transform is not in
                // the key and is compared separately below.
                string key = left.ToString() + "/" + top.ToString() + "/" + pixelStride.ToString() + "/" + lineStride.ToString() + "/" + columns.ToString() + "/" + rows.ToString() + "/" + variant.ToString();
                if (cacheEntries != null)
                {
                    rowOffsets = null;
                    columnOffsets = null;
                    foreach (CacheEntry entry in cacheEntries)
                    {
                        // The scan is linear and the first entry matching both key and transform
                        // wins.
                        if (entry.Key == key && entry.Transform.Equals(transform))
                        {
                            rowOffsets = entry.TargetIndices;
                            columnOffsets = entry.SourceIndices;
                            rowPoints = entry.TargetPoints;
                            columnPoints = entry.SourcePoints;
                            // Each hit refreshes the timestamp, and the cached arrays themselves
                            // are handed back rather than copies.
                            entry.CachedAt = DateTime.Now;
                            return;
                        }
                    }
                }

                rowOffsets = DicomHelpers.CreateIntArray(rows);
                columnOffsets = DicomHelpers.CreateIntArray(columns);
                rowPoints = new Point[rows];
                columnPoints = new Point[columns];
                // These points lie along the region's top row: x runs from left to left+columns-1,
                // and y stays at top.
                PointF[] columnSources = new PointF[columns];
                for (int i = 0; i < columns; i++)
                {
                    columnSources[i].X = i + left;
                    columnSources[i].Y = top;
                }
                DicomHelpers.TransformPoints(transform, columnSources);
                int height = size.Height;
                int width = size.Width;
                for (int k = 0; k < columns; k++)
                {
                    // Truncation goes toward zero, so 3.7 gives 3 and -0.5 gives 0. The four
                    // checks then clamp the point into 0..width-1 and 0..height-1, so no offset
                    // points outside the source.
                    Point point = Point.Truncate(columnSources[k]);
                    if (point.X < 0)
                        point.X = 0;
                    if (point.Y < 0)
                        point.Y = 0;
                    if (point.X >= width)
                        point.X = width - 1;
                    if (point.Y >= height)
                        point.Y = height - 1;
                    columnPoints[k] = point;
                    // With pixelStride 2 and lineStride 1024, point (3, 4) gives 3*2 + 4*1024 =
                    // 4102.
                    columnOffsets[k] = point.X * pixelStride + point.Y * lineStride;
                }

                // These points lie along the region's left column: y runs from top, and x stays at
                // left.
                PointF[] rowSources = new PointF[rows];
                for (int j = 0; j < rows; j++)
                {
                    rowSources[j].Y = j + top;
                    rowSources[j].X = left;
                }
                DicomHelpers.TransformPoints(transform, rowSources);
                for (int l = 0; l < rows; l++)
                {
                    Point rowPoint = DicomHelpers.ToPointTruncated(rowSources[l]);
                    if (rowPoint.X < 0)
                        rowPoint.X = 0;
                    if (rowPoint.Y < 0)
                        rowPoint.Y = 0;
                    if (rowPoint.X >= width)
                        rowPoint.X = width - 1;
                    if (rowPoint.Y >= height)
                        rowPoint.Y = height - 1;
                    // Row 0 and column 0 both start from (left, top), so rowOffsets[0] always
                    // comes out as 0.
                    rowOffsets[l] = rowPoint.X * pixelStride + rowPoint.Y * lineStride - columnOffsets[0];
                    rowPoints[l] = rowPoint;
                }

                // The stored arrays are the same instances just returned through the out
                // parameters.
                cacheEntries.Add(new CacheEntry
                {
                    SourceIndices = columnOffsets,
                    TargetIndices = rowOffsets,
                    Key = key,
                    CachedAt = DateTime.Now,
                    Transform = transform,
                    TargetPoints = rowPoints,
                    SourcePoints = columnPoints
                });
            }
        }

        public virtual Size RenderedSize
        {
            get
            {
                // The size comes from DisplaySize applied to the scroll-aware matrix that
                // CoreMatrix builds for the image size with no stretching.
                return DisplaySize(CoreMatrix(Size, true, StretchModes.NoStretch, null, null, Scroll, false, true));
            }
        }

        internal Size CroppedPixelSize
        {
            get
            {
                return this.imageSize;
            }
            set
            {
                this.imageSize = value;
            }
        }

        public void RenderToArray(Array destination, bool Colour, int BitsPerSample)
        {
            // Renders the image's current Frame.
            RenderToArray(destination, Colour, BitsPerSample, Frame);
        }

        public void RenderToArray(Array destination, bool Colour, int BitsPerSample, int frame)
        {
            DrawType eDrawType;
            Matrix matrix = CreateScrollMatrix(true);
            Rectangle rectangle = GetRoundedDisplayRect(matrix);
            // Bits round up to whole bytes: 8 gives 1 and 12 gives 2. Any depth above 8 bits
            // selects MONO16 even when Colour is set.
            int bytesPerSample = (BitsPerSample + 7) / 8;
            if (bytesPerSample != 1)
                eDrawType = DrawType.MONO16;
            else if (Colour)
                eDrawType = DrawType.RGB;
            else
                eDrawType = DrawType.MONO8;
            // For 8-bit RGB a pixel takes 3 bytes, so a rectangle 512 wide gives a line stride of
            // 1536 with no padding.
            int samplesPerPixel = eDrawType == DrawType.RGB ? 3 : 1;
            int bytesPerPixel = bytesPerSample * samplesPerPixel;
            int lineStride = bytesPerPixel * rectangle.Width;
            // Each "as" cast gives null when destination is not of that element type, so only the
            // matching typed buffer reaches RenderImage.
            RenderImage(destination as byte[], destination as ushort[], rectangle, eDrawType, matrix, rectangle, lineStride, bytesPerPixel, BitsPerSample, null, true, DrawTarget.Low, frame, false, false, false, true);
            RenderToBuffer(BitsPerSample, samplesPerPixel, matrix, rectangle, frame, destination as byte[], bytesPerSample, false, false);
        }

        /// <summary>Get presented pixel values as an array of single-precision floating point values, with one element per pixel, by frame.</summary>
        /// <param name="frame">The frame index.</param>
        /// <param name="modalityTransform">Indicates whether modality transform (e.g. rescale slope/intercept) should be applied.</param>
        /// <returns>An array of floating point numbers, one per pixel.</returns>
        public float[] PixelValuesByFrame(int frame, bool modalityTransform)
        {
            Array pixelArray = PixelValuesByFrameGeneric(frame, modalityTransform);
            // The length comes from the first dimension, and foreach fills the slots in element
            // order. Convert.ToSingle accepts whatever numeric element type the frame decoded to.
            float[] values = new float[pixelArray.GetLength(0)];
            int i = 0;
            foreach (object o in pixelArray)
                values[i++] = Convert.ToSingle(o);
            return values;
        }

        public Array PixelValuesByFrameGeneric(int frame, bool modalityTransform)
        {
            // The decoded, trimmed frame goes to ConvertPixelArray, which applies the modality
            // transform when asked.
            return ConvertPixelArray(RawPixelValuesByFrame(frame), frame, modalityTransform);
        }

        public float[] PixelsToValuesOLD(Array input, int Frame1, bool Scale)
        {
            int[] pixels;
            float[] values;
            bool loaded;
            ScaleContext context = new ScaleContext();
            bool signed = this.PixelRepresentation > 0;
            // With BitsStored 12 the mask is 4095, and for signed data the shift is 2048, half of
            // the stored range.
            context.Mask = (1 << this.DataSet.BitsStored) - 1;
            context.Shift = signed ? 1 << (this.DataSet.BitsStored - 1) : 0;
            context.Source = new PixelWindow();
            DicomDataSet presentationState = this.GetPresentationStateFor(Frame1);
            // The modality LUT comes from the presentation state when it uses the modality
            // transform. Otherwise it comes from ExplicitModalityLUT, and failing that from the
            // image's own data set.
            if (presentationState != null && this.IsFeatureUsed(PresentationStateFeatures.ModalityTransform))
            {
                loaded = context.Source.TryLoadFromDataSet(presentationState, Keyword.ModalityLUTSequence, this.ModalityLUT);
            }
            else if (this.ExplicitModalityLUT != null)
            {
                loaded = context.Source.LoadLookupTable(this.ExplicitModalityLUT);
            }
            else
            {
                loaded = context.Source.TryLoadFromDataSet(this.DataSet, Keyword.ModalityLUTSequence, this.ModalityLUT);
            }

            pixels = null;
            // Only byte, ushort and uint arrays are mapped. Any other array type leaves pixels
            // null, and Array.ConvertAll then throws ArgumentNullException.
            if (input is byte[])
                pixels = Array.ConvertAll<byte, int>(input as byte[], new Converter<byte, int>(context.MapByte));
            if (input is ushort[])
                pixels = Array.ConvertAll<ushort, int>(input as ushort[], new Converter<ushort, int>(context.MapUshort));
            if (input is uint[])
                pixels = Array.ConvertAll<uint, int>(input as uint[], new Converter<uint, int>(context.MapUint));

            if (Scale)
            {
                // A loaded LUT maps each value. Without one, the per-frame rescale slope and
                // intercept from the data set are applied linearly.
                if (loaded)
                {
                    values = Array.ConvertAll<int, float>(pixels, new Converter<int, float>(context.MapIndex));
                }
                else
                {
                    LinearScale rescale = new LinearScale();
                    this.DataSet.GetRescaleSlopeAndIntercept(out rescale.Slope, out rescale.Intercept, false, Frame1);
                    values = Array.ConvertAll<int, float>(pixels, new Converter<int, float>(rescale.Apply));
                }
            }
            else
            {
                // The plain int-to-float converter is built once and kept in a static field for
                // later calls.
                Converter<int, float> converter = ConverterCache.IntToFloatConverter;
                if (converter == null)
                {
                    converter = new Converter<int, float>(ConverterCache.Instance.ToFloat);
                    ConverterCache.IntToFloatConverter = converter;
                }
                values = Array.ConvertAll<int, float>(pixels, converter);
            }
            return values;
        }

        public Array RawPixelValuesByFrame(int Frame)
        {
            PixelData2 pixels = DataSet.Pixels.DecodeFrame(Frame, DataSet, null, true);
            // A pooled frame buffer can be longer than the frame; the values hold only its samples.
            if (pixels.Pixels.Length <= pixels.SampleCount)
                return pixels.Pixels;
            // The copy keeps the decoded element type. A 400000-element buffer for a 512x512 frame
            // becomes a new array of its first 262144 samples.
            Array values = Array.CreateInstance(pixels.PixelType.GetElementType(), pixels.SampleCount);
            Array.Copy(pixels.Pixels, values, pixels.SampleCount);
            return values;
        }
    }
}
