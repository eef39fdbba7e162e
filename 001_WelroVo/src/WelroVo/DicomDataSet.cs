/*
 * Manages a DICOM dataset's pixel data, text encoding and disposal. ConvertPixelData and WriteXml
 * both build a CompressionPlan for a target transfer syntax and pass it to DeriveLossyDataSet,
 * which returns a converted dataset. ConvertPixelData then decodes that dataset's frames, rebuilds
 * this dataset from its attributes, and re-attaches the decoded array through RawPixels.
 * ApplyCharacterSet walks every attribute, re-encodes the text values and recurses into sequence
 * items. The bitmap helpers fill DICOM image attributes and a flat byte buffer from a
 * System.Drawing bitmap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Runtime.InteropServices;

using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.DicomCodecs;

namespace WelroVo
{
    /// <summary>
    /// Represents a DICOM dataset.
    /// </summary>
    public partial class DicomDataSet
        : IEnumerable<DicomAttribute>, IDisposable
    {
        private object tagValue;
        private static ValidationTypes defaultValidationTypes;
        internal bool isDirty;
        internal DicomDataSet IdentifierSet;
        internal DicomDataSetCollection ChildSets;
        internal DicomDataSet CommandSet;
        private static int instanceCounter;
        private DicomDataSet ownerDataSet;
        private static Regex characterSetPattern;
        /// <summary>
        /// Holds the value read and written through OverrideTS; nothing else in this class consults
        /// it.
        /// </summary>
        private string overrideTransferSyntax;
        internal IDecompressor[] decompressors;
        private PixelDataReader pixelDataProvider;
        private Callback dataSetEnumerator;

        #region Properties

        public void WriteXml(Stream Stream)
        {
            // The plan targets Explicit VR Little Endian, so the XML is written from a dataset
            // derived in that syntax rather than from this instance as stored.
            CompressionPlan context = new CompressionPlan();
            context.Configure(
                Pixels,
                "1.2.840.10008.1.2.1");

            DicomDataSet set = this.DeriveLossyDataSet(context);
            DicomXmlConverter.WriteNativeXml(Stream, set);
        }

        public void ReadXml(Stream Stream)
        {
            DicomXmlConverter.ReadNativeXml(Stream, this);
        }

        public object Tag
        {
            get { return this.tagValue; }
            set { this.tagValue = value; }
        }

        public string OverrideTS
        {
            get { return this.overrideTransferSyntax; }
            set { this.overrideTransferSyntax = value; }
        }

        internal int PixelCount
        {
            get
            {
                Size size = this.Size;
                // For a 512 x 512 image this gives 262144, a per-frame count that does not include
                // samples per pixel.
                return size.Width * size.Height;
            }
        }

        #endregion

        public void ChangeToDecompressed()
        {
            this.ConvertPixelData(false);
        }

        public void ChangeCharacterSet(string NewCharacterSet)
        {
            // A null or empty name leaves both the values and Specific Character Set unchanged.
            if (string.IsNullOrEmpty(NewCharacterSet))
                return;

            // Values are re-encoded before the new Specific Character Set is stored, so the
            // conversion runs while the dataset still carries its previous setting.
            this.ApplyCharacterSet(NewCharacterSet);
            this.Add(Keyword.SpecificCharacterSet, NewCharacterSet);
        }

        internal void ApplyCharacterSet(string characterSetName)
        {
            foreach (DicomAttribute element in this)
            {
                // Attributes that are absent or have no value are skipped, so only populated
                // elements are re-encoded.
                if (!element.ExistsWithValue)
                    continue;

                // Only these free-text VRs are re-encoded; other VRs keep their bytes, apart from
                // sequences, which are handled below.
                if (
                    element.VR == "PN"
                    || element.VR == "LO"
                    || element.VR == "LT"
                    || element.VR == "SH"
                    || element.VR == "ST"
                    || element.VR == "UT")
                {
                    try
                    {
                        // The value is decoded to a .NET string first, and the new code page then
                        // turns that string back into the raw bytes stored in the element.
                        string originalString = element.FormatValue(this);
                        CharacterSetCodec.CharacterSetInfo originalCharSet = CharacterSetCodec.FindCharacterSet(characterSetName, element.Reader, null);
                        if (originalCharSet == null)
                        {
                            // An unrecognised character set name raises DicomException 537. The
                            // catch below logs it and rethrows, so elements already converted stay
                            // converted.
                            throw new DicomException(537);
                        }

                        element.SetRawBytes(CharacterSetCodec.GetEncoding(originalCharSet.CodePage).GetBytes(originalString), false);
                    }
                    catch (Exception ex)
                    {
                        DicomGlobal.Log(ex.Message);
                        throw ex;
                    }
                }
                else if (element.VR == "SQ")
                {
                    foreach (DicomDataSet child in (DicomDataSetCollection)element.Value)
                    {
                        // Each sequence item is a nested dataset, so the same character set is
                        // applied at every depth.
                        child.ApplyCharacterSet(characterSetName);
                    }
                }
            }
        }

        public void SimplifyOverlays()
        {
            this.ConvertPixelData(true);
        }

        private void ConvertPixelData(bool suppressOverlayData)
        {
            Array pixels = null;

            using (WriterLockScope writeLock = new WriterLockScope(this))
            {
                // Without pixels nothing is converted; plain decompression also leaves native
                // data untouched, while overlay simplification proceeds for it.
                if (this.Pixels == null
                    || (!suppressOverlayData && !DicomUtilities.IsNativeTransferSyntax(this.OriginalTS)))
                {
                    return;
                }

                // convert to explicit VR little endian
                CompressionPlan context = new CompressionPlan();
                context.Configure(
                    this.Pixels,
                    WelroVo.DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);

                // Setting NeedsTranscode makes the derived dataset go through conversion to the
                // target syntax.
                context.NeedsTranscode = true;

                DicomDataSet set = this.DeriveLossyDataSet(context);

                // fetch the converted pixel data
                pixels = set.Pixels.DecompressFramesParallel(set);

                // clear and add back all attributes apart from the pixel data
                this.Clear();
                // The syntax is set before attributes are re-added, so they are stored under
                // Explicit VR Little Endian.
                this.SetTransferSyntax(WelroVo.DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
                foreach (DicomAttribute element in set)
                {
                    // (7FE0,0010) is the Pixel Data tag. It is skipped here because the decoded
                    // array is attached separately through RawPixels.
                    if (element.Group != 0x7FE0 || element.Element != 0x0010)
                        Add(element);
                }

                // The RawPixels setter wraps the decoded array as a new Pixel Data attribute and
                // marks three-plane images as RGB.
                this.RawPixels = pixels;
            }
        }

        public System.Array RawPixels
        {
            get { return this.Pixels.DecompressFramesParallel(this); }
            set
            {
                // The array is treated as uncompressed data in Implicit VR Little Endian,
                // replacing any existing Pixel Data attribute.
                this.Add(new DicomAttribute(this, PixelDataSource.CreateFromSource(value, WelroVo.DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, this, false)));
                if (this.Planes == 3)
                {
                    this.Add(Keyword.PhotometricInterpretation, "RGB");
                }
            }
        }

        public Stream GetPixelStream(int Frame)
        {
            try
            {
                // A stream is returned only for encapsulated pixel data; native data gives null. A
                // failure is logged and also gives null.
                if (Pixels is EncapsulatedFrames)
                {
                    return (Pixels as EncapsulatedFrames).GetFrameStream(Frame, this);
                }
                else
                {
                    return null;
                }
            }
            catch ( Exception ex)
            {
                Logger.LogMessage(null, LogLevel.L_ERROR, "Error getting pixel stream- " + ex.Message );
            }
            return null;
        }

        public Dictionary<string, object> Overrides
        {
            get { return overrides; }
            set { overrides = value; }
        }


        protected void CopyFrom(DicomDataSet source)
        {
            this.attributes = source.attributes;
            this.SetTransferSyntax(source.characterSet);
        }


        internal Color GetColourFromKeywords(Keyword LabKeyword, Keyword RgbKeyword, Keyword GreyKeyword, Color DefaultColour)
        {
            ushort red, green, blue;
            float[] floats;

            if (this[LabKeyword].ExistsWithValue)
            {
                // The three 16-bit Lab values are scaled to CIELab ranges: 65535 maps to L = 100,
                // and 32896 maps to a = b = 0.
                ushort[] lab = this[LabKeyword].GetUInt16Array();
                floats = DicomUtilities.AllocateFloats(lab.Length);
                floats[0] = lab[0] / 655.35f;
                floats[1] = (lab[1] - 32896) * 128f / 32896f;
                floats[2] = (lab[2] - 32896) * 128f / 32896f;
                int[] ic = DicomGlobal.ColourConverter.CIELabToRGB(floats);
                red = (ushort)ic[0];
                green = (ushort)ic[1];
                blue = (ushort)ic[2];
            }
            else if (this[RgbKeyword].ExistsWithValue)
            {
                ushort[] shorts = this[RgbKeyword].GetUInt16Array();
                red = shorts[0];
                green = shorts[1];
                blue = shorts[2];
            }
            else if (this[GreyKeyword].ExistsWithValue)
            {
                red = blue = green = this[GreyKeyword].GetUInt16Value();
            }
            else
            {
                // If none of the three keywords has a value, the caller's default is returned
                // unchanged.
                return DefaultColour;
            }

            // Each 16-bit channel is reduced to 8 bits by dividing by 256. For example, 65535
            // becomes 255 and a grey value of 32768 becomes 128.
            return Color.FromArgb(255, (byte)(red / 256), (byte)(green / 256), (byte)(blue / 256));
        }

        internal string InternalID
        {
            get { return "#" + this.instanceId.ToString() + "#"; }
        }


        internal void SetPhotometricFromBitmap(System.Drawing.Bitmap bitmap, bool isGreyscale)
        {
            if (isGreyscale)
            {
                this.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
                this.Add(Keyword.SamplesPerPixel, 1);
                return;
            }
            this.Add(Keyword.PhotometricInterpretation, "RGB");
            this.Add(Keyword.SamplesPerPixel, 3);
            // Planar configuration 0 stores the samples interleaved as R, G, B for each pixel,
            // matching the layout CopyBitmapToBuffer produces.
            this.SetPlanarConfiguration(0);
        }

        internal static void CopyBitmapToBuffer(System.Drawing.Bitmap bitmap, byte[] buffer, int samplesPerPixel)
        {
            int lineLength;
            System.Drawing.Imaging.PixelFormat pixelFormat;
            bool rgbData;
            System.Drawing.Imaging.BitmapData bitmapData;
            IntPtr pointer;
            int position = 0;
            Color[] colours;
            int y;

            // One sample per pixel reads the bitmap as 8-bit indexed data. Any other count reads
            // it as 24-bit RGB, three bytes per pixel.
            if (samplesPerPixel == 1)
            {
                lineLength = bitmap.Width;
                pixelFormat = System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
                rgbData = false;
            }
            else
            {
                lineLength = bitmap.Width * 3;
                pixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;
                rgbData = true;
            }

            // LockBits returns the image in the requested format. The buffer must hold at least
            // Width x Height x bytes-per-pixel bytes.
            bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, pixelFormat);
            pointer = bitmapData.Scan0;
            position = 0;
            for (y = 0; y < bitmap.Height; ++y)
            {
                // Only lineLength bytes are copied per row, while the pointer advances by Stride,
                // which drops row padding. For example, a 10-pixel RGB row copies 30 bytes even
                // when Stride is 32.
                Marshal.Copy(pointer, buffer, position, lineLength);
                pointer = new System.IntPtr(pointer.ToInt64() + bitmapData.Stride);
                position = position + lineLength;
            }
            bitmap.UnlockBits(bitmapData);

            // BGR -> RGB
            if (rgbData)
            {
                DicomUtilities.SwapRgbToBgr(buffer);
            }

            // replace palette indices by their grey levels
            colours = bitmap.Palette.Entries;
            if (samplesPerPixel == 1 && bitmap.Palette != null)
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    // Each palette index is replaced by the green component of its palette entry,
                    // producing one grey byte per pixel.
                    buffer[i] = colours[buffer[i]].G;
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        virtual public void Dispose()
        {
            try
            {
                // The pixel source is disposed before the attribute list is cleared, because after
                // Clear the Pixel Data attribute can no longer be looked up.
                if (this.LookupAttribute(Keyword.PixelData).Exists
                    && this.LookupAttribute(Keyword.PixelData).pixels != null)
                {
                    this.LookupAttribute(Keyword.PixelData).pixels.Dispose();
                }

                // Any exception during disposal is swallowed, so Dispose never throws.
                this.attributes.Clear();
            }
            catch
            {
            }
        }
        #endregion
    }
}
