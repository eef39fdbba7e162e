/*
 * Serves imported frames as RGB pixel data, filling a pooled buffer for each frame from an
 * IFrameSource addressed by zero-based frame index.
 */
using System.IO;
using WelroVo;
using WelroVo.Internal;

internal class ImportedRgbSource : FragmentedFrames
    {
        private readonly IFrameSource frameSource;

        internal ImportedRgbSource(IFrameSource source) : base(UidString.FromString("IMPORT"))
        {
            frameSource = source;
        }

        internal override PixelData2 CreateFrame(int frameNumber, DicomDataSet dataSet, PixelRequest request, bool wait)
        {
            PooledBuffers buffers = CreateBuffer(dataSet, request);
            // Frame numbers are 1-based, so the source is asked for frameNumber - 1.
            frameSource.ReadFrame(frameNumber - 1, buffers.ByteBuffer.Buffer);
            return new PixelData2(buffers.ByteBuffer, dataSet, request);
        }

        internal override string GetPhotometricInterpretation(DicomDataSet dataSet)
        {
            return "RGB";
        }

        internal override int GetFrameIndex(int frameNumber)
        {
            return frameNumber - 1;
        }

        internal override PixelDataProvider Wrap(bool copy)
        {
            // The copy flag is ignored; each wrap gets its own clone of the frame source.
            return new ImportedRgbSource(frameSource.Clone());
        }

        internal override Stream OpenFrameStream(int frameNumber, DicomDataSet dataSet)
        {
            // No frame stream exists; frames come only through CreateFrame.
            return null;
        }
    }
