/*
 * Serves an image frame progressively. PrepareJPIP fills a cache item's packet list, image size
 * and header bytes, either from an existing JPEG 2000 codestream or by encoding the frame as
 * lossless JPEG 2000. GetData then writes the header on the first call only, and on each request
 * streams just the packet bytes the client lacks, tracked per packet in the item's Cache. Each
 * response ends with three bytes whose middle byte is 1, 2 or 4. PrepareJPIP must run before
 * GetData, which reads Header, Packets and ImageSize.
 */
using System;
using System.IO;
using System.Collections.Generic;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.DicomUIDs;
using System.Drawing;
using System.Linq;

namespace WelroVo.Internal
{
    public class JpipServerInternal
	{
		public class JpipCacheItem
		{
			private byte[] header;
			private DateTime lastAccess = DateTime.Now;
			private string cid;
			/// <summary>
			/// Maps packet ID to the number of that packet's bytes already sent.
			/// </summary>
			private Dictionary<int, int> cache = new Dictionary<int, int>();

			internal List<JpipPacket> Packets;
			internal byte[] Header { get { return header; } set { header = value; } }
			internal int Frame;
			internal bool HeaderWritten;
			internal Jpeg2000CompressionOptions Options;
			internal Size ImageSize;


			public DateTime LastAccess { get { return lastAccess; } set { lastAccess = value; } }
			public string CID { get { return cid; } set { cid = value; } }
			public Dictionary<int, int> Cache { get { return cache; } set { cache = value; } }

			/// <summary>
			/// Each item gets a fresh GUID string as CID; Header, Packets and ImageSize stay unset
			/// until PrepareJPIP runs.
			/// </summary>
			public JpipCacheItem(int Frame, DicomDataSet Image, Jpeg2000CompressionOptions Options)
			{
				this.Frame = Frame;
				this.Options = Options;
				CID = Guid.NewGuid().ToString();
			}

			internal bool IsCached(JpipPacket packet) { return Cache.ContainsKey(packet.ID); }
			/// <summary>
			/// Never-sent packets report 0, so sending starts at their first byte.
			/// </summary>
			internal int GetCachedBytes(JpipPacket packet) { return Cache.ContainsKey(packet.ID) ? Cache[packet.ID] : 0; }
			internal void SetCachedBytes(JpipPacket packet, int length) { Cache[packet.ID] = length; }
			public void GetData(Stream output, Size? fsiz, Point? roff, Size? rsiz, int? len, IEnumerable<int> components)
			{
				LastAccess = DateTime.Now;

				// Becomes the middle trailer byte; 4 is set when the header goes out, when the
				// byte budget runs out, or when a packet is left partly sent.
				byte extra = 1;
				int maxLayers;

				// len is a byte budget, and null means no limit.
				if (len == null)
					maxLayers = int.MaxValue;
				else
					maxLayers = len.Value;

				if (!HeaderWritten)
				{
					output.Write(Header, 0, Header.Length);
					// The header counts against the budget: len 100 with a 60-byte header leaves
					// 40 for packets, and a negative result skips every packet.
					maxLayers -= Header.Length;
					HeaderWritten = true;
					extra = 4;
				}

				Size size = fsiz == null ? ImageSize : fsiz.Value;
				Size siz = rsiz == null ? size : rsiz.Value;
				Point offset = roff == null ? new Point(0, 0) : roff.Value;

				// Requested region as fractions of the frame size: fsiz 512x512, roff (128,0) and
				// rsiz 256x512 give (0.25, 0, 0.5, 1).
				var r = new RectangleF((float)offset.X / size.Width, (float)offset.Y / size.Height, (float)siz.Width / size.Width, (float)siz.Height / size.Height);

				var scale = Math.Max((float)size.Width / ImageSize.Width, (float)size.Height / ImageSize.Height);
				var temp = Options.Levels;
				var curSize = ImageSize;

				if (curSize == Size.Empty || siz == Size.Empty)
				{
					extra = 2;
				}
				else
				{
					// Halves the full size while the half still covers the frame size, dropping
					// one resolution level each time; 2048 wide with fsiz 512 halves twice, so
					// packets above Levels-2 are skipped.
					while ((curSize.Width + 1) / 2 >= size.Width && (curSize.Height + 1) / 2 >= size.Height)
					{
						curSize = new Size((curSize.Width + 1) / 2, (curSize.Height + 1) / 2);
						temp--;
						extra = Math.Max(extra, (byte)2);
					}

					// Stays 1 only when the request is at full scale or larger and the region
					// covers the whole image.
					byte regionExtra = (scale >= 1f && r.Contains(new RectangleF(0, 0, 1, 1))) ? (byte)1 : (byte)2;

					if (maxLayers > 0)
					{
						foreach (var p in Packets)
						{
							// Fully sent packets are skipped before the budget check, so an empty
							// budget only ends the loop on a packet still owed bytes.
							if (IsCached(p) && GetCachedBytes(p) >= p.GetLength())
								continue;

							if (maxLayers == 0)
							{
								extra = 4;
								break;
							}

							extra = Math.Max(extra, regionExtra);

							if (p.Level > temp)
								continue;

							if (!r.IntersectsWith(p.Rect))
								continue;

							if (components != null && !components.Contains(p.Component))
								continue;

							// Resumes where the last response stopped, clipped to the remaining
							// budget.
							var start = GetCachedBytes(p);
							var length = Math.Min(maxLayers, p.GetLength() - start);

							maxLayers -= length;
							var lastOne = (start + length) == p.GetLength();
							bool t2 = p.LastOne && lastOne;

							// The sequence value goes up by one in the element that completes the
							// packet.
							VarintCodec.WriteElement(output, BoxType.Jpeg2000Datas, p.ID, t2, p.Offset + start, length, p.Tile, start, p.Sequence + (lastOne ? 1 : 0));
							SetCachedBytes(p, start + length);

							if (GetCachedBytes(p) != p.GetLength())
								extra = 4;
						}
					}
				}

				output.WriteByte(0);
				output.WriteByte(extra);
				output.WriteByte(0);
			}

		}

		public static void PrepareJPIP(DicomDataSet Data, JpipCacheItem CacheItem, Jpeg2000CompressionOptions Options)
		{
			WaveletReconstructor codec = null;
			if (DicomUtilities.IsJpeg2000Family(Data.OriginalTS))
			{
				// An existing JPEG 2000 codestream supplies its own levels and layers, so Options
				// is not used.
				codec = (Data.GetDecompressor(Data.OriginalTS, CacheItem.Frame, true) as Jpeg2000Codec).tile;

				CacheItem.Options = new Jpeg2000CompressionOptions();
				CacheItem.Options.Levels = codec.Tile.DecompositionLevels[0];
				CacheItem.Options.Layers = codec.Tile.ComponentCodings[0].LayerCount;
				codec.SetBlocksFlag(true);
			}
			else
			{
				// Otherwise the frame is encoded as lossless JPEG 2000 with a clone of Options.
				CacheItem.Options = Options.Clone() as Jpeg2000CompressionOptions;
				CompressionArguments comp_args = new CompressionArguments(new DicomImage(Data),
				Data.Pixels.GetLowLevelPixels(CacheItem.Frame, Data, null, true).AsBitmap(),
				null, TransferSyntaxes.JPEG2000Lossless, CacheItem.Options, new WriteBehaviours());
				codec = new WaveletReconstructor(comp_args);
				codec.Header = CodecDefaults.Compress;
				Jpeg2000Codec.FillComponentBuffers(comp_args, codec);
				codec.Finished = true;
				codec.DecodeAllBlocks();
				codec.SetBlocksFlag(false);
			}


			CacheItem.Packets = codec.BuildPackets();

			var mem1 = new MemoryStream();
			var mem2 = new MemoryStream();
			var mem3 = new MemoryStream();
			var mem4 = new MemoryStream();


			CacheItem.ImageSize = new Size((int)codec.Grid.Width, (int)codec.Grid.Height);

			// The header is three boxes in order: Version from mem2, Bins from mem1, then
			// Codestream from mem3.
			codec.SetStream(mem1);
			codec.InitializeDecoding();
			codec.SetStream(mem2);
			codec.WriteFlag(true);

			mem2.Position = 0;
			VarintCodec.WriteEncapsulated(mem4, BoxType.Version, mem2);

			mem1.Position = 0;
			VarintCodec.WriteEncapsulated(mem4, BoxType.Bins, mem1);

			mem3.Position = 0;
			VarintCodec.WriteEncapsulated(mem4, BoxType.Codestream, mem3);
			CacheItem.Header = mem4.ToArray();
		}
	}


}
