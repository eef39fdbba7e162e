using System;
using System.Linq;
using WelroVo.Exceptions;

namespace WelroVo
{
  /// <summary>
  /// A set of flags that define how some of the writing methods behave
  /// </summary>
  public class WriteBehaviours
  {
    /// <summary>
    /// Defaults to CompressAndCache in the constructor, because the setter never accepts Seek for
    /// this field.
    /// </summary>
    private Enums.BasicOffsetTableHandling _basicOffsetTableHandlingNonSeekable;
    private bool _omitJpegComments;
    private bool _omitBasicOffsetTabe;
    private bool _allowOddLengths;
    private bool _dontCompressIcons;
    private bool _implicitSeqenceLength;
    private bool _implicitSeqenceItemLength;
    private bool _rescaleCts;
    private bool _changeLossyUIDs;
    private bool _changeLossyAttributes;
    private Enums.BasicOffsetTableHandling _basicOffsetTableHandlingSeekable;
    private bool _overwriteWithCorrectVR;

    /// <summary>
    /// Initialises instance of class with default settings
    /// </summary>
    public WriteBehaviours() {
      // Each stored word is compared with > 0, so any positive stored value enables the flag and 0
      // (or the given default when absent) leaves it as shown.
      this.OmitBOT = DicomGlobal.GetRegWord("OmitBOT", 0) > 0;
      this.AllowOddLengths = DicomGlobal.GetRegWord("AllowOddLengths", 1) > 0;
      this.DontCompressIcons = DicomGlobal.GetRegWord("DontCompressIcons", 0) > 0;
      // One stored word holds both sequence settings: bit 0 selects undefined sequence lengths and
      // bit 1 undefined item lengths, so 3 sets both and 2 sets only the item length.
      this.ImplicitSequenceLength = (DicomGlobal.GetRegWord("ImplicitSequence", 0) & 1) == 1;
      this.ImplicitSequenceItemLength = (DicomGlobal.GetRegWord("ImplicitSequence", 0) & 2) == 2;
      this.RescaleCTs = DicomGlobal.GetRegWord("RescaleCTs", 1) > 0;
      // Taken from the global setting rather than read here, so later changes to that global only
      // affect instances created afterwards.
      this.ChangeLossyUIDs = DicomGlobal.ChangeLossyUIDs;
      this.ChangeLossyAttributes = true;
      // A seekable stream allows going back to fill in the offset table, so Seek is the default
      // there.
      this.SeekableBotHandling = Enums.BasicOffsetTableHandling.Seek;
      this.NonSeekableBotHandling = Enums.BasicOffsetTableHandling.CompressAndCache;
      // Unlike the other flags, this one needs a stored value above 1, so a stored 1 leaves it
      // off.
      this.OverwriteWithCorrectVR = DicomGlobal.GetRegWord("OverwriteWithCorrectVR", 0) > 1;
    }

    /// <summary>
    /// Gets/sets whether to omit writing JPEG comment fields from JPEG streams
    /// </summary>
    public bool OmitJpegComments { get => _omitJpegComments; set => _omitJpegComments = value; }

    /// <summary>
    /// Gets/sets whether to include empty Basic offset tables in encapsulated transfer syntaxes
    /// </summary>
    [Obsolete("Please use SeekableBotHandling & NonSeekableBotHandling for finer control")]
    public bool OmitBOT { get => _omitBasicOffsetTabe; set => _omitBasicOffsetTabe = value; }

    /// <summary>
    /// Gets/sets whether to allow odd length attributes to be written with odd lengths (if data isn't compliant then final pad byte won't be zero)
    /// </summary>
    public bool AllowOddLengths { get => _allowOddLengths; set => _allowOddLengths = value; }

    /// <summary>
    /// Gets/sets whether to avoid compressing icon images
    /// </summary>
    public bool DontCompressIcons { get => _dontCompressIcons; set => _dontCompressIcons = value; }

    /// <summary>
    /// Gets/sets whether to write sequences with undefined length (value 0xFFFFFFFF)
    /// </summary>
    public bool ImplicitSequenceLength { get => _implicitSeqenceLength; set => _implicitSeqenceLength = value; }

    /// <summary>
    /// Gets/sets whether to write sequence items with undefined length (value 0xFFFFFFFF)
    /// </summary>
    public bool ImplicitSequenceItemLength { get => _implicitSeqenceItemLength; set => _implicitSeqenceItemLength = value; }

    /// <summary>
    /// Gets/sets whether to force images to be rescaled into the range of their stored values
    /// </summary>
    public bool RescaleCTs
    {
      get => _rescaleCts; set => _rescaleCts = value;
    }

    /// <summary>
    /// Gets/sets whether to change UIDs whenever lossy compression is performed
    /// </summary>
    public bool ChangeLossyUIDs
    {
      get => _changeLossyUIDs; set => _changeLossyUIDs = value;
    }

    /// <summary>
    /// Gets/sets whether to update the lossy compression attributes whenever lossy compression is performed
    /// </summary>
    public bool ChangeLossyAttributes
    {
      get => _changeLossyAttributes; set => _changeLossyAttributes = value;
    }

    /// <summary>
    /// Gets/sets how the basic offset table (BOT) should be handled when writing to a seekable stream
    /// </summary>
    public Enums.BasicOffsetTableHandling SeekableBotHandling { get => _basicOffsetTableHandlingSeekable; set => _basicOffsetTableHandlingSeekable = value; }

    /// <summary>
    /// Gets/sets how the basic offset table (BOT) should be handled when writing to a non-seekable stream
    /// </summary>
    public Enums.BasicOffsetTableHandling NonSeekableBotHandling
    {
      get => _basicOffsetTableHandlingNonSeekable;
      set
      {
        // A non-seekable stream cannot return to rewrite the table once fragments are written, so
        // Seek is rejected here instead of failing later while writing.
        if (value == Enums.BasicOffsetTableHandling.Seek)
          throw new DicomException(DicomExceptionCode.CannotSeekBOTWhenWritingToNonSeekableStream);
        _basicOffsetTableHandlingNonSeekable = value;
      }
    }

    /// <summary>
    /// Gets/sets whether data should be re-organised into the correct VR if odd/mismatched VR pairs have been detected
    /// </summary>
    public bool OverwriteWithCorrectVR
    {
      get {
        return _overwriteWithCorrectVR;
      }
      set
      {
        _overwriteWithCorrectVR = value;
      }
    }

    /// <summary>
    /// Returns an independent copy so callers can change settings without touching the source; a
    /// null source yields a fresh instance with the stored defaults. All fields are value types, so
    /// the shallow clone shares nothing.
    /// </summary>
    internal static WriteBehaviours Copy(WriteBehaviours source)
    {
      WriteBehaviours copy;
      if (source == null)
        copy = new WriteBehaviours();
      else
        copy = source.MemberwiseClone() as WriteBehaviours;
      return copy;
    }
  }
}
