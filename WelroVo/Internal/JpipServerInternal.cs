/*
 * Builds and serves a per-frame JPIP response cache. PrepareJPIP gets a bit-plane coder for one
 * frame, either from the frame's existing JPEG 2000 codestream or by compressing its decoded
 * pixels. It then stores the coder's packet list, the image size, the compression options and a
 * header joined from three segments in a JpipCacheItem. GetData answers requests from that item:
 * it writes the header once, then the unsent parts of the packets that match the requested size,
 * region, components and byte limit, recording per data-bin how many bytes were sent. PrepareJPIP
 * must fill the item before GetData reads its Header, Packets, ImageSize and CompressionOptions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using WelroVo;
using WelroVo.DicomCodecs;

namespace WelroVo.Internal
{
    public class JpipServerInternal
    {
        public static void PrepareJPIP(DicomDataSet Data, JpipCacheItem CacheItem, Jpeg2000CompressionOptions Options)
        {
            // Compress the image to code blocks
            BitPlaneCoder j2kCodestream = null;
            // For a frame already stored as JPEG 2000 the existing codestream is reused, and the
            // levels and layers come from its first band rather than from Options, so GetData's
            // level arithmetic matches the encoded data.
            if (DicomHelpers.IsJpeg2000(Data.OriginalTS))
            {
                j2kCodestream = (Data.GetFrameDecompressor(Data.OriginalTS, CacheItem.FrameIndex, true) as Jpeg2000Codec).Image;
                CacheItem.CompressionOptions = new Jpeg2000CompressionOptions()
                {
                    Levels = j2kCodestream.Component2.BandLevels[0],
                    Layers = j2kCodestream.Component2.Bands[0].Layers
                };
                j2kCodestream.SetTileFlags(true);
            }
            else
            {
                // Otherwise the item keeps a clone of the caller's options rather than the
                // caller's instance.
                CacheItem.CompressionOptions = Options.Clone() as Jpeg2000CompressionOptions;
                // The frame's pixels are decoded and fed to a lossless JPEG 2000 compression run
                // with the item's options.
                var args = new CompressionArguments(new DicomImage(Data), Data.Pixels.DecodeFrame(CacheItem.FrameIndex, Data, null, true).Pixels, null, DicomUIDs.TransferSyntaxes.JPEG2000Lossless, CacheItem.CompressionOptions, new WriteBehaviours());
                j2kCodestream = new BitPlaneCoder(args) { Header = Kind.Second };
                Jpeg2000Codec.FillComponentArrays(args, j2kCodestream);
                j2kCodestream.isInitialized = true;
                j2kCodestream.ProcessTileComponents();
                j2kCodestream.SetTileFlags(false);
            }

            // Get the code blocks
            CacheItem.Packets = j2kCodestream.GetJppStream();

            // Prepare the JPIP essential header
            MemoryStream ms = new MemoryStream();
            MemoryStream siz = new MemoryStream();
            MemoryStream cod = new MemoryStream();
            MemoryStream header = new MemoryStream();
            CacheItem.ImageSize = new Size((int)j2kCodestream.Layout.width, (int)j2kCodestream.Layout.height);
            // SetStream redirects the coder's output, so the order matters: InitializeTileState
            // writes into ms, then WriteFlag writes into siz.
            j2kCodestream.SetStream(ms);
            j2kCodestream.InitializeTileState();
            j2kCodestream.SetStream(siz);
            j2kCodestream.WriteFlag(true);

            // Each stream is rewound before it is copied as a segment; the header holds the siz,
            // ms and cod segments in that order.
            siz.Position = 0;
            VarInt.WriteSegment(header, Level2.Four, siz);

            ms.Position = 0;
            VarInt.WriteSegment(header, Level2.Three, ms);

            cod.Position = 0;
            VarInt.WriteSegment(header, Level2.One, cod);

            CacheItem.Header = header.ToArray();
        }

        /// <summary>
        /// Stores a cached response for a frame
        /// </summary>
        public class JpipCacheItem
        {
            internal List<ChunkEntry> Packets;
            internal int FrameIndex;
            internal bool HeaderWritten;
            internal Jpeg2000CompressionOptions CompressionOptions;
            internal Size ImageSize;

            /// <summary>
            /// Each new item gets a fresh GUID string as its CID.
            /// </summary>
            public JpipCacheItem(int Frame, DicomDataSet Image, Jpeg2000CompressionOptions Options)
            {
                this.FrameIndex = Frame;
                this.CompressionOptions = Options;
                CID = Guid.NewGuid().ToString();
            }

            private byte[] _header;

            internal byte[] Header
            {
                get
                {
                    return _header;
                }
                set
                {
                    _header = value;
                }
            }

            private DateTime _lastaccess = DateTime.Now;

            /// <summary>
            /// Gets or sets the last time the entry was accessed
            /// </summary>
            public DateTime LastAccess
            {
                get
                {
                    return _lastaccess;
                }
                set
                {
                    _lastaccess = value;
                }
            }

            private string _cid;

            /// <summary>
            /// Gets or sets the unique identifier for this cache item
            /// </summary>
            public string CID
            {
                get
                {
                    return _cid;
                }
                set
                {
                    _cid = value;
                }
            }

            /// <summary>
            /// Maps a data-bin Id to the number of bytes of that bin already sent.
            /// </summary>
            private Dictionary<int, int> _prog = new Dictionary<int, int>();

            public Dictionary<int, int> Cache
            {
                get { return _prog; }
                set { _prog = value; }
            }

            internal bool IsCached(ChunkEntry Block)
            {
                return Cache.ContainsKey(Block.Id);
            }

            /// <summary>
            /// An unknown bin reads as 0, the same as a bin with nothing sent.
            /// </summary>
            internal int GetCachedOffset(ChunkEntry Block)
            {
                if (Cache.ContainsKey(Block.Id))
                {
                    return Cache[Block.Id];
                }
                return 0;
            }

            /// <summary>
            /// Overwrites any earlier value, so the caller must pass the new end offset, not an
            /// increment.
            /// </summary>
            internal void SetCachedOffset(ChunkEntry Block, int Length)
            {
                Cache[Block.Id] = Length;
            }

            // Writes the parts of the cached code blocks not yet sent for the requested
            // region, resolution and components, up to the requested length.
            public void GetData(System.IO.Stream output, System.Nullable<System.Drawing.Size> fsiz1, System.Nullable<System.Drawing.Point> roff1, System.Nullable<System.Drawing.Size> rsiz1, System.Nullable<int> len, IEnumerable<int> components)
            {
                // The status byte starts at 1, is raised to 2 for a reduced or partial request and
                // set to 4 when the header was sent or data was cut short.
                LastAccess = DateTime.Now;
                byte magic = 1;
                // With no len the limit is effectively unlimited.
                int limit = int.MaxValue;
                if (len.HasValue)
                {
                    limit = len.Value;
                }

                // Write out the header (even for text URLs)
                if (!HeaderWritten)
                {
                    output.Write(this.Header, 0, this.Header.Length);
                    // The header counts against the limit, which may go negative; no packets are
                    // then sent.
                    limit -= this.Header.Length;
                    HeaderWritten = true;
                    magic = 4;
                }

                // Missing parameters default to the full image size, a region equal to that size,
                // and the origin offset.
                Size fsiz = fsiz1.HasValue ? fsiz1.GetValueOrDefault() : ImageSize;
                Size rsiz = rsiz1.GetValueOrDefault(fsiz);
                Point roff = roff1.HasValue ? roff1.GetValueOrDefault() : new Point(0, 0);

                // The region is expressed as fractions of the requested frame size; fsiz 512x512,
                // roff (128,0) and rsiz 256x512 give (0.25, 0, 0.5, 1).
                RectangleF fRegion =
                    new RectangleF(
                       roff.X / (float)fsiz.Width,
                        roff.Y / (float)fsiz.Height,
                        rsiz.Width / (float)fsiz.Width,
                        rsiz.Height / (float)fsiz.Height);
                float ratio = Math.Max(fsiz.Width / (float)ImageSize.Width, fsiz.Height / (float)ImageSize.Height);
                int minlevel = CompressionOptions.Levels;
                Size encodedSize = ImageSize;

                if (encodedSize == Size.Empty || rsiz == Size.Empty)
                {
                    magic = 2;
                }
                else
                {
                    // Each pass halves the size, rounding up, while the halved size still covers
                    // fsiz, dropping one resolution level. For ImageSize 1024x1024 and fsiz
                    // 256x256, it goes 512 then 256, stops before 128, and minlevel ends at Levels
                    // minus 2.
                    while ((encodedSize.Width > 1 || encodedSize.Height > 1) && (encodedSize.Width + 1) / 2 >= fsiz.Width && (encodedSize.Height + 1) / 2 >= fsiz.Height)
                    {
                        encodedSize = new Size((encodedSize.Width + 1) / 2, (encodedSize.Height + 1) / 2);
                        minlevel -= 1;
                        magic = Math.Max(magic, (byte)2);
                    }

                    // Status 1 only when the frame is at least full size and the region covers the
                    // whole image; otherwise 2.
                    byte legacySubsampling = (ratio >= 1f && fRegion.Contains(new RectangleF(0f, 0f, 1f, 1f))) ? (byte)1 : (byte)2;

                    if (limit > 0)
                    {
                        // Write out the codeblocks
                        foreach (ChunkEntry item in Packets)
                        {
                            // The cache holds the bytes of each data-bin already sent, and a piece
                            // starts at offset Layer of its bin. A piece whose end is already sent
                            // is skipped before any other test, so it neither consumes the limit
                            // nor changes the status byte.
                            if (IsCached(item) && GetCachedOffset(item) >= item.Layer + item.DataLength)
                                continue;

                            // Reaching the limit while an unsent piece remains marks the response
                            // as incomplete.
                            if (limit == 0)
                            {
                                magic = 4;
                                break;
                            }

                            magic = Math.Max(magic, legacySubsampling);

                            // Pieces above the selected resolution, outside the region or in
                            // unrequested components are skipped without using the limit.
                            if (item.Column > minlevel)
                                continue;
                            if (!fRegion.IntersectsWith(item.Bounds))
                                continue;
                            if (components != null && !components.Contains(item.Tier))
                                continue;

                            // Bytes of this piece already sent: with Layer 100, cached 130 and
                            // DataLength 50, current is 30 and at most 20 more are sent.
                            int current = Math.Max(0, GetCachedOffset(item) - item.Layer);
                            int canSend = Math.Min(limit, item.DataLength - current);
                            limit -= canSend;
                            bool finished = (canSend + current == item.DataLength);
                            // This flag is set only on the write that completes the piece.
                            bool segmentOrMQ = item.IsHidden & finished;
                            int flags = item.Row + (finished ? 1 : 0);
                            // The fields are written at the piece's absolute offset within its
                            // bin, starting from the unsent part of Data.
                            VarInt.WriteFields(output, Level2.Zero, item.Id, segmentOrMQ, item.Layer + current, canSend, item.Data, current, flags);
                            // Records the new end of the bin, so a later call resumes from there.
                            SetCachedOffset(item, item.Layer + current + canSend);

                            if (!finished)
                            {
                                magic = 4;
                            }
                        }
                    }
                }

                // Every response ends with three bytes: zero, the status byte, zero.
                output.WriteByte(0);
                output.WriteByte(magic);
                output.WriteByte(0);
            }
        }
    }
}
