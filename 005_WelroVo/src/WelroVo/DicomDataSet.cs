/*
 * Gives a DICOM data set recursive walks over its attributes, re-encoding of string values for a
 * new character set, conversion of pixel data to an uncompressed form, access to raw pixels and
 * frame streams, and colour lookup from attributes. XML output and pixel conversion both start the
 * same way: a CodecSelector is set up for Explicit VR Little Endian and Transcode produces a
 * converted data set. WriteXml writes that result out, and ConvertPixelData rebuilds this set from
 * it. Cached frames live in the frames array, which SetFrame fills and ReleaseFrames disposes.
 */
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>
        /// Cached frames indexed from frame number minus one; null until SetFrame first runs, and
        /// reset to null by ReleaseFrames.
        /// </summary>
        internal FrameList[] frames;
        internal string FilePath;
        private object tagValue;
        internal bool IsDirty;
        internal DicomDataSet Parent;
        internal DicomDataSetCollection Children;
        internal DicomDataSet Sibling;
        internal Stream FileStream;
        internal StreamSource Reader;
        private static int instanceCounter;
        private DicomDataSet parentSet;
        private static readonly Regex ValidFileNamePattern;
        private string overrideTransfer;
        private static ValidationTypes DefaultValidation;
        internal int DecodedFrameCount;
        internal IDecompressor[] Decompressors;
        private DecompressingFrameReader pixelCodec;
        private AttributeEnumerator ChangedHandlers;

        /// <summary>
        /// Calls action once for each leaf attribute, passing a path that starts at this set and
        /// leads through any enclosing sequence items.
        /// </summary>
        public void ForEachAttribute (Action<SequencePath> action)
        {
            var sp = new SequencePath(this);

            this.Traverse(sp, action);
        }

        /// <summary>
        /// Disposes every cached frame, skipping empty slots, then drops the array so the next
        /// SetFrame allocates a fresh one sized from FrameCount.
        /// </summary>
        internal void ReleaseFrames()
        {
            if (frames != null)
            {
                foreach (var frame in frames)
                {
                    frame?.Dispose();
                }
            }

            frames = null;
        }

        /// <summary>
        /// Index is 1-based, so frame 1 goes in slot 0 and the valid range is 1 to FrameCount. A
        /// copy of item is stored only when the slot is empty; a frame already cached there is
        /// kept.
        /// </summary>
        internal void SetFrame (FrameList item, int index)
        {
            if (frames == null)
            {
                frames = new FrameList[FrameCount];
            }

            if (frames[index - 1] == null)
            {
                frames[index - 1] = item.Copy();
            }
        }

        /// <summary>
        /// One path object is shared by the whole walk: each attribute is pushed, then each
        /// sequence item by its 1-based number, and both are popped afterwards. A sequence with a
        /// value is not passed to action itself, only its contents are; a sequence with a null
        /// value counts as a leaf. Action receives the live path, which later pushes and pops
        /// change.
        /// </summary>
        internal void Traverse (SequencePath path, Action<SequencePath> action)
        {
            foreach (var a in this)
            {
                path.PushAttribute(a);
                if (a.VR == "SQ" && a.Value != null)
                {
                    var collection = a.Value as DicomDataSetCollection;
                    for (int i = 0; i < collection.Count; i++)
                    {
                        path.PushItem(i + 1);
                        collection[i].Traverse(path, action);
                        path.PopItem();
                    }
                }
                else
                {
                    action(path);
                }
                path.PopAttribute();
            }

        }

        /// <summary>
        /// Serialises a copy transcoded to Explicit VR Little Endian rather than this set as it
        /// stands.
        /// </summary>
        public void WriteXml(Stream Stream)
        {
            var ps = new CodecSelector();
            ps.ConfigureFromSyntax(this.Pixels, (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);

            var conformant = this.Transcode(ps);

            DicomXmlConverter.WriteXml(Stream, conformant);
        }

        /// <summary>
        /// A null or empty name leaves the data set unchanged. Values are re-encoded while the old
        /// Specific Character Set is still stored, and only then is the new name written.
        /// </summary>
        public void ChangeCharacterSet(string NewCharacterSet)
        {
            if (string.IsNullOrEmpty(NewCharacterSet))
                return;

            // Re-encode all string values and then update the character set
            this.ApplyCharacterSet(NewCharacterSet);
            this.Add(Keyword.SpecificCharacterSet, NewCharacterSet);
        }

        /// <summary>
        /// Only PN, LO, SH, UT, LT and ST values are re-encoded, and items inside sequences are
        /// handled by recursion. An unknown character set raises DicomException 537. Any failure is
        /// logged and thrown again, which stops the pass partway, so attributes converted before
        /// the failure keep their new bytes.
        /// </summary>
        internal void ApplyCharacterSet(string NewCharacterSet)
        {
            foreach (var a in this)
            {
                // If this is a string attribute...
                if (a.ExistsWithValue && (a.VR == "PN" || a.VR == "LO" || a.VR == "SH" || a.VR == "UT" || a.VR == "LT" || a.VR == "ST"))
                {
                    try
                    {
                        var originalValue = a.GetStringValue(this);
                        var charset = DicomCharsetCodec.LookupCharset(NewCharacterSet, a.ValueRepresentation, null);
                        if (charset == null)
                            throw new DicomException(537);
                        var bytes = DicomCharsetCodec.GetCodePageEncoding(charset.DecodeCodePage).GetBytes(originalValue);
                        a.SetBytes(bytes, false);
                    }
                    catch (Exception ex)
                    {
                        DicomGlobal.Log(ex.Message);
                        throw ex;
                    }
                }
                else if (a.ExistsWithValue && a.VR == "SQ")
                {
                    foreach (var item in a.Value as DicomDataSetCollection)
                    {
                        item.ApplyCharacterSet(NewCharacterSet);
                    }
                }
            }
        }

        public void ReadXml(Stream Stream)
        {
            DicomXmlConverter.ReadXml(Stream, this);
        }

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

        public string OverrideTS
        {
            get
            {
                return overrideTransfer;
            }
            set
            {
                overrideTransfer = value;
            }
        }

        /// <summary>
        /// Width times height, so a 512 by 512 image gives 262144.
        /// </summary>
        public int PixelsPerFrame
        {
            get
            {
                var sz = this.Size;
                return sz.Width * sz.Height;
            }
        }

        /// <summary>
        /// Pixels per frame times Planes; a 3-plane 512 by 512 image gives 786432.
        /// </summary>
        public int SamplesPerFrame
        {
            get
            {
                return PixelsPerFrame * Planes;
            }
        }

        public void ChangeToDecompressed()
        {
            ConvertPixelData(false);
        }

        /// <summary>
        /// Runs under the writer lock. When FullDecompression is true, the rebuild happens even if
        /// OriginalTS is already uncompressed.
        /// </summary>
        void ConvertPixelData(bool FullDecompression)
        {
            using (var scope = new WriterLockScope(this))
            {
                // Nothing is converted when there are no pixels; a partial conversion is also
                // skipped when the data is already uncompressed.
                if (this.Pixels == null || (!FullDecompression && !BufferAllocator.IsCompressedSyntax(this.OriginalTS)))
                    return;

                // Decompress the data to a new pixel set object
                var selector = new CodecSelector();
                selector.ConfigureFromSyntax(this.Pixels, (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
                selector.NeedsRecompression = true;
                var decompressed = this.Transcode(selector);
                var newData = decompressed.Pixels.GetFrames(decompressed);

                // Clear out of this and re-assign the pixel data
                this.Clear();
                SetTransferSyntax((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);

                foreach (var a in decompressed)
                {
                    if (a.Group == 0x7FE0 && a.Element == 0x10)
                        continue;

                    Add(a);
                }

                this.RawPixels = newData;

                return;
            }
        }

        public void SimplifyOverlays()
        {
            ConvertPixelData(true);
        }

        /// <summary>
        /// The setter wraps the array in a new pixel data attribute marked as Implicit VR Little
        /// Endian. For 3-plane data it also sets Photometric Interpretation to RGB.
        /// </summary>
        public Array RawPixels
        {
            get
            {
                return this.Pixels.GetFrames(this);
            }
            set
            {
                Add(new DicomAttribute(this, PixelDataSource.Create(value, (string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, this, false)));

                if (Planes == 3)
                {
                    Add(Keyword.PhotometricInterpretation, "RGB");
                }
            }
        }

        /// <summary>
        /// Returns a stream only when Pixels is an EncapsulatedFrameSource; in every other case,
        /// including errors, it returns null. Errors are logged, not thrown.
        /// </summary>
        public Stream GetPixelStream(int Frame)
        {
            try
            {
                if (Pixels is EncapsulatedFrameSource)
                {
                    return (Pixels as EncapsulatedFrameSource).OpenFrameStream(Frame, this);
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogMessage(null, LogLevel.L_ERROR, "Error getting pixel stream- " + ex.Message);
            }

            return null;
        }

        public Dictionary<string, object> Overrides
        {
            get
            {
                return overridesMap;
            }
            set
            {
                overridesMap = value;
            }
        }

        /// <summary>
        /// Takes the source's attributes field and transfer syntax.
        /// </summary>
        protected void CopyFrom (DicomDataSet source)
        {
            this.attributes = source.attributes;
            SetTransferSyntax (source.TransferSyntax);
        }

        /// <summary>
        /// Colour is taken from the first attribute with a value, checked in the order CIELab, RGB,
        /// grey; if none has a value, defaultColor is returned.
        /// </summary>
        internal Color GetColour(Keyword cielab, Keyword rgb, Keyword grey, Color defaultColor)
        {
            ushort red, green, blue;

            if (this[cielab].ExistsWithValue)
            {
                var v = this[cielab].AsUInt16Array();
                float[] vals = BufferAllocator.AllocateFloats(v.Length);
                // L is mapped from 0 to 65535 onto 0 to 100, so 65535 gives 100. The a and b
                // values are centred on 32896: 32896 gives 0, and 0 gives -128.
                vals[0] = v[0] / 655.35f;
                vals[1] = (v[1] - 32896) * 128f / 32896f;
                vals[2] = (v[2] - 32896) * 128f / 32896f;

                var converted = DicomGlobal.ColourConverter.CIELabToRGB(vals);
                red = (ushort) converted[0];
                green = (ushort) converted[1];
                blue = (ushort) converted[2];
            }
            else if (this[rgb].ExistsWithValue)
            {
                var data = this[rgb].AsUInt16Array();
                red = data[0];
                green = data[1];
                blue = data[2];
            }
            else if (this[grey].ExistsWithValue)
            {
                red = green = blue = this[grey].FirstUInt16();
            }
            else
            {
                return defaultColor;
            }

            // Channels are 16-bit values, so they are divided by 256 to fit a byte (65535 becomes
            // 255, 32768 becomes 128), and alpha is fully opaque.
            return Color.FromArgb(255, (byte)(red/256), (byte)(green / 256), (byte)(blue / 256));
        }

        /// <summary>
        /// Wraps instanceId in hash marks; 7 gives "#7#".
        /// </summary>
        internal string InternalID => $"#{instanceId}#";
    }
}
