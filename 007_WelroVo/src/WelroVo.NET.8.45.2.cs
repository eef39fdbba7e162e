/*
 * Holds JPEG 2000 coding style parameters, in either the default layout or the per-component
 * layout picked by the constructor's mode, and moves them to and from a WaveletReconstructor. For
 * encoding, Initialize fills the fields from the data set and options, then ReadCodingStyle emits
 * the marker and the fields. For decoding, WriteCodingStyle fills them from the stream. Both
 * directions go through TransferFields, so one field order serves reading and writing, and the bit
 * tests and precinct getters then work on whatever was loaded.
 */
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

internal class Jpeg2000CodingStyle
{
    public byte CodeBlockWidthExp;

    public byte CodeBlockHeightExp;

    public byte CodingFlags;

    public ushort TileIndex;

    public ushort LayerCount;

    private ushort segmentLength;

    public byte DecompositionLevels;

    /// <summary>
    /// Fixed at construction; decides which extra fields TransferFields moves and which marker
    /// ReadCodingStyle writes.
    /// </summary>
    private readonly CodecMode mode;

    public byte ColorTransformFlag;

    public byte[] PrecinctSizes;

    public byte ProgressionOrder;

    private byte styleFlags;

    public byte WaveletFilterCode;

    public Jpeg2000CodingStyle(CodecMode mode)
    {
        this.mode = mode;
    }

    /// <summary>
    /// Each of these tests one bit of CodingFlags (1, 2, 4, 8, 32); the precinct tests below use
    /// styleFlags instead.
    /// </summary>
    public bool UsesSopMarkers() {
          return (this.CodingFlags & 1) > 0;
    }

    public bool UsesEphMarkers() {
          return (this.CodingFlags & 2) > 0;
    }

    public bool UsesTermination() {
          return (this.CodingFlags & 4) > 0;
    }

    public bool UsesSegmentation() {
          return (this.CodingFlags & 8) > 0;
    }

    public bool UsesVerticalCausal() {
          return (this.CodingFlags & 32) > 0;
    }

    public bool UsesDefaultPrecincts() {
          return (this.styleFlags & 2) > 0;
    }

    public bool UsesCustomPrecincts() {
          return (this.styleFlags & 4) > 0;
    }

    /// <summary>
    /// Casts the raw byte to the enum without checking its range.
    /// </summary>
    public PixelDecoderBase.PixelMode ColorTransform() {
          return (PixelDecoderBase.PixelMode)this.ColorTransformFlag;
    }

    public WaveletTransform WaveletFilter() {
          return (WaveletTransform)this.WaveletFilterCode;
    }

    public void Initialize(DicomDataSet dataSet, Jpeg2000CompressionOptions options) {
          bool defaultPrecincts = options.PrecinctSize == 0;
          bool sopMarkers = false;
          bool ephMarkers = false;
          this.ProgressionOrder = (byte)options.Progression;
          this.LayerCount = (ushort)options.Layers;
          this.ColorTransformFlag = dataSet.Planes == 3 ? (byte)1 : (byte)0;
          this.CodeBlockWidthExp = 4;
          this.CodeBlockHeightExp = 4;
          this.DecompositionLevels = (byte)options.ActualLevels;
          this.CodingFlags = 0;
          if (!defaultPrecincts)
          {
              // One precinct byte per resolution, levels 0 through DecompositionLevels inclusive.
              this.PrecinctSizes = new byte[this.DecompositionLevels + 1];
              // Multiplying by 17 puts the same exponent in both nibbles as long as it is at most
              // 15: if Log2Int returns 8, the byte is 136 (0x88), so GetPrecinctWidthExp and
              // GetPrecinctHeightExp both give 8.
              byte precinctSize = (byte)(17 * DicomUtilities.Log2Int(options.PrecinctSize));
              for (int level = 0; level <= this.DecompositionLevels; level++)
              {
                  this.PrecinctSizes[level] = precinctSize;
              }
          }
          // 12 is the byte count of the default-mode fields in TransferFields
          // (2+1+1+2+1+1+1+1+1+1); custom precincts add one byte per level.
          this.segmentLength = (ushort)(12 + (defaultPrecincts ? 0 : this.DecompositionLevels + 1));
          this.styleFlags = (byte)((defaultPrecincts ? 0 : 1) + (sopMarkers ? 2 : 0) + (ephMarkers ? 4 : 0));
          this.WaveletFilterCode = 1;
    }

    public bool IsResolutionSkipped(uint level) {
          if (!this.UsesSopMarkers())
          {
              return false;
          }
          if (level <= 9u)
          {
              return false;
          }
          // True only with CodingFlags bit 1 set, a level above 9 and a level not divisible by 3:
          // level 10 gives true, 12 gives false.
          return level % 3u != 0u;
    }

    /// <summary>
    /// Bit 4 makes every pass count; otherwise bit 1 is required, and then from pass 9 on, passes
    /// with remainder 1 after division by 3 are excluded: 9 and 11 give true, 10 gives false.
    /// </summary>
    public bool IsBitplaneCoded(int pass) {
          if (this.UsesTermination())
          {
              return true;
          }
          if (!this.UsesSopMarkers())
          {
              return false;
          }
          if (pass >= 9)
          {
              return !(pass % 3 == 1);
          }
          return false;
    }

    /// <summary>
    /// Counts passes in [start, start + count) that IsBitplaneCoded accepts; a count of zero or
    /// less gives 0.
    /// </summary>
    public int CountIncludedLayers(int start, int count) {
          int included = 0;
          for (int pass = start; pass < start + count; pass++)
          {
              if (this.IsBitplaneCoded(pass))
              {
                  included++;
              }
          }
          return included;
    }

    /// <summary>
    /// Reads despite the name: the header parser calls it for each coding style segment.
    /// </summary>
    public void WriteCodingStyle(WaveletReconstructor coder) {
          this.TransferFields(coder, WaveletReconstructor.ReadMode.Read);
    }

    public void ReadCodingStyle(WaveletReconstructor coder) {
          // Writes despite the name. The marker is emitted before the fields are transferred, so
          // the fields always come after it.
          coder.WriteMarker(this.mode);
          this.TransferFields(coder, WaveletReconstructor.ReadMode.Write);
    }

    public void TransferFields(WaveletReconstructor coder, WaveletReconstructor.ReadMode readMode) {
          coder.ReadUShortConditional(ref this.segmentLength, readMode);
          if (this.mode == CodecMode.CodingStyleComponent)
          {
              // The index takes two bytes only when there are at least 257 components; otherwise
              // it goes through a byte copy so one call serves both directions.
              if (coder.ComponentCount() >= 257)
              {
                  coder.ReadUShortConditional(ref this.TileIndex, readMode);
              }
              else
              {
                  byte tileIndex = (byte)this.TileIndex;
                  coder.ReadByteConditional(ref tileIndex, readMode);
                  this.TileIndex = tileIndex;
              }
          }
          coder.ReadByteConditional(ref this.styleFlags, readMode);
          if (this.mode == CodecMode.CodingStyleDefault)
          {
              coder.ReadByteConditional(ref this.ProgressionOrder, readMode);
              coder.ReadUShortConditional(ref this.LayerCount, readMode);
              coder.ReadByteConditional(ref this.ColorTransformFlag, readMode);
          }
          // DecompositionLevels must be transferred before the precinct array, because it sets
          // that array's length.
          coder.ReadByteConditional(ref this.DecompositionLevels, readMode);
          coder.ReadByteConditional(ref this.CodeBlockWidthExp, readMode);
          coder.ReadByteConditional(ref this.CodeBlockHeightExp, readMode);
          coder.ReadByteConditional(ref this.CodingFlags, readMode);
          coder.ReadByteConditional(ref this.WaveletFilterCode, readMode);
          if ((this.styleFlags & 1) > 0)
          {
              coder.ReadBytesConditional(ref this.PrecinctSizes, this.DecompositionLevels + 1, readMode);
          }
    }

    /// <summary>
    /// Without bit 1 in styleFlags the exponent is 15; otherwise the low nibble is the width and
    /// the high nibble is the height, and the level must lie within 0..DecompositionLevels.
    /// </summary>
    public int GetPrecinctWidthExp(int level) {
          if ((this.styleFlags & 1) == 0)
          {
              return 15;
          }
          return this.PrecinctSizes[level] & 15;
    }

    public int GetPrecinctHeightExp(int level) {
          if ((this.styleFlags & 1) == 0)
          {
              return 15;
          }
          return this.PrecinctSizes[level] >> 4;
    }

    /// <summary>
    /// Steps forward to the first coded pass, stopping at end - 1, and returns the passes covered
    /// including that one, so the result is at least 1. Start 10, end 20, with only bit 1 set: pass
    /// 10 is skipped and pass 11 is coded, giving 2.
    /// </summary>
    internal int CountTileSpan(int start, int end) {
          int pass = start;
          while (pass < end - 1 && !this.IsBitplaneCoded(pass))
          {
              pass++;
          }
          return pass - start + 1;
    }
}
