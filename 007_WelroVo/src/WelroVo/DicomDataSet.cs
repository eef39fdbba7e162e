/*
 * Part of a DICOM data set class that covers per-frame buffers, recursive attribute traversal, XML
 * and JSON import and export, re-encoding of text into a new character set, and pixel
 * decompression. WriteXml, WriteJson and DecompressPixels all start from a copy made by
 * CreateCompressedCopy, with a TranscodeState set up for Explicit VR Little Endian. The export
 * methods hand that copy to a serializer, while DecompressPixels clears this data set and refills
 * it from the copy. ChangeCharacterSet re-encodes the text attributes, recursing into sequences,
 * and only then stores the new Specific Character Set. The Frames array is filled lazily by
 * SetFrame and released by DisposeFrames.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;
using System.IO;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using System.Drawing;

namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
    {
        /// <summary>
        /// Holds one buffer per frame in zero-based slots, while callers pass one-based frame
        /// numbers; it stays null until SetFrame first runs.
        /// </summary>
        internal AttributeBuffer[] Frames;
        internal string DataSource;
        private object tag;
        internal bool HasChanges;
        internal DicomDataSet IdentifierParent;
        internal DicomDataSetCollection ChildRecords;
        internal DicomDataSet CommandSet;
        internal Stream InputStream;
        internal StreamBackedSource Reader;
        private static int instanceCounter;
        private DicomDataSet owner;
        private static readonly Regex CodeStringPattern;
        private string overrideTransferSyntax;
        private static ValidationTypes DefaultValidation;
        internal int CachedFrameCount;
        internal IDecompressor[] Decompressors;
        private FrameSource frameSource;
        private FrameLoader loader;

        public Func<int, Stream> CompressedFrameStream;

        /// <param name="action">The action to perform on the atribute</param>
        public void ForEachAttribute(Action<SequencePath> action)
        {
            // A single path instance is reused for the whole walk and is changed after each action
            // call, so its contents only describe the current attribute while the action is
            // running.
            var path = new SequencePath(this);
            VisitAttributes(path, action);
        }

        internal void DisposeFrames()
        {
            if (Frames != null)
                foreach (var o in Frames)
                    o?.Dispose();

            // Dropping the array means the next SetFrame allocates a new one, sized from
            // FrameCount at that moment.
            Frames = null;
        }

        /// <summary>
        /// The index is one-based, so frame 1 goes into slot 0. A slot that is already filled is
        /// left alone, so the first buffer stored for a frame wins, and what gets stored is
        /// f.Clone() rather than f.
        /// </summary>
        internal void SetFrame(AttributeBuffer f, int index)
        {
            if (Frames == null)
                Frames = new AttributeBuffer[FrameCount];

            if (Frames[index - 1] == null)
                Frames[index - 1] = f.Clone();
        }

        //this is a helper method for manipulating sequences
        //uses recursion
        internal void VisitAttributes(SequencePath basepath, Action<SequencePath> action)
        {
            // This is a depth-first walk: each attribute is pushed onto the path before it is
            // handled and popped afterwards. A sequence attribute with a null Value takes the else
            // branch and is passed to the action like any other attribute.
            foreach (var _a in this)
            {
                basepath.Add(_a);

                if (_a.VR == "SQ" && _a.Value != null)
                {
                    var collection = _a.Value as DicomDataSetCollection;

                    for (var i = 0; i < collection.Count; i++)
                    {
                        // Item numbers given to Commit are one-based, so the first item is
                        // recorded as 1.
                        basepath.Commit(i + 1);
                        collection[i].VisitAttributes(basepath, action);
                        basepath.End(); //done
                    }
                }
                else
                {
                    action(basepath); // run the user action on this attribute and the path to get there
                }

                basepath.Pop();
            }
        }

        public void WriteXml(Stream Stream)
        {
            // The export is built from a transcoded copy, so this data set and its pixel encoding
            // are not altered by writing.
            var cs = new TranscodeState();
            cs.ConfigureFromSyntax(Pixels, (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
            var ds = this.CreateCompressedCopy(cs);
            NativeModelConverter.WriteXml(Stream, ds);
        }

        public void WriteJson(Stream Stream)
        {
            var cs = new TranscodeState();
            cs.ConfigureFromSyntax(Pixels, (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);

            var ds = CreateCompressedCopy(cs);

            DicomJsonSerializer.WriteDataSet(Stream, ds);
        }

        /// <param name="NewCharacterSet">The value for the Specific Character Set</param>
        public void ChangeCharacterSet(string NewCharacterSet)
        {
            // A null or empty name returns early, before any attribute or the Specific Character
            // Set is touched.
            if (string.IsNullOrEmpty(NewCharacterSet))
                return;

            // Text values are read while the old Specific Character Set value is still in place,
            // and only then is the new value stored.
            ApplyCharacterSet(NewCharacterSet);
            Add(Keyword.SpecificCharacterSet, NewCharacterSet);
        }

        internal void ApplyCharacterSet(string newset)
        {
            foreach (var att in this)
                switch (att.VR)
                {
                    // Only these six text VRs are re-encoded; attributes of every other VR keep
                    // their bytes as they are.
                    case "PN":
                    case "LO":
                    case "SH":
                    case "LT":
                    case "ST":
                    case "UT":
                        if (att.ExistsWithValue)
                        {
                            try
                            {
                                var text = att.GetStringValue(this);
                                var info = DicomCharacterSets.LookupCharset(newset, att.VRType, null);
                                // An unknown character set name raises DicomException 537, which
                                // is then logged and rethrown by the catch below.
                                if (info == null)
                                    throw new DicomException(537);
                                // The decoded string is encoded again with the encoding for the
                                // new set's code page and stored with SetBytes.
                                att.SetBytes(DicomCharacterSets.GetEncoding(info.CodePage).GetBytes(text), false);
                            }
                            catch (Exception ex)
                            {
                                DicomGlobal.Log(ex.Message);
                                throw ex;
                            }
                        }
                        break;

                    case "SQ":
                        // Each item of a sequence is re-encoded recursively with the same new set.
                        if (att.ExistsWithValue)
                            foreach (var ds in ((DicomDataSetCollection)att.Value))
                                ds.ApplyCharacterSet(newset);
                        break;
                }
        }

        /// <summary>
        /// Loads XML into a DataSet.
        /// </summary>
        /// <param name="Stream">Stream to read from (from a file for example)</param>
        public void ReadXml(Stream Stream, string TransferSyntax = null)
        {
            NativeModelConverter.ReadXml(Stream, this);

            // The override is applied only after the XML has loaded, and only when one is given.
            if (TransferSyntax != null)
                ReadTransferSyntax = TransferSyntax;
        }


        /// <summary>
        /// Loads a JSON object (nested arrays in {}) into a DataSet
        /// </summary>
        /// <param name="Stream">Stream to read from</param>
        public void ReadJson(Stream Stream)
        {
            DicomJsonSerializer.ReadDataSet(Stream, this);
        }

        /// <summary>
        /// A holder for arbitrary objects.
        /// </summary>
        public Object Tag
        {
            get
            {
                return tag;
            }
            set
            {
                tag = value;
            }
        }

        /// <summary>
        /// Gets and Sets the toplevel transfer syntax--use with caution.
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
                var size = Size;
                // For example, a 512 by 512 image gives 262144 pixels.
                return size.Width * size.Height;
            }
        }

        public int SamplesPerFrame
        {
            get
            {
                // For example, a 512 by 512 image with Planes equal to 3 gives 786432 samples.
                return PixelsPerFrame * Planes;
            }
        }

        public void ChangeToDecompressed()
        {
            DecompressPixels(false);
        }

        public void SimplifyOverlays()
        {
            DecompressPixels(true);
        }

        /// <summary>
        /// Decompresses the pixel data, if any.
        /// </summary>
        void DecompressPixels(bool Simplify)
        {
            using (new PixelConverter(this))
            {
                if (!Simplify)
                {
                    // A plain decompress does nothing for standard syntaxes. Simplify rebuilds
                    // the data set whatever its syntax.
                    if (!DicomUtilities.IsNonStandardSyntax(OriginalTS))
                        return;
                }

                // Without pixel data there is nothing to decompress or simplify.
                if (Pixels == null)
                    return;

                var state = new TranscodeState();
                state.ConfigureFromSyntax(Pixels, (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
                // This is set after ConfigureFromSyntax, so the copy is always requested with
                // transcoding, whatever that call chose.
                state.RequiresTranscode = true;

                var ds1 = CreateCompressedCopy(state);
                // The pixel array comes from the transcoded copy and is read before this data set
                // is cleared.
                Array pix = ds1.Pixels.GetData(ds1);
                Clear();
                // The syntax is set after Clear and before any attributes are added back, so the
                // rebuilt set is labelled as Explicit VR Little Endian.
                SetTransferSyntax((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);

                // Every attribute of the copy is added back except Pixel Data (7FE0,0010), which
                // is replaced by the decoded array through RawPixels.
                foreach (var att in ds1)
                    if (att.Group != 0x7fe0 || att.Element != 0x10)
                        Add(att);

                RawPixels = pix;
            }
        }
    }
}
