using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Drawing;
using WelroVo.Enums;

namespace WelroVo
{
    /// <summary> 
    /// Represents a Dicom DataSet containing attributes and (optionally) pixel data.
    /// </summary>
    public partial class DicomDataSet : System.Collections.Generic.IEnumerable<DicomAttribute>, System.Collections.IEnumerable, IDisposable
    {
        /// <summary>
        /// Keyed by the attribute's numeric tag value, so enumeration, Count and the integer
        /// indexer all follow ascending tag order rather than insertion order.
        /// </summary>
        private SortedList<uint, DicomAttribute> attributes = new SortedList<uint, DicomAttribute>();

        internal string InstanceUid = "";
        internal string TransferSyntax = "";
        private CacheTypes cacheType = DicomImage.DefaultCacheMode;
        /// <summary>
        /// Each instance takes the next value of a shared counter; Interlocked makes the increment
        /// atomic when datasets are created on several threads.
        /// </summary>
        private readonly int instanceId = Interlocked.Increment(ref instanceCounter);
        internal ReaderWriterLock Lock = new ReaderWriterLock();
        private Dictionary<string, object> overridesMap = new Dictionary<string, object>();

        private ValidationTypes validationLevel = DefaultValidationTypes;
        private readonly List<HistogramState> pendingAttributes = new List<HistogramState>();

        private readonly KeywordEntry[] sequenceItems = new KeywordEntry[] { new KeywordEntry(Keyword.ImagerPixelSpacing,
                                                                                                                                                    ReadMode.NumericPair),
                                                                                                                     new KeywordEntry(Keyword.DetectorElementSpacing,
                                                                                                                                                    ReadMode.NumericPair),

                                                                                                                     new KeywordEntry(Keyword.PixelSpacing,
                                                                                                                                                    ReadMode.NumericPair),
                                                                                                                     new KeywordEntry(Keyword.PixelAspectRatio,
                                                                                                                                                    ReadMode.Ratio),

                                                                                                                     new KeywordEntry(Keyword.ImagePlanePixelSpacing,
                                                                                                                                                    ReadMode.NumericPair),

                                                                                                                     new KeywordEntry(Keyword.CenterOfCircularShutter,
                                                                                                                                                    ReadMode.EvenLengthDoublets),
                                                                                                                     new KeywordEntry(Keyword.VerticesOfThePolygonalShutter,
                                                                                                                                                    ReadMode.EvenLengthDoublets) };

        internal int DefaultBufferSize = 4096;


        /// <summary>
        /// Lets internal code build helper datasets (such as sequence items) that skip
        /// per-attribute validation from the start.
        /// </summary>
        internal DicomDataSet(ValidationTypes vt)
        {
            ValidationTypes = vt;
        }

        /// <summary>
        /// Initializes a new instance of a DicomDataSet
        /// </summary>
        public DicomDataSet()
        {
        }

        /// <summary>
        /// Initializes a DicomDataSet with the given image
        /// </summary>
        /// <param name="Original">The dataset to be cloned</param>
        /// <param name="Deep">Whether to copy pixel data and internal tags</param>
        public DicomDataSet(DicomDataSet Original, bool Deep)
        {
            // The copy is made first; the lines after it then carry over state that the clone step
            // is not relied on to set, including the same Children object and the same validation
            // dataset reference.
            Clone(Original, this, Deep, true);
            Children = Original.Children;
            InstanceUid = Original.InstanceUid;
            ValidationTypes = Original.ValidationTypes;
            ValidationDataSet = Original.parentSet;
        }

        /// <summary>
        /// Initializes a new instance of a DicomDataSet, reading from the given Dicom file
        /// </summary>
        /// <param name="Filename">The filename of the DicomFile to be read</param>
        public DicomDataSet(string Filename)
        {
            Read(Filename);
        }

        internal DicomDataSet(IEnumerable<DicomAttribute> source)
        {
            foreach (var attribute in source)
                Add(attribute);
        }

        /// <summary>
        /// The transfer syntax in which the dataset was originally encoded, or explicit VR little endian if none is known.
        /// </summary>
        public string OriginalTS
        {
            get
            {
                // An empty TransferSyntax means no encoding is known, so callers see explicit VR
                // little endian instead of an empty string.
                if (TransferSyntax == "")
                    return "1.2.840.10008.1.2.1";
                return TransferSyntax;
            }
        }

        internal void SetTransferSyntax(string transferSyntax)
        {
            TransferSyntax = transferSyntax;
            // Decompressors is cleared whenever the transfer syntax changes, so the next use
            // cannot pick up one chosen for the previous syntax.
            Decompressors = null;
        }


        /// <summary>
        /// Initializes a new instance of a DicomDataSet, reading from the given stream
        /// </summary>
        /// <param name="Stream">The (optionally seekable) stream from which to read datset</param>
        /// 
        public DicomDataSet(Stream Stream)
        {
            Read(Stream);
        }

        /// <summary>
        /// Initializes a new instance of a DicomDataSet, reading from the given byte array.
        /// </summary>
        /// <param name="Array">The byte array to be read</param>
        public DicomDataSet(byte[] Array)
        {
            Read(Array);
        }

        /// <summary>
        /// Reads the dataset from the given stream
        /// </summary>
        /// <param name="Stream">The (optionally seekable) stream from which to read datset</param>
        public void Read(Stream Stream)
        {
            Read(Stream, null);
        }

        /// <summary>
        /// Reads the dataset from the given stream, using the given read behaviours
        /// </summary>
        /// <param name="Stream">The (optionally seekable) stream from which to read datset</param>
        /// <param name="Behaviour">The behaviours to be used while reading, or null</param>
        public void Read(Stream Stream, ReadBehaviours Behaviour)
        {
            // The licence check comes before Clear, so a refused read leaves the existing
            // attributes untouched.
            LicenseGuard.EnsureReadLicensed();
            // Reading replaces the contents rather than merging; any attributes already held are
            // dropped before the reader adds new ones.
            attributes.Clear();
            // Seeking is enabled only when the stream supports it, so forward-only streams such as
            // network streams can still be read.
            var reader = new DicomReader(Stream, false, Alignment2.Left, Stream.CanSeek);
            if (Behaviour != null)
                reader.ReadBehaviourCache = Behaviour;
            reader.ReadElement(this, Alignment2.Left);
        }

        /// <summary>
        /// Reads the dataset from the given Dicom file
        /// </summary>
        /// <param name="FileName">The filename of the file to be read</param>
        public void Read(string FileName)
        {
            Read(FileName, null);
        }

        /// <summary>
        /// Reads the dataset from the given Dicom file, using the given read behaviours
        /// </summary>
        /// <param name="FileName">The filename of the file to be read</param>
        /// <param name="Behaviour">The behaviours to be used while reading, or null</param>
        public void Read(string FileName, ReadBehaviours Behaviour)
        {
            DicomLogger.LogDirection(null, Alignment2.Left, LogLevel.L_LOG, "Reading from file: " + FileName);
            // FileShare.Read lets other readers open the file at the same time but blocks writers
            // while it is being parsed.
            using (var stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Read(stream, Behaviour);
            }
        }

        /// <summary>
        /// Reads the dataset from the given byte array
        /// </summary>
        /// <param name="Array">The byte array to be read</param>
        public void Read(byte[] Array)
        {
            using (var stream = new MemoryStream(Array))
            {
                Read(stream);
            }
        }

        /// <summary>
        /// Reads the dataset from the data downloaded from the given URL
        /// </summary>
        /// <param name="URL">The address from which the dataset is downloaded</param>
        public void ReadURL(string URL)
        {
            using (var client = new System.Net.WebClient())
            {
                // The whole response is downloaded into memory before parsing begins, so very
                // large objects need a matching amount of memory.
                Read(client.DownloadData(URL));
            }
        }

        /// <summary>
        /// Which validations are to be performed when adding/replacing an individual attribute.  The default is the DefaultValidations.
        /// </summary>
        /// <remarks>
        /// The default validations will be used. For information on each validation
        /// is performed, see the ValidationTypes enumeration.
        /// </remarks>
        public ValidationTypes ValidationTypes
        {
            get
            {
                return validationLevel;
            }
            set
            {
                validationLevel = value;
            }
        }

        /// <summary>
        /// The default setting for validation types.
        /// </summary>
        public static ValidationTypes DefaultValidationTypes { get => DefaultValidation; set => DefaultValidation = value; }

        internal bool HasValidationType(ValidationTypes types)
        {
            // True only when every flag in types is set; passing several flags together needs all
            // of them, and passing None always returns true.
            return (ValidationTypes & types) == types;
        }

        /// <summary>
        /// The dataset used for validation.  This is the current dataset if not set.
        /// </summary>
        public DicomDataSet ValidationDataSet { get => parentSet != null ? parentSet : this; set => parentSet = value; }

        internal DicomDataSet EffectiveValidationSet
        {
            get
            {
                // ValidationDataSet already falls back to this, so the null check here never
                // fires; the result is the same either way.
                if (ValidationDataSet != null)
                    return ValidationDataSet;
                return this;
            }
        }

        /// <summary>
        /// How the pixel data of this dataset is cached.
        /// </summary>
        public CacheTypes CacheMode
        {
            get
            {
                return cacheType;
            }
            set
            {
                DicomLogger.LogMessage(null, LogLevel.L_CACHE, string.Concat(Identifer, "CacheMode = ", value));
                cacheType = value;
            }
        }


        /// <summary>
        /// Releases resources used by the DataSet
        /// </summary>
        public virtual void Dispose()
        {
            // Any exception during disposal is swallowed, so a failure in Pixels.Dispose also
            // skips ReleaseFrames and the attribute clear that follow it.
            try
            {
                if (Pixels != null)
                    Pixels.Dispose();
                ReleaseFrames();
                attributes.Clear();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes all private attributes in dataset
        /// </summary>
        public void RemovePrivateAttributes()
        {
            lock (this)
            {
                {
                    var withBlock = this;
                    // The loop walks backwards because Remove shrinks the collection; going
                    // forwards would skip the attribute that shifts into each removed slot.
                    for (int i = withBlock.Count - 1; i >= 0; i -= 1)
                    {
                        var e = withBlock[i];
                        if (e.IsPrivate)
                        {
                            Remove(e.Group, e.Element);
                        }

                    }
                }
            }
        }

        internal void RemoveWhere(bool keepTransferSyntax)
        {
            // With keepTransferSyntax true, every attribute except TransferSyntaxUID is removed;
            // with false, everything except SOPClassUID and SOPInstanceUID is removed. The list is
            // built first so that removal does not change the collection while it is being
            // enumerated.
            var keywords = this.Where(attribute => keepTransferSyntax ? attribute.KeywordCode != Keyword.TransferSyntaxUID : (attribute.KeywordCode != Keyword.SOPClassUID && attribute.KeywordCode != Keyword.SOPInstanceUID)).Select(attribute => attribute.KeywordCode).ToList();
            foreach (var keyword in keywords)
                Remove(keyword);
        }

        /// <summary>
        /// Method to remove all attributes from a dataset
        /// </summary>
        public void Clear()
        {
            attributes.Clear();
        }

        internal void AddPhotometricDefaults(bool monochrome)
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
                // Planar configuration is set only for the three-sample colour case; monochrome
                // data has one sample per pixel, so the attribute is not added.
                SetPlanarConfiguration(0);
            }
        }

        #region Misc
        internal void AddImageAttributes(int columns, int rows, int frames, int bits)
        {
            Add(Keyword.Rows, rows);
            Add(Keyword.Columns, columns);
            Add(Keyword.BitsAllocated, bits);
            Add(Keyword.BitsStored, bits);
            // HighBit is always one less than the bits stored, so the stored bits sit at the
            // bottom of each allocated unit; for example, 8 bits gives HighBit 7.
            Add(Keyword.HighBit, bits - 1);
            Add(Keyword.PixelRepresentation, 0);
            Add(Keyword.DigitalImageFormatAcquired, "Bitmap Import");
            // NumberOfFrames is added only for multi-frame images; a single frame, or a count of
            // zero, leaves the attribute out.
            if (frames > 1)
                Add(Keyword.NumberOfFrames, frames);
        }
        #endregion

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return attributes.Values.GetEnumerator();
        }

        IEnumerator<DicomAttribute> IEnumerable<DicomAttribute>.GetEnumerator()
        {
            return attributes.Values.GetEnumerator();
        }

        /// <summary>
        /// Returns the number of attributes in the DataSet.
        /// </summary>
        public int Count
        {
            get
            {
                return attributes.Count;
            }
        }

        internal Size Size
        {
            get
            {
                try
                {
                    // A missing or unreadable Rows or Columns value makes this return 0 by 0
                    // rather than throwing.
                    return new Size((int)GetAttribute(Keyword.Columns).FirstUInt16(), (int)GetAttribute(Keyword.Rows).FirstUInt16());
                }
                catch
                {
                    return new Size(0, 0);
                }
            }
        }


        internal void AddString(Keyword keyword, string value)
        {
            Add(new DicomAttribute(keyword, value, this));
        }

        internal void AddStringUnvalidated(Keyword keyword, string value)
        {
            // Validation is switched off only for this one Add and then restored. If Add throws,
            // the restore line is never reached and the dataset stays unvalidated.
            var previous = ValidationTypes;
            ValidationTypes = ValidationTypes.None;
            Add(new DicomAttribute(keyword, value, this));
            ValidationTypes = previous;
        }

        internal void AddUShort(Keyword keyword, ushort value)
        {
            Add(new DicomAttribute(keyword, value, this));
        }

        internal void Add(DicomAttribute attribute)
        {
            // If the caller already holds the writer lock, the map is changed directly; otherwise
            // the change is wrapped in DeferredAdd. Removing first turns Add into a replace,
            // because SortedList.Add throws on a duplicate key.
            if (Lock.IsWriterLockHeld) {
                attributes.Remove(attribute.GetTagValue());
                attributes.Add(attribute.GetTagValue(), attribute);
            }
            else
            {
                using (new DeferredAdd(this))
                {
                    attributes.Remove(attribute.GetTagValue());
                    attributes.Add(attribute.GetTagValue(), attribute);
                }
            }
            // A new NumberOfFrames value resets DecodedFrameCount to zero, so any frame count
            // decoded from the old value is not reused.
            if (attribute.KeywordCode == Keyword.NumberOfFrames)
                DecodedFrameCount = 0;
        }

        internal void AddReferencedUids(Keyword keyword, UidValue sopClass, UidValue sopInstance)
        {
            // The reference item is built with no validation, so the two UIDs are stored as given.
            var ds = new DicomDataSet(ValidationTypes.None);
            ds.AddString(Keyword.ReferencedSOPClassUID, UidValue.ToUidString(sopClass));
            ds.AddString(Keyword.ReferencedSOPInstanceUID, UidValue.ToUidString(sopInstance));
            AddSequenceItem(keyword, ds);
        }

        internal void AddSequenceItem(Keyword keyword, DicomDataSet item)
        {
            DicomDataSetCollection ds;
            ds = new DicomDataSetCollection();
            ds.Add(item);
            // Any existing sequence under this keyword is replaced by a sequence holding only this
            // one item; it is not appended to.
            AddSequence(keyword, ds);
        }

        internal void AddSequence(Keyword keyword, IEnumerable<DicomDataSet> items)
        {
            var attr = new DicomAttribute(keyword, items, this);
            Add(attr);
        }


        internal void AddEmpty(Keyword keyword)
        {
            var attr = new DicomAttribute(keyword, this);
            Add(attr);
        }

        internal DicomDataSet GetSequenceItem(Keyword keyword, int index)
        {
            DicomDataSetCollection dss;
            dss = null;
            var attribute = GetAttribute(keyword);
            if (attribute.Exists)
                dss = attribute.ResolveSequence();

            // The index is 1-based: 0 returns null, and so does any index greater than the number
            // of items. For example, index 1 returns dss[0].
            if (index == 0) { return null; }
            // A missing attribute, or one that does not resolve to a sequence, gives null here
            // rather than an exception.
            if (dss == null) { return null; }
            if (index > dss.Count) { return null; }
            return dss[index - 1];
        }

        internal ushort Status
        {
            get { return GetAttribute(Keyword.Status).FirstUInt16(); }
        }
    }
}
