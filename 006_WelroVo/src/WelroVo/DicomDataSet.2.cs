namespace WelroVo
{
    using WelroVo.DicomCodecs;
    using WelroVo.Enums;
    using WelroVo.Internal;

    using System;
    using System.Collections;
	using System.Collections.Generic;
	using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;

    /// <summary>
    /// The DICOM DataSet class holds a collection of attributes which can represent
    /// a complete DICOM object (such as an image or structured report) or parts
    /// of one (such as an item in a sequence).
    /// </summary>
    ///	<remarks>
    ///
    /// DicomDataSet implements IEnumerable enabling it to be used with C#
    /// foreach constructs, such as:
    ///
    /// foreach (DicomAttribute a in ds)
    ///     {
    ///     Console.WriteLine(a.Keyword);
    ///     }
    ///
    /// Iteration will return all attributes in the dataset in ascending
    /// order of group and element (tag) value.
    ///
    /// </remarks>
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
		{

#region Private fields

		///////////////////////////////////////////////////////////////////////
		//
		// Private fields
		//
		///////////////////////////////////////////////////////////////////////

		private SortedList<uint, DicomAttribute> attributes = new SortedList<uint, DicomAttribute>();

		internal String sourceLabel = "";

		internal String CharacterSetName = "";

        /// <summary>
        /// Interlocked gives each instance a distinct id even when datasets are created on several
        /// threads at once.
        /// </summary>
        private readonly int instanceId = Interlocked.Increment(ref instanceCount);

		internal ReaderWriterLock dataLock = new ReaderWriterLock();

		private Dictionary<String, object> overrideValues = new Dictionary<String, object>();

		internal int chunkSize = 4096;

        private ValidationTypes validationMode = DefaultValidationTypes;

		private readonly List<ChangeListener> changeListeners = new List<ChangeListener>();

		private readonly ElementSlot[] elements = new ElementSlot[]
			{
			new ElementSlot(Keyword.ImagerPixelSpacing, AccessMode.Standard),
			new ElementSlot(Keyword.DetectorElementSpacing, AccessMode.Standard),
			new ElementSlot(Keyword.PixelSpacing, AccessMode.Standard),
			new ElementSlot(Keyword.PixelAspectRatio, AccessMode.Delayed),
			new ElementSlot(Keyword.ImagePlanePixelSpacing, AccessMode.Standard),
			new ElementSlot(Keyword.CenterOfCircularShutter, AccessMode.Bulk),
			new ElementSlot(Keyword.VerticesOfThePolygonalShutter, AccessMode.Bulk)
			};
		#endregion

        /// <summary>
        /// Disposes of cached pixel data and clears all attributes.
        /// </summary>
        public virtual void Dispose()
        {
            // Any exception raised while disposing pixels, releasing frames or clearing attributes
            // is swallowed, so Dispose never throws to the caller.
            try
            {
                if ( Pixels != null )
                {
                    Pixels.Dispose();
                }

                ReleaseFrames();
                attributes.Clear();
            }
            catch {}
        }

        /// <summary>
        /// Removes all private attributes from the DicomDataSet.
        /// </summary>
        public void RemovePrivateAttributes()
        {
			lock (this)
			{
			// The loop runs backwards because Remove shrinks the list; counting down keeps the
			// indexes of the attributes still to be visited unchanged.
			for (int i = this.Count - 1; i >= 0; i--)
				{
				DicomAttribute attribute = this[i];

                // Only attributes flagged IsPrivate are removed; every other attribute is left in
                // place.
                if (attribute.IsPrivate)
                    {
					Remove(attribute.Group, attribute.Element);
                    continue;
                    }
                }
            }
        }

		internal void RemoveAttributesWhere(bool forceInclude)
			{
			AttributeFilter filter = new AttributeFilter();
			filter.DataSet = this;
			filter.ForceInclude = forceInclude;

			// ToList collects the keywords before any Remove runs, so the attribute list is not
			// changed while it is being enumerated.
			foreach (Keyword keyword in this.Where(filter.HasExistingAttribute).Select(SelectorCache.Instance.GetKeyword).ToList())
				{
				Remove(keyword);
				}
			}

		/// <summary>
		/// Returns true if the current validation state holds the specified validation type.
		/// </summary>
		/// <param name="validation">
		/// A flag indicating the type of validation to test.
		/// </param>
		internal bool HasValidationType(ValidationTypes validation)
			{
			// Every requested flag has to be set for this to be true; for example, asking about
			// two flags when only one is set returns false.
			return (ValidationTypes & validation) == validation;
			}

        /// <summary>
        /// Clears all attributes from the DicomDataSet.
        /// </summary>
        public void Clear()
            {
            attributes.Clear();
            }

        /// <summary>
        /// Accesses the static default validation levels.
        /// </summary>
        public static ValidationTypes DefaultValidationTypes
            {
            get
                {
                return DefaultValidationTypes2;
                }
            set
                {
                DefaultValidationTypes2 = value;
                }
            }

		private CacheTypes cachePolicy = DicomImage.DefaultCacheMode;

		/// <summary>
		/// Gets or sets a flag determining the mode of pixel data caching.  The default setting is
		/// DicomImage.DefaultCacheMode.
		/// </summary>
		public CacheTypes CacheMode
			{
			get
				{
				return cachePolicy;
				}
			set
				{
				// Each change to the cache mode is logged together with this dataset's identifier.
				Logger.LogMessage(null, LogLevel.L_CACHE, Identifer + "CacheMode = " + value);
				cachePolicy = value;
				}
			}

#region Constructors

		///////////////////////////////////////////////////////////////////////
		//
		// Constructors
		//
		///////////////////////////////////////////////////////////////////////

		internal DicomDataSet(ValidationTypes validation)
			{
            ValidationTypes = validation;
        }

		/// <summary>
		/// Constructs an empty DICOM dataset.
		/// </summary>
		public DicomDataSet()
			{
			}

		/// <summary>
		/// Constructs a DICOM dataset as a copy of another existing dataset.
		/// </summary>
		/// <param name="Original">
		/// A reference to a DICOM dataset which represents the original,
		/// and which is used as a template for the constructor.
		/// </param>
		/// <param name="Deep">
		/// If true, all private collections within the dataset will be
		/// cloned, so that modifications to the cloned instance can be made
		/// independently of the original.
		/// </param>
		public DicomDataSet(DicomDataSet Original, bool Deep)
			{
            // CopyInto fills this instance first; after that, Items, sourceLabel and the
            // validation settings are taken from Original.
            CopyInto(Original, this, Deep, true);

            Items = Original.Items;
            sourceLabel = Original.sourceLabel;
            ValidationTypes = Original.ValidationTypes;
            ValidationDataSet = Original.previousDataSet;
			}

		/// <summary>
		/// Constructs a DICOM dataset as a copy of some data contained in a file on disk.
		/// </summary>
		/// <param name="Filename">
		/// The name of a file on disk containing data, with or without an external header,
		/// which can be read by the DicomDataSet.
		/// </param>
		public DicomDataSet(string Filename)
			{
			Read(Filename);
			}


		internal DicomDataSet(IEnumerable<DicomAttribute> source)
			{
			foreach (DicomAttribute attribute in source)
				{
				Add(attribute);
				}
			}

		/// <summary>
		/// Returns the Transfer Syntax the dataset was encoded with before
		/// it was loaded into the class.
		/// </summary>
		public string OriginalTS
			{
			get
				{
                // An empty CharacterSetName reports "1.2.840.10008.1.2.1". This field holds the
                // value passed to SetTransferSyntax.
                return (CharacterSetName == "" ? "1.2.840.10008.1.2.1" : CharacterSetName);
				}
			}

        internal void SetTransferSyntax(string transferSyntax)
            {
            CharacterSetName = transferSyntax;
			// Decompressors is set to null whenever the transfer syntax changes, so none chosen
			// for the earlier syntax are kept.
			Decompressors = null;
            }
#endregion

#region Public constructors

		///////////////////////////////////////////////////////////////////////
		//
		// Public constructors
		//
		///////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Constructs a DICOM dataset from the data contained in a stream.
		/// </summary>
		/// <param name="Stream">
		/// A stream containing data, with or without
		/// an external header, which can be read by the DicomDataSet.
		/// </param>
		public DicomDataSet(Stream Stream)
			{
			Read(Stream);
			}

		/// <summary>
		/// Constructs a DICOM dataset from the data contained in a byte array.
		/// </summary>
		/// <param name="Array">
		/// A byte array containing data, with or without
		/// an external header, which can be read by DicomDataSet.
		/// </param>
		public DicomDataSet(byte[] Array)
			{
			Read(Array);
			}

		#region Public validation control

		/// <summary>
		/// Gets or sets the current validation levels for the dataset.
		/// Defaults to DefaultValidationTypes.
		/// A validation set, if available, is not affected by this property.
		/// </summary>
		public ValidationTypes ValidationTypes
			{
			get
				{
				return validationMode;
				}
			set
				{
				validationMode = value;
				}
			}

		/// <summary>
		/// Gets or sets the current validation set data (typically an image dataset)
		/// which is used during validation instead of the current dataset.
		/// </summary>
		public DicomDataSet ValidationDataSet
			{
			get
				{
				// With no validation set assigned this returns the dataset itself, so the getter
				// never returns null.
				return previousDataSet ?? this;
				}
			set
				{
				previousDataSet = value;
				}
			}
		#endregion

		/// <summary>
		/// Reads a DICOM stream into the dataset.
		/// </summary>
		/// <param name="Stream">
		/// The DICOM stream to read.
		/// </param>
		public void Read (Stream Stream)
			{
			Read(Stream, null);
			}

		/// <summary>
		/// Reads a DICOM stream into the dataset.
		/// </summary>
		/// <param name="Stream">
		/// The DICOM stream to read.
		/// </param>
		/// <param name="Behaviour">
		/// A ReadBehaviour object, specifying whether errors generated by
		/// the DICOM stream instance should cause the read operation to abort,
		/// ignore the error, or to be flagged but not abort the read operation.
		/// </param>
		public void Read (Stream Stream, ReadBehaviours Behaviour)
			{
			LicenseGuard.RequireReadLicense();
			// Existing attributes are cleared before parsing, so a read replaces the dataset's
			// contents rather than merging into them.
			this.Clear();
			// Whether the segment can seek is taken from the source stream, so non-seekable
			// streams such as network streams are accepted too.
			StreamSegment d2 = new StreamSegment(Stream, false, Phase.First, Stream.CanSeek);

			// A null Behaviour leaves the segment's own read behaviour in place.
			if (Behaviour != null)
				{
				d2.ReadBehaviour = Behaviour;
				}

			d2.ReadElement(this, Phase.First);
			}

        /// <summary>
        /// Reads a named DICOM file into the dataset.
        /// </summary>
        /// <param name="FileName">
        /// The path name of a file on the local machine containing DICOM data.
        /// </param>
        public void Read(string FileName)
            {
            Read(FileName, null);
            }

		/// <summary>
		/// Reads a named DICOM file into the dataset.
		/// </summary>
		/// <param name="FileName">
		/// The path name of a file on the local machine containing DICOM data.
		/// </param>
		/// <param name="Behaviour">
		/// A ReadBehaviour object, specifying whether errors generated by
		/// the DICOM stream instance should cause the read operation to abort,
		/// ignore the error, or to be flagged but not abort the read operation.
		/// </param>
		public void Read(string FileName, ReadBehaviours Behaviour)
            {
			Logger.LogDirection(null, Phase.First, LogLevel.L_LOG, "Reading from file: " + FileName);
            // The file is opened read-only with FileShare.Read, so other readers can open it at
            // the same time; writers are blocked until the read ends.
            using (FileStream Stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                Read(Stream, Behaviour);
                }
            }

		/// <summary>
		/// Reads bytes from an array and parses contents.
		/// </summary>
		/// <param name="Array">
		/// A byte array containing DICOM data.
		/// </param>
		public void Read(byte[] Array)
			{
            using (MemoryStream Stream = new MemoryStream(Array))
                {
                Read(Stream);
                }
			}

		/// <summary>
		/// Reads DICOM data from a URL accessible by the host machine.
		/// URL must point to valid DICOM data.
		/// </summary>
		/// <param name="URL">
		/// The URL to read.
		/// </param>
		public void ReadURL(string URL)
			{
			using (WebClient client = new WebClient())
				{
				// The whole response is downloaded into memory before parsing begins.
				Read(client.DownloadData(URL));
				}
			}
#endregion

#region Internal properties

		///////////////////////////////////////////////////////////////////////
		//
		// Internal properties
		//
		///////////////////////////////////////////////////////////////////////
		internal DicomDataSet EffectiveValidationSet
			{
			get
				{
				// ValidationDataSet already falls back to this dataset, so this property resolves
				// to the same instance.
				return ValidationDataSet ?? this;
				}
			}
		#endregion

		#region Internal methods

		///////////////////////////////////////////////////////////////////////
		//
		// Internal methods
		//
		///////////////////////////////////////////////////////////////////////

		internal void InitializeImage(int columns, int rows, int frames, int bits)
			{
			Add(Keyword.Rows, rows);
			Add(Keyword.Columns, columns);
			Add(Keyword.BitsAllocated, bits);
			Add(Keyword.BitsStored, bits);
			// HighBit is one less than the stored bit count, so bits = 8 gives HighBit = 7.
			Add(Keyword.HighBit, bits - 1);
			// PixelRepresentation 0 marks the samples as unsigned.
			Add(Keyword.PixelRepresentation, 0);
			Add(Keyword.DigitalImageFormatAcquired, "Bitmap Import");
			// NumberOfFrames is added only when there is more than one frame; a single-frame image
			// does not get the attribute.
			if (frames > 1)
				{
				Add(Keyword.NumberOfFrames, frames);
				}
			}

        #region IEnumerable methods

        IEnumerator IEnumerable.GetEnumerator()
            {
            return attributes.Values.GetEnumerator();
            }

        IEnumerator<DicomAttribute> IEnumerable<DicomAttribute>.GetEnumerator()
            {
            return attributes.Values.GetEnumerator();
            }
        #endregion

        #region Counts

        /// <summary>
        /// Returns the number of attributes in the dataset.
        /// </summary>
        public int Count
            {
            get
                {
                return attributes.Count;
                }
            }
        #endregion

        internal Size Size
            {
            get
                {
                Size Size;

                try
                    {
                    // Columns gives the width and Rows the height. If either one cannot be read,
                    // the size falls back to 0 by 0 instead of throwing.
                    Size = new Size((int)GetAttributeByKeyword(Keyword.Columns).GetFirstUInt16(), (int)GetAttributeByKeyword(Keyword.Rows).GetFirstUInt16());
                    }
                catch
                    {
                    Size = new Size(0, 0);
                    }

                return Size;
                }
            }

		internal void AddText(Keyword keyword, string value)
			{
			Add(new DicomAttribute(keyword, value, this));
			}

		internal void AddTextUnvalidated(Keyword keyword, string value)
			{
			// The validation level is set to None just for this one Add and then put back. If the
			// Add throws, the restore line is not reached and the dataset stays at None.
			ValidationTypes previous = this.ValidationTypes;
			this.ValidationTypes = ValidationTypes.None;
			Add(new DicomAttribute(keyword, value, this));
			this.ValidationTypes = previous;
			}

		internal void AddUInt16(Keyword keyword, ushort value)
			{
			Add(new DicomAttribute(keyword, value, this));
			}

		internal void Add(DicomAttribute attribute)
			{
			// When the caller already holds the writer lock, the list is changed directly rather
			// than taking a new WriterLockScope.
			if (dataLock.IsWriterLockHeld)
				{
				// The tag is the sort key, so an existing attribute with the same tag is removed
				// before adding; SortedList.Add throws on a duplicate key, so this pair is what
				// makes Add act as replace-or-insert.
				attributes.Remove(attribute.GetTag());
				attributes.Add(attribute.GetTag(), attribute);
				}
			else
				{
				using (new WriterLockScope(this))
					{
					attributes.Remove(attribute.GetTag());
					attributes.Add(attribute.GetTag(), attribute);
					}
				}

			// Setting NumberOfFrames resets CachedFrameCount to 0, so a frame count derived from
			// the earlier value is not reused after the attribute changes.
			if (attribute.KeywordCode == Keyword.NumberOfFrames)
				{
				CachedFrameCount = 0;
				}
			}

		internal void AddReferencedSop(Keyword keyword, DicomUid sopClass, DicomUid sopInstance)
			{
			// The reference item is built with validation turned off and holds just the two UID
			// attributes.
			DicomDataSet d2 = new DicomDataSet(ValidationTypes.None);

			d2.AddText(Keyword.ReferencedSOPClassUID, DicomUid.c(sopClass));
			d2.AddText(Keyword.ReferencedSOPInstanceUID, DicomUid.c(sopInstance));

			this.AddSequenceItem(keyword, d2);
			}

		internal void AddSequenceItem(Keyword keyword, DicomDataSet item)
			{
			// The sequence is created with exactly one item, and it replaces any existing
			// attribute with the same keyword.
			DicomDataSetCollection da = new DicomDataSetCollection();
			da.Add(item);

			this.AddSequence(keyword, da);
			}

		internal void AddSequence(Keyword keyword, IEnumerable<DicomDataSet> items)
			{
			DicomAttribute attribute = new DicomAttribute(keyword, items, this);
			Add(attribute);
			}

		internal void AddEmpty(Keyword keyword)
			{
			DicomAttribute attribute = new DicomAttribute(keyword, this);
			Add(attribute);
			}

        internal DicomDataSet GetSequenceItem(Keyword keyword, int index)
            {
            DicomDataSetCollection cl = null;

            DicomAttribute attribute = this.GetAttributeByKeyword(keyword);

            if (!attribute.Exists)
                {
                return null;
                }

            cl = attribute.ToDataSetCollection();

            // The index is one-based: 0 returns null, 1 returns the first item, and any index
            // above the item count also returns null.
            if (index == 0)
                {
                return null;
                }

            if (cl == null)
                {
                return null;
                }

            if (index > cl.Count)
                {
                return null;
                }

            // With three items, index 3 reads cl[2], the last item.
            return cl[index - 1];
            }
		#endregion

		#region Public properties

		///////////////////////////////////////////////////////////////////////
		//
		// Public properties
		//
		///////////////////////////////////////////////////////////////////////

		#region Identifying Attributes

		/// <summary>
		/// Gets the DICOM status.  This is of use when the dataset contains a DICOM
		/// response to a DIMSE operation.  Please refer to the DICOM standard for more
		/// information regarding the values this property can take.
		/// </summary>
		internal ushort Status
			{
			get
				{
				return this.GetAttributeByKeyword(Keyword.Status).GetFirstUInt16();
				}
			}

		/// <summary>
		/// Gets or sets the patient's name (refer to the DICOM standard for usage and conventions
		/// for this property).
		/// </summary>
		public string Name
			{
			get
				{
				return this.GetAttributeByKeyword(Keyword.PatientName).String;
				}
			set
				{
				AddText(Keyword.PatientName, value);
				}
			}

		/// <summary>
		/// Gets or sets the patient's identifier.
		/// </summary>
		public string PatientID
			{
			get
				{
				return this.GetAttributeByKeyword(Keyword.PatientID).String;
				}
			set
				{
				AddText(Keyword.PatientID, value);
				}
			}
		#endregion
		#endregion
		}
}
