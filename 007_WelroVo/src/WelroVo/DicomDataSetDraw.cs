/*
 * Classifies pixel data for drawing and decides which read failures are tolerated. GetDrawType
 * maps the uncompressed photometric interpretation and per-sample byte count to a DrawType, using
 * UsesWideSamples for monochrome data whose BitsAllocated is not 8, 16 or 32.
 * ShouldIgnoreException combines the stream's read behaviours with whether pixel data already
 * holds a value. CreatePixelRequest asks the decompressor for the original transfer syntax for its
 * best request, or falls back to a full-resolution request.
 */
using System;
using System.Linq;
using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomDataSet
    {
        internal bool UsesWideSamples()
        {
            if (BitsAllocated == 8)
                return false;
            if (BitsAllocated == 16)
                return false;
            // True for any BitsAllocated other than 8, 16 or 32, for example 1 or 12.
            return BitsAllocated != 32;
        }

        internal DrawType GetDrawType()
        {
            var bytes = Bytes;
            switch (UncompressedPI)
            {
                case "RGB":
                    if (bytes == 1)
                        return DrawType.RGB;
                    if (bytes == 2)
                        return DrawType.RGB16;
                    return DrawType.UNCHANGED;
                case "BGR":
                    return DrawType.BGR;
                case "YBR_RCT":
                    return DrawType.YBR_RCT;
                case "YBR_ICT":
                    return DrawType.YBR_ICT;
                case "PALETTE COLOR":
                    if (bytes == 1)
                        return DrawType.PALETTE8;
                    if (bytes == 2)
                        return DrawType.PALETTE16;
                    return DrawType.UNCHANGED;
            }
            // Reached only after the exact YBR_RCT and YBR_ICT cases, so other YBR values fall
            // here.
            if (UncompressedPI.StartsWith("YBR"))
                return DrawType.YBR;
            if (!IsMonochrome())
                return DrawType.UNCHANGED;
            // With wide samples, BitsAllocated 1 gives MONO8 and any other value, such as 12,
            // gives MONO32, whatever Bytes is.
            if (UsesWideSamples())
            {
                if (BitsAllocated == 1)
                    return DrawType.MONO8;
                return DrawType.MONO32;
            }
            if (bytes == 1)
                return DrawType.MONO8;
            if (bytes == 2)
                return DrawType.MONO16;
            if (bytes == 4)
                return DrawType.MONO32;
            return DrawType.UNCHANGED;
        }

        private bool ShouldIgnoreException(DicomDataCodec Status, Exception W = null)
        {
            var DicomException = W as DicomException;
            var val = false;

            if (DicomException != null)
            {
                if (Status.GetReadBehaviours().IgnoreExceptions != null)
                    val |= Status.GetReadBehaviours().IgnoreExceptions.Any(t => t == DicomException.Code);

                // Code 58 is tolerated when the stream can seek or pixel data already has a value;
                // code 444 only when ignore-after-pixels applies.
                val |= (DicomException.Code == 58 && (Status.CanSeek() || GetAttributeByKeyword(Keyword.PixelData).ExistsWithValue))
                       || (DicomException.Code == 444 && ShouldIgnoreAfterPixels(Status.GetReadBehaviours()));
            }

            // Applies to every exception, not only DicomException, so once pixel data has a value
            // and IgnoreAfterPixels is set, any failure is ignored.
            val |= ShouldIgnoreAfterPixels(Status.GetReadBehaviours());
            return val;
        }

        private bool ShouldIgnoreAfterPixels(ReadBehaviours Behaviours)
        {
            if (GetAttributeByKeyword(Keyword.PixelData).ExistsWithValue)
                return Behaviours.IgnoreAfterPixels;
            return false;
        }

        internal PixelRequest CreatePixelRequest(System.Drawing.Drawing2D.Matrix Transform, int Frame, RequestType Type)
        {
            // The transform is reduced to a single zoom factor before the request is built.
            return CreatePixelRequest(DicomGlobal.Zoom(Transform), Frame, Type);
        }

        internal PixelRequest CreatePixelRequest(float Zoom, int Frame, RequestType Type)
        {
            DicomCodecs.IDecompressor Compressor = GetDecompressor(OriginalTS, Frame, false);
            if (Compressor != null)
            {
                return Compressor.BestRequest(Zoom, Type, this, Frame);
            }
            // Without a decompressor, a full-resolution request for the given frame and planes is
            // returned.
            return new PixelRequest(PixelRequest.FullResolution, 1, Type, Frame, Planes);
        }
    }
}
