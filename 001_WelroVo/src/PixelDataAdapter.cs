/// <summary>
/// Wraps another PixelDataSource and serves its frames unchanged, rendered through a DrawType, or
/// rescaled by Slope and Intercept with pixel-padding handling. On the write path, WriteElement
/// hands off to WriteEncapsulatedFrames unless the codec's syntax passes IsNativeTransferSyntax.
/// When it passes, WriteElement encodes each frame through EncodeFrame and writes the frames as
/// items after an offset table, either seeking back to fill that table or buffering every frame
/// until the table is written. EncodeFrame reads pixels back through this adapter's own read
/// methods, optionally masks them, compresses them, and keeps only the most recent result in
/// CachedFrame and CachedFrameIndex.
/// </summary>
internal class PixelDataAdapter : PixelDataSource {
    internal PixelDataSource Source;
    internal WelroVo.DicomDataSet Dataset;
    internal float Intercept;
    internal bool HasDrawType;
    internal WelroVo.DrawType DrawType;
    internal byte[] CachedFrame;
    /// <summary>
    /// With Slope 1 and Intercept 0, ReadFrame returns the source frame untouched unless a DrawType
    /// is set.
    /// </summary>
    internal float Slope = 1f;
    /// <summary>
    /// uint.MaxValue means no mask, so EncodeFrame calls ApplyBitMask only when the constructor
    /// stored a different value.
    /// </summary>
    internal uint TransferSyntax2 = 4294967295u;
    /// <summary>
    /// A single-entry cache; -1 together with a null CachedFrame means nothing is cached yet.
    /// </summary>
    internal int CachedFrameIndex = -1;

    internal PixelDataAdapter() {
    }

    internal PixelDataAdapter(PixelDataSource source, WelroVo.DicomDataSet dataSet, string transferSyntax) {
        this.Source = source;
        this.Dataset = dataSet;
        this.TransferSyntax = transferSyntax;
        // The value from GetMaxPixelValue is later ANDed into every encoded sample by
        // ApplyBitMask.
        this.TransferSyntax2 = DicomUtilities.GetMaxPixelValue(transferSyntax);
    }

    internal override PixelDataSource Configure(bool value) {
        // Reconfiguring an adapter is not supported; every call throws error 109.
        throw new WelroVo.DicomException(109);
    }

    internal override uint ComputeFrameLength(WelroVo.DicomDataSet dataSet) {
        // The answer comes from the adapter's own Dataset, not the dataSet argument: 2 when more
        // than 8 bits are allocated, otherwise 1.
        if (this.Dataset.BitsAllocated > 8) {
            return 2u;
        }

        return 1u;
    }

    internal override uint ComputeSyntaxLength(WelroVo.DicomDataSet dataSet, string transferSyntax) {
        if (DicomUtilities.IsNativeTransferSyntax(transferSyntax)) {
            return uint.MaxValue;
        }

        // The total is computed in long and then rounded up to an even byte count, for example 5
        // frames of 3 bytes give 15, then 16, and 16 stays 16.
        return (uint)(((long)dataSet.NativeFrameLength * dataSet.FrameCount + 1L) & -2L);
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal override ValueRepresentation GetSyntaxKind() {
        if (DicomUtilities.IsNativeTransferSyntax(this.GetTransferSyntax())) {
            return ValueRepresentation.Create(20290);
        }

        return WelroVo.DicomAttribute.ResolveVr(this.Dataset, this.GetTransferSyntax());
    }

    internal override uint WriteElement(DicomCodec codec, ScanMode category, WelroVo.DicomDataSet dataSet, uint length) {
        uint written = 0u;
        string syntax = codec.transferSyntax;

        if (!DicomUtilities.IsNativeTransferSyntax(syntax)) {
            written += this.WriteEncapsulatedFrames(codec, category, dataSet);
            return written;
        }

        byte[][] frames = new byte[dataSet.FrameCount][];
        ulong[] offsets = null;
        bool writeImmediately = false;
        uint tableLength = 0u;
        uint offset = 0u;
        uint tablePosition = 0u;
        uint endPosition = 0u;
        // The table is dropped only when the OmitBOT behaviour is set and the codec cannot seek
        // back to patch it in.
        bool omitTable = codec.writeBehaviours.OmitBOT && !codec.CanRewind();

        if (!omitTable) {
            // The table gets one slot per frame, so 3 frames give a tableLength of 12.
            tableLength = (uint)(dataSet.FrameCount * 4);
            offsets = new ulong[(int)(tableLength / 4u)];
            offset = 0u;
        }

        object compressionState = null;
        if (codec.extraValues.ContainsKey(syntax)) {
            compressionState = codec.extraValues[syntax];
        }

        if (omitTable) {
            // These three writes produce an empty table item with length 0, so no offsets follow
            // it.
            written += codec.WriteUInt16Value(category, 65534, ReadOptions.a);
            written += codec.WriteUInt16Value(category, 57344, ReadOptions.a);
            written += codec.WriteUInt32Value(category, 0u, ReadOptions.a);
        } else if (codec.CanRewind() && category != ScanMode.Medium) {
            StoreMessageBase message = codec as StoreMessageBase;
            tablePosition = (uint)message.GetPosition(category);
            message.Seek(tablePosition + (dataSet.FrameCount + 2) * 4, category);
        }

        // Frames are written and released inside the loop when the codec can rewind or no table is
        // needed; otherwise every encoded frame stays in memory until the table has been written.
        writeImmediately = codec.CanRewind() | omitTable;
        offset = 0u;

        for (int frame = 0; frame < dataSet.FrameCount; frame++) {
            if (!omitTable) {
                offsets[frame] = offset;
            }

            frames[frame] = this.EncodeFrame(codec.registry, frame, compressionState, dataSet);
            // Each offset counts the even-rounded frame plus its 8-byte item header, so a
            // 1001-byte first frame puts the second frame at offset 1010.
            offset += DicomUtilities.RoundUpToEven(frames[frame].Length) + 8u;

            if (writeImmediately) {
                written += PixelDataSource.WriteEncapsulatedItems(codec, category, frames[frame]);
                frames[frame] = null;
            }
        }

        // tablePosition is nonzero only when room was reserved above, so the end is remembered
        // before seeking back to write the table.
        if (tablePosition > 0u) {
            endPosition = (uint)codec.GetPosition(category);
            (codec as StoreMessageBase).Seek(tablePosition, category);
        }

        if (!omitTable) {
            written += codec.WriteUInt16Value(category, 65534, ReadOptions.a);
            written += codec.WriteUInt16Value(category, 57344, ReadOptions.a);
            written += codec.DispatchUInt32(category, ref tableLength, ReadOptions.a);

            if (tableLength > 0u) {
                for (int index = 0; index < tableLength / 4u; index++) {
                    written += codec.TransferUInt64(category, ref offsets[index], ReadOptions.a);
                }
            }
        }

        // After the table is patched in, writing resumes after the last frame.
        if (endPosition > 0u) {
            (codec as StoreMessageBase).Seek(endPosition, category);
        }

        // In the buffering path the offsets are already known, so the table goes first and the
        // held frames follow it.
        if (!writeImmediately) {
            for (int frame = 0; frame < dataSet.FrameCount; frame++) {
                written += PixelDataSource.WriteEncapsulatedItems(codec, category, frames[frame]);
                frames[frame] = null;
            }
        }

        // Closes the item sequence after the last frame.
        written += codec.WriteUInt16Value(category, 65534, ReadOptions.a);
        written += codec.WriteUInt16Value(category, 57565, ReadOptions.a);
        written += codec.WriteUInt16Padding(category, 4, ReadOptions.a);
        return written;
    }

    internal virtual byte[] EncodeFrame(CompressionPlan plan, int frame, object state, WelroVo.DicomDataSet dataSet) {
        // Repeated requests for the same frame reuse the last compressed bytes instead of
        // compressing again.
        if (this.CachedFrame != null && frame == this.CachedFrameIndex) {
            return this.CachedFrame;
        }

        // When the target syntax matches the source and the source already holds encapsulated
        // frames, the stored bytes are returned directly. GetFrameBytes takes a 1-based index, and
        // this path skips both the mask and the cache.
        if (plan.SourceSyntax == plan.TargetSyntax && this.Source is EncapsulatedFrames) {
            return (this.Source as EncapsulatedFrames).GetFrameBytes(frame + 1, this.Dataset);
        }

        System.Array pixels;

        // Planar data is interleaved for compressors that require it. With a 2x2 image,
        // planeLength is 4 and pixel 1 takes planar[1], planar[5] and planar[9]. The loop assumes
        // exactly three planes.
        if (dataSet.Planes > 1 && dataSet.PlanarConfig == 1 && plan.Compressor.NeedsPlanarConfigTransform) {
            byte[] planar = this.ReadFrameAsUInt16(frame + 1, dataSet, null).ad();
            System.Drawing.Size size = dataSet.Size;
            int planeLength = size.Width * size.Height;
            byte[] interleaved = DicomUtilities.AllocateBytes(planeLength * 3);

            for (int index = 0; index < planeLength; index++) {
                interleaved[index * 3] = planar[index];
                interleaved[index * 3 + 1] = planar[planeLength + index];
                interleaved[index * 3 + 2] = planar[planeLength * 2 + index];
            }

            pixels = interleaved;
        } else {
            pixels = this.ReadFrameByBitDepth(frame + 1, dataSet, null).yd;
        }

        // Masking works on a copy, so the source frame's arrays are not modified.
        if (this.TransferSyntax2 != uint.MaxValue) {
            pixels = this.ApplyBitMask(pixels);
        }

        System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
        WelroVo.DicomCodecs.CompressionArguments arguments = new WelroVo.DicomCodecs.CompressionArguments(dataSet, pixels, memoryStream, plan.TargetSyntax, state);
        plan.Compressor.Compress(arguments);
        // Compressed output is padded to an even length, for example 1001 bytes become 1002, which
        // matches the RoundUpToEven used for offsets.
        memoryStream.Seek(0L, System.IO.SeekOrigin.End);

        if ((memoryStream.Position & 1L) > 0L) {
            memoryStream.WriteByte(0);
        }

        byte[] result = memoryStream.ToArray();
        // The cache holds only the latest frame, so alternating between two frames recompresses
        // each time.
        this.CachedFrame = result;
        this.CachedFrameIndex = frame;
        return result;
    }

    internal override void ClearFrameSlots(int frame, WelroVo.DicomDataSet dataSet) {
        this.Source.ClearFrameSlots(frame, dataSet);
    }

    internal override string GetPhotometricInterpretation(WelroVo.DicomDataSet dataSet) {
        // A set DrawType overrides the source's photometric interpretation with the enum's name.
        if (this.HasDrawType) {
            return this.DrawType.ToString();
        }

        return this.Source.GetPhotometricInterpretation(this.Dataset);
    }

    /// <summary>
    /// Each supported array type is cloned and masked with the value truncated to its element
    /// width; any other array type is returned as is.
    /// </summary>
    internal System.Array ApplyBitMask(System.Array values) {
        if (values is byte[]) {
            byte[] bytes = values.Clone() as byte[];

            for (int index = 0; index < bytes.Length; index++) {
                bytes[index] &= (byte)this.TransferSyntax2;
            }

            return bytes;
        }

        if (values is ushort[]) {
            ushort[] words = values.Clone() as ushort[];

            for (int index = 0; index < words.Length; index++) {
                words[index] &= (ushort)this.TransferSyntax2;
            }

            return words;
        }

        if (values is uint[]) {
            uint[] longs = values.Clone() as uint[];

            for (int index = 0; index < longs.Length; index++) {
                longs[index] &= this.TransferSyntax2;
            }

            return longs;
        }

        return values;
    }

    internal override DecodedFrame ReadFrame(int frame, WelroVo.DicomDataSet dataSet, WelroVo.Internal.PixelRequest request) {
        // Without a DrawType, frames pass straight through to the source, and Slope and Intercept
        // are ignored.
        if (!this.HasDrawType) {
            return this.Source.ReadFrame(frame, this.Dataset, request);
        }

        // A non-default DrawType renders the whole image into an 8-bit buffer sized by
        // ExpandedFrameLength, with a row stride of width times planes.
        if (this.DrawType != default(WelroVo.DrawType)) {
            byte[] buffer = DicomUtilities.AllocateBytes(dataSet.ExpandedFrameLength);
            WelroVo.DicomImage image = new WelroVo.DicomImage(this.Dataset);
            System.Drawing.Rectangle area = new System.Drawing.Rectangle(new System.Drawing.Point(0, 0), image.Size);
            System.Drawing.Size size = dataSet.Size;
            image.Render(buffer, null, area, this.DrawType, new System.Drawing.Drawing2D.Matrix(), area, size.Width * dataSet.Planes, 3, 8, null, false, WelroVo.DicomImage.LookupTables2.High, frame, true, null, false, false);
            return new DecodedFrame(buffer, dataSet);
        }

        if (this.Slope == 1d && this.Intercept == 0d) {
            return this.Source.ReadFrame(frame, this.Dataset, request);
        }

        WelroVo.DicomAttribute paddingValue = this.Dataset[WelroVo.Enums.Keyword.PixelPaddingValue];
        WelroVo.DicomAttribute paddingLimit = this.Dataset[WelroVo.Enums.Keyword.PixelPaddingRangeLimit];

        // A near-zero intercept, such as 1e-7, is snapped to exactly 0.
        if (System.Math.Abs(this.Intercept) < 1e-06) {
            this.Intercept = 0f;
        }

        // With no padding value, every sample is rescaled. For example, Slope 2 and Intercept 10
        // turn 100 into 210.
        if (!paddingValue.Exists) {
            if (this.Dataset.BitsAllocated <= 8) {
                byte[] scaledBytes = DicomUtilities.AllocateBytes(dataSet.ExpandedFrameLength);
                byte[] sourceBytes = this.Source.ReadFrameAsUInt16(frame, dataSet, request).ad();

                for (int index = 0; index < dataSet.ExpandedFrameLength; index++) {
                    scaledBytes[index] = (byte)(sourceBytes[index] * this.Slope + this.Intercept);
                }

                return new DecodedFrame(scaledBytes, dataSet);
            }

            ushort[] sourceWords = this.Source.ReadFrameAsByte(frame, dataSet, request).ae();
            ushort[] scaledWords = DicomUtilities.AllocateUShorts(sourceWords.Length);
            uint wordCount = dataSet.ExpandedFrameLength / 2u;

            // A PixelRepresentation of 0 treats samples as unsigned. Otherwise each word is
            // reinterpreted as signed, so 0xFFFF scales as -1.
            if (this.Dataset.PixelRepresentation <= 0) {
                for (uint index = 0u; index < wordCount; index++) {
                    scaledWords[(int)index] = (ushort)(sourceWords[(int)index] * this.Slope + this.Intercept);
                }
            } else {
                for (uint index = 0u; index < wordCount; index++) {
                    scaledWords[(int)index] = (ushort)((short)sourceWords[(int)index] * this.Slope + this.Intercept);
                }
            }

            return new DecodedFrame(scaledWords, dataSet);
        }

        // From here a padding value exists. 8-bit data is still rescaled without any padding
        // check.
        if (this.Dataset.BitsAllocated <= 8) {
            byte[] scaledBytes = DicomUtilities.AllocateBytes(dataSet.ExpandedFrameLength);
            byte[] sourceBytes = this.Source.ReadFrameAsUInt16(frame, dataSet, request).ad();

            for (int index = 0; index < dataSet.ExpandedFrameLength; index++) {
                scaledBytes[index] = (byte)(sourceBytes[index] * this.Slope + this.Intercept);
            }

            return new DecodedFrame(scaledBytes, dataSet);
        }

        ushort[] values = this.Source.ReadFrameAsByte(frame, dataSet, request).ae();
        ushort[] result = DicomUtilities.AllocateUShorts(values.Length);
        uint count = dataSet.ExpandedFrameLength / 2u;

        // Samples inside the inclusive range from lowest to highest are replaced, not rescaled.
        // Without a range limit, highest equals lowest, so only the exact padding value matches.
        if (this.Dataset.PixelRepresentation > 0) {
            short lowest = paddingValue.GetInt16Value();
            short highest = paddingLimit.ExistsWithValue ? paddingLimit.GetInt16Value() : lowest;
            ushort paddingOutput;

            // For MONOCHROME1, padded samples become 2^BitsStored - 1, for example 4095 with 12
            // stored bits.
            if (dataSet.EffectivePhotometricInterpretation == "MONOCHROME1") {
                paddingOutput = (ushort)(System.Math.Pow(2d, (double)this.Dataset.BitsStored) - 1d);
            } else {
                paddingOutput = (ushort)(System.Math.Pow(2d, (double)this.Dataset.BitsStored) * -1d);
            }

            for (uint index = 0u; index < count; index++) {
                short value = (short)values[(int)index];

                // Only samples outside the padding range go through Slope and Intercept.
                if (value < lowest || value > highest) {
                    result[(int)index] = (ushort)(value * this.Slope + this.Intercept);
                } else {
                    result[(int)index] = paddingOutput;
                }
            }
        } else {
            // The unsigned branch reads padding values as ushort and compares samples without
            // reinterpretation.
            ushort lowest = paddingValue.GetUInt16Value();
            ushort highest = paddingLimit.ExistsWithValue ? paddingLimit.GetUInt16Value() : lowest;
            ushort paddingOutput;

            if (dataSet.EffectivePhotometricInterpretation == "MONOCHROME1") {
                paddingOutput = (ushort)(System.Math.Pow(2d, (double)this.Dataset.BitsStored) - 1d);
            } else {
                // Padded samples become 0 unless the image is MONOCHROME1.
                paddingOutput = 0;
            }

            for (uint index = 0u; index < count; index++) {
                ushort value = values[(int)index];

                if (value < lowest || value > highest) {
                    result[(int)index] = (ushort)(value * this.Slope + this.Intercept);
                } else {
                    result[(int)index] = paddingOutput;
                }
            }
        }

        return new DecodedFrame(result, dataSet);
    }
}
