using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using WelroVo.Enums;

namespace WelroVo;

public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
{
    private SortedList<uint, DicomAttribute> attributes = [];

    internal string description = "";

    internal string transferSyntax = "";

    private CacheTypes cacheMode = DicomGlobal.DefaultCacheMode;

    private readonly int instanceId = Interlocked.Increment(ref instanceCounter);

    internal ReaderWriterLock SyncLock = new();

    private readonly object syncRoot = new();

    private Dictionary<string, object> overrideValues = [];

    private ValidationTypes validationTypes = DefaultValidationTypes;

    private ValidationOptions validationOptions = DefaultValidationOptions;

    private readonly List<BinState> frameBlocks = [];

    private bool delayedFlag = true;

    private readonly ElementEntry[] elements = [new ElementEntry(Enums.Keyword.ImagerPixelSpacing, KeywordAction.Primary), new ElementEntry(Enums.Keyword.DetectorElementSpacing, KeywordAction.Primary), new ElementEntry(Enums.Keyword.PixelSpacing, KeywordAction.Primary), new ElementEntry(Enums.Keyword.PixelAspectRatio, KeywordAction.Secondary), new ElementEntry(Enums.Keyword.ImagePlanePixelSpacing, KeywordAction.Primary), new ElementEntry(Enums.Keyword.CenterOfCircularShutter, KeywordAction.Tertiary), new ElementEntry(Enums.Keyword.VerticesOfThePolygonalShutter, KeywordAction.Tertiary)];

    internal int bufferSize = 4096;

    /// <summary>
    /// Returns the number of bytes held for pixel data. The result is zero when there is no pixel
    /// data or when neither PixelData nor CompressedData is requested.
    /// </summary>
    public long GetCacheSize(CacheTypes cacheType)
    {
        long total = 0L;
        if (Pixels == null)
        {
            return total;
        }
        if (cacheType.HasFlag(CacheTypes.PixelData) || cacheType.HasFlag(CacheTypes.CompressedData))
        {
            // For on-demand sources only the streams already fetched are counted, not the full
            // size of the image. For example, two cached frames of 1000 and 1500 bytes give 2500.
            StreamCache streamCache = Pixels as StreamCache;
            if (streamCache != null)
            {
                if (streamCache.Streams2 != null)
                {
                    total += streamCache.Streams2.Sum((KeyValuePair<int, Stream> o) => o.Value.Length);
                }
                return total;
            }
            CachedFrameStore frameStore = Pixels as CachedFrameStore;
            if (frameStore != null)
            {
                if (frameStore.cachedStreams != null)
                {
                    total += frameStore.cachedStreams.Sum((KeyValuePair<int, Stream> o) => o.Value.Length);
                }
                return total;
            }
            // Other pixel stores report their full length.
            total += Pixels.GetTotalLength();
        }
        return total;
    }

    internal static DicomDataSet CreateBasic()
    {
        return new DicomDataSet(ValidationTypes.Basic);
    }

    internal DicomDataSet(ValidationTypes validationTypes)
    {
        ValidationTypes = validationTypes;
    }

    /// <summary>
    /// Default constructor
    /// Creates an empty dataset to which you can add attributes
    /// </summary>
    public DicomDataSet()
    {
    }

    /// <summary>
    /// Clone or copy constructor
    /// </summary>
    /// <param name="Original">The original DicomDataSet</param>
    /// <param name="Deep">Indicates whether this is a Deep or Shallow copy. If true, the underlying attributes are also copied, otherwise they are shared copies (references) shared between the original and its clone</param>
    /// <example>
    ///   DicomDataSet theDDS = new DicomDataSet(@"c:\DICOM\Marrow2.dcm");
    ///   DicomDataSet theDDS_copy1 = new DicomDataSet(theDDS, false);  // shallow copy - replacing or changing a tag could affect BOTH datasets
    ///   DicomDataSet theDDS_copy2 = new DicomDataSet(theDDS, true);   // deep copy - replacing or changing a tag only affects the cloned copy
    /// </example>
    public DicomDataSet(DicomDataSet Original, bool Deep)
    {
        // The copy shares the original's ChildSets rather than copying them, even when Deep is
        // true.
        CopyAttributes(Original, this, Deep, true);
        ChildSets = Original.ChildSets;
        description = Original.description;
        ValidationTypes = Original.ValidationTypes;
    }

    /// <summary>
    ///   Constructor that reads a file
    /// </summary>
    /// <param name="Filename">Path to the file</param>
    /// <example>
    ///   DicomDataSet theDDS = new DicomDataSet(@"c:\DICOM\MyFolder\IM_00001");
    /// </example>
    public DicomDataSet(string Filename, ReadBehaviours ReadBehaviour = null)
    {
        Read(Filename, ReadBehaviour);
    }

    /// <summary>
    /// For internal use only
    /// </summary>
    /// <param name="Attributes"></param>
    internal DicomDataSet(IEnumerable<DicomAttribute> Attributes)
    {
        foreach (DicomAttribute Attribute in Attributes)
        {
            Add(Attribute);
        }
    }

    /// <summary>
    ///  Constructor that reads from a Stream
    /// </summary>
    /// <param name="Stream">Stream from which to read the data - this stream is closed after reading</param>
    /// <param name="ReadBehaviour">Optional argument giving some hints as to how the stream should be read</param>
    public DicomDataSet(Stream Stream, ReadBehaviours ReadBehaviour = null)
    {
        Read(Stream, ReadBehaviour);
    }

    /// <summary>
    ///  Constructor that reads from a byte array
    ///  WARNING: pixel data is not immediately read
    ///  WARNING: for slightly better performance this method wraps the byte array rather copying the data from the array - so any subsequent changes to the array could affect the DataSet
    /// </summary>
    /// <param name="Array">byte[] of DICOM information -- which should be a complete DICM file</param>
    /// <param name="ReadBehaviour">Optional argument giving some hints as to how the stream should be read</param>
    public DicomDataSet(byte[] Array, ReadBehaviours ReadBehaviour = null)
    {
        Read(Array, ReadBehaviour);
    }

    public string OriginalTS
    {
        get
        {
            // An empty transfer syntax means none was recorded, and Explicit VR Little Endian is
            // reported in its place.
            if (transferSyntax == "")
            {
                return DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
            }

            return transferSyntax;
        }
    }

    /// <summary>
    /// Decompressors is cleared because any existing one was chosen for the previous syntax.
    /// </summary>
    internal void SetTransferSyntax(string syntax)
    {
        transferSyntax = syntax;
        // Setting Decompressors to null drops any decompressor built for the previous syntax.
        Decompressors = null;
    }

    /// <summary>
    /// Gets or sets the ValidationTypes for this DataSet
    /// </summary>
    public ValidationTypes ValidationTypes
    {
        get
        {
            return validationTypes;
        }
        set
        {
            validationTypes = value;
        }
    }

    /// <summary>
    /// Gets or sets the ValidationOptions
    /// These options apply to all underlying validation functions except when the ValidationSet has been set, in which case it uses the equivalent options from the ValidationDataSet
    /// </summary>
    public ValidationOptions ValidationOptions
    {
        get
        {
            return validationOptions;
        }
        set
        {
            validationOptions = value;
        }
    }

    /// <summary>
    /// Sets the ValidationSet - that is the DataSet to be used for validation when performing Inserts and Replaces
    /// Note: It is wise to set this BEFORE assigning attributes so that they are validate as they are assigned (rather than at the end - or never)
    /// </summary>
    public DicomDataSet ValidationDataSet
    {
        get
        {
            // With no validation set assigned, the dataset validates against itself, so this
            // getter never returns null.
            return owner ?? this;
        }
        set
        {
            owner = value;
        }
    }

    /// <summary>
    /// Read from the specified Stream using the default ReadBehaviours
    /// </summary>
    /// <param name="Stream"></param>
    public void Read(Stream Stream)
    {
        Read(Stream, null);
    }

    /// <summary>
    /// Read from the specified stream
    /// </summary>
    /// <param name="Stream">Stream from which to read the data - this stream is closed after reading</param>
    /// <param name="Behaviour">Optional argument giving some hints as to how the stream should be read</param>
    public void Read(Stream Stream, ReadBehaviours Behaviour)
    {
        try
        {
            LicenseEnforcer.EnsureReadLicensed();
            // Clears existing attributes so reading into a reused dataset does not merge old and
            // new tags.
            attributes?.Clear();

            // Seeking is enabled only when the stream supports it.
            StreamSourceEntry reader = new StreamSourceEntry(Stream, false, ScanMode.Default, Stream.CanSeek, null, 0L);
            if (Behaviour != null)
            {
                reader.ReadOptionsCache = Behaviour;
            }
            reader.ReadFrom(this, ScanMode.Default);
            // The caller's stream is closed only when the effective read behaviours ask for it;
            // otherwise ownership stays with the caller.
            if (reader.GetReadBehaviours().CloseFilesAfterReading && Stream != null)
            {
                Stream.Dispose();
            }
            // Returning here skips the clone and fix below, so the extra copy is made only when
            // the Hologic option is on.
            if (!reader.ReadOptionsCache.AttemptToFixHologicCompressedFrames)
            {
                return;
            }
        }
        catch
        {
            Dispose();
            throw;
        }

        // The clone is taken only after a successful read and only when the Hologic fix is
        // requested; it is the snapshot restored if applying the fix throws partway.
        DicomDataSet beforeFix = Clone(true) as DicomDataSet;
        try
        {
            DicomGlobal.HologicCompressedDataAttributeElements.ForEach(ApplyTag);
        }
        catch (Exception ex)
        {
            Logger.LogDirectional(null, ScanMode.Default, LogLevel.L_ERROR, "Error attempting to fix Hologic data: " + ex.Message);
            // Rolls back to the attributes captured before the fix so a failed repair leaves the
            // dataset as it was read. The error is logged and not rethrown.
            attributes = beforeFix?.attributes;
        }
    }

    /// <summary>
    /// Read from the specified file path
    /// </summary>
    /// <param name="FileName">Path to the file</param>
    /// <param name="ReadBehaviour">Optional argument giving some hints as to how the stream should be read</param>
    public void Read(string FileName, ReadBehaviours ReadBehaviour = null)
    {
        Logger.LogDirectional(null, ScanMode.Default, LogLevel.L_LOG, "Reading from file: " + FileName);
        // A previous file opened by this dataset is released before the next one is opened, so
        // repeated reads do not hold several handles.
        if (OurFileStream != null)
        {
            OurFileStream.Dispose();
        }

        // FileShare.Read lets other readers open the same file while this dataset keeps it open
        // for pixel data read on demand.
        OurFileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);

        Read(OurFileStream, ReadBehaviour);
    }

    /// <summary>
    /// Read from the specified byte array
    /// WARNING: pixel data is not immediately read
    /// WARNING: for better performance this method wraps the byte array rather copying the data from the array - so any subsequent changes to the array could affect the DataSet
    /// </summary>
    /// <param name="Array">byte[] of DICOM information -- which should be a complete DICM file</param>
    /// <param name="Behaviour">Optional argument giving some hints as to how the stream should be read</param>
    public void Read(byte[] Array, ReadBehaviours Behaviour = null)
    {
        // The MemoryStream wraps the caller's array, so later changes to the array can show up in
        // pixel data that has not been read yet.
        Read(new MemoryStream(Array), Behaviour);
    }

    public void ReadURL(string URL)
    {
        // The whole response is downloaded into memory before reading starts.
        using (WebClient webClient = new WebClient())
        {
            Read(webClient.DownloadData(URL));
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return attributes.Values.GetEnumerator();
    }

    IEnumerator<DicomAttribute> IEnumerable<DicomAttribute>.GetEnumerator()
    {
        return attributes.Values.GetEnumerator();
    }

    /// <summary>
    /// Gets the number of include attributes in this dataset
    /// </summary>
    public int Count => attributes.Count;

    internal DicomDataSet EffectiveValidationSet
    {
        get
        {
            if (ValidationDataSet == null)
            {
                return this;
            }

            return ValidationDataSet;
        }
    }

    /// <summary>
    /// Sets the image attributes for an unsigned bitmap. HighBit is bits minus 1, so 8 bits gives
    /// HighBit 7.
    /// </summary>
    internal void AddBitmapAttributes(int columns, int rows, int frames, int bits)
    {
        Add(Enums.Keyword.Rows, rows);
        Add(Enums.Keyword.Columns, columns);
        Add(Enums.Keyword.BitsAllocated, bits);
        Add(Enums.Keyword.BitsStored, bits);
        Add(Enums.Keyword.HighBit, bits - 1);
        Add(Enums.Keyword.PixelRepresentation, 0);
        Add(Enums.Keyword.DigitalImageFormatAcquired, "Bitmap Import");

        // NumberOfFrames is written only for multi-frame images; a single frame is left without
        // it.
        if (frames > 1)
        {
            Add(Enums.Keyword.NumberOfFrames, frames);
        }
    }

    public Size Size
    {
        get
        {
            try
            {
                // Columns gives the width and Rows the height. If either attribute is missing or
                // unreadable, the size is 0 by 0 and no error is raised.
                return new Size(GetAttributeByKeyword(Enums.Keyword.Columns).ReadUInt16(), GetAttributeByKeyword(Enums.Keyword.Rows).ReadUInt16());
            }
            catch
            {
                return new Size(0, 0);
            }
        }
    }

    internal void AddStringAttribute(Enums.Keyword keyword, string value)
    {
        Add(new DicomAttribute(keyword, value, this));
    }

    /// <summary>
    /// Adds the string with validation switched off, then restores the previous setting so the
    /// caller's validation mode is unchanged. If Add throws, the restore is skipped.
    /// </summary>
    internal void AddSilentStringAttribute(Enums.Keyword keyword, string value)
    {
        ValidationTypes previous = ValidationTypes;
        ValidationTypes = ValidationTypes.None;
        Add(new DicomAttribute(keyword, value, this));
        ValidationTypes = previous;
    }

    internal void AddUShortAttribute(Enums.Keyword keyword, ushort value)
    {
        Add(new DicomAttribute(keyword, value, this));
    }

    /// <summary>
    /// Builds a single-item sequence holding a class and instance UID pair. The item has validation
    /// turned off so its two fields are added without checks.
    /// </summary>
    internal void AddReferencePair(Enums.Keyword keyword, UidString classUid, UidString instanceUid)
    {
        DicomDataSet item = new DicomDataSet(ValidationTypes.None);
        item.AddStringAttribute(Enums.Keyword.ReferencedSOPClassUID, UidString.ToStringValue(classUid));
        item.AddStringAttribute(Enums.Keyword.ReferencedSOPInstanceUID, UidString.ToStringValue(instanceUid));

        AddSequenceItem(keyword, item);
    }

    /// <summary>
    /// Wraps a single item in a new collection, so it is added as a one-item sequence.
    /// </summary>
    internal void AddSequenceItem(Enums.Keyword keyword, DicomDataSet item)
    {
        DicomDataSetCollection sequence = new DicomDataSetCollection();
        sequence.Add(item);

        AddSequence(keyword, sequence);
    }

    internal void AddSequence(Enums.Keyword keyword, IEnumerable<DicomDataSet> items)
    {
        Add(new DicomAttribute(keyword, items, this));
    }

    internal void AddEmptyAttribute(Enums.Keyword keyword)
    {
        Add(new DicomAttribute(keyword, this));
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void SetPixelData(string TransferSyntax, Func<int, Stream> GetData)
    {
        // Compressed transfer syntaxes use a StreamCache and native ones use a CachedFrameStore;
        // GetCacheSize counts these two differently.
        if (DicomHelpers.IsNonNativeSyntax(TransferSyntax))
        {
            // GetData is called with an int key when data is needed, not at this point.
            Add(new DicomAttribute(this, new StreamCache(TransferSyntax, GetData, CacheMode)));
        }
        else
        {
            Add(new DicomAttribute(this, new CachedFrameStore(TransferSyntax, GetData, CacheMode)));
        }

        // The transfer syntax field is set directly, so unlike SetTransferSyntax this does not
        // reset Decompressors.
        transferSyntax = TransferSyntax;
    }
}
