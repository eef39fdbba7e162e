using System;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using WelroVo;
using WelroVo.Internal;


internal class StreamPixelReader : StreamFrameReader
{
    private readonly Stream sourceStream;

    internal StreamPixelReader(Stream source)
    {
        this.sourceStream = source;
    }

    internal override uint GetDataLength(DicomElementCodec codec, Alignment2 alignment, DicomDataSet dataSet, uint length)
    {
        DicomElementCodec reader = dataSet.Reader;
        uint total = 0;

        // Odd lengths are raised to the next even value before being read or copied.
        if ((length & 1u) > 0)
        {
            length++;
        }

        if (alignment == Alignment2.Left)
        {
            total += PixelDataSource.b(reader, length);
            // The stream is attached before the bytes are copied so the reader's current length
            // marks where the pixel data begins.
            this.SetStream(this.sourceStream, reader.Length, 0L);
            codec.CopyTo(reader, length);
            reader.WriteElementValue(ByteOrder.a, Alignment2.Center, true);
            total += length;
        }
        else if (alignment == Alignment2.Center || alignment == Alignment2.Justify)
        {
            total += this.ReadPixelData(codec, alignment, dataSet);
        }
        else
        {
            total += length;
        }
        return total;
    }

    internal override void ReleaseResources()
    {
        RefCountedFileStream.ReopenFileStream(ref this.stream);
    }
}
