/*
 * Supplies frames for a data set whose pixels are decoded on request instead of being held as
 * fragment bytes. CreateFrame checks the cache under a lock on the data set, then lets the frame's
 * decompressor pick the zoom, sizes an output buffer for that zoom, may wait for a JPIP worker,
 * and decompresses into the buffer. The length, offset and read members all return zero.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;

internal class CompressedPixelData : PixelDataProvider
    {
        /// <summary>
        /// The data set given at construction; Wrap and GetFrameSize use it rather than the data
        /// set passed in.
        /// </summary>
        private readonly DicomDataSet sourceDataSet;

        public CompressedPixelData(DicomDataSet dataSet)
        {
            sourceDataSet = dataSet;
            TransferSyntax = dataSet.OriginalTS;
        }

        internal override PixelData2 CreateFrame(int frameNumber, DicomDataSet dataSet, PixelRequest request, bool wait)
        {
            IDecompressor decompressor;
            lock (dataSet)
            {
                if (request == null)
                {
                    // A null request becomes a synchronous request for the whole image (unit
                    // bounds) at zoom 1, for this frame and all the data set's planes.
                    request = new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, frameNumber, dataSet.Planes);
                }
                PixelData2 cached;
                if (TryGetFrame(frameNumber, out cached, request, dataSet))
                {
                    return cached;
                }
                decompressor = dataSet.GetFrameDecompressor(GetTransferSyntax(), frameNumber, true);
                PixelRequest bestRequest = decompressor.BestRequest(request.Zoom, request.Synchronous, dataSet, request.Frame);
                // The decompressor's preferred zoom replaces the requested one before the size is
                // computed, so the buffer below matches what it will write.
                request.Zoom = bestRequest.Zoom;
            }

            Size size = request.GetScaledSize(dataSet);
            // Sized per sample: for example, 512 by 512 pixels with 3 components of 2 bytes gives
            // 512*512*3*2 = 1,572,864 bytes.
            byte[] pixels = new byte[size.Width * size.Height * request.Components * dataSet.Bytes];
            DecompressionArguments arguments = new DecompressionArguments(dataSet, null, pixels, dataSet.OriginalTS, request, frameNumber);
            IPixelDecoder decoder = decompressor as IPixelDecoder;

            // Only a synchronous request whose decoder cannot decode from the data at hand blocks
            // here, until the request's event is signalled; any error recorded on the image source
            // is rethrown next.
            if (request.Synchronous == RequestType.Synchronous && decoder != null && !decoder.TryDecode(request))
            {
                JpipWorkers.Register(new FrameRequest2(dataSet, request, 20000, true, true, frameNumber));
                request.Event.WaitOne();
            }

            if (request.ImageSource != null && request.ImageSource.Error != null)
            {
                throw request.ImageSource.Error;
            }

            decompressor.Decompress(arguments);
            return new PixelData2(pixels, dataSet, request);
        }

        internal override long GetFrameSize(DicomDataSet dataSet)
        {
            return sourceDataSet.FrameCount;
        }

        // The pixels stay with the JPIP provider named by the data set, so no frame bytes are held
        // here to measure, read, write or copy.
        internal override uint GetFrameLength(DicomDataSet dataSet)
        {
            return 0;
        }

        internal override uint GetFrameOffset(DicomDataSet dataSet, string transferSyntax)
        {
            return 0;
        }

        internal override uint ReadFrame(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet, uint length)
        {
            return 0;
        }

        internal override PixelDataProvider Wrap(bool copy)
        {
            // The copy flag is ignored; the new provider shares the same source data set.
            return new CompressedPixelData(sourceDataSet);
        }

        internal override PixelDataProvider Subset(IEnumerable<uint> frames, DicomDataSet dataSet)
        {
            // The frame list is not used; the new provider reads from the subset data set.
            return new CompressedPixelData(dataSet);
        }
    }
