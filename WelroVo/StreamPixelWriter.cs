/*
 * Writes pixel data held in a separate stream: default mode copies the value across, and Small and
 * Large modes transfer frames.
 */
using System.IO;
using WelroVo;

internal class StreamPixelWriter : StreamPixelData {
    private readonly Stream stream;

    internal StreamPixelWriter(Stream source) {
        stream = source;
    }

    internal override uint ReadFrame(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet, uint valueLength) {
        DataElementCodec source = dataSet.elementSource;
        uint written = 0u;
        // An odd value length is padded to even, so 1001 becomes 1002, and the padded length is
        // the one counted.
        if ((valueLength & 1u) > 0u) {
            valueLength++;
        }
        if (mode == ScanMode.Default) {
            written += PixelDataProvider.CountBytes(source, valueLength);
            SetStream(stream, source.bytesWritten, 0L);
            codec.CopyTo(source, valueLength);
            source.WriteValue(TagKind.Default2, ScanMode.Small, true);
            written += valueLength;
        } else if (mode == ScanMode.Small || mode == ScanMode.Large) {
            written += TransferFrames(codec, mode, dataSet);
        } else {
            written += valueLength;
        }
        return written;
    }

    /// <summary>
    /// Reopens Source through SynchronizedStream, replacing the reference.
    /// </summary>
    internal override void Reset() {
        SynchronizedStream.ReopenFile(ref Source);
    }
}
