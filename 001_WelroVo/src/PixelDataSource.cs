/// <summary>
/// Abstract base for pixel-data sources of a DICOM data set: subclasses decode frames through
/// ReadFrame, and this class converts the results to byte, ushort or uint arrays, caches them per
/// resolution level and writes frames out through a DicomCodec. Frame numbers are one-based
/// throughout, and cache slots are indexed by frame minus one. FrameCache is shared by the read
/// helpers, EnsureFrameCache, TryGetCachedFrame and the clearing methods. The static CreateReader
/// and CreateFromSource pick a concrete subclass from the data set, the codec and global settings.
/// DecompressFramesParallel fans ReadFrame out over worker threads, each filling its own slots of
/// one shared result array.
/// </summary>
internal abstract class PixelDataSource : System.IDisposable
{
    internal bool IsActive;
    /// <summary>
    /// One cache per resolution level, indexed by PixelRequest.Level, where level 0 is used when
    /// there is no request; each holds one slot per frame.
    /// </summary>
    protected ArrayCache<DecodedFrame>[] FrameCache;
    protected string TransferSyntax;
    /// <summary>
    /// Cached result of GetPhotometricInterpretation; once it is non-null it is returned without
    /// being worked out again.
    /// </summary>
    private string photometricInterpretation;
    private static byte[] pairBuffer;

    internal abstract DecodedFrame ReadFrame(int frame, WelroVo.DicomDataSet dataSet, WelroVo.Internal.PixelRequest request);

    internal abstract PixelDataSource Configure(bool value);

    internal abstract uint ComputeFrameLength(WelroVo.DicomDataSet dataSet);

    internal abstract uint ComputeSyntaxLength(WelroVo.DicomDataSet dataSet, string syntax);

    internal abstract uint WriteElement(DicomCodec codec, ScanMode category, WelroVo.DicomDataSet dataSet, uint length);

    internal abstract PixelDataSource WithFrames(System.Collections.Generic.IEnumerable<uint> frames, WelroVo.DicomDataSet dataSet);

    /// <summary>
    /// Chooses the output element type from BitsAllocated: 8 or fewer goes to ReadFrameAsUInt16,
    /// which yields byte pixels; 9 to 16 goes to ReadFrameAsByte, which yields ushort pixels;
    /// anything larger goes to ReadFrameAsArray, which yields uint pixels.
    /// </summary>
    internal virtual DecodedFrame ReadFrameByBitDepth(int frame, WelroVo.DicomDataSet dataSet, WelroVo.Internal.PixelRequest request)
    {
        int bitsAllocated = dataSet.BitsAllocated;
        if (bitsAllocated <= 8)
        {
            return this.ReadFrameAsUInt16(frame, dataSet, request);
        }
        if (bitsAllocated <= 16)
        {
            return this.ReadFrameAsByte(frame, dataSet, request);
        }
        return this.ReadFrameAsArray(frame, dataSet, request);
    }

    internal virtual ValueRepresentation GetSyntaxKind()
    {
        return syntaxKind;
    }

    internal virtual void SetSyntaxKind(ValueRepresentation value)
    {
        syntaxKind = value;
    }

    /// <summary>
    /// Returns 1 when the stored syntax kind equals the value 20290 and 2 otherwise; the write
    /// paths pass this code to every codec transfer call.
    /// </summary>
    internal uint GetSyntaxCode(WelroVo.DicomDataSet dataSet)
    {
        if (GetSyntaxKind() == (ushort)20290)
        {
            return 1u;
        }
        return 2u;
    }

    internal virtual string GetTransferSyntax()
    {
        return TransferSyntax;
    }

    /// <summary>
    /// The length is in bytes, either for the requested area or for a whole expanded frame, and is
    /// divided into elements, so 1000 bytes at 16 bits gives 500 ushorts and at 32 bits gives 250
    /// uints.
    /// </summary>
    protected System.Array AllocatePixelArray(WelroVo.DicomDataSet dataSet, WelroVo.Internal.PixelRequest request)
    {
        uint length;
        if (request != null)
        {
            length = dataSet.GetPixelBufferLength(request);
        }
        else
        {
            uint num = (uint)dataSet.ExpandedFrameLength;
            length = num;
        }
        if (dataSet.BitsAllocated <= 8)
        {
            return DicomUtilities.AllocateBytes(length);
        }
        if (dataSet.BitsAllocated <= 16)
        {
            return DicomUtilities.AllocateUShorts(length / 2u);
        }
        return DicomUtilities.AllocateUInts(length / 4u);
    }

    /// <summary>
    /// Validates the frame number, decodes it, narrows int[] or ushort[] pixels to a byte array,
    /// then stores the result in the frame cache; byte pixels pass through unchanged.
    /// </summary>
    internal DecodedFrame ReadFrameAsUInt16(int frame, WelroVo.DicomDataSet dataSet, WelroVo.Internal.PixelRequest request)
    {
        ValidateFrameNumber(frame, dataSet);
        var decoded = this.ReadFrame(frame, dataSet, request);
        if (decoded.Pixels is int[] intPixels)
        {
            decoded = new DecodedFrame(DicomUtilities.ToByteArray(intPixels), dataSet);
        }
        else if (decoded.Pixels is ushort[] wordPixels)
        {
            decoded = new DecodedFrame(DicomUtilities.ToByteArray(wordPixels), dataSet);
        }
        EnsureFrameCache(decoded, frame, dataSet.FrameCount, dataSet);
        return decoded;
    }

    /// <summary>
    /// Same path as ReadFrameAsUInt16, but int[] and byte[] pixels are turned into a ushort array
    /// instead.
    /// </summary>
    internal DecodedFrame ReadFrameAsByte(int frame, WelroVo.DicomDataSet dataSet, WelroVo.Internal.PixelRequest request)
    {
        ValidateFrameNumber(frame, dataSet);
        var decoded = this.ReadFrame(frame, dataSet, request);
        if (decoded.Pixels is int[] intPixels)
        {
            decoded = new DecodedFrame(DicomUtilities.ToUShortArray(intPixels), dataSet);
        }
        else if (decoded.Pixels is byte[] bytePixels)
        {
            decoded = new DecodedFrame(DicomUtilities.ToUShortArray(bytePixels), dataSet);
        }
        EnsureFrameCache(decoded, frame, dataSet.FrameCount, dataSet);
        return decoded;
    }

    /// <summary>
    /// Widens ushort or byte pixels to uint and always wraps the result in a new DecodedFrame
    /// before caching it.
    /// </summary>
    internal DecodedFrame ReadFrameAsArray(int frame, WelroVo.DicomDataSet dataSet, WelroVo.Internal.PixelRequest request)
    {
        ValidateFrameNumber(frame, dataSet);
        System.Array pixels = this.ReadFrame(frame, dataSet, request).Pixels;
        if (pixels is ushort[] array)
        {
            pixels = DicomUtilities.ToUIntArray(array);
        }
        else if (pixels is byte[] array2)
        {
            pixels = DicomUtilities.ToUIntArray(array2);
        }
        var result = new DecodedFrame(pixels, dataSet);
        EnsureFrameCache(result, frame, dataSet.FrameCount, dataSet);
        return result;
    }

    /// <summary>
    /// Writes one item header, the group 0xFFFE and element 0xE000 followed by a 32-bit length, and
    /// then the data padded to an even length. With 5 data bytes the length field says 6, 5 bytes
    /// are written, then one zero byte. Returns the total that the codec reports for the writes.
    /// </summary>
    protected static uint WriteEncapsulatedItems(DicomCodec codec, ScanMode category, byte[] data)
    {
        uint num = 0u;
        uint num2 = (uint)(data.Length % 2);
        num += codec.WriteUInt16Value(category, (ushort)0xFFFE, ReadOptions.Default);
        num += codec.WriteUInt16Value(category, (ushort)0xE000, ReadOptions.Default);
        uint num3 = (uint)data.Length;
        uint num4 = num3 + num2;
        num += codec.TransferUInt32(category, ref num4, ReadOptions.Default);
        num += codec.TransferByteArray(category, ref data, num3, ReadOptions.Default);
        if (num2 > 0)
        {
            byte[] array = new byte[1];
            num += codec.TransferByteArray(category, ref array, 1u, ReadOptions.Default);
        }
        return num;
    }

    /// <summary>
    /// In ScanMode.Medium nothing is written and only the computed length is returned. Otherwise
    /// each frame, from 1 to FrameCount, is fetched and passed to the codec, and the byte counts
    /// are added up.
    /// </summary>
    protected virtual uint WriteEncapsulatedFrames(DicomCodec codec, ScanMode category, WelroVo.DicomDataSet dataSet)
    {
        uint frameLength = dataSet.NativeFrameLength;
        int frameCount = dataSet.FrameCount;
        if (category == ScanMode.Medium)
        {
            return this.ComputeSyntaxLength(dataSet, codec.transferSyntax);
        }
        uint num = 0u;
        bool shouldBe422 = dataSet.ShouldBe422;
        Logger.LogDirectional(codec, ScanMode.Small, WelroVo.Enums.LogLevel.L_DEBUG, "Frame Length = " + frameLength.ToString());
        // This mode is used only when width, height, planes and bytes are all odd and the codec is
        // compressed; frames are then written in pairs so that odd frame lengths join without
        // padding between them.
        bool oddFrames = dataSet.Size.Width % 2 > 0
            && dataSet.Size.Height % 2 > 0
            && dataSet.Planes % 2 > 0
            && dataSet.Bytes % 2 > 0
            && codec.isCompressed;
        byte lastByte = 0;
        bool padded = false;
        for (int i = 1; i <= frameCount; i++)
        {
            Logger.LogDirectional(codec, ScanMode.Small, WelroVo.Enums.LogLevel.L_DEBUG, "Starting to Transfer Frame " + i.ToString());
            System.Array array = null;
            // For other categories the array stays null and is handed to the codec as it is.
            if (category == ScanMode.Small || category == ScanMode.Large)
            {
                if (shouldBe422)
                {
                    byte[] bytes = this.ReadFrameAsUInt16(i, dataSet, null).GetBytes();
                    // The 4:2:2 case reads byte pixels and packs every six bytes into four before
                    // transfer.
                    array = InterleaveRgbPlanes(frameLength, bytes);
                }
                else if (category == ScanMode.Small)
                {
                    var pixelRequest = new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.FullArea, 1f, WelroVo.Enums.RequestType.Synchronous, i, dataSet.Planes);
                    array = this.ReadFrame(i, dataSet, pixelRequest).Pixels;
                }
            }
            if (!oddFrames)
            {
                num += codec.TransferArray(category, ref array, frameLength, ReadOptions.Default, this.GetSyntaxCode(dataSet));
            }
            else if (frameLength % 2u > 0u && i % 2 == 1)
            {
                byte[] head = DicomUtilities.AllocateBytes(frameLength - 1u);
                DicomUtilities.CopyBlock(array, 0, head, 0, frameLength - 1u);
                lastByte = (byte)array.GetValue((int)frameLength - 1);
                num += codec.TransferByteArrayChecked(category, ref head, frameLength - 1u, ReadOptions.Default, this.GetSyntaxCode(dataSet));
                // If the last frame is odd-numbered, no later frame will carry the held byte, so
                // it is sent with a zero pad byte to keep the total even.
                if (i == frameCount)
                {
                    byte[] tail = new byte[] { lastByte, 0 };
                    num += codec.TransferByteArrayChecked(category, ref tail, 2u, ReadOptions.Default, this.GetSyntaxCode(dataSet));
                    padded = true;
                }
            }
            else
            {
                // The next frame is prefixed with the byte held back from the previous frame.
                byte[] shifted = DicomUtilities.AllocateBytes(frameLength + 1u);
                shifted[0] = lastByte;
                DicomUtilities.CopyBlock(array, 0, shifted, 1, frameLength);
                num += codec.TransferByteArrayChecked(category, ref shifted, frameLength + 1u, ReadOptions.Default, this.GetSyntaxCode(dataSet));
            }
        }
        // Adds one zero byte when the frame length and the frame count are both odd and no pad has
        // been written yet. For example, 3 frames of 9 bytes give 27 bytes plus 1 pad.
        if (!padded && ((long)frameLength & frameCount & 1L) > 0L)
        {
            byte pad = 0;
            num += codec.TransferByte(category, ref pad, ReadOptions.Default);
        }
        return num;
    }

    /// <summary>
    /// Reads six source bytes per step and writes four, in the order 0, 3, 1, 2, for length/4
    /// steps. The source must therefore hold at least 1.5 times length bytes.
    /// </summary>
    internal static System.Array InterleaveRgbPlanes(uint length, byte[] source)
    {
        byte[] array = DicomUtilities.AllocateBytes(length);
        int num = 0;
        int num2 = 0;
        uint num3 = 0u;
        while (num3 < length / 4u)
        {
            array[num2++] = source[num];
            array[num2++] = source[num + 3];
            array[num2++] = source[num + 1];
            array[num2++] = source[num + 2];
            num += 6;
            num3++;
        }
        return array;
    }

    /// <summary>
    /// Drops every cached level at once, under a lock on the data set.
    /// </summary>
    internal virtual void ClearFrameCache(WelroVo.DicomDataSet dataSet)
    {
        lock (dataSet)
        {
            FrameCache = null;
        }
    }

    internal virtual void ClearFrameSlots(int frame, WelroVo.DicomDataSet dataSet)
    {
        lock (dataSet)
        {
            if (FrameCache != null)
            {
                var caches = FrameCache;
                for (int i = 0; i < caches.Length; i++)
                {
                    var cache = caches[i];
                    if (cache != null)
                    {
                        // The same frame is cleared at every level. The one-based frame number is
                        // converted to the zero-based cache index.
                        cache.SetItem(frame - 1, null);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Asks a decompressor for the syntax only when IsNativeTransferSyntax returns true. It falls
    /// back to the data set's effective value if that gives null or empty.
    /// </summary>
    internal virtual string GetPhotometricInterpretation(WelroVo.DicomDataSet dataSet)
    {
        if (photometricInterpretation != null)
        {
            return photometricInterpretation;
        }
        if (DicomUtilities.IsNativeTransferSyntax(GetTransferSyntax()))
        {
            var decompressor = dataSet.GetDecompressor(GetTransferSyntax(), 1, false);
            if (decompressor != null)
            {
                photometricInterpretation = decompressor.DecompressedPhotmetricInterpretation(dataSet);
            }
        }
        if (string.IsNullOrEmpty(photometricInterpretation))
        {
            photometricInterpretation = dataSet.EffectivePhotometricInterpretation;
        }
        return photometricInterpretation;
    }

    protected virtual void DisposeResources(bool disposing)
    {
    }

    /// <summary>
    /// DisposeResources does nothing in this class; subclasses that hold resources override it.
    /// </summary>
    public void Dispose()
    {
        DisposeResources(true);
        System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Skipped for PixelDataReader instances. The array grows to at least level+1, and only the new
    /// slots get fresh caches sized to frameCount. For example, with length 2 and level 4 it is
    /// resized to 5 and slots 2 to 4 are created. Exceptions are caught here, so the caller still
    /// receives the decoded frame.
    /// </summary>
    internal virtual void EnsureFrameCache(DecodedFrame decoded, int frame, int frameCount, WelroVo.DicomDataSet dataSet)
    {
        if (this is PixelDataReader)
        {
            return;
        }
        int level;
        if (decoded.Request != null)
        {
            level = decoded.Request.Level;
        }
        else
        {
            level = 0;
        }
        try
        {
            lock (this)
            {
                if (FrameCache == null || level >= FrameCache.Length)
                {
                    int start = 0;
                    int size = level + 1;
                    if (FrameCache == null)
                    {
                        start = 0;
                        FrameCache = new ArrayCache<DecodedFrame>[size];
                    }
                    else
                    {
                        start = FrameCache.Length;
                        size = System.Math.Max(size, FrameCache.Length);
                        System.Array.Resize(ref FrameCache, size);
                    }
                    for (int i = start; i < size; i++)
                    {
                        FrameCache[i] = new ArrayCache<DecodedFrame>(frameCount);
                    }
                }
                if (level < FrameCache.Length)
                {
                    FrameCache[level].SetItem(frame - 1, decoded);
                }
            }
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// A hit needs a stored frame at the requested level whose area contains the requested area.
    /// The requested area is first clipped to the full area and shrunk by 0.0001 on each side, so
    /// areas that are equal within that margin still count as contained.
    /// </summary>
    internal virtual bool TryGetCachedFrame(int frame, out DecodedFrame decoded, WelroVo.Internal.PixelRequest request, WelroVo.DicomDataSet dataSet)
    {
        int num = ((request != null) ? request.Level : 0);
        if (FrameCache == null || FrameCache.Length <= num || FrameCache[num] == null || FrameCache[num].GetItem(frame - 1) == null)
        {
            decoded = null;
            return false;
        }
        decoded = FrameCache[num].GetItem(frame - 1);
        var val = (request != null) ? request.Area : WelroVo.Internal.PixelRequest.FullArea;
        val.Intersect(WelroVo.Internal.PixelRequest.FullArea);
        val.Inflate(new System.Drawing.SizeF(-0.0001f, -0.0001f));
        var containsArea = (decoded.Request != null) ? decoded.Request.Area : WelroVo.Internal.PixelRequest.FullArea;
        if (!containsArea.Contains(val))
        {
            decoded = null;
        }
        return decoded != null;
    }

    /// <summary>
    /// Accepts frame numbers 1 to FrameCount and throws a DicomException with code 82 for anything
    /// else, including any frame number when FrameCount is 0.
    /// </summary>
    protected static void ValidateFrameNumber(int frame, WelroVo.DicomDataSet dataSet)
    {
        if (frame < 1 || frame > dataSet.FrameCount)
        {
            throw new WelroVo.DicomException((DicomCodec)null, 82);
        }
    }

    /// <summary>
    /// Worker body for one contiguous frame range. Each worker writes only its own slots of the
    /// shared Frames array, so no locking is needed. Failures go to SetException, and the
    /// completion handle is signalled even after an error.
    /// </summary>
    private void DecompressFrameRange(object state)
    {
        var context = (FrameRangeContext)state;
        try
        {
            int num = context.StartFrame;
            while (num <= context.EndFrame)
            {
                context.Frames[num - 1] = this.ReadFrame(num, context.DataSet, null).Pixels;
                num++;
            }
        }
        catch (System.Exception ex)
        {
            Logger.LogMessage(null, WelroVo.Enums.LogLevel.L_ERROR, "Exception in DecompressFrameRange");
            Logger.LogMessage(null, WelroVo.Enums.LogLevel.L_ERROR, ex.StackTrace);
            Logger.LogMessage(null, WelroVo.Enums.LogLevel.L_ERROR, ex.ToString());
            context.SetException(ex);
        }
        finally
        {
            if (context.CompletionHandle != null)
            {
                context.CompletionHandle.Set();
            }
        }
    }

    internal virtual System.Array DecompressFramesParallel(WelroVo.DicomDataSet dataSet)
    {
        FrameRangeContext args = null;
        int frameCount = dataSet.FrameCount;
        // The thread count is capped at the frame count, so no range is empty.
        int val = System.Math.Min(WelroVo.DicomGlobal.ThreadCount, frameCount);
        System.Threading.Thread[] array = new System.Threading.Thread[val];
        System.Array[] array2 = new System.Array[frameCount];
        var errors = new DicomUtilities.ErrorHolder();
        for (long num = 0L; num < val; num++)
        {
            args = new FrameRangeContext();
            args.ErrorState = errors;
            args.Frames = array2;
            // The ranges are contiguous and computed in long arithmetic. With 10 frames and 3
            // threads they are 1 to 3, 4 to 6 and 7 to 10.
            args.StartFrame = (int)(num * frameCount / val) + 1;
            args.EndFrame = (int)((num + 1L) * frameCount / val);
            args.DataSet = dataSet;
            // With a single range there is no thread, and the work runs on the calling thread.
            if (val == 1)
            {
                this.DecompressFrameRange(args);
            }
            else
            {
                array[num] = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(this.DecompressFrameRange));
                array[num].Priority = System.Threading.Thread.CurrentThread.Priority;
                array[num].Start(args);
            }
        }
        // Every worker is joined before errors are checked, so the array is complete when the
        // method returns or throws.
        if (val > 1)
        {
            foreach (var thread in array)
            {
                thread.Join();
            }
        }
        DicomUtilities.ThrowIfFailed(errors);
        return array2;
    }

    /// <summary>
    /// Decodes every frame with a full-area synchronous request and discards the pixels; only the
    /// side effects of ReadFrame matter here.
    /// </summary>
    internal virtual void PreloadFrames(WelroVo.DicomDataSet dataSet)
    {
        for (int num = 1; num <= dataSet.FrameCount; num++)
        {
            var arg = new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.FullArea, 1f, WelroVo.Enums.RequestType.Synchronous, num, dataSet.Planes);
            System.Array pixels = this.ReadFrame(num, dataSet, arg).Pixels;
        }
    }

    static PixelDataSource()
    {
        pairBuffer = DicomUtilities.AllocateBytes(2L);
    }

    protected static void ReleaseCache(PixelDataSource source)
    {
        source.FrameCache = null;
    }

    /// <summary>
    /// The checks run in order, and the first one that matches decides the subclass.
    /// </summary>
    internal static PixelDataSource CreateReader(DicomCodec codec, uint length, WelroVo.DicomDataSet dataSet)
    {
        // When the length is one third of the full native size, for example 2 frames of 300 bytes
        // with length 200, and there is one sample per pixel over three planes, the photometric
        // interpretation is set to MONOCHROME2.
        if (length == (uint)(dataSet.FrameCount * (long)dataSet.NativeFrameLength) / 3u
            && (dataSet.GetIntValue(WelroVo.Enums.Keyword.SamplesPerPixel, 1) & 0xF) == 1
            && dataSet.Planes == 3)
        {
            dataSet.Add(WelroVo.Enums.Keyword.PhotometricInterpretation, (object)"MONOCHROME2");
        }
        // A nested element shorter than full native size is treated as JPEG Baseline encapsulated
        // data unless the FailOnBadIcons setting is non-zero.
        if (length < (uint)(dataSet.FrameCount * (long)dataSet.NativeFrameLength)
            && codec.GetDepth() > 0
            && WelroVo.DicomGlobal.GetRegWord("FailOnBadIcons", 0) == 0)
        {
            return new JpegEncapsulatedFrames(WelroVo.DicomUIDs.TransferSyntaxes.JPEGBaseline);
        }
        bool flag = codec.isBigEndian;
        // The encapsulated path is turned off for nested data of defined length that is at least
        // full native size; uint.MaxValue is the DICOM undefined length.
        if (codec.GetDepth() > 0
            && length != uint.MaxValue
            && (long)length >= (long)dataSet.NativeFrameLength * dataSet.FrameCount)
        {
            flag = false;
        }
        if (dataSet.NeedsWordPixels())
        {
            return new Jpeg2000Codec();
        }
        if (flag)
        {
            // Transfer syntaxes that fail IsNativeTransferSyntax are recorded as "UNKNOWN". The
            // subclass then depends on whether the codec can rewind.
            string text = DicomUtilities.IsNativeTransferSyntax(codec.transferSyntax) ? codec.transferSyntax : "UNKNOWN";
            if (!codec.CanRewind())
            {
                return new EncapsulatedFrames2(text);
            }
            return new EncapsulatedFrames3(text);
        }
        if (WelroVo.DicomGlobal.GetRegWord("UseSinglePixelDataArray", 0) > 0 || WelroVo.DicomGlobal.UsePixelCache)
        {
            return new NativeFrameCodec();
        }
        // This mirrors the odd-dimension condition in WriteEncapsulatedFrames but without the
        // bytes check.
        if (dataSet.Size.Width % 2 > 0
            && dataSet.Size.Height % 2 > 0
            && dataSet.Planes % 2 > 0
            && codec.isCompressed)
        {
            return new NativeFrameCodec();
        }
        if (!codec.CanRewind() || codec.isCompressed)
        {
            return new FrameCollection();
        }
        return new PixelDataReader2();
    }

    /// <summary>
    /// Uses FrameCollection unless the UseSinglePixelDataArray setting is positive, then converts
    /// the source array into frames.
    /// </summary>
    internal static PixelDataSource CreateFromSource(object source, string syntax, WelroVo.DicomDataSet dataSet, bool copy)
    {
        PixelDataWriter result;
        if (WelroVo.DicomGlobal.GetRegWord("UseSinglePixelDataArray", 0) <= 0)
        {
            result = new FrameCollection();
        }
        else
        {
            result = new NativeFrameCodec();
        }
        result.ConvertArrayToFrames(source, syntax, dataSet, false);
        return result;
    }

    private ValueRepresentation syntaxKind = ValueRepresentation.Create((ushort)8224);

    protected PixelDataSource()
    {
    }

    /// <summary>
    /// One context is created per frame range; all of them share the same Frames array and error
    /// holder.
    /// </summary>
    private class FrameRangeContext : DicomUtilities.AsyncOperation
    {
        internal WelroVo.DicomDataSet DataSet;

        internal int StartFrame;

        internal int EndFrame;

        internal System.Array[] Frames;

        public FrameRangeContext()
        {
        }
    }
}
