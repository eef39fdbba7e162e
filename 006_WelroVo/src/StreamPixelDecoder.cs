/*
 * Reads uncompressed frames straight from a stream over the pixel data, either a file opened by
 * path or a stream taken from a Part 10 reader during the first encoding phase. A frame is found
 * from a start offset plus a fixed per-frame length, read as bytes, ushorts or uints by bits
 * allocated, expanded from packed byte groups if the data set asks for it, and then cached.
 * Duplicates share the stream through Retain, and disposing closes it.
 */
using System;
using WelroVo;
using System.IO;
using WelroVo.Internal;
using System.Linq;

internal class StreamPixelDecoder : PixelDecoderBase
{
    protected ReopenableStream Reader;
    /// <summary>
    /// Per-frame byte length; 0 means it is taken from the data set on the first decode.
    /// </summary>
    private long basicFrameLength;
    private long firstFrameOffsetOfPixelData;

    internal override PixelDataDecoder Duplicate(bool bIsColour)
    {
        // MemberwiseClone is shallow, so outside the colour branch the copy shares this same
        // Reader.
        StreamPixelDecoder streamPixelDecoder = this.MemberwiseClone() as StreamPixelDecoder;
        if (bIsColour)
        {
            if (this.Reader != null)
            {
                streamPixelDecoder.Reader = this.Reader.Retain();
            }
            PixelDataDecoder.b(streamPixelDecoder);
        }
        return streamPixelDecoder;
    }

    internal void OpenFile(string fn, long efo, long bpf, string tsTo)
    {
        this.SetStream(new FileStream(fn, FileMode.Open, FileAccess.Read, FileShare.Read), efo, bpf);
    }

    internal override PixelImageData DecodeFrame(int frame, DicomDataSet ds, PixelRequest pr, bool WantPixels)
    {
        PixelDataDecoder.b(frame, ds);
        PixelImageData cached;
        if (this.TryGetFrame(frame, out cached, pr, ds))
        {
            return cached;
        }
        if (this.basicFrameLength == 0L)
        {
            this.basicFrameLength = ds.NativeFrameLength;
        }
        // Frames are 1-based: offset 1000, length 512, frame 3 gives 1000 + 2 × 512 = 2024.
        long position = this.firstFrameOffsetOfPixelData + (frame - 1) * this.basicFrameLength;
        Array pixels;
        // Above 16 bits it reads NativeFrameLength / 4 uints, 9 to 16 bits reads / 2 ushorts,
        // otherwise bytes.
        if (ds.BitsAllocated > 8)
        {
            if (ds.BitsAllocated > 16)
            {
                pixels = ImageUtilities.ReadUIntsLocked(this.Reader, position, ds.NativeFrameLength / 4u);
            }
            else
            {
                pixels = ImageUtilities.ReadUShortsLocked(this.Reader, position, ds.NativeFrameLength / 2u);
            }
        }
        else
        {
            pixels = ImageUtilities.ReadBytesLocked(this.Reader, position, ds.NativeFrameLength);
        }
        if (ds.ShouldBe422)
        {
            // Expansion works only on byte data; wider samples throw.
            if (!(pixels is byte[]))
            {
                throw new DicomException(707, ds.EffectivePhotometricInterpretation);
            }
            pixels = this.ExpandPixelBytes(pixels as byte[], ds);
        }
        PixelImageData result = new PixelImageData(pixels, ds);
        this.b(result, frame, ds.FrameCount, ds, pr, WantPixels);
        return result;
    }

    internal override uint GetEncodedLength(FragmentedValueCodec writer, Phase phase, DicomDataSet ds, uint length)
    {
        uint total = 0u;
        // An odd value length is padded to even before use.
        if ((length & 1u) > 0u)
        {
            length++;
        }
        if (phase == Phase.First)
        {
            Part10Reader reader = writer as Part10Reader;
            // The reader's current byte count becomes the first-frame offset, with frame length 0
            // so it is derived later; the count then moves past the value.
            this.SetStream(reader.OpenStream(), reader.ByteCount, 0L);
            uint valueLength = length;
            reader.ByteCount += valueLength;
            if (reader.IsEncapsulatedValue())
            {
                reader.Seek(this.firstFrameOffsetOfPixelData + valueLength, phase);
                reader.PrepareSegment(TagKind.Default2, 16u);
            }
            total += valueLength;
        }
        else if (phase == Phase.Second || phase == Phase.Last)
        {
            total += this.ReadPixels(writer, phase, ds);
        }
        else
        {
            // Other phases report only the padded length.
            total += length;
        }
        return total;
    }

    internal void SetStream(Stream bytes, long firstFrameOffsetOfPixelData, long bpf)
    {
        this.Reader = new ReopenableStream(bytes);
        this.firstFrameOffsetOfPixelData = firstFrameOffsetOfPixelData;
        this.basicFrameLength = bpf;
    }

    private void releaseStream()
    {
        // The lock with the null check means that when releases overlap, the stream is closed
        // once.
        lock (this)
        {
            if (this.Reader != null)
            {
                this.Reader.Close();
                this.Reader = null;
            }
        }
    }

    protected override void Dispose4(bool bDisposing)
    {
        // The stream is released only on an explicit dispose.
        if (bDisposing)
        {
            this.releaseStream();
        }
        base.Dispose4(bDisposing);
    }

    public void Close()
    {
        this.Dispose4(true);
    }

    public StreamPixelDecoder()
    {
    }
}
