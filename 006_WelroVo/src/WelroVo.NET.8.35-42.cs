/// <summary>
/// Supplies encapsulated pixel data to the codec layer from four kinds of source: fragments parsed
/// from a data set or pushed in through Notify, a callback that returns one stream per frame,
/// fragments copied item by item from a source stream while their layout is recorded, and an
/// IFrameSource that fills decode buffers directly. Frame numbers arrive 1-based, and each
/// ResolveFragmentIndex maps frame n to fragment group n-1. Both GetEncodedLength overrides record
/// fragments only in Phase.First, reading items while the element stays 57344 and recording each
/// one through AddFragmentAt. After parsing, a global event lets ValidateFragments hand the
/// fragments and offset table to a handler that may replace them.
/// </summary>
internal class EncapsulatedPixelReader : PixelDataCodec, IStatusSink {
    internal EncapsulatedPixelReader(string transferSyntax) : base(DicomUid.b(transferSyntax)) {
    }
    /// <summary>
    /// Each notification replaces all recorded fragments with one built from data; data that is not
    /// a byte array reaches AppendFragment as null through the as cast.
    /// </summary>
    public void Notify(object data, string description, WelroVo.DicomDataSet dataSet, bool last) {
        FragmentGroups.Clear();
        AppendFragment(data as byte[]);
    }
    internal override int ResolveFragmentIndex(int frame) {
        return frame - 1;
    }
    internal override PixelDataDecoder Duplicate(bool copyState) {
        // MemberwiseClone is shallow, so the clone shares every reference-typed field with this
        // instance unless copyState applies the extra state calls.
        EncapsulatedPixelReader clone = MemberwiseClone() as EncapsulatedPixelReader;
        if (copyState) {
            CopyStateFrom(clone);
            PixelDataDecoder.b(clone);
        }
        return clone;
    }
    internal override uint GetEncodedLength(FragmentedValueCodec source, Phase phase, WelroVo.DicomDataSet dataSet, uint length) {
        uint offset = 0u;
        uint total = ReadPixelData(source, phase, dataSet, ref offset);
        // Later phases add SumFragmentLengths to the header length instead of reading the items
        // again.
        if (phase != Phase.First) {
            total += SumFragmentLengths(source, phase, dataSet);
            return total;
        }
        ushort element = 57344;
        // Reading stops at the first element other than 57344, after its header has been counted,
        // or when the source no longer reports an encapsulated value.
        while (element == 57344 && source.IsEncapsulatedValue()) {
            uint itemLength = 0u;
            // The byte count before the item header becomes the fragment's recorded position.
            long position = source.ByteCount;
            total += source.WriteUInt16AndUInt32(phase, ref element, ref itemLength);
            if (element != 57344) {
                break;
            }
            byte[] data = ImageUtilities.NewByteArray((long)itemLength);
            total += source.ReadByteArrayDispatch(phase, ref data, itemLength, TagKind.Default2, 1u);
            // In JPEG Baseline data, a marker byte 255 in the second position but not the first
            // sends the fragment through ImageUtilities.a in byte pairs; fragments that start with
            // 255 are kept as read.
            if (itemLength >= 2u && data[0] != 255 && data[1] == 255 && TransferSyntaxUid() == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPEGBaseline) {
                for (int index = 0; index < data.Length; index += 2) {
                    ImageUtilities.a<byte>(ref data[index], ref data[index + 1]);
                }
            }
            AddFragmentAt(new ChunkReader(data), position);
        }
        WelroVo.DicomGlobal.RaiseValidateFragments(this, dataSet);
        return total;
    }
    internal void ValidateFragments(System.Action<WelroVo.EventArguments.ValidateFragmentsArgs> handler, WelroVo.DicomDataSet dataSet) {
        // Handlers get plain streams, one list per fragment group, plus a copy of the offset
        // table, so list or table edits reach this reader only when Modified is set.
        System.Collections.Generic.List<System.Collections.Generic.List<System.IO.Stream>> fragments = new System.Collections.Generic.List<System.Collections.Generic.List<System.IO.Stream>>();
        foreach (System.Collections.Generic.List<ChunkReader> group in FragmentGroups) {
            fragments.Add(new System.Collections.Generic.List<System.IO.Stream>(System.Linq.Enumerable.Select(group, chunk => chunk.BaseStream)));
        }
        WelroVo.EventArguments.ValidateFragmentsArgs args = new WelroVo.EventArguments.ValidateFragmentsArgs();
        args.Fragments = fragments;
        if (FrameOffsets != null) {
            args.BasicOffsetTable = FrameOffsets.Clone() as uint[];
        }
        args.DataSet = dataSet;
        handler.Invoke(args);
        if (!args.Modified) {
            return;
        }
        // The handler's table and fragments replace the current ones wholesale, and each stream
        // becomes a ChunkReader from offset 0 over its full Length.
        FrameOffsets = args.BasicOffsetTable;
        FragmentGroups.Clear();
        foreach (System.Collections.Generic.List<System.IO.Stream> streams in args.Fragments) {
            System.Collections.Generic.List<ChunkReader> group = new System.Collections.Generic.List<ChunkReader>();
            FragmentGroups.Add(group);
            foreach (System.IO.Stream stream in streams) {
                group.Add(new ChunkReader(stream, 0L, stream.Length));
            }
        }
    }
}
internal class CallbackPixelSource : PixelDataCodec {
    internal System.Func<int, System.IO.Stream> FrameProvider;
    internal CallbackPixelSource(string transferSyntax, System.Func<int, System.IO.Stream> frameProvider) : base(DicomUid.b(transferSyntax)) {
        FrameProvider = frameProvider;
        // Frame 1 is fetched at construction so its start can be checked; a failed check throws
        // DicomException 709 with the transfer syntax.
        CurrentStream = FrameProvider.Invoke(1);
        if (!WelroVo.DicomCodecs.CodecGlobal.CheckDecompressStart(CurrentStream, transferSyntax)) {
            throw new WelroVo.DicomException(709, transferSyntax);
        }
    }
    internal System.IO.Stream CurrentStream { get; set; }
    internal override System.IO.Stream GetFrameStream(int frame, WelroVo.DicomDataSet dataSet) {
        System.IO.Stream stream;
        // Frame 1 reuses the constructor's stream until Attach clears it; every other request
        // calls FrameProvider again.
        if (frame == 1 && CurrentStream != null) {
            stream = CurrentStream;
        } else {
            stream = FrameProvider.Invoke(frame);
        }
        // Odd lengths get one zero byte appended: a 1001-byte stream comes back as a 1002-byte
        // ConcatenatedStream.
        if (stream.Length % 2L != 1L) {
            return stream;
        }
        ConcatenatedStream padded = new ConcatenatedStream();
        padded.AddSegment(stream);
        padded.AddSegment(new System.IO.MemoryStream(new byte[1]));
        return padded;
    }
    internal override void Attach(WelroVo.DicomDataSet dataSet) {
        // After Attach, frame 1 is also fetched from FrameProvider.
        lock (dataSet) {
            base.Attach(dataSet);
            CurrentStream = null;
        }
    }
    internal override int ResolveFragmentIndex(int frame) {
        return frame - 1;
    }
}
internal class StreamPixelReader : PixelDataReader {
    private readonly System.IO.Stream sourceStream;
    internal StreamPixelReader(System.IO.Stream stream, string transferSyntax) : base(transferSyntax) {
        this.sourceStream = stream;
    }
    internal override uint GetEncodedLength(FragmentedValueCodec source, Phase phase, WelroVo.DicomDataSet dataSet, uint length) {
        FragmentedValueCodec writer = dataSet.Reader;
        uint total = 0u;
        // Only Phase.Second and Phase.Last delegate to the base class; any other later phase
        // counts zero.
        if (phase != Phase.First) {
            if (phase == Phase.Second || phase == Phase.Last) {
                total = base.GetEncodedLength(source, phase, dataSet, length);
            }
            return total;
        }
        total += PixelDataDecoder.b(writer, uint.MaxValue);
        ushort element = 57344;
        uint itemLength = 0u;
        bool offsetsRead = false;
        while (element == 57344) {
            // Each item header read from source is also written to the data set's Reader with
            // Phase.Second, so that value mirrors the items as they are parsed.
            total += source.WriteUInt16AndUInt32(phase, ref element, ref itemLength);
            writer.WriteUInt16AndUInt32(Phase.Second, ref element, ref itemLength);
            if (element != 57344) {
                break;
            }
            if (!offsetsRead) {
                // The first item is the offset table at four bytes per entry, so an item length of
                // 16 gives four offsets; the reader then opens sourceStream at the value length
                // after the table.
                FrameOffsets = ImageUtilities.NewUIntArray((long)(itemLength / 4u));
                for (int index = 0; index < itemLength / 4u; index++) {
                    total += source.ReadUInt32Value(phase, ref FrameOffsets[index], TagKind.Default2);
                    writer.ReadUInt32Value(Phase.Second, ref FrameOffsets[index], TagKind.Default2);
                }
                offsetsRead = true;
                Open(sourceStream, writer.ValueLength, 0L);
            } else {
                // The chunk's start is taken from ValueLength before CopyFragments advances it.
                ChunkReader chunk = new ChunkReader(sourceStream, writer.ValueLength, (long)itemLength);
                source.CopyFragments(writer, itemLength);
                // The fragment is flushed before it is recorded, because recording may read its
                // bytes; the write position is then put back at the end.
                writer.WriteValue(TagKind.Default2, Phase.Second, true);
                // The position backs up over the fragment and 8 more bytes, relative to
                // dataOffset: ValueLength 1208, item length 100 and dataOffset 100 give 1000.
                AddFragmentAt(chunk, writer.ValueLength - itemLength - 8L - dataOffset);
                sourceStream.Position = writer.ValueLength;
            }
            total += itemLength;
        }
        // A final flush covers the header that ended the loop.
        writer.WriteValue(TagKind.Default2, Phase.Second, true);
        return total;
    }
    internal override void Release() {
        ReopenableStream.ReopenFile(ref cacheStream);
        // The recorded fragments are bound again, item by item, to the reopened stream.
        long position = dataOffset;
        // position and finished pass by reference through every ChunkReader, so slots are walked
        // frame by frame and fragment by fragment in recorded order.
        bool finished = false;
        for (int frame = 0; frame < FragmentGroups.Count; frame++) {
            for (int index = 0; index < FragmentGroups[frame].Count; index++) {
                FragmentGroups[frame][index] = new ChunkReader(cacheStream, ref position, ref finished);
            }
        }
    }
}
internal class FrameSourceImage : PixelDataCodec {
    private readonly WelroVo.IFrameSource frameSource;
    internal FrameSourceImage(WelroVo.IFrameSource source) : base(DicomUid.b("IMPORT")) {
        this.frameSource = source;
    }
    internal override PixelImageData DecodeFrame(int frame, WelroVo.DicomDataSet dataSet, WelroVo.Internal.PixelRequest request, bool cache) {
        BufferSet buffers = this.b(dataSet, request);
        // The frame source is 0-based, so frame 1 is read as index 0.
        this.frameSource.ReadFrame(frame - 1, buffers.ByteBuffer.c);
        return new PixelImageData(buffers.ByteBuffer, dataSet, request);
    }
    internal override string GetPhotometric(WelroVo.DicomDataSet dataSet) {
        // The photometric interpretation is fixed, whatever the data set holds.
        return "RGB";
    }
    internal override int ResolveFragmentIndex(int frame) {
        return frame - 1;
    }
    internal override PixelDataDecoder Duplicate(bool copyState) {
        // copyState is ignored; each duplicate wraps a clone of the frame source.
        return new FrameSourceImage(this.frameSource.Clone());
    }
    internal override System.IO.Stream GetFrameStream(int frame, WelroVo.DicomDataSet dataSet) {
        // Pixels come straight from the frame source, so there is no encoded stream to return.
        return null;
    }
}
