/*
 * Base for a pending pixel request on one frame, reaching either a DicomImage or a DicomDataSet
 * through a weak reference so the request does not keep it alive. The frame decoder is looked up
 * once, at construction, for the data set's original transfer syntax. Complete validates that
 * decoder against this request, applies the cache and deferred flags to it under a lock on
 * JpipWorkers.registry, and signals the request's event only when validation reports an update.
 */
using System;
using WelroVo;
using WelroVo.Internal;

internal abstract class ImageRequest
{
  private readonly WeakReference _dicomData;
  private int _frameIndex;
  private bool _useCache;
  private bool _useDeferred;
  private readonly IPixelDecoder _entry;

  #region Abstract members

  public abstract PixelRequest Request { get; }
  public abstract int Priority { get; }
  public abstract bool RunsAsync { get; }

  #endregion

  #region Constructors

  public ImageRequest(DicomImage dicomImage, bool progressive, bool inMemory, int frameIndex)
  {
    _dicomData = new WeakReference(dicomImage);
    UseCache = progressive;
    UseDeferred = inMemory;
    _frameIndex = frameIndex;

    // Entry stays null when the target is already collected or the decompressor is not an
    // IPixelDecoder.
    if (DataSet != null)
      _entry = DataSet.GetFrameDecompressor(DataSet.OriginalTS, frameIndex, false) as IPixelDecoder;
  }

  public ImageRequest(DicomDataSet dataset, bool progressive, bool inMemory, int frameIndex)
  {
    _dicomData = new WeakReference(dataset);
    UseCache = progressive;
    UseDeferred = inMemory;
    _frameIndex = frameIndex;
    if (DataSet != null)
      _entry = DataSet.GetFrameDecompressor(DataSet.OriginalTS, frameIndex, false) as IPixelDecoder;
  }

  #endregion

  #region Properties

  internal bool UseCache
  {
    get { return _useCache; }
    set { _useCache = value; }
  }

  internal bool UseDeferred
  {
    get { return _useDeferred; }
    set { _useDeferred = value; }
  }

  public IPixelDecoder Entry
  {
    get { return _entry; }
  }

  public DicomImage Image
  {
    get { return (_dicomData.Target as DicomImage); }
  }

  internal DicomDataSet DataSet
  {
    get
    {
      // An image target yields its own data set; a collected target or one of any other type
      // yields null.
      if (_dicomData.Target is DicomImage)
        return (_dicomData.Target as DicomImage).DataSet;
      if (_dicomData.Target is DicomDataSet)
        return _dicomData.Target as DicomDataSet;

      return null;
    }
  }

  #endregion

  public void Publish(IPixelDecoder decoder)
  {
    lock (JpipWorkers.registry)
    {
      decoder.SetRowOrder(UseCache, UseDeferred);
    }
  }



  public override string ToString()
  {
    return
      ($"{GetType()} P={Priority}:{(Request == null ? "NULL" : Request.ToString())}");
  }


  public bool Complete()
  {
    var tile = Entry;

    var updated = tile.TryValidate(this);

    // Publish runs whether or not validation updated anything, so the decoder gets the current
    // flags every time.
    Publish(tile);

    if (updated)
      Request.Event.Set();

    return updated;
  }


  internal void Refresh()
  {
    if (Entry != null)
      Entry.SetByteSwap(UseCache, UseDeferred);
  }

}
