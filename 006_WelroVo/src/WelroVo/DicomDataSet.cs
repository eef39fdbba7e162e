using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace WelroVo
{
    /// <summary>
    /// The collection of attributes that make up a DICOM dataset.
    /// </summary>
    public partial class DicomDataSet : global::System.Collections.Generic.IEnumerable<DicomAttribute>, global::System.Collections.IEnumerable, global::System.IDisposable
    {
        internal PixelFrame[] Frames;

        internal string FilePath;

        private object tagValue;

        /// <summary>
        /// Allows any object to be attached to the dataset.
        /// </summary>
        public object Tag
        {
            get
            {
                return tagValue;
            }
            set
            {
                tagValue = value;
            }
        }

        internal bool HasChanges;

        internal DicomDataSet ParentDataSet;

        internal DicomDataSetCollection Items;

        internal DicomDataSet AnchorDataSet;

        internal System.IO.Stream FileStream;

        internal ValueReader Reader;

        private static int instanceCount;

        private DicomDataSet previousDataSet;

        private static readonly System.Text.RegularExpressions.Regex InvalidFileNamePattern;

        private string overrideTransferSyntax;

        /// <summary>
        /// May be set to force the dataset to be treated as though it had a different transfer syntax.
        /// </summary>
        public string OverrideTS
        {
            get
            {
                return overrideTransferSyntax;
            }
            set
            {
                overrideTransferSyntax = value;
            }
        }

        public int PixelsPerFrame
        {
            get
            {
                global::System.Drawing.Size size = Size;
                // Example: 512 x 512 gives 262144 pixels per frame. SamplesPerFrame multiplies
                // this by Planes, so an RGB image gives 786432.
                return size.Width * size.Height;
            }
        }

        public int SamplesPerFrame
        {
            get
            {
                return PixelsPerFrame * Planes;
            }
        }

        private static global::WelroVo.Enums.ValidationTypes DefaultValidationTypes2;

        internal int CachedFrameCount;

        internal global::WelroVo.DicomCodecs.IDecompressor[] Decompressors;

        private CodecOptions codecOptions;

        private AttributeLoader UpdateDelegate;

        /// <summary>
        /// Converts the dataset to uncompressed form if its pixel data is encapsulated.
        /// </summary>
        public void ChangeToDecompressed()
        {
            TransformPixelData(false);
        }

        private void TransformPixelData(bool force)
        {
            // The writer lock covers the whole sequence from Clear to RawPixels, so readers never
            // see a dataset with its attributes partly removed.
            using (new WriterLockScope(this))
            {
                // A dataset that has no pixel data, or unless forced one that is not encapsulated,
                // is left as it is.
                if (Pixels == null || (!force && !ImageUtilities.IsEncapsulatedSyntax(OriginalTS)))
                {
                    return;
                }
                CompressionPlanner planner = new CompressionPlanner();
                planner.PlanCompressionForSyntax(Pixels, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
                // The syntax is marked as changed even when planning alone would not do so, which
                // makes the transcode take place.
                planner.syntaxChanged = true;
                DicomDataSet dicomDataSet = TranscodePixelData(planner);
                // The frames are read from the transcoded copy before Clear, so they stay
                // available after this dataset's attributes are removed.
                global::System.Array array = dicomDataSet.Pixels.GetFrames(dicomDataSet);
                // Clearing first and then setting the syntax means the copied attributes are added
                // to a dataset that is already marked Explicit VR Little Endian.
                Clear();
                SetTransferSyntax(DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
                foreach (DicomAttribute item in dicomDataSet)
                {
                    // Group 32736 and element 16 (0x7FE0,0x0010) is the pixel data attribute. It
                    // is skipped here because the decoded frames are assigned through RawPixels
                    // below.
                    if (item.Group != 32736 || item.Element != 16)
                    {
                        Add(item);
                    }
                }
                RawPixels = array;
            }
        }

        internal void ReleaseFrames()
        {
            if (Frames != null)
            {
                // Entries for frames that were never stored are null, so the conditional dispose
                // skips them.
                PixelFrame[] array = Frames;
                foreach (PixelFrame obj in array)
                {
                    obj?.Dispose();
                }
                Frames = null;
            }
        }

        internal void StoreFrame(PixelFrame frame, int frameNumber)
        {
            if (Frames == null)
            {
                // The array is sized from FrameCount when first used. Frame numbers are 1-based,
                // so they must lie between 1 and FrameCount.
                Frames = new PixelFrame[FrameCount];
            }
            if (Frames[frameNumber - 1] == null)
            {
                // Only the first frame stored for each number is kept, and it is held as a
                // duplicate, so later calls for the same frame are ignored.
                Frames[frameNumber - 1] = frame.Duplicate();
            }
        }

        /// <summary>
        /// This walks the attributes depth first. The path gains a parent attribute, and for
        /// sequences an item number, before recursing, and both are removed afterwards so the path
        /// matches the current position.
        /// </summary>
        internal void VisitAttributes(SequencePath path, global::System.Action<SequencePath> action)
        {
            foreach (DicomAttribute item in this)
            {
                path.AddParentAttribute(item);
                // A sequence attribute with a null value is treated as a leaf and passed to the
                // action.
                if (item.VR == "SQ" && item.Value != null)
                {
                    DicomDataSetCollection collection = item.Value as DicomDataSetCollection;
                    for (int i = 0; i < collection.Count; i++)
                    {
                        // Sequence item numbers in the path are 1-based.
                        path.AddSequenceItem(i + 1);
                        collection[i].VisitAttributes(path, action);
                        path.RemoveLastSequenceItem();
                    }
                }
                else
                {
                    action(path);
                }
                path.RemoveLastParentAttribute();
            }
        }

        ///<summary>
        ///Calls the action with a SequencePath for every attribute in the dataset that is not a sequence, 
        ///including the attributes in the items of sequences and their subsequences.
        ///</summary>
        public void ForEachAttribute(global::System.Action<SequencePath> action)
        {
            SequencePath path = new SequencePath(this);
            VisitAttributes(path, action);
        }

        /// <summary>
        /// Writes the attributes as XML, with the pixel data in uncompressed form.
        /// </summary>
        /// <param name="Stream">A Stream to write the XML to.</param>
        public void WriteXml(global::System.IO.Stream Stream)
        {
            CompressionPlanner planner = new CompressionPlanner();
            planner.PlanCompressionForSyntax(Pixels, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
            // The transcoding goes into a separate dataset, and that copy is written, so this
            // dataset itself is not decompressed.
            DicomDataSet dataSet = TranscodePixelData(planner);
            DicomWebConverter.WriteDataSet(Stream, dataSet);
        }

        /// <summary>
        /// Changes the character set of the complete dataset to NewCharacterSet and converts all text to that character set.
        /// </summary>
        /// <param name="NewCharacterSet">The new character set as a DICOM value, for example ISO_IR 192.</param>
        public void ChangeCharacterSet(string NewCharacterSet)
        {
            if (!string.IsNullOrEmpty(NewCharacterSet))
            {
                // The text is re-encoded before SpecificCharacterSet is replaced, so each value
                // can still be read using the old character set. A null or empty name leaves the
                // dataset unchanged.
                ReencodeTextValues(NewCharacterSet);
                Add(Keyword.SpecificCharacterSet, NewCharacterSet);
            }
        }

        /// <summary>
        /// Only text VRs are converted, and sequences are handled recursively. Other VRs keep their
        /// bytes unchanged.
        /// </summary>
        internal void ReencodeTextValues(string characterSet)
        {
            foreach (DicomAttribute item in this)
            {
                if (!item.ExistsWithValue)
                {
                    continue;
                }
                switch (item.VR)
                {
                    case "LO":
                    case "LT":
                    case "PN":
                    case "SH":
                    case "ST":
                    case "UT":
                        try
                        {
                            string text = item.GetTrimmedString(this);
                            DicomCharacterSets.CharacterSet2 val = DicomCharacterSets.FindCharacterSet(characterSet, item.ValueRepresentation, null);
                            // A character set that cannot be found raises DicomException 537. It
                            // is logged and rethrown, which stops conversion partway through the
                            // dataset.
                            if (val == null)
                            {
                                throw new DicomException(537);
                            }
                            item.SetBytes(DicomCharacterSets.EncodingForCodePage(val.CodePage).GetBytes(text), false);
                        }
                        catch (Exception ex)
                        {
                            DicomGlobal.Log(ex.Message);
                            throw ex;
                        }
                        break;
                    case "SQ":
                        foreach (DicomDataSet child in (DicomDataSetCollection)item.Value)
                        {
                            child.ReencodeTextValues(characterSet);
                        }
                        break;
                }
            }
        }

        ///<summary>
        ///Reads attributes from XML into the dataset.
        ///</summary>
        ///<param name="Stream">A Stream to read from.</param>
        public void ReadXml(global::System.IO.Stream Stream)
        {
            DicomWebConverter.ReadDataSet(Stream, this);
        }

        ///<summary>
        ///Converts the dataset to uncompressed form in the same way as ChangeToDecompressed, but does so even 
        ///when the pixel data is not encapsulated.
        ///</summary>
        public void SimplifyOverlays()
        {
            TransformPixelData(true);
        }

        public global::System.Array RawPixels
        {
            get
            {
                return Pixels.GetFrames(this);
            }
            set
            {
                // The array is always wrapped as Implicit VR Little Endian pixel data. A
                // three-plane image also has its photometric interpretation set to RGB.
                Add(new DicomAttribute(this, PixelDataDecoder.FromArray(value, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, this, false)));
                if (Planes == 3)
                {
                    Add(Keyword.PhotometricInterpretation, "RGB");
                }
            }
        }

        ///<summary>
        ///Returns the pixel data of one frame as a stream, or null if the pixel data does not support this.
        ///</summary>
        ///<param name="Frame">The frame number to access.</param>
        public global::System.IO.Stream GetPixelStream(int Frame)
        {
            global::System.IO.Stream stream = null;
            try
            {
                if (Pixels is PixelDataCodec codec)
                {
                    stream = codec.GetFrameStream(Frame, this);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, so callers get null both on error and
                // when the pixel data is not a PixelDataCodec.
                Logger.LogMessage(null, LogLevel.L_ERROR, "Error getting pixel stream- " + ex.Message);
            }

            return stream;
        }

        /// <summary>
        /// May be assigned a dictionary of values to override those held in the dataset.
        /// </summary>
        public Dictionary<string, object> Overrides
        {
            get
            {
                return overrideValues;
            }
            set
            {
                overrideValues = value;
            }
        }

        /// <summary>
        /// Copies the source dataset but does not copy Tag.
        /// </summary>
        /// <param name="source">The DicomDataSet to copy from.</param>
        protected void CopyFrom(DicomDataSet source)
        {
            // The attribute collection is shared by reference rather than copied, so changes made
            // through either dataset affect both.
            attributes = source.attributes;
            SetTransferSyntax(source.CharacterSetName);
        }

        internal Color GetColorFromKeywords(Keyword labKeyword, Keyword rgbKeyword, Keyword grayKeyword, Color defaultColor)
        {
            ushort num;
            ushort num2;
            ushort num3;
            // The Lab value is preferred over RGB, and RGB over grayscale. When none of them has a
            // value, the default colour is returned.
            if (this[labKeyword].ExistsWithValue)
            {
                ushort[] array2 = this[labKeyword].GetUInt16Array();
                float[] lab = ImageUtilities.NewFloatArray(array2.Length);
                // Lab values are scaled from the 0..65535 range: L* maps to 0..100 (65535 / 655.35
                // = 100), so 32768 gives about 50.
                lab[0] = array2[0] / 655.35f;
                // a* and b* are centred on 32896, which maps to 0; 65535 maps to about +127 and 0
                // to -128.
                lab[1] = (array2[1] - 32896) * 128f / 32896f;
                lab[2] = (array2[2] - 32896) * 128f / 32896f;
                int[] array3 = DicomGlobal.ColourConverter.CIELabToRGB(lab);
                num = (ushort)array3[0];
                num2 = (ushort)array3[1];
                num3 = (ushort)array3[2];
            }
            else if (this[rgbKeyword].ExistsWithValue)
            {
                ushort[] array = this[rgbKeyword].GetUInt16Array();
                num = array[0];
                num2 = array[1];
                num3 = array[2];
            }
            else if (this[grayKeyword].ExistsWithValue)
            {
                // A grayscale value is copied to all three channels, giving a neutral grey.
                num = (num2 = (num3 = this[grayKeyword].GetFirstUInt16()));
            }
            else
            {
                return defaultColor;
            }
            // The 16-bit components are reduced to 8 bits by dividing by 256, so 65535 becomes 255
            // and 255 becomes 0. The colour is always fully opaque.
            return Color.FromArgb(255, (byte)(num / 256), (byte)(num2 / 256), (byte)(num3 / 256));
        }

        internal string InternalID
        {
            get
            {
                // Hash marks surround the instance number, for example #7#.
                return "#" + instanceId + "#";
            }
        }

        internal void SetPhotometricDefaults(bool monochrome)
        {
            if (monochrome)
            {
                Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
                Add(Keyword.SamplesPerPixel, 1);
            }
            else
            {
                Add(Keyword.PhotometricInterpretation, "RGB");
                Add(Keyword.SamplesPerPixel, 3);
                // For colour images, planar configuration 0 is used, meaning the samples are
                // interleaved per pixel.
                SetPlanarConfiguration(0);
            }
        }
    }
}
