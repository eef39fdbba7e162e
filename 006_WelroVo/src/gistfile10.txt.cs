/*
 * Base for a queued decode job on one frame, tied to an image or a dataset through a weak
 * reference so the job does not keep it alive. The decode session is fetched once at construction,
 * from the dataset's decompressor for its original transfer syntax. Subclasses supply the pixel
 * request, the priority and whether the job is deferred. Process hands the job to the session and
 * then pushes the keep-alive and cache flags to it under the worker pool's pending-list lock. If
 * processing succeeded, it then signals the request's event.
 */
using System;
using System.Collections.Generic;
using WelroVo;
using WelroVo.Internal;

internal abstract class FrameSourceBase
{
    public FrameSourceBase(DicomImage image, bool keepAlive, bool cacheResult, int frame)
    {
        this.target = new WeakReference(image);
        this.KeepAlive(keepAlive);
        this.CacheResult(cacheResult);
        this.frame = frame;
        bool flag = this.DataSet() != null;
        if (flag)
        {
            // The 'as' cast leaves the session null when the decompressor is not an
            // IDecodeSession. Commit checks for that, but Process uses the session unchecked and
            // so needs it non-null.
            this.cache = (this.DataSet().GetDecompressor(this.DataSet().OriginalTS, frame, false) as IDecodeSession);
        }
    }

    public FrameSourceBase(DicomDataSet dataSet, bool keepAlive, bool cacheResult, int frame)
    {
        this.target = new WeakReference(dataSet);
        this.KeepAlive(keepAlive);
        this.CacheResult(cacheResult);
        this.frame = frame;
        bool flag = this.DataSet() != null;
        if (flag)
        {
            this.cache = (this.DataSet().GetDecompressor(this.DataSet().OriginalTS, frame, false) as IDecodeSession);
        }
    }

    public abstract PixelRequest Request();

    public abstract int Priority();

    public abstract bool IsDeferred();

    internal bool KeepAlive()
    {
        return this.keepAlive;
    }

    internal void KeepAlive(bool value)
    {
        this.keepAlive = value;
    }

    internal bool CacheResult()
    {
        return this.cacheResult;
    }

    internal void CacheResult(bool value)
    {
        this.cacheResult = value;
    }

    public IDecodeSession Cache()
    {
        return this.cache;
    }

    public DicomImage Image()
    {
        return this.target.Target as DicomImage;
    }

    internal DicomDataSet DataSet()
    {
        // Returns null once the target has been collected or when it is neither an image nor a
        // dataset; an image yields its own dataset.
        DicomDataSet dicomDataSet;
        if (this.target.Target is DicomImage)
        {
            dicomDataSet = ((DicomImage)this.target.Target).DataSet;
        }
        else
        {
            if (this.target.Target is DicomDataSet)
            {
                dicomDataSet = (this.target.Target as DicomDataSet);
            }
            else
            {
                dicomDataSet = null;
            }
        }
        return dicomDataSet;
    }

    public void Register(IDecodeSession session)
    {
        List<FrameSourceBase> pendingItems = JpipWorkerPool.PendingItems;
        // Locking on the shared pending list serializes these flag updates with any other holder
        // of that lock.
        lock (pendingItems)
        {
            session.Configure(this.KeepAlive(), this.CacheResult());
        }
    }

    public override string ToString()
    {
        string text = base.GetType().ToString() + " P=" + this.Priority().ToString() + ":";
        string result;
        if (this.Request() != null)
        {
            result = text + this.Request().ToString();
        }
        else
        {
            result = text + "NULL";
        }
        return result;
    }

    public bool Process()
    {
        IDecodeSession session = this.Cache();
        bool flag = session.Process(this);
        this.Register(session);
        bool flag2 = flag;
        // The event is set only after Register returns, so a waiter woken by it finds the session
        // already configured.
        if (flag2)
        {
            this.Request().Event.Set();
        }
        return flag;
    }

    internal void Commit()
    {
        if (this.Cache() != null)
        {
            this.Cache().SetFlags(this.KeepAlive(), this.CacheResult());
        }
    }

    private readonly WeakReference target;

    private int frame;

    private bool keepAlive;

    private bool cacheResult;

    private readonly IDecodeSession cache;
}
