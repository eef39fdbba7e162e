/*
 * Prepares a frame's JPEG 2000 data for incremental delivery and then streams it in pieces.
 * PrepareJPIP must run on a JpipCacheItem before its GetData is called, because it fills the
 * item's block list, image size, compression options and header bytes. Each GetData call sends the
 * header once, then the unsent parts of blocks that fit the requested resolution, region and
 * components. It records per-block progress in Cache so later calls resume where earlier ones
 * stopped. Every reply ends with three bytes whose middle byte gives the reason it ended.
 */
namespace WelroVo.Internal {
    using WelroVo;
    using WelroVo.DicomCodecs;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Drawing;

    public class JpipServerInternal {

        /// <summary>
        /// Reads Levels and Layers from an existing JPEG 2000 encoding, or else encodes the frame
        /// losslessly with a clone of Options so the caller's object is left unchanged; both paths
        /// then share the same block and header extraction.
        /// </summary>
        public static void PrepareJPIP(DicomDataSet Data, JpipCacheItem CacheItem, Jpeg2000CompressionOptions Options) {
            ByteStream Codec;
            if(ImageUtilities.IsJpeg2000(Data.OriginalTS)) {
                Codec=(Data.GetDecompressor(Data.OriginalTS, CacheItem.frame, true) as Jpeg2000Codec).pixelSource;
                CacheItem.compressionOptions=new WelroVo.DicomCodecs.Jpeg2000CompressionOptions();
                CacheItem.compressionOptions.Levels=Codec.l.ai[0];
                CacheItem.compressionOptions.Layers=Codec.l.bag[0].e;
                Codec.x(true);
            } else {
                CacheItem.compressionOptions=Options.Clone() as Jpeg2000CompressionOptions;
                WelroVo.DicomCodecs.CompressionArguments args=new WelroVo.DicomCodecs.CompressionArguments(new DicomImage(Data), Data.Pixels.b(CacheItem.frame, Data, null, true).v(), null, WelroVo.DicomUIDs.TransferSyntaxes.JPEG2000Lossless, CacheItem.compressionOptions, new WriteBehaviours());
                Codec=new ByteStream(args);
                Codec.ayt=ErrorLevel.b;
                Jpeg2000Codec.FillComponents(args, Codec);
                Codec.ayu=true;
                Codec.au();
                Codec.x(false);
            }
            CacheItem.blocks=Codec.ay();
            MemoryStream firstPart=new MemoryStream();
            MemoryStream secondPart=new MemoryStream();
            MemoryStream emptyPart=new MemoryStream();
            MemoryStream header=new MemoryStream();
            CacheItem.imageSize=new Size((int)Codec.e.h, (int)Codec.e.m);
            Codec.v(firstPart);
            Codec.at();
            Codec.v(secondPart);
            Codec.z(true);
            secondPart.Position=0;
            // Frames the second part first, then the first part, then an empty part; each stream
            // is rewound before it is passed to WriteFrame.
            VarintCodec.WriteFrame(header, SortMode.e, secondPart);
            firstPart.Position=0;
            VarintCodec.WriteFrame(header, SortMode.d, firstPart);
            emptyPart.Position=0;
            VarintCodec.WriteFrame(header, SortMode.b, emptyPart);
            CacheItem.Header=header.ToArray();
        }

        public class JpipCacheItem {

            internal List<PositionedBlock> blocks;
            internal int frame;
            /// <summary>
            /// False until GetData has written Header, so only the first reply for this item
            /// carries it.
            /// </summary>
            internal bool headerWritten;
            internal Jpeg2000CompressionOptions compressionOptions;
            internal Size imageSize;
            private byte[] header;
            private DateTime lastAccess=DateTime.Now;
            private string cid;
            /// <summary>
            /// Maps a block Index to the count of its data bytes already sent; a block missing from
            /// the map counts as offset 0.
            /// </summary>
            private Dictionary<int, int> cache=new Dictionary<int, int>();

            public JpipCacheItem(int Frame, DicomDataSet Image, Jpeg2000CompressionOptions Options) {
                frame=Frame;
                this.compressionOptions=Options;
                // Each item gets a fresh GUID string as its identifier.
                CID=Guid.NewGuid().ToString();
            }

            internal byte[] Header {
                get {
                    return this.header;
                }
                set {
                    this.header=value;
                }
            }

            public DateTime LastAccess {
                get {
                    return this.lastAccess;
                }
                set {
                    this.lastAccess=value;
                }
            }

            public string CID {
                get {
                    return this.cid;
                }
                set {
                    this.cid=value;
                }
            }

            public Dictionary<int, int> Cache {
                get {
                    return this.cache;
                }
                set {
                    this.cache=value;
                }
            }

            internal bool ContainsBlock(PositionedBlock block) {
                return this.Cache.ContainsKey(block.Index);
            }

            internal int GetBlockOffset(PositionedBlock block) {
                if(this.Cache.ContainsKey(block.Index))
                    return this.Cache[block.Index];
                return 0;
            }

            internal void SetBlockOffset(PositionedBlock block, int offset) {
                this.Cache[block.Index]=offset;
            }

            /// <summary>
            /// Writes at most len bytes of header plus block data; null fsiz1, roff1 and rsiz1
            /// default to the full image, and null components accepts every block.
            /// </summary>
            public void GetData(Stream output, Size? fsiz1, Point? roff1, Size? rsiz1, int? len, IEnumerable<int> components) {
                this.LastAccess=DateTime.Now;
                byte reason=1;
                // The header counts against the budget, so a len smaller than the header leaves
                // remaining negative and no block data is sent.
                int remaining=int.MaxValue;
                if(len.HasValue)
                    remaining=len.Value;
                if(!this.headerWritten) {
                    output.Write(Header, 0, Header.Length);
                    remaining-=Header.Length;
                    this.headerWritten=true;
                    reason=4;
                }
                Size frameSize=fsiz1.HasValue ? fsiz1.Value : this.imageSize;
                Size regionSize=rsiz1.HasValue ? rsiz1.Value : frameSize;
                Point regionOffset=roff1.HasValue ? roff1.Value : new Point(0, 0);
                // Region is a fraction of the frame: fsiz 500x400, roff (100,0) and rsiz 250x400
                // give (0.2, 0, 0.5, 1).
                RectangleF region=new RectangleF((float)regionOffset.X/(float)frameSize.Width, (float)regionOffset.Y/(float)frameSize.Height, (float)regionSize.Width/(float)frameSize.Width, (float)regionSize.Height/(float)frameSize.Height);
                float scale=Math.Max((float)frameSize.Width/(float)this.imageSize.Width, (float)frameSize.Height/(float)this.imageSize.Height);
                int levels=this.compressionOptions.Levels;
                Size levelSize=this.imageSize;
                // With an empty image or region size no blocks are written, and the reply ends
                // with reason 2.
                if(levelSize==Size.Empty || regionSize==Size.Empty) {
                    reason=2;
                } else {
                    // Halves the size, rounding up, while the half still covers the request: a
                    // 1000x800 image at fsiz 250x200 goes to 500x400, then 250x200, lowering
                    // levels by 2.
                    while((levelSize.Width+1)/2>=frameSize.Width && (levelSize.Height+1)/2>=frameSize.Height) {
                        levelSize=new Size((levelSize.Width+1)/2, (levelSize.Height+1)/2);
                        levels--;
                        reason=Math.Max(reason, (byte)2);
                    }
                    // Reason 1 is possible only at full scale with a region covering the whole
                    // unit square; otherwise it is 2.
                    byte completeReason=(scale>=1f && region.Contains(new RectangleF(0f, 0f, 1f, 1f))) ? (byte)1 : (byte)2;
                    if(remaining>0) {
                        foreach(PositionedBlock block in this.blocks) {
                            // Blocks already sent in full are skipped, even before the budget
                            // check.
                            if(this.ContainsBlock(block) && this.GetBlockOffset(block)>=block.DataLength())
                                continue;
                            // The budget ran out while unsent blocks remain.
                            if(remaining==0) {
                                reason=4;
                                break;
                            }
                            reason=Math.Max(reason, completeReason);
                            if(block.Rank>levels)
                                continue;
                            if(!region.IntersectsWith(block.Bounds))
                                continue;
                            if(components!=null && !components.Contains(block.Size))
                                continue;
                            int index=block.Index;
                            int offset=this.GetBlockOffset(block);
                            // Example: DataLength 1000, offset 300 and remaining 500 give count
                            // 500, a stored offset of 800, and reason 4.
                            int count=Math.Min(remaining, block.DataLength()-offset);
                            remaining-=count;
                            bool complete=count+offset==block.DataLength();
                            bool last=block.IsFlagged && complete;
                            // Adds 1 to the block's Offset only when this piece completes the
                            // block.
                            int next=block.Offset+(complete ? 1 : 0);
                            VarintCodec.WriteLengthDelimited(output, SortMode.a, index, last, block.Level+offset, count, block.Data, offset, next);
                            this.SetBlockOffset(block, offset+count);
                            if(this.GetBlockOffset(block)!=block.DataLength())
                                reason=4;
                        }
                    }
                }
                // Closes the reply with 0, reason, 0 even when no block data was written.
                output.WriteByte(0);
                output.WriteByte(reason);
                output.WriteByte(0);
            }
        }
    }
}
