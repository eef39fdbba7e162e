/*
 * Tracks decode requests for a DICOM image or data set, each with reserved and pinned flags and a
 * frame index. The target is held weakly, and Payload reaches the data set through it to ask for a
 * decompressor for the original transfer syntax and the frame. TryComplete passes the request to
 * that handler, submits the flags while locking DecodeHost.DecodeQueue, and then signals the
 * request's event if the handler reported success. ViewerRequest works out its priority from the
 * viewer's download status, while FrameRequest returns the value it was constructed with.
 */
using System;
using WelroVo;
using WelroVo.Internal;

internal abstract class DicomRequestBase
{
    private bool reserved;
    private bool pinned;
    private int frame;
    /// <summary>
    /// Holds either a DicomImage or a DicomDataSet, depending on the constructor used, so that a
    /// queued request does not keep its target alive.
    /// </summary>
    private WeakReference target;

    public abstract PixelRequest CurrentRequest { get; }

    public abstract int Priority { get; }

    public abstract bool IsImmediate { get; }

    internal bool GetReserved()
    {
        return this.reserved;
    }

    internal void SetReserved(bool value)
    {
        this.reserved = value;
    }

    internal bool GetPinned()
    {
        return this.pinned;
    }

    internal void SetPinned(bool value)
    {
        this.pinned = value;
    }

    public DicomRequestBase(DicomImage image, bool reserved, bool pinned, int frame)
    {
        this.target = new WeakReference(image);
        this.SetReserved(reserved);
        this.SetPinned(pinned);
        this.frame = frame;
    }

    public DicomRequestBase(DicomDataSet dataSet, bool reserved, bool pinned, int frame)
    {
        this.target = new WeakReference(dataSet);
        this.SetReserved(reserved);
        this.SetPinned(pinned);
        this.frame = frame;
    }

    public void Submit(CodecRequestHandler handler)
    {
        // Locks the shared decode queue so that this handler call is serialized with other code
        // that locks the same queue.
        lock (DecodeHost.DecodeQueue)
        {
            handler.bh(this.GetReserved(), this.GetPinned());
        }
    }

    public CodecRequestHandler Payload
    {
        get
        {
            DicomDataSet dataSet = this.DataSet;
            // This is null once the target has been collected or if it is neither type, so Payload
            // then returns null.
            if (dataSet == null)
                return null;
            // The as cast yields null if the decompressor is not a CodecRequestHandler.
            return dataSet.GetDecompressor(dataSet.OriginalTS, this.frame, false) as CodecRequestHandler;
        }
    }

    public DicomImage Image
    {
        get
        {
            return this.target.Target as DicomImage;
        }
    }

    internal DicomDataSet DataSet
    {
        get
        {
            object current = this.target.Target;
            if (current is DicomImage)
                return (current as DicomImage).DataSet;
            if (current is DicomDataSet)
                return current as DicomDataSet;
            return null;
        }
    }

    public override string ToString()
    {
        return GetType().ToString() + " P=" + this.Priority.ToString() + ":"
            + (this.CurrentRequest != null ? this.CurrentRequest.ToString() : "NULL");
    }

    public bool TryComplete()
    {
        CodecRequestHandler handler = this.Payload;
        // Submit runs whatever the result of this call, and the event is set only afterwards, when
        // done is true.
        bool done = handler.bn(this);
        this.Submit(handler);
        if (done)
        {
            this.CurrentRequest.Event.Set();
        }
        return done;
    }

    internal void Dispatch()
    {
        // When no handler can be obtained, this does nothing at all.
        CodecRequestHandler payload = this.Payload;
        if (payload != null)
        {
            payload.bg(this.GetReserved(), this.GetPinned());
        }
    }
}

internal class ViewerRequest : DicomRequestBase
{
    private WeakReference viewer;

    internal ViewerRequest(DicomImage image, DicomViewer viewer, bool reserved, bool pinned) : base(image, reserved, pinned, image.Frame)
    {
        this.viewer = new WeakReference(viewer);
    }

    public DicomViewer GetViewer()
    {
        return this.viewer.Target as DicomViewer;
    }

    public override int Priority
    {
        get
        {
            CodecRequestHandler handler = this.Payload;
            DicomImage image = this.Image;
            if (handler == null || image == null)
                return int.MinValue;
            // For example, a non-zero status with bd() at 250 gives 1000, with bd() at 5000 gives
            // 5000, and a zero status gives 10000.
            if ((int)handler.DownloadStatus(this.CurrentRequest) != 0)
                return Math.Max(handler.bd(), 1000);
            return 10000;
        }
    }

    public override PixelRequest CurrentRequest
    {
        get
        {
            // The request is looked up from the viewer each time rather than stored.
            return this.GetViewer().b(this.Image);
        }
    }

    public override bool IsImmediate
    {
        get
        {
            return true;
        }
    }
}

internal class FrameRequest : DicomRequestBase
{
    private PixelRequest request;
    internal int FrameNumber;

    public FrameRequest(DicomImage image, PixelRequest request, int priority, bool reserved, bool pinned) : base(image, reserved, pinned, image.Frame)
    {
        // The priority argument is stored in FrameNumber, which Priority returns; the base
        // receives image.Frame as the frame index.
        this.FrameNumber = priority;
        this.request = request;
    }

    public FrameRequest(DicomDataSet dataSet, PixelRequest request, int priority, bool reserved, bool pinned, int frame) : base(dataSet, reserved, pinned, frame)
    {
        this.FrameNumber = priority;
        this.request = request;
    }

    public override PixelRequest CurrentRequest
    {
        get
        {
            return this.request;
        }
    }

    public override int Priority
    {
        get
        {
            return this.FrameNumber;
        }
    }

    public override bool IsImmediate
    {
        get
        {
            // This is false, whereas ViewerRequest returns true.
            return false;
        }
    }
}
