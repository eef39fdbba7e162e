using System;
using System.Drawing;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Returns true when the item has no ReferencedImageSequence, or when a reference names
        /// this instance and either lists no frame numbers, is told to ignore them, or lists the
        /// given frame. An existing but empty sequence, or one with no matching instance, returns
        /// false.
        /// </summary>
        internal bool HasReferencedFrame(DicomDataSet item, int frame, bool ignoreFrameNumbers)
        {
            DicomAttribute references = item.GetAttributeByKeyword(Keyword.ReferencedImageSequence);

            if (references.Exists)
            {
                if (references.sequence != null)
                {
                    var instanceUid = this.InstanceUID;
                    using (var enumerator = references.ToDataSetCollection().GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            var reference = enumerator.Current;
                            if (reference.GetAttributeByKeyword(Keyword.ReferencedSOPInstanceUID).String == instanceUid)
                            {
                                DicomAttribute frameNumbers = reference.GetAttributeByKeyword(Keyword.ReferencedFrameNumber);
                                // Non-short-circuit OR: both operands are evaluated, which is
                                // harmless here because neither has side effects. A reference
                                // without frame numbers applies to every frame of the instance.
                                if (!frameNumbers.ExistsWithValue | ignoreFrameNumbers)
                                    return true;

                                // Attribute values are indexed from 1, so k runs
                                // 1..GetValueCount(); a count of 0 skips the loop and the search
                                // moves on to the next reference.
                                int k = 1;
                                while (k <= frameNumbers.GetValueCount())
                                {
                                    if (frameNumbers.GetInt(k) == frame)
                                        return true;
                                    k++;
                                }
                            }
                        }
                    }
                    // Reached only when the sequence is present but no reference both names this
                    // instance and covers the frame.
                    return false;
                }
            }

            // An absent sequence (or one with no item list) means the item is not restricted to
            // particular images, so every frame counts as referenced.
            return true;
        }

        /// <summary>
        /// Determines if the displayed frame matches the referenced frame numbers and instance UID from a container dataset.
        /// </summary>
        /// <param name="item">Data set that holds the referenced image sequence</param>
        /// <param name="ignoreFrameNumbers">Match on the instance UID alone</param>
        /// <returns><c>true</c> if the data set references the displayed frame; otherwise, <c>false</c>.</returns>
        internal bool IsFrameReferenced(DicomDataSet item, bool ignoreFrameNumbers)
        {
            return this.HasReferencedFrame(item, Frame, ignoreFrameNumbers);
        }

        /// <summary>
        /// Locates the sequence item which references the displayed frame.
        /// </summary>
        /// <param name="sequence">Sequence attribute whose items are tested</param>
        /// <param name="ignoreFrameNumbers">Match on the instance UID alone</param>
        /// <returns>The matching sequence item, or an empty dataset if not found.</returns>
        internal DicomDataSet FindReferencedFrame(DicomAttribute sequence, bool ignoreFrameNumbers)
        {
            return this.FindReferencedFrameByNumber(sequence, Frame, ignoreFrameNumbers);
        }

        /// <summary>
        /// Locates the sequence item which references the requested frame.
        /// </summary>
        /// <param name="sequence">Sequence attribute whose items are tested</param>
        /// <param name="frame">A requested frame number</param>
        /// <param name="ignoreFrameNumbers">Match on the instance UID alone</param>
        /// <returns>The matching sequence item, or an empty dataset if not found.</returns>
        internal DicomDataSet FindReferencedFrameByNumber(DicomAttribute sequence, int frame, bool ignoreFrameNumbers)
        {
            // The first item that references the frame wins, so item order in the sequence decides
            // the result when several match.
            if (sequence.Exists) {
                if (sequence.sequence != null) {
                    using (var enumerator = sequence.sequence.GetEnumerator ())
                    {
                        while (enumerator.MoveNext ())
                        {
                            var item = enumerator.Current;
                            // An item without its own ReferencedImageSequence matches every frame,
                            // so it is returned as soon as it is reached.
                            if (this.HasReferencedFrame (item, frame, ignoreFrameNumbers))
                                return item;
                        }
                    }
                }
                return DicomDataSet.Empty;
            }

            return DicomDataSet.Empty;
        }
       

        /// <summary>
        /// Gets or sets the labels to display on the images.
        /// </summary>
        /// <value>
        /// The labels.
        /// </value>
        public DicomLabelCollection Labels
        {
            get
            {
                
                    return labelCollection;
               
            }

            set
            {
                
                
                // Unsubscribe from the old collection before replacing it so it no longer triggers
                // OnLabelsChanged on this image.
                if (this.labelCollection != null) this.labelCollection.LabelsChanged -= this.OnLabelsChanged;
                this.labelCollection = value;
                

                // Assigning null throws here, after the old handler has already been removed and
                // the field set.
                this.labelCollection.LabelsChanged += this.OnLabelsChanged;
                
                
                
                // The display cache is rebuilt so the new labels are drawn.
                RefreshDisplayCache();
            }
        }

        /// <summary>
        /// Gets the status of dicom overlay planes
        /// </summary>
        /// <value>
        /// True if the overlay should be displayed 
        /// </value>
        public bool[] OverlayVisible
        {
            get
            {
                
                    return this.overlayFlags;
               
            }

            private set
            {
                
                

                this.overlayFlags = value;
                
                
                
            }
        }

        
        public Color[] OverlayColour
        {
            get
            {
               
                    return this.overlayColour;
                
            }

            private set
            {
                
                

                this.overlayColour = value;
                
                
                
            }
        }

        /// <summary>
        /// Gets the number of frames present based on the data set's NumberOfFrames value.
        /// </summary>
        /// <value>
        /// The number of frames present.
        /// </value>
        public int FrameCount 
        {
            get
            {
                
                    return DataSet.FrameCount;
                
            }
        }

        /// <summary>
        /// Gets the calculated number of frames of the data set.
        /// </summary>
        /// <value>
        /// The number of frames present.
        /// </value>
        public int CalculatedFrameCount
        {
            get {
                
                return DataSet.CalculatedFrameCount;
            }
        }

        /// <summary>
        /// Gets or sets the index of the frame that is displayed.
        /// </summary>
        /// <value>
        /// The index of the frame.
        /// </value>
        public int Frame 
        {
            get
            {
                
                    return currentFrame;
                
            }
            set
            {
                
                

                // A caller-set frame enables defaultEnabled before the frame changes.
                defaultEnabled = true;
                SetFrame(value, false, false);
                
            }
        }
        
        /// <summary>
        /// Draws one overlay group. Overlay data from the presentation state takes precedence over
        /// the image's own, which in turn takes precedence over overlay bits embedded in pixel
        /// data.
        /// </summary>
        private void DrawOverlay (DrawType drawType, byte[] buffer, int bufferOffset, Point[] sourcePoints, Point[] targetPoints, int left, int top, int width, int height, ushort group, DicomDataSet presentationState, DicomDataSet imageData, int overlayIndex, Color colour, int mode, int frame)
        {
            DicomDataSet source = null;
            bool fromPixelData = false; 
            int bitPosition = 0;
            byte[] overlayBytes = null;
            ushort[] pixelValues = null;
            bool found = false;

            // Element 0x3000 of the overlay group holds the packed overlay bits.
            DicomAttribute presentationOverlay = presentationState.GetAttributeByTag (group, 0x3000);
            DicomAttribute imageOverlay = imageData.GetAttributeByTag (group, 0x3000);

            if (presentationOverlay.ExistsWithValue) {
                found = true;
                overlayBytes = presentationOverlay.RawData as byte[];
                source = presentationState;
            }
            else if (imageOverlay.ExistsWithValue) {
                found = true;
                overlayBytes = imageOverlay.RawData as byte[];
                source = imageData;
            }

            // Embedded overlay bits are used only when the presentation state is the image itself
            // or activates this group (element 0x1001), and the image gives a bit position
            // (element 0x0102) above the high bit, so it cannot hold image data.
            if (!found
                && (imageData == presentationState || presentationState.GetAttributeByTag (group, 0x1001).ExistsWithValue)
                && imageData.GetAttributeByTag (group, 0x0102).ExistsWithValue
                && DicomHelpers.IsBitBeyondHighBit (imageData, imageData[group, 0x0102].ReadUInt16 ()))
            {
                // The overlay comes from bits of the frame's pixel values, so the pixels are
                // fetched and bitPosition selects which bit.
                pixelValues = this.GetPixelUShorts (frame, null);
                found = true;
                source = imageData;
                fromPixelData = true;
                bitPosition = source.GetAttributeByTag (group, 0x0102).ReadUInt16 ();
            }

            // No overlay source found: nothing is drawn for this group.
            if (!found)
                return;

            // Rows and columns are read from the same dataset that supplied the overlay data, so
            // the size matches the bits being drawn.
            int rows = source.GetAttributeByTag (group, 0x0010).ReadUInt16 ();
            int columns = source.GetAttributeByTag (group, 0x0011).ReadUInt16 ();
            this.RenderOverlayPixels (drawType, buffer, bufferOffset, sourcePoints, targetPoints, left, top, width, height, overlayBytes, pixelValues, overlayIndex, colour, mode, fromPixelData, bitPosition, columns, rows, group, source);
        }
    }
}
