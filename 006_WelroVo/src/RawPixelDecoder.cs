/*
 * Decodes one compressed frame by getting a decompressor for the data set, taking the zoom it
 * supports best and decompressing into a new buffer sized for that zoom, first waiting on a
 * background worker when the data is not ready.
 */
using WelroVo.Internal;
using System;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;
using WelroVo.DicomCodecs;

internal class RawPixelDecoder : PixelDataDecoder
{
    DicomDataSet ds;

    public RawPixelDecoder(DicomDataSet ds)
    {
        this.ds = ds;
        this.transferSyntax = ds.OriginalTS;
    }

    /// <summary>
    /// The ds parameter, not the field, is used throughout.
    /// </summary>
    internal override PixelImageData DecodeFrame(int frame, DicomDataSet ds, PixelRequest pr, bool WantPixels)
    {
        IDecompressor dec;
        byte[] bytearray;
        DecompressionArguments args;
        IDecodeSession session;
        // Request setup and buffer sizing run under a lock on the data set; waiting and
        // decompressing run after it is released.
        lock (ds)
        {
            if (pr == null)
            {
                pr = new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, frame, ds.Planes);
            }
            PixelImageData cached;
            if (this.TryGetFrame(frame, out cached, pr, ds))
            {
                return cached;
            }
            dec = ds.GetDecompressor(this.TransferSyntaxUid, frame, true);
            PixelRequest best = dec.BestRequest(pr.Zoom, pr.Synchronous, ds, pr.Frame);
            pr.Zoom = best.Zoom;
            System.Drawing.Size size = pr.GetScaledSize(ds);
            bytearray = new byte[size.Width * size.Height * pr.Components * ds.Bytes];
            args = new DecompressionArguments(ds, null, bytearray, ds.OriginalTS, pr, frame);
            session = dec as IDecodeSession;
        }
        // A synchronous request on a session that is not ready queues a fetch and blocks until the
        // request's event is signalled, with no timeout.
        if (pr.Synchronous == RequestType.Synchronous && session != null && !session.IsReady(pr))
        {
            JpipWorkerPool.EnqueueItem(new PixelFrameSource(ds, pr, 20000, true, true, frame));
            pr.Event.WaitOne();
        }
        // An exception recorded by that fetch is rethrown instead of decompressing.
        if (pr.ImageSource != null && pr.ImageSource.a != null)
        {
            throw pr.ImageSource.a;
        }
        dec.Decompress(args);
        return new PixelImageData((Array)bytearray, ds, pr);
    }
}
