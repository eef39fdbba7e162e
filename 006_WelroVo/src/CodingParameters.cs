/*
 * Reads or writes a segment made of a two-byte length followed by fixed-size entries spread across
 * six parallel arrays. ProcessSegment serves both directions through one sequence of ByteStream
 * transfer calls, so the byte order is the same when reading and writing. WriteSegment differs
 * from ReadSegment only in emitting the ProgressionOrderChange marker first. The header's
 * component count decides whether the band and quantizer fields take one byte or two.
 */
using System;
using System.Windows;

internal class CodingParameters
{
    public ushort[] Quantizers;

    public ushort[] Bands;

    private ByteStream byteStream;

    public ushort SegmentLength;

    public ushort[] Offsets;

    public byte[] Flags;

    public byte[] Tags;

    public byte[] Prefixes;

    public void ReadSegment(ByteStream stream)
    {
        this.ProcessSegment(stream, ByteStream.AccessMode.Read);
    }

    public void WriteSegment(ByteStream stream)
    {
        stream.WriteMarker(ImageFlag.ProgressionOrderChange);
        this.ProcessSegment(stream, ByteStream.AccessMode.Write);
    }

    public void ProcessSegment(ByteStream stream, ByteStream.AccessMode mode)
    {
        this.byteStream = stream;
        this.byteStream.Transfer(ref this.SegmentLength, mode);
        // Subtracting 2 removes the length field's own bytes. An entry is 7 bytes: three one-byte
        // fields, a two-byte offset, and a one-byte band and quantizer. When there are 257 or more
        // components the band and quantizer widen to two bytes each, making 9. For example, a
        // length of 16 leaves 14 bytes, which is two 7-byte entries; any remainder is dropped by
        // the integer division.
        int size = this.SegmentLength - 2;
        int entrySize = stream.Header.Components < 257 ? 7 : 9;
        int count = size / entrySize;

        // Only reading allocates the arrays. When writing, the arrays must already hold at least
        // count entries, because count is derived from SegmentLength.
        if (mode == ByteStream.AccessMode.Read)
        {
            this.Prefixes = ImageUtilities.NewByteArray(count);
            this.Bands = ImageUtilities.NewUShortArray(count);
            this.Offsets = ImageUtilities.NewUShortArray(count);
            this.Tags = ImageUtilities.NewByteArray(count);
            this.Quantizers = ImageUtilities.NewUShortArray(count);
            this.Flags = ImageUtilities.NewByteArray(count);
        }

        for (int index = 0; index < count; index++)
        {
            this.byteStream.Transfer(ref this.Prefixes[index], mode);
            if (stream.Header.Components >= 257)
            {
                this.byteStream.Transfer(ref this.Bands[index], mode);
            }
            else
            {
                this.byteStream.TransferAsByte(ref this.Bands[index], mode);
            }
            this.byteStream.Transfer(ref this.Offsets[index], mode);
            this.byteStream.Transfer(ref this.Tags[index], mode);
            if (stream.Header.Components >= 257)
            {
                this.byteStream.Transfer(ref this.Quantizers[index], mode);
            }
            else
            {
                this.byteStream.TransferAsByte(ref this.Quantizers[index], mode);
            }
            this.byteStream.Transfer(ref this.Flags[index], mode);
        }
    }
}
