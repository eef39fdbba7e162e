using System;
using System.IO;
using System.Web;
using System.Net;
using System.Drawing;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using WelroVo;
using WelroVo.Internal;
using WelroVo.Enums;
using WelroVo.DicomCodecs;

namespace WelroVo
{
  public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
  {

    /// <summary>
    /// Removes attributes from the dataset that have odd group numbers
    /// </summary>
    public void RemovePrivateAttributes()
    {
      // Locks on this instance so the removal pass is not interleaved with other code that locks
      // the same dataset.
      lock (this)
      {
        // Iterates backwards so that removing the attribute at index n does not shift the
        // positions of attributes not yet visited.
        for (int n = this.Count - 1; n >= 0; n--)
        {
          DicomAttribute a = this[n];
          if (a.IsPrivate)
          {
            // Removal is by group and element of the attribute just read, so the attribute list
            // shrinks by one per private attribute.
            this.Remove(a.Group, a.Element);
          }
        }
      }
    }

    /// <summary>
    /// Removes all attributes from the dataset.
    /// </summary>
    public void Clear()
    {
      attributes.Clear();
    }

    /// <summary>
    /// Default value for <see cref="WelroVo.DicomDataSet.ValidationTypes"/> for new <see cref="WelroVo.DicomDataSet"/> and <see cref="DicomImage"/>
    /// </summary>
    public static ValidationTypes DefaultValidationTypes
    {
      get
      {
        return defaultValidationTypes;
      }

      set
      {
        defaultValidationTypes = value;
      }
    }

    internal bool HasValidationType(ValidationTypes types)
    {
      // True only when every flag in types is set; for example, asking for two flags when one is
      // set returns false.
      return (validationTypes & types) == types;
    }

    /// <summary>
    /// Identifies what type of validation should be done when performing certain operations (default value is <see cref="DicomDataSet.DefaultValidationTypes"/> set at constructor time).
    /// 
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
    /// Sets the way the image data is cached. When <see cref="WelroVo.DicomDataSet.CacheMode"/> is set to
    /// <see cref="WelroVo.Enums.CacheTypes.CacheAll"/> the uncompressed image data is held in
    /// memory, this allows very fast access to the image data.
    /// </summary>
    public CacheTypes CacheMode
    {
      get
      {
        return cacheMode;
      }

      set
      {
        Logger.LogMessage(null, LogLevel.L_CACHE, Identifer + "CacheMode = " + value.ToString());
        cacheMode = value;
      }
    }

    private SortedList<uint, DicomAttribute> attributes = new SortedList<uint, DicomAttribute>();
    internal string label = "";
    internal string characterSet = "";
    private CacheTypes cacheMode = DicomImage.DefaultCacheMode;
    /// <summary>
    /// Each instance gets a unique, increasing id even when datasets are created on several threads
    /// at once.
    /// </summary>
    private int instanceId = Interlocked.Increment(ref instanceCounter);
    /// <summary>
    /// The static default is read when each instance is created, so changing DefaultValidationTypes
    /// later does not affect existing datasets.
    /// </summary>
    private ValidationTypes validationTypes = defaultValidationTypes;

    #region Constructors
    internal DicomDataSet(ValidationTypes types)
    {
      validationTypes = types;
    }

    /// <summary>
    /// Creates a new instance of the <see cref="WelroVo.DicomDataSet"/> class.
    /// </summary>
    public DicomDataSet()
    {
    }

    /// <summary>
    /// Creates a new instance of the <see cref="WelroVo.DicomDataSet"/> class.
    /// </summary>
    /// <param name="Original">An instance of <see cref="WelroVo.DicomDataSet"/> to create this instance from</param>
    /// <param name="Deep">If false then the new instance still references the same underlying data</param>
    public DicomDataSet(DicomDataSet Original, bool Deep)
    {
      // Attributes are copied first; child sets, label and validation settings are then taken from
      // the original, so these fields are shared references even for a deep copy.
      CopyAttributes(Original, this, Deep, true);
      ChildSets = Original.ChildSets;
      label = Original.label;
      ValidationTypes = Original.ValidationTypes;
      // The field is copied rather than the property, so an original without its own validation
      // dataset leaves the copy validating against itself.
      ValidationDataSet = Original.ownerDataSet;
    }

    /// <summary>
    /// Creates a new instance of the <see cref="WelroVo.DicomDataSet"/> class.
    /// </summary>
    /// <param name="Filename">The filename of a DICOM3 file to read into the new instance of <see cref="WelroVo.DicomDataSet"/></param>
    public DicomDataSet(string Filename)
    {
      this.Read(Filename);
    }

    /// <summary>
    /// Creates a new instance of the <see cref="WelroVo.DicomDataSet"/> class.
    /// </summary>
    /// <param name="Filename">The filename of a DICOM3 file to read into the new instance of <see cref="WelroVo.DicomDataSet"/></param>
    /// <param name="Password">The password to use when decrypt the dataset.</param>
    public DicomDataSet(string Filename, string Password)
    {
      this.ReadEncrypted(Filename, Password);
    }

    /// <summary>
    /// Creates a new instance of the <see cref="WelroVo.DicomDataSet"/> class.
    /// </summary>
    /// <param name="Stream">An input stream of a DICOM3 file to read into the new instance of <see cref="WelroVo.DicomDataSet"/>. 
    /// This could be a <see cref="System.Web.HttpPostedFile.InputStream"/> if the DICOM3 dataset is being retrieved from a post operation
    /// on the server.</param>
    public DicomDataSet(Stream Stream)
    {
      this.Read(Stream);
    }

    /// <summary>
    /// Creates a new instance of the <see cref="WelroVo.DicomDataSet"/> class.
    /// </summary>
    /// <param name="Stream">An input stream of a DICOM3 file to read into the new instance of <see cref="WelroVo.DicomDataSet"/>. 
    /// This could be a <see cref="System.Web.HttpPostedFile.InputStream"/> if the DICOM3 dataset is being retrieved from a post operation
    /// on the server.</param>
    /// <param name="Password">The password to use when decrypt the dataset.</param>
    public DicomDataSet(Stream Stream, string Password)
    {
      this.ReadEncrypted(Stream, Password);
    }

    /// <summary>
    /// Creates a new instance of the <see cref="WelroVo.DicomDataSet"/> class.
    /// </summary>
    /// <param name="Array">An array that represents a DICOM3 file to read into the new instance of <see cref="WelroVo.DicomDataSet"/></param>
    public DicomDataSet(byte[] Array)
    {
      this.Read(Array);
    }

    /// <summary>
    /// Creates a new instance of the <see cref="WelroVo.DicomDataSet"/> class.
    /// from an encrypted input DICOM file.
    /// </summary>
    /// <param name="Array">An array that represents a DICOM3 file to read into the new instance of <see cref="WelroVo.DicomDataSet"/></param>
    /// <param name="Password">The decryption password, specifically the passphrase.</param>
    public DicomDataSet(byte[] Array, string Password)
    {
      this.ReadEncrypted(Array, Password);
    }
    #endregion

    /// <summary>
    /// Gets/Sets which other <see cref="WelroVo.DicomDataSet"/> is used to get the DICOM structure   
    /// definition when validating the attributes of this dataset.
    /// </summary>
    /// <remarks>This is most useful in PACS implementations where the input dataset may not
    /// be completey defined. For example, a missing description for element (0008,0104)
    /// could be added from a lookup using the code value with (0008,0102).
    /// </remarks>
    public DicomDataSet ValidationDataSet
    {
      get
      {
        // Falls back to this dataset when no other validation dataset has been set, so the getter
        // never returns null.
        return ownerDataSet ?? this;
      }

      set
      {
        ownerDataSet = value;
      }
    }

    #region Read&Write methods
    /// <summary>
    /// Reads the DICOM3 dataset from the specifed stream.
    /// </summary>
    /// <param name="Stream">The input stream to read from.</param>
    public void Read(Stream Stream)
    {
      Read(Stream, null, null);
    }

    /// <summary>
    /// Reads the DICOM3 dataset from the input stream after decrypting it.
    /// </summary>
    /// <param name="Stream">The input stream to read from.</param>
    /// <param name="Password">The decryption password, specifically the passphrase.</param>
    public void Read(Stream Stream, string Password, ReadBehaviours Behaviour)
    {
      Stream input;

      LicenseGuard.RequireReadLicense();
      // Existing attributes are discarded before reading, so a read replaces the dataset's
      // contents rather than merging into them, and a read that fails part way leaves only what
      // was parsed so far.
      attributes.Clear();

      if (!string.IsNullOrEmpty(Password))
      {
        // A non-empty password routes the caller's stream through EnvelopeCipher before parsing; a
        // null or empty password reads the stream as given.
        input = EnvelopeCipher.EncryptToPasswordStream(Stream, Password);
      }
      else
      {
        input = Stream;
      }

      // Seekability is taken from the stream actually parsed, so a wrapped password stream is
      // judged on its own CanSeek, not on the caller's stream.
      FileStoreStream reader = new FileStoreStream(input, false, LogCategory.Read, input.CanSeek);
      // A null Behaviour keeps the reader's own defaults; only a supplied value overrides them.
      if (Behaviour != null)
      {
        reader.readBehaviours = Behaviour;
      }

      reader.ReadFromDataSet(this, LogCategory.Read);

    }

    /// <summary>
    /// Reads a file into the <see cref="WelroVo.DicomDataSet"/>
    /// </summary>
    /// <param name="FileName">The full path to the file.</param>
    public void Read(string FileName)
    {
      ReadEncrypted(FileName, "");
    }

    /// <summary>
    /// Reads a file into the <see cref="WelroVo.DicomDataSet"/>.
    /// </summary>
    /// <param name="FileName">The full path to the file.</param>
    public void Read(string FileName, ReadBehaviours Behaviour)
    {
      Logger.LogDirectional(null, LogCategory.Read, LogLevel.L_LOG, "Reading from file: " + FileName);
      using (FileStream f = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
      {
        // An empty password means the file is read without decryption, while still honouring the
        // given Behaviour.
        Read(f, "", Behaviour);
        f.Close();
      }
    }

    /// <summary>
    /// Reads DICOM3 dataset from the given <see cref="System.Byte[]"/>.
    /// </summary>
    /// <param name="Array">A <see cref="System.Byte[]"/> that composes the <see cref="WelroVo.DicomDataSet"/>.</param>
    public void Read(byte[] Array)
    {
      ReadEncrypted(Array, "");
    }

    /// <summary>
    /// Reads the DICOM3 dataset at the specified URL location.
    /// </summary>
    public void ReadURL(String URL)
    {
      using (WebClient w = new WebClient())
      {
        // The whole response is downloaded into memory before parsing begins.
        Read(w.DownloadData(URL));
      }
    }
    #endregion

    internal DicomDataSet EffectiveValidationSet
    {
      get
      {
        // ValidationDataSet never returns null, so this property always yields ValidationDataSet.
        if (ValidationDataSet != null)
          return ValidationDataSet;
        return this;
      }
    }
    internal int bufferSize = 4096;

    public string OriginalTS
    {
      get
      {
        // An empty stored value means no transfer syntax has been set; the explicit little-endian
        // default UID is returned in that case.
        if (characterSet=="")
          return "1.2.840.10008.1.2.1";
        return characterSet;
      }
    }

    internal void SetTransferSyntax(string transferSyntax)
    {
      characterSet = transferSyntax;
      // Cached decompressors depend on the transfer syntax, so they are dropped whenever it
      // changes.
      decompressors = null;
    }

    internal ReaderWriterLock attributeLock = new ReaderWriterLock();

    private Dictionary<string, object> overrides = new Dictionary<string, object>();

    internal void ImportBitmap(Bitmap bitmap)
    {
      // Only the image geometry and 8-bit unsigned pixel layout are recorded here; HighBit 7
      // matches BitsStored 8 as the top bit of bits 0 to 7.
      Add(Keyword.Rows, bitmap.Height);
      Add(Keyword.Columns, bitmap.Width);
      Add(Keyword.BitsAllocated, 8);
      Add(Keyword.BitsStored, 8);
      Add(Keyword.HighBit, 7);
      Add(Keyword.PixelRepresentation, 0);
      Add(Keyword.DigitalImageFormatAcquired, "Bitmap Import");
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      // Enumerates in ascending tag order, since the attributes are held in a SortedList keyed by
      // tag.
      return attributes.Values.GetEnumerator();
    }

    IEnumerator<DicomAttribute> IEnumerable<DicomAttribute>.GetEnumerator()
    {
      return attributes.Values.GetEnumerator();
    }

    /// <summary>
    /// Gets a count of the number of attributes in the dataset.
    /// </summary>
    public int Count
    {
      get
      {
        return attributes.Count;
      }
    }

    /// <summary>
    /// Gets the size of the image in the dataset
    /// <seealso cref="System.Drawing.Size"/>.
    /// </summary>
    /// <returns>An instance of <see cref="System.Drawing.Size"/> with the corresponding dimentions from the image in this dataset </returns>
    internal Size Size
    {
      get
      {
        Size s = default;
        try
        {
          // Width comes from Columns and height from Rows.
          s = new Size(LookupAttribute(Keyword.Columns).GetUInt16Value(), this.LookupAttribute(Keyword.Rows).GetUInt16Value());
        }
        catch
        {
          // Any failure reading Columns or Rows, such as a missing or non-numeric value, yields a
          // 0 by 0 size instead of an exception.
          s = new Size(0, 0);
        }
        return s;
      }
    }

    #region Methods for adding various types of attribute

    internal void AddString(Keyword keyword, string value)
    {
      Add(new DicomAttribute(keyword, value, this));
    }

    internal void AddWithoutValidation(Keyword keyword, string value)
    {
      ValidationTypes saved = this.ValidationTypes;
      // Validation is switched off only for this one Add and the previous setting is put back
      // afterwards; if Add throws, the saved setting is not restored.
      ValidationTypes = ValidationTypes.None;
      Add(new DicomAttribute(keyword, value, this));
      ValidationTypes = saved;
    }
    internal void AddUShort(Keyword keyword, ushort value)
    {
      Add(new DicomAttribute(keyword, value, this));
    }

    internal void Add(DicomAttribute attribute)
    {
      // Add can be reached while the caller already holds the writer lock; taking it again here is
      // skipped in that case, and the list is updated directly under the caller's lock.
      if (!attributeLock.IsWriterLockHeld)
      {
        using (new WriterLockScope(this))
        {
          // Removing first makes Add a replace: SortedList.Add throws on a duplicate key, so an
          // existing attribute with the same tag is dropped and the new one takes its place.
          attributes.Remove(attribute.GetTag());
          attributes.Add(attribute.GetTag(), attribute);
        }
        return;
      }
      this.attributes.Remove(attribute.GetTag());
      this.attributes.Add(attribute.GetTag(), attribute);
    }

    internal void AddReferencedImage(Keyword keyword, DicomUid classUid, DicomUid instanceUid)
    {
      DicomDataSet dataSet = new DicomDataSet(ValidationTypes.None);
      dataSet.AddString(Keyword.ReferencedSOPClassUID, DicomUid.ToText(classUid));
      dataSet.AddString(Keyword.ReferencedSOPInstanceUID, DicomUid.ToText(instanceUid));
      AddItem(keyword, dataSet);
    }

    internal void AddItem(Keyword keyword, DicomDataSet item)
    {
      DicomDataSetCollection dISEQ = new DicomDataSetCollection();
      dISEQ.Add(item);
      AddSequence(keyword, dISEQ);
    }

    internal void AddSequence(Keyword keyword, IEnumerable<DicomDataSet> items)
    {
      DicomAttribute d = new DicomAttribute(keyword, items, this);
      Add(d);
    }

    internal void AddEmpty(Keyword keyword)
    {
      DicomAttribute d = new DicomAttribute(keyword, this);
      Add(d);
    }
    #endregion

    #region Methods for extracting sequences
    /// <summary>
    /// Gets item number <paramref name="index"/> (counting from 1) of the given sequence attribute,
    /// or null if the attribute or the item does not exist.
    /// </summary>
    internal DicomDataSet GetSequenceItem(Keyword keyword, int index)
    {
      DicomDataSetCollection dISEQ = null;
      DicomAttribute attr = LookupAttribute(keyword);

      // A missing attribute gives null rather than an exception.
      if (!attr.Exists)
        return null;

      dISEQ = attr.GetSequence();

      // Index counts from 1, so 0 has no item; for example index 1 returns dISEQ[0] and index 3 on
      // a two-item sequence returns null.
      if (index == 0)
        return null;

      if (dISEQ == null)
        return null;

      if (index > dISEQ.Count)
        return null;

      // Negative indexes are not rejected above and reach the collection indexer as given.
      return dISEQ[index - 1];
    }

    #endregion

    #region Common query accessors

    internal ushort Status
    {
      get
      {
        return LookupAttribute(Keyword.Status).GetUInt16Value();
      }
    }

    /// <summary>
    /// The (0010,0010) PatientName element
    /// </summary>
    public string Name
    {
      get
      {
        return LookupAttribute(Keyword.PatientName).String;
      }
      set
      {
        // Setting a value replaces any existing PatientName attribute, because Add overwrites by
        // tag.
        this.AddString(Keyword.PatientName, value);
      }
    }

    /// <summary>
    /// The (0010,0020) PatientID element
    /// </summary>
    public string PatientID
    {
      get
      {
        return LookupAttribute(Keyword.PatientID).String;
      }
      set
      {
        AddString(Keyword.PatientID, value);
      }
    }

    /// <summary>
    /// The (0008,0050) AccessionNumber element
    /// </summary>
    public string AccessionNumber
    {
      get
      {
        return LookupAttribute(Keyword.AccessionNumber).String;
      }

      set
      {
        AddString(Keyword.AccessionNumber, value);
      }
    }

    /// <summary>
    /// The (0010,0040) PatientSex element
    /// </summary>
    public string Sex
    {
      get
      {
        object r = LookupAttribute(Keyword.PatientSex).Value;
        // A missing or valueless PatientSex gives an empty string instead of null.
        if (r==null)
        {
          return "";
        }
        // The cast assumes any stored value is a string; another type would throw
        // InvalidCastException.
        return (String)r;
      }

      set
      {
        AddString(Keyword.PatientSex, value);
      }
    }

    #endregion

  }
}
