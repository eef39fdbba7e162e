/*
 * Fetches JPEG 2000 pixel data over JPIP (HTTP) from the data set's pixel-data provider URL and
 * decodes it progressively. TryEnqueue drives each job: Download builds a query, sends it with
 * retries and buffers the reply. ReadMessages then files each JPP-stream message into per-class
 * segment tables. Decode rebuilds the codec archive from the main and tile headers once they are
 * complete, reloads precincts and decodes the requested region. The queued (downloaded) and
 * completed (decoded) request lists, the NeedsRefresh flag and the channel id are shared state,
 * guarded by requestLock, decodeLock and queueLock, while two counters track accesses in progress.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;

internal class JpipDecompressor : PixelDecompressor, DownloadMonitor, IDecompressor, ICodecBase
{
	/// <summary>
	/// Counts decodes in progress, changed only through BeginAccess and EndAccess; CanStartDecode
	/// needs it at zero.
	/// </summary>
	private volatile int decodeCount;

	/// <summary>
	/// Counts downloads in progress; IsRequestSettled needs it at zero.
	/// </summary>
	private volatile int downloadCount;

	/// <summary>
	/// JPIP channel id taken from the JPIP-cnew response header; while empty, the next download
	/// asks the server for a new channel.
	/// </summary>
	internal string ChannelId;

	/// <summary>
	/// Set when a download brings more than 3 bytes and cleared once precincts are reloaded, so
	/// ResetState and CanStartDecode act only on fresh data.
	/// </summary>
	internal bool NeedsRefresh;

	private bool dataReceived;

	/// <summary>
	/// Byte limit for the next asynchronous request; BuildRequestQuery grows it on each call.
	/// </summary>
	internal int ByteBudget;

	private JpipStatus status;

	private readonly DicomDataSet dataSet;

	private DateTime lastActivity;

	/// <summary>
	/// One table per message class; ReadMessages rejects any class that has no entry here.
	/// </summary>
	private readonly Dictionary<BlockKind, SegmentTable> segmentTables = new Dictionary<BlockKind, SegmentTable>();

	private readonly object requestLock = new object();

	/// <summary>
	/// Requests whose decode has finished; HasMatchingRequest checks these to skip repeat decodes.
	/// </summary>
	private readonly List<PixelRequest> completedRequests = new List<PixelRequest>();

	/// <summary>
	/// Requests already downloaded; IsQueued checks these to skip repeat downloads.
	/// </summary>
	private readonly List<PixelRequest> queuedRequests = new List<PixelRequest>();

	/// <summary>
	/// Manual-reset event, set once the main header and every tile header have been read.
	/// </summary>
	private readonly EventWaitHandle headerReady = new EventWaitHandle(false, EventResetMode.ManualReset);

	private readonly string url = "";

	private readonly object decodeLock = new object();

	private readonly object queueLock = new object();

	internal JpipDecompressor(DicomDataSet dataSet, MemoryStream stream, int length)
	{
		this.dataSet = dataSet;
		// Registers the five message classes this decoder accepts.
		this.segmentTables[BlockKind.MainHeader] = new SegmentTable();
		this.segmentTables[BlockKind.Metadata] = new SegmentTable();
		this.segmentTables[BlockKind.Precinct] = new SegmentTable();
		this.segmentTables[BlockKind.Tile] = new SegmentTable();
		this.segmentTables[BlockKind.TileHeader] = new SegmentTable();
		this.url = this.dataSet[Keyword.PixelDataProviderURL].ToString();
		this.ByteBudget = dataSet.DefaultBufferSize;
	}

	internal DateTime GetLastActivity()
	{
		return this.lastActivity;
	}

	internal void SetLastActivity(DateTime value)
	{
		this.lastActivity = value;
	}

	private JpipStatus Status
	{
		get
		{
			return this.status;
		}
		set
		{
			this.LogMessage("Setting JpipStatus =" + value);
			this.status = value;
		}
	}

	public int GetRemainingMilliseconds()
	{
		// The elapsed time is divided by ten before it is subtracted, so 1000 ms since the last
		// activity gives 5000 - 100 = 4900.
		double totalMilliseconds = (DateTime.Now - this.GetLastActivity()).TotalMilliseconds;
		return 5000 - (int)(totalMilliseconds / 10.0);
	}

	public bool IsRequestSettled(PixelRequest request)
	{
		// A request is settled when it has not been downloaded and no download is running.
		if (!this.IsQueued(request))
		{
			return this.downloadCount == 0;
		}
		return false;
	}

	public bool CanStartDecode(PixelRequest request)
	{
		// A decode may start only when the request is not yet decoded, new data has arrived and no
		// other decode is running.
		if (this.HasMatchingRequest(request))
		{
			return false;
		}
		if (!this.NeedsRefresh)
		{
			return false;
		}
		return this.decodeCount == 0;
	}

	public void LogMessage(string text)
	{
		string message = Thread.CurrentThread.Name + "(" + this.dataSet.InternalID + "):" + text;
		LogWriter.LogMessage(null, LogLevel.L_JPIP, message);
	}

	public object GetDecodeLock()
	{
		return this.decodeLock;
	}

	public object GetQueueLock()
	{
		return this.queueLock;
	}

	public void NotifyStatusUpdate(PixelRequest request)
	{
		this.LogMessage("Calling StatusUpdate: " + this.DownloadStatus(request));
		Jpip.RaiseStatusUpdate(this.dataSet, request, this.DownloadStatus(request));
	}

	public override PixelRequest BestRequest(float Zoom, RequestType Sync, DicomDataSet parent, int Frame)
	{
		// Without a codec archive only synchronous callers get a request, built from the data
		// set's size.
		if (this.CodecContext == null && Sync != RequestType.Synchronous)
		{
			return null;
		}
		// Once the headers are read, the codec picks the discard level; otherwise the level comes
		// from the zoom, so zoom 0.25 passes 4 to Log2 and gives a request at zoom 1/4.
		if (this.headerReady.WaitOne(0) && this.CodecContext != null)
		{
			int level = this.CodecContext.GetDiscardLevels(Zoom);
			return new PixelRequest(PixelRequest.UnitArea, 1f / (1 << level), Sync, Frame, this.CodecContext.Header.Components);
		}
		int levels = ArrayFactory.Log2((int)(1f / Zoom));
		return new PixelRequest(PixelRequest.UnitArea, 1f / (1 << levels), Sync, Frame, parent.Planes);
	}

	public object LockObject()
	{
		return this;
	}

	public bool TryEnqueue(DecodeJob job)
	{
		PixelRequest request = job.GetRequest();
		if (job.NeedsDownload())
		{
			// Download returns the end code of the reply; codes above 2 make the job fail without
			// marking the request as downloaded.
			if (this.Download(job) > 2)
			{
				return false;
			}
			lock (this.requestLock)
			{
				this.queuedRequests.Add(request);
			}
		}
		if (job.NeedsDecode())
		{
			this.Decode(job);
		}
		return true;
	}

	public bool HasMatchingRequest(PixelRequest request)
	{
		lock (this.requestLock)
		{
			foreach (PixelRequest pixelRequest in this.completedRequests)
			{
				if (pixelRequest.Covers(request))
				{
					return true;
				}
			}
		}
		return false;
	}

	public ProgressiveStatus DownloadStatus(PixelRequest Request)
	{
		lock (this.requestLock)
		{
			// The end code of the last download sets Status; this is checked first, so a finished
			// image reports WholeImage even for an unqueued request.
			if (this.Status == JpipStatus.Complete)
			{
				return ProgressiveStatus.WholeImage;
			}
			if (!this.dataReceived)
			{
				return ProgressiveStatus.NotStarted;
			}
			if (this.IsQueued(Request))
			{
				return ProgressiveStatus.RequiredResolution;
			}
		}
		return ProgressiveStatus.Incomplete;
	}

	public override DecompressStatus DecompressState(PixelRequest Request)
	{
		lock (this.requestLock)
		{
			if (this.HasMatchingRequest(Request))
			{
				return DecompressStatus.Complete;
			}
		}
		return DecompressStatus.None;
	}

	public int CalculatedFrameCount()
	{
		return int.MaxValue;
	}

	private void UpdateArchive()
	{
		if (this.CodecContext == null)
		{
			// The archive is created only once, from segment 0 of the main header class, and only
			// when the assembled stream is marked.
			TrackingStream headerStream = this.segmentTables[BlockKind.MainHeader].Segments[0].Assemble();
			if (!headerStream.Marked())
			{
				return;
			}
			headerStream.ToArray();
			Archive archive = new Archive(headerStream, CodecSettings.Streaming, this.dataSet);
			archive.SetTilePartMode(false);
			archive.ReadMainHeader();
			this.CodecContext = archive;
		}
		bool missing = false;
		Tile[] tiles = this.CodecContext.Tiles;
		for (int index = 0; index < tiles.Length; index++)
		{
			Tile tile = tiles[index];
			// Tiles that already have a default component were set up by an earlier pass and are
			// skipped.
			if (tile.DefaultComponent != null)
			{
				continue;
			}
			this.CodecContext.CurrentTile = tile;
			if (this.segmentTables.ContainsKey(BlockKind.TileHeader) && this.segmentTables[BlockKind.TileHeader].Segments.ContainsKey(tile.TileIndex))
			{
				TrackingStream tileStream = this.segmentTables[BlockKind.TileHeader].Segments[tile.TileIndex].Assemble();
				if (!tileStream.Marked())
				{
					// A tile header that is not yet complete leaves headerReady unset, so a later
					// refresh retries it.
					missing = true;
					continue;
				}
				this.CodecContext.ReadTileHeader(tileStream);
			}
			this.CodecContext.SetTilePartMode(true);
			tile.Initialize();
			// Each new tile takes the precincts received so far.
			this.CodecContext.LoadPrecincts(this.segmentTables[BlockKind.Precinct]);
		}
		if (!missing)
		{
			this.headerReady.Set();
		}
	}

	private byte ReadMessages(Stream stream)
	{
		BlockKind kind = BlockKind.Precinct;
		while (stream.Position < stream.Length)
		{
			MarkerHeader header = MarkerHeader.Read(stream);
			bool extended = false;
			int auxiliary = int.MaxValue;
			if (header.IsEnd)
			{
				break;
			}
			if (header.Kind == MarkerKind.WithClass || header.Kind == MarkerKind.WithClassAndStream)
			{
				VarIntCodec classId = VarIntCodec.Read(stream);
				// The class id holds the message class in its upper bits; its lowest bit says an
				// auxiliary value follows the length.
				kind = (BlockKind)(classId.Value / 2L);
				extended = (classId.Value & 1L) > 0L;
			}
			if (header.Kind == MarkerKind.WithClassAndStream)
			{
				// The stream id (codestream) value is read only to move past it.
				VarIntCodec.Read(stream);
			}
			long offset = VarIntCodec.Read(stream).Value;
			long length = VarIntCodec.Read(stream).Value;
			if (extended)
			{
				auxiliary = (int)VarIntCodec.Read(stream).Value;
			}
			// Checks the class, segment index, offset and length before allocating, so a bad
			// length cannot read past the buffer.
			if (!this.segmentTables.ContainsKey(kind) || header.Value < 0 || header.Value > int.MaxValue || offset < 0L || offset > int.MaxValue || length < 0L || length > stream.Length - stream.Position)
			{
				throw new InvalidDataException("Malformed JPIP message header");
			}
			byte[] data = ArrayFactory.CreateBytes(length);
			stream.Read(data, 0, (int)length);
			this.segmentTables[kind].EnsureSegment((int)header.Value);
			// Chunks are keyed by offset, so a repeated message for the same offset replaces the
			// earlier data.
			this.segmentTables[kind].Segments[(int)header.Value].Chunks[(int)offset] = new DataChunk(data, offset, length, header.HasExtension, auxiliary);
		}
		this.SetLastActivity(DateTime.Now);
		// Reads the byte after the end marker as the end code; if the stream is already exhausted,
		// ReadByte's -1 becomes 255.
		return (byte)stream.ReadByte();
	}

	internal override bool IsAvailable()
	{
		return true;
	}

	public bool IsQueued(PixelRequest request)
	{
		lock (this.requestLock)
		{
			foreach (PixelRequest pixelRequest in this.queuedRequests)
			{
				if (pixelRequest.Covers(request))
				{
					return true;
				}
			}
		}
		return false;
	}

	private void Decode(DecodeJob job)
	{
		this.LogMessage("DoDecompress");
		PixelRequest request = job.GetRequest();
		// Skips requests already decoded, before any lock is taken.
		if (this.HasMatchingRequest(request))
		{
			this.LogMessage("Decode not needed 22 !");
			return;
		}
		lock (this.GetQueueLock())
		{
			bool queued;
			lock (this.requestLock)
			{
				// Only requests that were downloaded before this decode are recorded as completed
				// afterwards.
				queued = this.IsQueued(request);
			}
			lock (this.GetDecodeLock())
			{
				this.LogMessage("unpacking");
				// Rebuilds the archive and reloads precincts if new data has arrived; the null
				// check below then stops decoding until the main header is usable.
				this.ResetState();
				if (this.CodecContext != null)
				{
					lock (this.requestLock)
					{
						this.NeedsRefresh = false;
					}
				}
			}
			if (this.CodecContext == null)
			{
				return;
			}
			this.LogMessage("About to Do decompression");
			if (this.CodecContext.Decode(true, request))
			{
				this.LogMessage("Result was true");
				// Listeners are notified only when the codec reports that it produced new pixels.
				this.dataSet.RaiseChanged();
			}
			else
			{
				this.LogMessage("Decode not needed!");
			}
			lock (this.requestLock)
			{
				if (queued)
				{
					this.completedRequests.Add(request);
				}
			}
		}
	}

	private int Download(DecodeJob job)
	{
		PixelRequest request = job.GetRequest();
		byte result = 2;
		lock (this.GetDecodeLock())
		{
			this.LogMessage("Process - in - request = " + request + " : " + this.url);
			// A request that is already queued is not fetched again; its status is still updated
			// from the default end code 2.
			if (!this.IsQueued(request))
			{
				int attempts = 0;
				bool newChannel = string.IsNullOrEmpty(this.ChannelId);
				HttpWebResponse response;
				while (true)
				{
					try
					{
						string query = this.BuildRequestQuery(request, newChannel);
						string address = this.url + "?" + this.ChannelId + "&" + query;
						response = this.GetResponse(address);
						this.LogMessage("Req: " + query);
						break;
					}
					catch (WebException)
					{
						// After any web failure the retry asks for a new channel; the third
						// failure rethrows the exception.
						newChannel = true;
						attempts++;
						if (attempts >= 3)
						{
							throw;
						}
					}
				}
				if (response.Headers["JPIP-cnew"] != null)
				{
					// Keeps only the part before the first comma of the JPIP-cnew header as the
					// channel id.
					this.ChannelId = response.Headers["JPIP-cnew"].Split(new char[]
					{
						','
					})[0];
				}
				Stream responseStream = response.GetResponseStream();
				long total = 0L;
				MemoryStream received = new MemoryStream();
				byte[] buffer = new byte[4096];
				int read;
				try
				{
					while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
					{
						received.Write(buffer, 0, read);
						total += read;
					}
				}
				finally
				{
					responseStream.Close();
					response.Close();
				}
				received.Position = 0L;
				result = this.ReadMessages(received);
				this.LogMessage(string.Format("JPIP: {0} Bytes received - Status={1}", total, result));
				this.LogMessage("Status = " + result);
				lock (this.requestLock)
				{
					// Uses |= so a small reply cannot clear a refresh that is still pending.
					this.NeedsRefresh |= total > 3L;
				}
			}
			lock (this.requestLock)
			{
				this.UpdateStatus(request, result);
			}
		}
		return result;
	}

	protected override void ResetState()
	{
		if (!this.NeedsRefresh)
		{
			return;
		}
		if (!this.headerReady.WaitOne(0))
		{
			this.UpdateArchive();
		}
		if (this.CodecContext == null)
		{
			return;
		}
		this.CodecContext.LoadPrecincts(this.segmentTables[BlockKind.Precinct]);
		this.NeedsRefresh = false;
	}

	internal virtual string BuildRequestQuery(PixelRequest request, bool newChannel)
	{
		if (newChannel)
		{
			// The first request on a new channel asks for the whole frame, limited to the initial
			// size.
			return "type=jpp-stream&tid=0&cnew=http&stream=" + request.Frame + "&len=" + DicomImage.JpipInitialSize;
		}
		int length;
		if (request.Synchronous == RequestType.Synchronous)
		{
			length = int.MaxValue;
		}
		else
		{
			length = this.ByteBudget;
			// Each asynchronous call adds a quarter of the initial size and then raises the budget
			// to at least four times the initial size.
			this.ByteBudget += DicomImage.JpipInitialSize / 4;
			this.ByteBudget = Math.Max(this.ByteBudget, DicomImage.JpipInitialSize * 4);
		}
		int width = (this.CodecContext != null) ? (int)this.CodecContext.Header.Width : this.dataSet.Size.Width;
		int height = (this.CodecContext != null) ? (int)this.CodecContext.Header.Height : this.dataSet.Size.Height;
		// Sizes are in pixels at the requested zoom: width 1000, zoom 0.5 and an area 0.5 wide
		// starting at 0.25 give fsiz 500, rsiz 250 and roff 125.
		float scaledWidth = width * request.Zoom;
		float scaledHeight = height * request.Zoom;
		RectangleF area = request.Area;
		return string.Format("fsiz={0:d},{1:d}&rsiz={2:d},{3:d}&roff={4:d},{5:d}&len={6:d}", new object[]
		{
			(int)scaledWidth,
			(int)scaledHeight,
			(int)(area.Width * scaledWidth),
			(int)(area.Height * scaledHeight),
			(int)(area.Left * scaledWidth),
			(int)(area.Top * scaledHeight),
			length
		});
	}

	private HttpWebResponse GetResponse(string address)
	{
		HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(address);
		if (Jpip.ClientCertificate != null)
		{
			httpWebRequest.ClientCertificates.Add(Jpip.ClientCertificate);
		}
		return httpWebRequest.GetResponse() as HttpWebResponse;
	}

	private void UpdateStatus(PixelRequest request, int endCode)
	{
		this.dataReceived = true;
		// End code 1 marks the image complete, as does end code 2 when the request covers the full
		// area at zoom 1; any other case is partial.
		if (endCode == 1 || (endCode == 2 && request.Covers(new PixelRequest(PixelRequest.UnitArea, 1f, request.Synchronous, request.Frame, this.dataSet.Planes))))
		{
			this.Status = JpipStatus.Complete;
		}
		else
		{
			this.Status = JpipStatus.Partial;
		}
	}

	public void BeginAccess(bool download, bool decode)
	{
		// Callers must pair each call with EndAccess using the same flags, or the counters stay
		// raised and block decodes and settling.
		if (decode)
		{
			Interlocked.Increment(ref this.decodeCount);
		}
		if (download)
		{
			Interlocked.Increment(ref this.downloadCount);
		}
	}

	public void EndAccess(bool download, bool decode)
	{
		if (decode)
		{
			Interlocked.Decrement(ref this.decodeCount);
		}
		if (download)
		{
			Interlocked.Decrement(ref this.downloadCount);
		}
	}
}
