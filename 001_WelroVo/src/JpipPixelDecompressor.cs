/*
 * Fetches JPEG 2000 image data from a JPIP server over HTTP and decodes it progressively into a
 * DICOM data set. Fetch builds a request URL, sends it and reads the whole response into memory.
 * ReadMessages then files each message body into per-class data-bin tables. Decompress assembles
 * headers from those bins, loads precincts into the codestream and decodes the requested area.
 * Fetched and decoded requests are kept in two lists guarded by requestLock, and CanStart,
 * IsReady, DownloadStatus and DecompressState consult them. In Fetch, requestLock is taken inside
 * JpipLock and never the other way round.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal class JpipPixelDecompressor : PixelDecoderBase, CodecRequestHandler, WelroVo.DicomCodecs.IDecompressor, WelroVo.DicomCodecs.ICodecBase
{
	/// <summary>
	/// Counts of running decodes and fetches, changed with Interlocked in EnterRunning and
	/// ExitRunning; IsReady and CanStart only allow new work when the matching count is zero.
	/// </summary>
	private volatile int decodingCount;

	private volatile int fetchingCount;

	private object jpipLock = new object();

	private object stateLock = new object();

	private object requestLock = new object();

	private JpipStatus status;

	private string providerUrl = "";

	/// <summary>
	/// ReadMessages throws for any class that is not a key here, so the five tables added in the
	/// constructor are the only accepted classes.
	/// </summary>
	private Dictionary<ChunkKind, EntryTable> dataBins = new Dictionary<ChunkKind, EntryTable>();

	/// <summary>
	/// Manual reset and never reset in this class, so once UpdateHeaders sets it, header parsing
	/// stops and BestRequest starts using the codestream's reduction levels.
	/// </summary>
	private EventWaitHandle headerReady = new EventWaitHandle(initialState: false, EventResetMode.ManualReset);

	/// <summary>
	/// Byte budget for the next asynchronous request's len parameter; it starts at the data set's
	/// buffer size and grows in BuildRequestPath.
	/// </summary>
	internal int currentLength;

	private DateTime startTime;

	/// <summary>
	/// Requests whose fetch returned a status of 2 or less.
	/// </summary>
	private List<PixelRequest> pendingRequests = new List<PixelRequest>();

	/// <summary>
	/// Requests decoded after they had been fetched; only these make DecompressState report
	/// Complete.
	/// </summary>
	private List<PixelRequest> decodedRequests = new List<PixelRequest>();

	/// <summary>
	/// Set when a response carried more than 3 bytes and cleared once ProcessDecompression has
	/// loaded precincts.
	/// </summary>
	internal bool hasNewData;

	internal string channelId;

	/// <summary>
	/// Stays false until the first UpdateStatus, so DownloadStatus reports NotStarted before any
	/// fetch.
	/// </summary>
	private bool requested;

	private DicomDataSet dataSet;

	private int requestArgument;

	internal JpipPixelDecompressor(DicomDataSet dataSet, MemoryStream data, int requestArgument)
	{
		this.dataSet = dataSet;
		this.requestArgument = requestArgument;
		dataBins[ChunkKind.MainHeader] = new EntryTable();
		dataBins[ChunkKind.Metadata] = new EntryTable();
		dataBins[ChunkKind.Precinct] = new EntryTable();
		dataBins[ChunkKind.Tile] = new EntryTable();
		dataBins[ChunkKind.TileHeader] = new EntryTable();
		providerUrl = this.dataSet[Keyword.PixelDataProviderURL].ToString();
		currentLength = dataSet.bufferSize;
	}

	public int RemainingBudget()
	{
		// Counts down one unit per 10 ms since the last parsed response; 12 s after it this gives
		// 5000 - 1200 = 3800, and after 50 s it goes negative.
		return 5000 - (int)(DateTime.Now.Subtract(StartTime).TotalMilliseconds / 10.0);
	}

	public bool CanStart(PixelRequest request)
	{
		if (!HasPendingRequest(request))
		{
			return fetchingCount == 0;
		}
		return false;
	}

	public bool IsReady(PixelRequest request)
	{
		if (!HasWaitingRequest(request) && hasNewData)
		{
			return decodingCount == 0;
		}
		return false;
	}

	/// <summary>
	/// The counters only return to zero if each call is paired with an ExitRunning using the same
	/// flags.
	/// </summary>
	public void EnterRunning(bool fetching, bool decoding)
	{
		if (decoding)
		{
			Interlocked.Increment(ref decodingCount);
		}
		if (fetching)
		{
			Interlocked.Increment(ref fetchingCount);
		}
	}

	public void ExitRunning(bool fetching, bool decoding)
	{
		if (decoding)
		{
			Interlocked.Decrement(ref decodingCount);
		}
		if (fetching)
		{
			Interlocked.Decrement(ref fetchingCount);
		}
	}

	public void LogMessage(string message)
	{
		string text = Thread.CurrentThread.Name + "(" + dataSet.InternalID + "):" + message;
		Logger.LogMessage(null, LogLevel.L_JPIP, text);
	}

	public object JpipLock
	{
		get
		{
			return jpipLock;
		}
	}

	public object StateLock
	{
		get
		{
			return stateLock;
		}
	}

	internal DateTime StartTime
	{
		get
		{
			return startTime;
		}
		set
		{
			startTime = value;
		}
	}

	public void NotifyStatus(PixelRequest request)
	{
		LogMessage("Calling StatusUpdate: " + DownloadStatus(request));
		WelroVo.DicomCodecs.Jpip.RaiseStatusUpdate(dataSet, request, DownloadStatus(request));
	}

	public override PixelRequest BestRequest(float Zoom, RequestType Sync, DicomDataSet parent, int Frame)
	{
		// Without a codestream, only synchronous requests proceed.
		if (Codestream == null && Sync != RequestType.Synchronous)
		{
			return null;
		}
		if (!headerReady.WaitOne(0))
		{
			// Before the headers are complete, the zoom is turned into 1 over a power of two taken
			// from FloorLog2 of the integer part of 1/Zoom, with the data set's plane count.
			return new PixelRequest(PixelRequest.FullArea, 1f / (float)(1 << DicomUtilities.FloorLog2((int)(1f / Zoom))), Sync, Frame, parent.Planes);
		}
		// Once the headers are ready, a synchronous full-area request for frame 1 is queued before
		// the answer is built from the codestream's reduction level and component count.
		DecodeHost.Enqueue(new FrameRequest(parent, new PixelRequest(PixelRequest.FullArea, 0f, RequestType.Synchronous, 1, parent.Planes), 20000, true, true, requestArgument));
		int level = Codestream.GetReductionLevel(Zoom);
		return new PixelRequest(PixelRequest.FullArea, 1f / (float)(1 << level), Sync, Frame, Codestream.Header.Components);
	}

	private JpipStatus Status
	{
		get
		{
			return status;
		}
		set
		{
			LogMessage("Setting JpipStatus =" + value);
			status = value;
		}
	}

	/// <summary>
	/// The codestream is built once, from main-header bin 0, and only when that bin is complete.
	/// Each tile whose BaseBand is still null is then initialized. A tile whose header bin has
	/// arrived but is incomplete is skipped and keeps headerReady unset, while a tile with no
	/// header bin is initialized from the main header alone.
	/// </summary>
	private void UpdateHeaders()
	{
		if (Codestream == null)
		{
			TrackingStream mainHeader = dataBins[ChunkKind.MainHeader].Entries[0].Assemble();
			if (!mainHeader.IsComplete())
			{
				return;
			}
			BitStream codestream = new BitStream(mainHeader, ByteOrder.BigEndian, dataSet);
			codestream.SetIncremental(false);
			codestream.ReadMainHeader();
			Codestream = codestream;
		}
		bool incomplete = false;
		TileComponent[] tiles = Codestream.Tiles;
		for (int index = 0; index < tiles.Length; index++)
		{
			TileComponent tile = tiles[index];
			if (tile.BaseBand != null)
			{
				continue;
			}
			Codestream.CurrentTile = tile;
			if (dataBins.ContainsKey(ChunkKind.TileHeader) && dataBins[ChunkKind.TileHeader].Entries.ContainsKey(tile.TileIndex))
			{
				TrackingStream tileHeader = dataBins[ChunkKind.TileHeader].Entries[tile.TileIndex].Assemble();
				if (!tileHeader.IsComplete())
				{
					incomplete = true;
					continue;
				}
				Codestream.ReadTileHeader(tileHeader);
			}
			// The main header is read non-incrementally; tile setup and precinct loading switch to
			// incremental mode.
			Codestream.SetIncremental(true);
			tile.Initialize();
			Codestream.LoadPrecincts(dataBins[ChunkKind.Precinct]);
		}
		if (!incomplete)
		{
			headerReady.Set();
		}
	}

	/// <summary>
	/// Parses messages until a terminal header or the end of the stream. When a header omits the
	/// class, the previous message's class is reused, starting with Precinct. The result is the
	/// byte after the terminal header; if the stream has ended, ReadByte's -1 becomes 255.
	/// </summary>
	private byte ReadMessages(Stream stream)
	{
		ChunkKind kind = ChunkKind.Precinct;
		while (stream.Position < stream.Length)
		{
			BlockHeader header = BlockHeader.Parse(stream);
			bool extended = false;
			int auxiliary = int.MaxValue;
			if (header.IsTerminal)
			{
				break;
			}
			if (header.Type == FrameType.WithClass || header.Type == FrameType.WithClassAndStream)
			{
				VarInt classId = VarInt.ReadVarint(stream);
				// The class id packs the bin class in its upper bits and an auxiliary flag in bit
				// 0; for example, id 5 gives class value 2 with an auxiliary value.
				kind = (ChunkKind)(int)(classId.Value / 2L);
				extended = (classId.Value & 1L) > 0L;
			}
			if (header.Type == FrameType.WithClassAndStream)
			{
				// The codestream id is read only to advance the stream; the frame is chosen by the
				// stream= parameter of the request.
				VarInt.ReadVarint(stream);
			}
			long offset = VarInt.ReadVarint(stream).Value;
			long length = VarInt.ReadVarint(stream).Value;
			if (extended)
			{
				long auxiliaryValue = VarInt.ReadVarint(stream).Value;
				if (auxiliaryValue < 0L || auxiliaryValue > int.MaxValue)
				{
					throw new InvalidDataException("JPIP message auxiliary value out of range");
				}
				auxiliary = (int)auxiliaryValue;
			}
			if (!dataBins.ContainsKey(kind))
			{
				throw new InvalidDataException("JPIP message has unknown data-bin class");
			}
			if (header.Payload < 0 || header.Payload > int.MaxValue)
			{
				throw new InvalidDataException("JPIP message data-bin id out of range");
			}
			if (offset < 0L || offset > int.MaxValue)
			{
				throw new InvalidDataException("JPIP message offset out of range");
			}
			// Bounding the length by the bytes left lets the single Read fill the buffer from the
			// in-memory stream.
			if (length < 0L || length > stream.Length - stream.Position)
			{
				throw new InvalidDataException("JPIP message length exceeds received data");
			}
			byte[] buffer = DicomUtilities.AllocateBytes(length);
			stream.Read(buffer, 0, (int)length);
			dataBins[kind].EnsureEntry((int)header.Payload);
			// A segment at the same offset replaces any earlier one in that bin.
			dataBins[kind].Entries[(int)header.Payload].Segments[(int)offset] = new ChunkData(buffer, offset, length, header.IsExtended, auxiliary);
		}
		// RemainingBudget counts from this moment.
		StartTime = DateTime.Now;
		return (byte)stream.ReadByte();
	}

	internal override bool SupportsProgressive()
	{
		return true;
	}

	public object LockObject()
	{
		return this;
	}

	/// <summary>
	/// Reserved requests are fetched first, and a status above 2 returns false without recording
	/// them; pinned requests are then decoded, and both can happen in one call.
	/// </summary>
	public bool TryQueueRequest(DicomRequestBase request)
	{
		PixelRequest pixelRequest = request.CurrentRequest();
		if (request.GetReserved())
		{
			if (Fetch(request) > 2)
			{
				return false;
			}
			lock (requestLock)
			{
				pendingRequests.Add(pixelRequest);
			}
		}
		if (request.GetPinned())
		{
			Decompress(request);
		}
		return true;
	}

	public bool HasPendingRequest(PixelRequest request)
	{
		lock (requestLock)
		{
			foreach (PixelRequest pending in pendingRequests)
			{
				if (pending.Covers(request))
				{
					return true;
				}
			}
			return false;
		}
	}

	public bool HasWaitingRequest(PixelRequest request)
	{
		lock (requestLock)
		{
			foreach (PixelRequest item in decodedRequests)
			{
				if (item.Covers(request))
				{
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Whether the request was already fetched is captured before unpacking, so a decode of data
	/// not yet fetched is not recorded as finished and can run again later.
	/// </summary>
	private void Decompress(DicomRequestBase request)
	{
		LogMessage("DoDecompress");
		PixelRequest pixelRequest = request.CurrentRequest();
		if (HasWaitingRequest(pixelRequest))
		{
			LogMessage("Decode not needed 22 !");
			return;
		}
		lock (StateLock)
		{
			bool pending;
			lock (requestLock)
			{
				pending = HasPendingRequest(pixelRequest);
			}
			lock (JpipLock)
			{
				LogMessage("unpacking");
				ProcessDecompression();
			}
			if (Codestream == null)
			{
				return;
			}
			LogMessage("About to Do decompression");
			if (Codestream.Decode(true, pixelRequest))
			{
				LogMessage("Result was true");
				dataSet.NotifyPixelsChanged();
			}
			else
			{
				LogMessage("Decode not needed!");
			}
			lock (requestLock)
			{
				if (pending)
				{
					decodedRequests.Add(pixelRequest);
				}
			}
		}
	}

	/// <summary>
	/// When a covering request was already fetched, no HTTP call is made and the status is still
	/// updated with the default 2.
	/// </summary>
	private int Fetch(DicomRequestBase request)
	{
		PixelRequest pixelRequest = request.CurrentRequest();
		byte result = 2;
		lock (JpipLock)
		{
			LogMessage("Process - in - request = " + pixelRequest.ToString() + " : " + providerUrl);
			if (!HasPendingRequest(pixelRequest))
			{
				int attempts = 0;
				// Without a channel id a new channel is requested; after any WebException the
				// retry also asks for a new channel, and the third failure is rethrown.
				bool restart = string.IsNullOrEmpty(channelId);
				HttpWebResponse response;
				while (true)
				{
					try
					{
						string path = BuildRequestPath(pixelRequest, restart);
						string url = providerUrl + "?" + channelId + "&" + path;
						response = SendRequest(url);
						LogMessage("Req: " + path);
						break;
					}
					catch (WebException)
					{
						restart = true;
						attempts++;
						if (attempts >= 3)
						{
							throw;
						}
					}
				}
				if (response.Headers["JPIP-cnew"] != null)
				{
					// Only the first comma-separated field is kept and inserted verbatim into
					// later URLs; for "cid=abc,path=x" it becomes "cid=abc".
					channelId = response.Headers["JPIP-cnew"].Split(',')[0];
				}
				Stream responseStream = response.GetResponseStream();
				long received = 0L;
				MemoryStream buffer = new MemoryStream();
				byte[] chunk = new byte[4096];
				int read;
				while ((read = responseStream.Read(chunk, 0, chunk.Length)) > 0)
				{
					buffer.Write(chunk, 0, read);
					received += read;
				}
				responseStream.Close();
				response.Close();
				buffer.Position = 0L;
				result = ReadMessages(buffer);
				LogMessage(string.Format("JPIP: {0} Bytes received - Status={1}", received, result));
				LogMessage("Status = " + result);
				lock (requestLock)
				{
					hasNewData |= received > 3L;
				}
			}
			lock (requestLock)
			{
				UpdateStatus(pixelRequest, result);
			}
		}
		return result;
	}

	protected override void ProcessDecompression()
	{
		// hasNewData is cleared only after precincts load, so data that arrives before the
		// codestream exists stays marked as new and is retried on the next call.
		if (!hasNewData)
		{
			return;
		}
		// Headers are parsed only until headerReady is set. If the main header is still incomplete
		// at that point, Codestream is null and nothing more is done.
		if (!headerReady.WaitOne(0))
		{
			UpdateHeaders();
		}
		if (Codestream == null)
		{
			return;
		}
		Codestream.LoadPrecincts(dataBins[ChunkKind.Precinct]);
		hasNewData = false;
	}

	/// <summary>
	/// A restart opens a new channel for the frame with the initial length. Synchronous requests
	/// ask for unlimited bytes. Asynchronous ones use currentLength and then grow it: if
	/// JpipInitialSize were 1000 and currentLength 500, this request asks for 500 and the next one
	/// for max(750, 4000) = 4000.
	/// </summary>
	internal virtual string BuildRequestPath(PixelRequest request, bool restart)
	{
		if (restart)
		{
			return "type=jpp-stream&tid=0&cnew=http&stream=" + request.Frame + "&len=" + DicomImage.JpipInitialSize;
		}
		int length;
		if (request.Synchronous == RequestType.Synchronous)
		{
			length = int.MaxValue;
		}
		else
		{
			length = currentLength;
			currentLength += DicomImage.JpipInitialSize / 4;
			currentLength = Math.Max(currentLength, DicomImage.JpipInitialSize * 4);
		}
		int width = (Codestream != null) ? (int)Codestream.Header.Width : dataSet.Size.Width;
		int height = (Codestream != null) ? (int)Codestream.Header.Height : dataSet.Size.Height;
		// Window fractions scale the zoomed frame size; a width of 2000 at zoom 0.5 gives fsiz
		// 1000, and an area of width 0.5 at left 0.25 gives rsiz 500 and roff 250.
		float frameWidth = width * request.Zoom;
		float frameHeight = height * request.Zoom;
		return string.Format("fsiz={0:d},{1:d}&rsiz={2:d},{3:d}&roff={4:d},{5:d}&len={6:d}", (int)frameWidth, (int)frameHeight, (int)(request.Area.Width * frameWidth), (int)(request.Area.Height * frameHeight), (int)(request.Area.Left * frameWidth), (int)(request.Area.Top * frameHeight), length);
	}

	private HttpWebResponse SendRequest(string url)
	{
		// A configured client certificate is attached to every request.
		HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
		if (WelroVo.DicomCodecs.Jpip.ClientCertificate != null)
		{
			httpWebRequest.ClientCertificates.Add(WelroVo.DicomCodecs.Jpip.ClientCertificate);
		}
		return httpWebRequest.GetResponse() as HttpWebResponse;
	}

	private void UpdateStatus(PixelRequest request, int endCode)
	{
		requested = true;
		// Code 1 always means complete, and code 2 means complete only when the request covers the
		// full area at zoom 1; anything else leaves the download in progress.
		if (endCode == 1 || (endCode == 2 && request.Covers(new PixelRequest(PixelRequest.FullArea, 1f, request.Synchronous, request.Frame, dataSet.Planes))))
		{
			Status = JpipStatus.Complete;
		}
		else
		{
			Status = JpipStatus.InProgress;
		}
	}

	/// <summary>
	/// Checks run in priority order: whole image, not started, then the resolution already fetched
	/// for this request.
	/// </summary>
	public ProgressiveStatus DownloadStatus(PixelRequest Request)
	{
		lock (requestLock)
		{
			if (Status == JpipStatus.Complete)
			{
				return ProgressiveStatus.WholeImage;
			}
			if (!requested)
			{
				return ProgressiveStatus.NotStarted;
			}
			if (HasPendingRequest(Request))
			{
				return ProgressiveStatus.RequiredResolution;
			}
		}
		return ProgressiveStatus.Incomplete;
	}

	public override DecompressStatus DecompressState(PixelRequest Request)
	{
		lock (requestLock)
		{
			if (HasWaitingRequest(Request))
			{
				return DecompressStatus.Complete;
			}
		}
		return DecompressStatus.None;
	}
}
