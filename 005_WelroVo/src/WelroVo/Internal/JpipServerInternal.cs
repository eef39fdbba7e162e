/*
 * Prepares a JPEG 2000 frame and serves it in blocks. PrepareJPIP fills a JpipCacheItem with the
 * segment list, image size and a header blob, so it must run before GetData, which reads Header
 * and packets. GetData writes the header on its first call only. It then sends unsent bytes of
 * segments that match the requested size, region and components within a byte budget, and resumes
 * from per-layer counts on later calls.
 */
using System.Drawing;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.DicomUIDs;
using WelroVo.Enums;

namespace WelroVo.Internal {
	public class JpipServerInternal {
		public static void PrepareJPIP(DicomDataSet Data, JpipCacheItem CacheItem, Jpeg2000CompressionOptions Options) {
			Archive decode = null;
			var ts = Data.OriginalTS;
			// An existing JPEG 2000 codestream is reused, and its levels and layers are copied
			// into the item; any other syntax is encoded losslessly from the decoded frame using a
			// clone of Options.
			if (ArrayFactory.IsJpeg2000(ts)) {
				decode = (Data.GetDecompressor(ts, CacheItem.frameIndex, true) as Jpeg2000Codec).CodecContext;
				CacheItem.compressionOptions = new Jpeg2000CompressionOptions {
					Levels = decode.Image.NL[0],
					Layers = decode.Image.Tiles[0].rsiz
				};
				decode.Terminate(true);
			} else {
				CacheItem.compressionOptions = Options.Clone() as Jpeg2000CompressionOptions;
				var args = new CompressionArguments(new DicomImage(Data), Data.Pixels.Get(CacheItem.frameIndex, Data, null, true).DecodeFrame(), null, TransferSyntaxes.JPEG2000Lossless, CacheItem.compressionOptions, new WriteBehaviours());
				decode = new Archive(args);
				decode.Mode = CodecSettings.Synchronous;
				Jpeg2000Codec.Create(args, decode);
				decode.AlwaysCache = true;
				decode.Initialize();
				decode.Terminate(false);
			}

			CacheItem.packets = decode.GetSegments();
			var signature = new MemoryStream();
			var csb = new MemoryStream();
			var siz = new MemoryStream();
			var pj = new MemoryStream();
			CacheItem.imageSize = new Size((int) decode.Siz.X1, (int) decode.Siz.Y1);
			decode.SetStream(signature);
			decode.ParseSignature();
			decode.SetStream(csb);
			decode.ParseMainHeader(true);
			// Each stream is rewound after being written so WriteRecord reads it from the start;
			// records go out as main header, then metadata, then tile header.
			csb.Position = 0;
			VarIntCodec.WriteRecord(pj, BlockKind.MainHeader, csb);
			signature.Position = 0;
			VarIntCodec.WriteRecord(pj, BlockKind.Metadata, signature);
			siz.Position = 0;
			VarIntCodec.WriteRecord(pj, BlockKind.TileHeader, siz);
			CacheItem.Header = pj.ToArray();
		}

		public class JpipCacheItem {
			internal List<TileSegment> packets;
			internal int frameIndex;
			internal bool headerWritten;
			internal Jpeg2000CompressionOptions compressionOptions;
			internal Size imageSize;
			private byte[] header;
			private DateTime lastAccess = DateTime.Now;
			private string cid;
			/// <summary>
			/// Bytes already sent, keyed by segment Layer; segments that share a Layer share one
			/// count.
			/// </summary>
			private Dictionary<int, int> cache = new Dictionary<int, int>();
			public JpipCacheItem(int Frame, DicomDataSet Image, Jpeg2000CompressionOptions Options) {
				frameIndex = Frame;
				compressionOptions = Options;
				CID = Guid.NewGuid().ToString();
			}
			internal byte[] Header {
				get {
					return header;
				}
				set {
					header = value;
				}
			}
			public DateTime LastAccess {
				get {
					return lastAccess;
				}
				set {
					lastAccess = value;
				}
			}
			public string CID {
				get {
					return cid;
				}
				set {
					cid = value;
				}
			}
			public Dictionary<int, int> Cache {
				get {
					return cache;
				}
				set {
					cache = value;
				}
			}
			internal bool ContainsTile(TileSegment segment) {
				return Cache.ContainsKey(segment.Layer);
			}
			internal int GetSentCount(TileSegment segment) {
				if (Cache.ContainsKey(segment.Layer))
					return Cache[segment.Layer];
				return 0;
			}
			internal void SetSentCount(TileSegment segment, int count) {
				Cache[segment.Layer] = count;
			}

			public void GetData(Stream output, Size? fsiz1, Point? roff1, Size? rsiz1, int? len, IEnumerable<int> components) {
				LastAccess = DateTime.Now;
				byte type = 1;
				// Byte budget, effectively unlimited without len. The header is charged to it, so
				// a len below the header length leaves nothing for segments.
				var lenth = int.MaxValue;
				if (len != null)
					lenth = len.Value;
				if (!headerWritten) {
					output.Write(Header, 0, Header.Length);
					lenth -= Header.Length;
					headerWritten = true;
					type = 4;
				}
				var sz = fsiz1 ?? imageSize;
				var ipt = rsiz1 ?? sz;
				var roff = roff1 ?? new Point(0, 0);
				// Region as fractions of the requested frame size: frame 512x512, offset (128,0)
				// and region 256x512 give (0.25, 0, 0.5, 1).
				var offset = new RectangleF(roff.X / (float) sz.Width, roff.Y / (float) sz.Height, ipt.Width / (float) sz.Width, ipt.Height / (float) sz.Height);
				var zm = Math.Max(sz.Width / (float) imageSize.Width, sz.Height / (float) imageSize.Height);
				var zml = compressionOptions.Levels;
				var s = imageSize;
				if (s == Size.Empty || ipt == Size.Empty) {
					type = 2;
				} else {
					// Halves the full size, rounding up, while the half still reaches the
					// requested size, dropping one level each time: 1000x800 asked at 250x200
					// halves twice, to 500x400 and then 250x200.
					while ((s.Width > 1 || s.Height > 1) && (s.Width + 1) / 2 >= sz.Width && (s.Height + 1) / 2 >= sz.Height) {
						s = new Size((s.Width + 1) / 2, (s.Height + 1) / 2);
						zml--;
						type = Math.Max(type, (byte)2);
					}
					byte complete = 2;
					// Code 1 only when the request is at least full resolution and the region
					// spans the whole image.
					if (zm >= 1f && offset.Contains(new RectangleF(0, 0, 1, 1)))
						complete = 1;
					if (lenth > 0) {
						foreach (var el in packets) {
							// Fully sent segments are skipped; reaching an unfinished one after
							// the budget is spent sets code 4 and stops.
							if (ContainsTile(el) && GetSentCount(el) >= el.DataLength()) continue;
							if (lenth == 0) {
								type = 4;
								break;
							}
							type = Math.Max(type, complete);
							if (el.Resolution > zml) continue;
							if (!offset.IntersectsWith(el.Bounds)) continue;
							if (components != null && !components.Contains(el.Tile)) continue;
							var Offset = el.Layer;
							var cacheitem = GetSentCount(el);
							// Sends at most the remaining budget, resuming at the count already
							// sent; the last piece of a segment adds 1 to Band.
							var length = Math.Min(lenth, el.DataLength() - cacheitem);
							lenth -= length;
							var final = length + cacheitem == el.DataLength();
							var doff = el.IsEmpty & final;
							VarIntCodec.WriteBlock(output, BlockKind.Precinct, Offset, doff, el.Priority + cacheitem, length, el.Data, cacheitem, el.Band + (final ? 1 : 0));
							SetSentCount(el, cacheitem + length);
							if (GetSentCount(el) != el.DataLength()) type = 4;
						}
					}
				}
				// This trailer is written on every call, even when no segment data went out.
				output.WriteByte(0);
				output.WriteByte(type);
				output.WriteByte(0);
			}
		}
	}
}
