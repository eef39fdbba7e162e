/*
 * Turns each frame of a dataset into a fragment in a target transfer syntax and writes the
 * encapsulated pixel data, returning the number of bytes it accounts for. GetEncodedLength
 * decides, from the offset table handling mode, whether all frames are encoded once ahead of time
 * to fill the offset table, and whether the table is written before the fragments or afterwards by
 * seeking back. EncodeFrames walks the frames in order and adds up fragment positions. EncodeFrame
 * either passes the source frame stream through unchanged or compresses the pixels, and it keeps
 * its last result in OutputStream and LastPlane. Decoding requests are handed on to the codec and
 * source held in State.
 */
#region Imports
using System;
using System.Drawing;
using System.IO;
#endregion
internal class FrameEncoder : PixelDataCodec, PixelDataDecoder.IDecoderOptions {
    internal Stream OutputStream;
    public PixelDataDecoder.RequestOptions GetRequestOptions()
    {
        return State;
    }
    internal PixelDataDecoder.RequestOptions State = new PixelDataDecoder.RequestOptions();
    /// <summary>
    /// A value of -1 means no frame has been encoded yet, because frame indexes here start at 0.
    /// </summary>
    internal int LastPlane = -1;
    internal FrameEncoder(PixelDataDecoder codec, WelroVo.DicomDataSet source, string syntax, string targetUid)
        : base(DicomUid.b(targetUid)) {
        State.Codec = codec;
        State.Source = source;
        transferSyntax = syntax;
        // MaxLength is used as a bit mask on sample values. uint.MaxValue turns masking off.
        State.MaxLength = ImageUtilities.b(targetUid);
    }
    internal override PixelDataDecoder Duplicate(bool deep)
    {
        throw new WelroVo.DicomException(109);
    }
    /// <summary>
    /// Clones the array so the caller's data is not changed, then ANDs each element with MaxLength
    /// cut down to the element's width. For example, a mask of 0x0FFF turns the ushort 0xF123 into
    /// 0x0123. Arrays of other element types are returned as they are, without a copy.
    /// </summary>
    internal Array ApplyBitMask(Array values)
    {
        byte[] bytes = default;
        int byteIndex = default;
        ushort[] words = default;
        int wordIndex = default;
        uint[] longWords = default;
        int longWordIndex = default;
        if (values is byte[])
            for (bytes = values.Clone() as byte[], byteIndex = 0; byteIndex < bytes.Length; byteIndex++)
                bytes[byteIndex] &= (byte)State.MaxLength;
        else if (values is ushort[])
        {
            for (words = values.Clone() as ushort[], wordIndex = 0; wordIndex < words.Length; wordIndex++)
                words[wordIndex] &= (ushort)State.MaxLength;
            return words;
        }
        else if (values is uint[])
        {
            for (longWords = values.Clone() as uint[], longWordIndex = 0; longWordIndex < longWords.Length; longWordIndex++)
                longWords[longWordIndex] &= State.MaxLength;
            return longWords;
        }
        else
        {
            return values;
        }
        return bytes;
    }
    internal override WelroVo.CVRType ValueRepresentation()
    {
        return WelroVo.CVRType.OB;
    }
    internal override int ResolveFragmentIndex(int frame)
    {
        // Turns a 1-based frame number into a 0-based fragment index, so frame 1 maps to 0.
        return frame - 1;
    }
    internal override uint GetEncodedLength(FragmentedValueCodec codec, Phase phase, WelroVo.DicomDataSet dataSet, uint reserved)
    {
        uint length = 0;
        ChunkReader[] chunks = new ChunkReader[dataSet.FrameCount];
        uint[] offsets = null;
        uint tableLength = 0;
        uint tablePosition = 0;
        long position = 0;
        WelroVo.Enums.BasicOffsetTableHandling
         handling = codec.GetBasicOffsetTableHandling();
        // Each frame gets one 4-byte offset entry, so 10 frames need a 40-byte table.
        if (handling != WelroVo.Enums.BasicOffsetTableHandling.Empty)
        {
            tableLength = (uint)(dataSet.FrameCount * 4);
            offsets = new uint[(int)(tableLength / 4)];
        }
        // Both of these modes encode every frame without writing, only to learn the offsets before
        // the table goes out. CompressAndCache keeps the chunks for the write pass, while
        // CompressTwice encodes them again.
        if (handling == WelroVo.Enums.BasicOffsetTableHandling.CompressAndCache || handling == WelroVo.Enums.BasicOffsetTableHandling.CompressTwice)
        {
            this.EncodeFrames(codec, dataSet, chunks, offsets, false);
        }
        if (handling == WelroVo.Enums.BasicOffsetTableHandling.Seek)
        {
            // Records where the table belongs and skips FrameCount + 2 four-byte words, leaving
            // room to fill it in later. With 3 frames, the skip is 20 bytes.
            if (phase != Phase.Third)
            {
                Part10Reader reader = codec as Part10Reader;
                tablePosition = (uint)reader.GetFixedSize(phase);
                reader.Seek(tablePosition + (dataSet.FrameCount + 2) * 4, phase);
            }
        }
        else
        {
            length += PixelDataCodec.ReadOffsetEntries(codec, phase, offsets, tableLength);
        }
        // Frames are written only in the second phase. Otherwise they are measured when the stream
        // offset is positive.
        if (codec.GetStreamOffset() > 0 || phase == Phase.Second)
        {
            length += (uint)this.EncodeFrames(codec, dataSet, chunks, offsets, phase == Phase.Second);
        }
        // Offsets are now known, so this seeks back to the reserved table, writes the entries, and
        // returns to the end position.
        if (handling == WelroVo.Enums.BasicOffsetTableHandling.Seek)
        {
            position = (uint)codec.GetFixedSize(phase);
            (codec as Part10Reader).Seek(tablePosition, phase);
            length += PixelDataCodec.ReadOffsetEntries(codec, phase, offsets, tableLength);
            (codec as Part10Reader).Seek(position, phase);
        }
        // Writes the closing 16-bit value 0xE0DD and counts the length the call returns.
        length += codec.WriteUInt16(phase, 0xE0dd);
        return length;
    }
    private long EncodeFrames(FragmentedValueCodec codec, WelroVo.DicomDataSet dataSet, ChunkReader[] chunks, uint[] offsets, bool write)
    {
        long position = default;
        long limit = default;
        int frame = default;
        Action release = default;
        ChunkReader chunk = default;
        object options = default;
        Stream stream = default;
        // Compression options are looked up per transfer syntax and stay null if none are stored.
        if (codec.UserData.ContainsKey(codec.TransferSyntax))
        {
            options = codec.UserData[codec.TransferSyntax];
        }
        position = 0;
        // The limit is set in megabytes and defaults to 4096 MB, which is 4,294,967,296 bytes. Any
        // frame that would start at or past this limit throws, because offsets are stored as uint.
        limit = WelroVo.DicomGlobal.GetRegWord("BOT_LIMIT_MB", 4096) * 1048576L;
        for (frame = 0; frame < dataSet.FrameCount; frame++)
        {
            if (codec.GetBasicOffsetTableHandling() != WelroVo.Enums.BasicOffsetTableHandling.Empty)
            {
                if (position < limit)
                {
                    offsets[frame] = (uint)position;
                }
                else
                {
                    throw new WelroVo.DicomException(561, limit);
                }
            }
            release = null;
            if (chunks[frame] == null)
            {
                stream = (this.EncodeFrame(codec.ValueBuffer, frame, options, dataSet, false, out release));
                chunk = new ChunkReader(stream, 0, stream.Length);
            }
            else
            {
                chunk = chunks[frame];
            }
            // The position moves on by the value ImageUtilities.a gives for the chunk length, plus
            // 8 bytes per fragment.
            position += ImageUtilities.a(chunk.Length) + 8L;
            if (write)
            {
                PixelDataDecoder.b(codec, Phase.Second, chunk);
                // The chunk is dropped once written, so it is not held for the rest of the loop.
                chunks[frame] = null;
            }
            else if (codec.GetBasicOffsetTableHandling() == WelroVo.Enums.BasicOffsetTableHandling.CompressAndCache)
            {
                chunks[frame] = chunk;
            }
            // The decoded source frame is disposed only after its chunk has been written or
            // cached.
            if (release != null)
            {
                release();
            }
        }
        return position;
    }
    internal virtual Stream EncodeFrame(CompressionPlanner planner, int frame, object options, WelroVo.DicomDataSet dataSet, bool cache, out Action release)
    {
        Array pixels = default;
        WelroVo.DicomDataSet source = default;
        MemoryStream output = default;
        byte[] planes = default;
        int pixelCount = default;
        byte[] interleaved = default;
        WelroVo.DicomImage image = default;
        Size size = default;
        FrameReleaser releaser = default;
        WelroVo.WriteBehaviours
         behaviours = default;
        WelroVo.DicomCodecs.CompressionArguments
         arguments = default;
        release = null;
        // If the same frame is asked for again, the last compressed stream is returned without
        // compressing it a second time.
        if (OutputStream != null && frame == LastPlane)
        {
            return OutputStream;
        }
        // When the syntax is unchanged, the existing encoded frame is passed through. That call
        // takes a 1-based frame number, hence frame + 1.
        if (planner.sourceSyntax == planner.targetSyntax && State.Codec is PixelDataCodec && !planner.syntaxChanged)
        {
            return (State.Codec as PixelDataCodec).GetFrameStream(frame + 1, State.Source);
        }
        source = ImageUtilities.e(planner.targetSyntax) || ImageUtilities.d(planner.targetSyntax) ? State.Source : dataSet;
        // Converts planar data (all of plane 0, then plane 1, then plane 2) into pixel-interleaved
        // triples. With 4 pixels, interleaved[3..5] comes from planes[1], planes[5] and planes[9].
        if (dataSet.Planes > 1 && dataSet.PlanarConfig == 1 && planner.compressor.NeedsPlanarConfigTransform)
        {
            planes = this.d(frame + 1, source, null, true).ByteData();
            size = dataSet.Size;
            pixelCount = size.Width * size.Height;
            interleaved = ImageUtilities.NewByteArray(pixelCount * 3);
            for (int index = 0; index < pixelCount; index++)
            {
                interleaved[index * 3] = planes[index];
                interleaved[index * 3 + 1] = planes[pixelCount + index];
                interleaved[index * 3 + 2] = planes[pixelCount * 2 + index];
            }
            pixels = interleaved;
        }
        else
        {
            // The releaser holds the decoded frame so the caller can dispose it through release
            // once the compressed data is no longer needed.
            releaser = new FrameReleaser();
            releaser.Frame = this.b(frame + 1, source, null, cache);
            pixels = releaser.Frame.RawArray();
            release = new Action(releaser.Release);
        }
        if (State.MaxLength != uint.MaxValue)
        {
            pixels = ApplyBitMask(pixels);
        }
        output = new MemoryStream();
        image = new WelroVo.DicomImage(source);
        try
        {
            behaviours = planner.metaInfo == null ? new WelroVo.WriteBehaviours() : planner.metaInfo.GetWriteBehaviours();
            arguments = new WelroVo.DicomCodecs.CompressionArguments(image, pixels, output, planner.targetSyntax, options, behaviours);
            planner.compressor.Compress(arguments);
        }
        finally { if (image != null) ((IDisposable)image).Dispose(); }
        // Pads the output to an even length, so 1001 bytes becomes 1002.
        output.Seek(0, SeekOrigin.End);
        if ((output.Position & 1) > 0)
            output.WriteByte(0);
        OutputStream = output;
        LastPlane = frame;
        return output;
    }
    internal override uint GetComponentCount(WelroVo.DicomDataSet dataSet)
    {
        // Returns 2 when more than 8 bits are allocated per sample, otherwise 1.
        return State.Source.BitsAllocated > 8 ? 2U : 1;
    }
    internal override void SetPlane(int plane, WelroVo.DicomDataSet dataSet)
    {
        State.Codec.SetPlane(plane, dataSet);
    }
    internal override uint GetStoredLength(WelroVo.DicomDataSet dataSet, string syntax)
    {
        // Always reports uint.MaxValue, whatever the dataset and syntax are.
        return uint.MaxValue;
    }
    internal override string GetPhotometric(WelroVo.DicomDataSet dataSet)
    {
        return State.ResolveInterpretation(dataSet);
    }
    internal override PixelImageData DecodeFrame(int frame, WelroVo.DicomDataSet dataSet, WelroVo.Internal.PixelRequest request, bool cache)
    {
        // In named mode the frame is decoded here with State. Otherwise the stored codec decodes
        // it from the stored source.
        if (State.UseNamedMode)
        {
            return (this.b(frame, dataSet, request, State));
        }
        else
        {
            return State.Codec.DecodeFrame(frame, State.Source, request, cache);
        }
    }
    #region Nested Types
    /// <summary>
    /// Holds a decoded frame so that a bound Release delegate can dispose it later.
    /// </summary>
    private sealed class FrameReleaser
    {
        public PixelImageData Frame;
        public FrameReleaser()
        {
        }
        internal void Release()
        {
            Frame.Dispose();
        }
    }
    #endregion
}
