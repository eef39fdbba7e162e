/*
 * Returns decoded pixel frames from a DICOM data set, served from a cache when possible and
 * otherwise decoded with a decompressor for the data set's original transfer syntax. A request
 * that cannot be decoded inline is queued for background decoding while the caller blocks, and any
 * exception recorded on the request is rethrown.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using WelroVo;
using WelroVo.Internal;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

internal class PixelDataReader : PixelDataSource
{
    private readonly DicomDataSet _dataset;

    public PixelDataReader(DicomDataSet dicomDataSet)
    {
        _dataset = dicomDataSet;
        TransferSyntax = dicomDataSet.OriginalTS;
    }


    internal override string GetPhotometricInterpretation(DicomDataSet dataSet)
    {
        return dataSet.EffectivePhotometricInterpretation;
    }


    internal override DecodedFrame ReadFrame(int frame, DicomDataSet dataset, PixelRequest request)
    {
        DecodedFrame fragment;
        byte[] frameData;
        DecompressionArguments dargs;

        // With no request given, a synchronous request is built for this frame with the default
        // transform, zoom 1 and the data set's planes.
        if (request == null)
        {
            request = new PixelRequest(PixelRequest.DefaultTransform, 1f, RequestType.Synchronous, frame, dataset.Planes);
        }

        if (TryGetCachedFrame(frame, out fragment, request, dataset))
        {
            return fragment;
        }

        IDecompressor decompressor = dataset.GetDecompressor(GetTransferSyntax(), frame, true);
        var best = decompressor.BestRequest(request.Zoom, request.Synchronous, dataset, request.Frame);

        // The zoom is updated before Size is computed, so the buffer matches the resolution the
        // decompressor will actually produce.
        request.Zoom = best.Zoom;
        var size = request.Size(dataset);
        // For example, 512 by 512 pixels, 1 component and 2 bytes give 524288 bytes.
        frameData = new byte[size.Width * size.Height * request.Components * dataset.Bytes];

        dargs = new DecompressionArguments(dataset, null, frameData, dataset.OriginalTS, request, frame);
        var internalDecompressor = decompressor as CodecRequestHandler;
        bool decodedInBackground = false;
        if (request.Synchronous == RequestType.Synchronous && internalDecompressor != null && !internalDecompressor.CanDecompressSynchronously(request))
        {
            decodedInBackground = true;
            // Asynchronous operation, but we need to wait for it to complete
            DecodeHost.Enqueue(new FrameRequest(dataset, request, 20000, true, true, frame));
            request.Event.WaitOne();
        }
        if (request.Errors != null && request.Errors.Exception != null)
        {
            throw request.Errors.Exception;
        }

        // A background decode is not repeated inline; its result is looked up in the cache
        // instead.
        if (!decodedInBackground)
        {
            decompressor.Decompress(dargs);
        }
        else if (TryGetCachedFrame(frame, out fragment, request, dataset))
        {
            return fragment;
        }

        return new DecodedFrame(frameData, dataset, request);
    }
}
