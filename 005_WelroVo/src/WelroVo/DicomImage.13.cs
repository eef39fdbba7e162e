/*
 * Draws DICOM overlay planes into a caller-supplied output buffer and exposes the image's labels,
 * overlay visibility and colour arrays, and frame state. RenderOverlay finds where a group's
 * overlay bits live. They come either from a separate overlay data element, searched first in the
 * overlay data set and then in the image data set, or from unused high bits of the frame's pixel
 * words. It then passes them to RenderOverlayPixels, which maps each output pixel back to overlay
 * coordinates and paints the set ones. FindSequenceItem picks the first sequence item that
 * MatchesReferencedFrame accepts for a frame.
 */
namespace WelroVo
{
    public partial class DicomImage : System.IDisposable
    {
        /// <summary>
        /// Returns the first item in the attribute's sequence for which MatchesReferencedFrame
        /// accepts the frame under the given strictness, so item order decides ties. Returns null
        /// when the attribute is absent, has no sequence, or no item matches.
        /// </summary>
        internal WelroVo.DicomDataSet FindSequenceItem(WelroVo.DicomAttribute attribute, System.Int32 frame, System.Boolean strict) {
            if (!attribute.Exists || attribute.sequence == null)
                return null;
            foreach (WelroVo.DicomDataSet item in attribute.sequence) {
                if (this.MatchesReferencedFrame(item, frame, strict))
                    return item;
            }
            return null;
        }
        /// <summary>
        /// Setting a collection moves the LabelsChanged subscription from the old collection to the
        /// new one, so only the current collection can trigger OnLabelsChanged, and then raises
        /// OnChanged.
        /// </summary>
        public WelroVo.DicomLabelCollection Labels {
            get {
                return this.labels;
            }
            set {
                if (this.labels != null)
                    this.labels.LabelsChanged -= new WelroVo.DicomLabelCollection.LabelsChangedHandler(this.OnLabelsChanged);
                this.labels = value;
                this.labels.LabelsChanged += new WelroVo.DicomLabelCollection.LabelsChangedHandler(this.OnLabelsChanged);
                this.OnChanged();
            }
        }
        /// <summary>
        /// The array is handed out by reference, so callers can toggle entries in place without
        /// going through a setter.
        /// </summary>
        public System.Boolean[] OverlayVisible {
            get {
                return this.overlayVisibility;
            }
            private set {
                this.overlayVisibility = value;
            }
        }
        /// <summary>
        /// Returns the stored array itself, so element writes by callers change the colours this
        /// image holds.
        /// </summary>
        public System.Drawing.Color[] OverlayColour {
            get {
                return this.colorTable;
            }
            private set {
                this.colorTable = value;
            }
        }
        public System.Int32 FrameCount {
            get {
                return DataSet.FrameCount;
            }
        }
        /// <summary>
        /// Assigning goes through SetFrame with both flags false rather than writing frameIndex
        /// directly.
        /// </summary>
        public System.Int32 Frame {
            get {
                return this.frameIndex;
            }
            set {
                this.SetFrame(value, false, false);
            }
        }
        /// <summary>
        /// Chooses the overlay bit source for one overlay group and frame, then delegates drawing.
        /// Nothing is drawn when no source is found.
        /// </summary>
        private void RenderOverlay(WelroVo.Enums.DrawType drawType, System.Byte[] buffer, System.Int32 offset, System.Int32[] rowMap, System.Int32[] columnMap, System.Drawing.Point[] rowPoints, System.Drawing.Point[] columnPoints, System.Int32 outputWidth, System.Int32 outputHeight, System.Int32 rowStride, System.Int32 pixelStep, System.UInt16 group, WelroVo.DicomDataSet overlaySource, WelroVo.DicomDataSet imageDataSet, System.Int32 value, System.Drawing.Color colour, System.Int32 bytesPerPixel, System.Int32 frame) {
            WelroVo.DicomDataSet source = null;
            System.Boolean embedded = false;
            System.Int32 bitPosition = 0;
            System.Byte[] overlayBits = null;
            System.UInt16[] pixelWords = null;
            System.Boolean found = false;
            // Element 0x3000 of the group holds packed overlay bits. The overlay data set is
            // preferred over the image data set when both carry it.
            WelroVo.DicomAttribute sourceData = overlaySource.GetAttributeByTag(group, (System.UInt16)0x3000);
            WelroVo.DicomAttribute imageData = imageDataSet.GetAttributeByTag(group, (System.UInt16)0x3000);
            if (sourceData.ExistsWithValue) {
                found = true;
                overlayBits = sourceData.RawData as System.Byte[];
                source = overlaySource;
            } else if (imageData.ExistsWithValue) {
                found = true;
                overlayBits = imageData.RawData as System.Byte[];
                source = imageDataSet;
            }
            // The embedded-in-pixels case is only considered when the two data sets are the same
            // object or the overlay data set has a value at element 0x1001 of this group.
            if (!found && (System.Object.ReferenceEquals(imageDataSet, overlaySource) || overlaySource.GetAttributeByTag(group, (System.UInt16)0x1001).ExistsWithValue)) {
                WelroVo.DicomAttribute bitPositionAttribute = imageDataSet.GetAttributeByTag(group, (System.UInt16)0x0102);
                // The overlay counts as embedded only if its bit position lies at or above
                // BitsStored. For example, with BitsStored 12 and bit position 12, the overlay
                // uses bit 12 of each pixel word, above the stored image bits.
                if (bitPositionAttribute.ExistsWithValue && bitPositionAttribute.FirstUInt16() >= imageDataSet.BitsStored) {
                    pixelWords = this.GetFrameWords(frame, (WelroVo.Internal.PixelRequest)null);
                    found = true;
                    source = imageDataSet;
                    embedded = true;
                    bitPosition = source.GetAttributeByTag(group, (System.UInt16)0x0102).FirstUInt16();
                }
            }
            if (!found)
                return;
            // Overlay rows and columns are read from whichever data set supplied the bits, so the
            // bit layout matches its own dimensions.
            System.Int32 rows = source.GetAttributeByTag(group, (System.UInt16)0x0010).FirstUInt16();
            System.Int32 columns = source.GetAttributeByTag(group, (System.UInt16)0x0011).FirstUInt16();
            this.RenderOverlayPixels(drawType, buffer, offset, rowMap, columnMap, rowPoints, columnPoints, outputWidth, outputHeight, rowStride, pixelStep, overlayBits, pixelWords, value, colour, bytesPerPixel, embedded, bitPosition, columns, rows, (System.Int32)group, source);
        }
        /// <summary>
        /// Writes value or colour into the buffer for every output pixel whose mapped overlay bit
        /// is set. The buffer starts at offset, with rowStride bytes between rows and pixelStep
        /// bytes between pixels.
        /// </summary>
        private void RenderOverlayPixels(WelroVo.Enums.DrawType drawType, System.Byte[] buffer, System.Int32 offset, System.Int32[] rowMap, System.Int32[] columnMap, System.Drawing.Point[] rowPoints, System.Drawing.Point[] columnPoints, System.Int32 outputWidth, System.Int32 outputHeight, System.Int32 rowStride, System.Int32 pixelStep, System.Byte[] overlayBits, System.UInt16[] pixelWords, System.Int32 value, System.Drawing.Color colour, System.Int32 bytesPerPixel, System.Boolean embedded, System.Int32 bitPosition, System.Int32 columns, System.Int32 rows, System.Int32 group, WelroVo.DicomDataSet dataSet) {
            System.Int32 left = 0;
            System.Int32 top = 0;
            // The origin is only used when stored as at least two Int16 values, row then column.
            // Otherwise the overlay sits at the image's top-left corner.
            WelroVo.DicomAttribute origin = dataSet[group, 0x0050];
            if (origin.Exists && origin.VM >= 2 && origin.Value is System.Int16[]) {
                System.Int16[] originValues = origin.Value as System.Int16[];
                // The origin is 1-based. For example, an origin of (1,1) gives left 0 and top 0,
                // and with 512 columns, right becomes 512.
                left = originValues[1] - 1;
                top = originValues[0] - 1;
            }
            System.Int32 right = left + columns;
            System.Int32 bottom = top + rows;
            System.Byte first = 0;
            System.Byte second = 0;
            System.Byte third = 0;
            // Splits value for MONO16 output, which writes the low byte first. For example, 0x1234
            // is written as 0x34 then 0x12.
            System.Byte high = (System.Byte)(value >> 8);
            System.Byte low = (System.Byte)(value & 255);
            if (drawType == WelroVo.Enums.DrawType.RGB || drawType == WelroVo.Enums.DrawType.BGR) {
                first = colour.R;
                second = colour.G;
                third = colour.B;
                // BGR output swaps the red and blue bytes so the three writes below land in the
                // buffer's channel order.
                if (drawType == WelroVo.Enums.DrawType.BGR) {
                    System.Byte swap = first;
                    first = third;
                    third = swap;
                }
            }
            if (embedded) {
                // Embedded bits are indexed as pixel words laid out by image rows, so the row
                // length is capped at the image width.
                columns = System.Math.Min(columns, Size.Width);
                for (System.Int32 row = 0; row < outputHeight; row++) {
                    System.Int32 position = offset + rowStride * row;
                    for (System.Int32 column = 0; column < outputWidth; column++, position += pixelStep) {
                        // Maps the output pixel to overlay-space coordinates. The row's start
                        // point is taken from rowPoints, plus this column's offset from the first
                        // column point.
                        System.Drawing.Point point = columnPoints[column] + new System.Drawing.Size(rowPoints[row]) - new System.Drawing.Size(columnPoints[0]);
                        if (point.X < left || point.X >= right || point.Y < top || point.Y >= bottom)
                            continue;
                        // Row-major index relative to the overlay origin. Points outside the
                        // overlay rectangle or past the end of pixelWords are skipped.
                        System.Int32 index = (point.Y - top) * columns + point.X - left;
                        if (index < 0 || index >= pixelWords.Length)
                            continue;
                        // Only pixels whose word has a 1 at bitPosition are painted. The rest keep
                        // whatever the buffer already held.
                        if ((pixelWords[index] >> bitPosition & 1) <= 0)
                            continue;
                        // Only these draw types write anything. RGB and BGR write three bytes,
                        // PALETTE8 and MONO8 write one, and MONO16 writes two.
                        switch (drawType) {
                        case WelroVo.Enums.DrawType.RGB:
                        case WelroVo.Enums.DrawType.BGR:
                            buffer[position] = first;
                            buffer[position + 1] = second;
                            buffer[position + 2] = third;
                            break;
                        case WelroVo.Enums.DrawType.PALETTE8:
                        case WelroVo.Enums.DrawType.MONO8:
                            buffer[position] = (System.Byte)value;
                            break;
                        case WelroVo.Enums.DrawType.MONO16:
                            buffer[position] = low;
                            buffer[position + 1] = high;
                            break;
                        }
                    }
                }
            } else {
                for (System.Int32 row = 0; row < outputHeight; row++) {
                    System.Int32 position = offset + rowStride * row;
                    // The row shift is the same for every column, so it is computed once per row.
                    System.Drawing.Size shift = new System.Drawing.Size(rowPoints[row]) - new System.Drawing.Size(columnPoints[0]);
                    for (System.Int32 column = 0; column < outputWidth; column++, position += pixelStep) {
                        System.Drawing.Point point = columnPoints[column];
                        System.Int32 x = point.X + shift.Width;
                        System.Int32 y = point.Y + shift.Height;
                        if (x < left || x >= right || y < top || y >= bottom)
                            continue;
                        // Packed overlay bits run row-major from the overlay origin. For example,
                        // with 512 columns, point (10,2) with origin offset (0,0) is bit 1034,
                        // found in byte 129 at position 2 of bitMasks.
                        System.Int32 bit = (y - top) * columns + x - left;
                        // Bits whose byte lies beyond the supplied overlay data are skipped
                        // instead of read.
                        if (bit < 0 || bit / 8 >= overlayBits.Length)
                            continue;
                        if ((overlayBits[bit / 8] & bitMasks[bit & 7]) <= 0)
                            continue;
                        switch (drawType) {
                        case WelroVo.Enums.DrawType.RGB:
                        case WelroVo.Enums.DrawType.BGR:
                            buffer[position] = first;
                            buffer[position + 1] = second;
                            buffer[position + 2] = third;
                            break;
                        case WelroVo.Enums.DrawType.PALETTE8:
                        case WelroVo.Enums.DrawType.MONO8:
                            buffer[position] = (System.Byte)value;
                            break;
                        case WelroVo.Enums.DrawType.MONO16:
                            buffer[position] = low;
                            buffer[position + 1] = high;
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds the label by reflection through the public parameterless constructor of
        /// ImportedLabelType, so that type must have one. The result is null if the created object
        /// is not a DicomLabel.
        /// </summary>
        private WelroVo.DicomLabel CreateLabel(System.Boolean isImported) {
            return WelroVo.DicomLabel.ImportedLabelType.GetConstructor(System.Type.EmptyTypes).Invoke(null) as WelroVo.DicomLabel;
        }
    }
}
