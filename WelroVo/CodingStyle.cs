/*
 * Holds coding-style parameters for a Cod or Coc marker segment. They are filled either by
 * Configure from compression options or by Transfer from a BitPlaneCoder, which uses the marker
 * given at construction to decide which fields appear. The style byte gates whether precinct sizes
 * are transferred and read by the nibble accessors. Flags feeds HasPrecincts and the marker checks
 * that IsEligibleLevel, CountIncluded and CountSegments build on.
 */
using System;
using System.Windows;

internal class Band
{
    public byte CodeBlockWidthExp;

    public byte CodeBlockHeightExp;

    public byte Flags;

    public ushort Offset;

    public ushort Layers;

    private ushort segmentLength;

    public byte DecompositionLevels;

    private readonly ChunkTag marker;

    public byte ThreeChannel;

    public byte[] PrecinctSizes;

    public byte ProgressionOrder;

    private byte style;

    public byte WaveletKind;

    public Band(ChunkTag marker)
    {
        this.marker = marker;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public bool HasPrecincts()
    {
        return (this.Flags & 1) > 0;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public bool UsesSopMarkers()
    {
        return (this.Flags & 2) > 0;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public bool UsesEphMarkers()
    {
        return (this.Flags & 4) > 0;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public bool UsesSegmentation()
    {
        return (this.Flags & 8) > 0;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public bool UsesTermination()
    {
        return (this.Flags & 32) > 0;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public bool UsesBypass()
    {
        return (this.style & 2) > 0;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public bool UsesReset()
    {
        return (this.style & 4) > 0;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public PixelDecoder.ComponentLayout ColorSpace()
    {
        return (PixelDecoder.ComponentLayout) this.ThreeChannel;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public WelroVo.Enums.WaveletTransform Wavelet()
    {
        return (WelroVo.Enums.WaveletTransform) this.WaveletKind;
    }

    public void Configure(WelroVo.DicomDataSet dataSet, WelroVo.DicomCodecs.Jpeg2000CompressionOptions options)
    {
        // A precinct size of 0 means no precinct table. SOP and EPH stay off here, so style ends
        // up as 0 or 1.
        bool noPrecincts = options.PrecinctSize == 0;
        bool useSop = false;
        bool useEph = false;
        this.ProgressionOrder = (byte) options.Progression;
        this.Layers = (ushort) options.Layers;
        this.ThreeChannel = dataSet.Planes == 3 ? (byte) 1 : (byte) 0;
        this.CodeBlockWidthExp = 4;
        this.CodeBlockHeightExp = 4;
        this.DecompositionLevels = (byte) options.ActualLevels;
        // Flags stays 0 here; the precinct table is signalled through bit 0 of style instead.
        this.Flags = 0;

        if (!noPrecincts)
        {
            this.PrecinctSizes = new byte[this.DecompositionLevels + 1];
            // One value fills both nibbles, because 17 times n equals n times 16 plus n. If
            // Log2Int returns 7, the byte is 119 (0x77), which LowNibbleAt and HighNibbleAt both
            // read back as 7.
            byte precinctSize = (byte) (17 * DicomHelpers.Log2Int(options.PrecinctSize));
            for (int index = 0; index <= this.DecompositionLevels; index++)
            {
                this.PrecinctSizes[index] = precinctSize;
            }
        }

        // Twelve bytes cover the length, style, progression, layers, three-channel flag, level
        // count, both code-block exponents, Flags and wavelet. The precinct table adds one byte
        // per level plus one, so five levels give 18.
        this.segmentLength = (ushort) (12 + (noPrecincts ? 0 : this.DecompositionLevels + 1));
        this.style = (byte) ((noPrecincts ? 0 : 1) + (useSop ? 2 : 0) + (useEph ? 4 : 0));
        this.WaveletKind = 1;
    }

    public bool MatchesPattern(uint level)
    {
        if (!this.HasPrecincts())
        {
            return false;
        }
        // Returns true only when the precinct flag is set, the level is above 9, and the level is
        // not divisible by 3: 10 and 11 qualify, 12 does not.
        if (level <= 9u)
        {
            return false;
        }
        return level % 3u != 0u;
    }

    public bool IsEligibleLevel(int level)
    {
        // The EPH bit alone makes every level eligible. Otherwise levels from 9 up count unless
        // level % 3 is 1, so 9 and 11 qualify and 10 does not.
        if (this.UsesEphMarkers())
        {
            return true;
        }
        if (!this.HasPrecincts())
        {
            return false;
        }
        if (level < 9)
        {
            return false;
        }
        return level % 3 != 1;
    }

    public int CountIncluded(int start, int count)
    {
        int result = 0;
        // Counts eligible levels in the half-open range from start to start + count; a count of
        // zero or less gives 0.
        for (int level = start; level < start + count; level++)
        {
            if (this.IsEligibleLevel(level))
            {
                result++;
            }
        }
        return result;
    }

    public void Encode(BitPlaneCoder stream)
    {
        this.Transfer(stream, BitPlaneCoder.ProcessingMode.Read);
    }

    public void EncodeWithHeader(BitPlaneCoder stream)
    {
        stream.WriteMarker(this.marker);
        this.Transfer(stream, BitPlaneCoder.ProcessingMode.Write);
    }

    public void Transfer(BitPlaneCoder stream, BitPlaneCoder.ProcessingMode mode)
    {
        stream.TransferUShort(ref this.segmentLength, mode);
        // Only Coc segments carry a component index: two bytes when there are 257 or more
        // components, one byte otherwise.
        if (this.marker == ChunkTag.Coc)
        {
            if (stream.ComponentCount >= 257)
            {
                stream.TransferUShort(ref this.Offset, mode);
            }
            else
            {
                // A local byte is used because the field is a ushort. On read the byte is widened
                // back into the field; on write the field is truncated to one byte.
                byte component = (byte) this.Offset;
                stream.TransferByte(ref component, mode);
                this.Offset = component;
            }
        }
        stream.TransferByte(ref this.style, mode);
        // Progression order, layer count and the three-channel flag appear only in Cod segments.
        if (this.marker == ChunkTag.Cod)
        {
            stream.TransferByte(ref this.ProgressionOrder, mode);
            stream.TransferUShort(ref this.Layers, mode);
            stream.TransferByte(ref this.ThreeChannel, mode);
        }
        stream.TransferByte(ref this.DecompositionLevels, mode);
        stream.TransferByte(ref this.CodeBlockWidthExp, mode);
        stream.TransferByte(ref this.CodeBlockHeightExp, mode);
        stream.TransferByte(ref this.Flags, mode);
        stream.TransferByte(ref this.WaveletKind, mode);
        // The table length depends on DecompositionLevels, which is transferred earlier, so levels
        // + 1 bytes are read or written.
        if ((this.style & 1) > 0)
        {
            stream.TransferBytes(ref this.PrecinctSizes, this.DecompositionLevels + 1, mode);
        }
    }

    public int LowNibbleAt(int level)
    {
        // Without bit 0 of style, every level returns 15. With it, the level must not exceed
        // DecompositionLevels.
        if ((this.style & 1) != 0)
        {
            return this.PrecinctSizes[level] & 15;
        }
        return 15;
    }

    public int HighNibbleAt(int level)
    {
        if ((this.style & 1) != 0)
        {
            // Returns the upper four bits of the entry: for 0x75 this gives 7, while LowNibbleAt
            // gives 5.
            return this.PrecinctSizes[level] >> 4;
        }
        return 15;
    }

    internal int CountSegments(int start, int end)
    {
        int level = start;
        // Scans forward to the first eligible level, stopping at end - 1, and returns how many
        // levels were covered including that one. With only the precinct flag set and end above
        // 11, start 10 finds 11 and returns 2. When end is at most start + 1, the result is 1.
        while (level < end - 1 && !this.IsEligibleLevel(level))
        {
            level++;
        }
        return level - start + 1;
    }
}
