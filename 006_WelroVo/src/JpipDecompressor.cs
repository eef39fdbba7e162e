/*
 * Streams JPEG 2000 image data for one DICOM data set from a JPIP server over HTTP and decodes it
 * progressively. Process drives each request: Fetch builds a query, downloads the whole response,
 * and ParseMessages files each message's bytes as a Fragment in the registry for its data-bin
 * class. DoDecompress then has ResetState build or extend pixelSource from those registries and
 * decodes the requested region. Requests that were fetched and requests that were decoded are kept
 * in two lists under queueLock, which IsReady, DownloadStatus and the Can* checks consult.
 * SetFlags and Configure keep in-flight counters that gate new work.
 */
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

internal class JpipDecompressor : PixelDecompressor, IDecodeSession, IDecompressor, ICodecBase
{
    /// <summary>
    /// Count of compress and decompress operations in flight, changed only through Interlocked in
    /// SetFlags and Configure.
    /// </summary>
    private volatile int compressCount;
    private volatile int decompressCount;
    /// <summary>
    /// One registry per data-bin class the parser accepts; a message for any other class makes
    /// ParseMessages throw.
    /// </summary>
    private readonly Dictionary<SortMode, FragmentRegistry> dataBins = new Dictionary<SortMode, FragmentRegistry>();
    /// <summary>
    /// First comma-separated part of the last JPIP-cnew response header, placed verbatim after "?"
    /// in every later request URL; while empty, Fetch asks for a new channel.
    /// </summary>
    internal string cacheSessionId;
    /// <summary>
    /// Set when a response brought more than 3 bytes, and cleared by ResetState once that data has
    /// been appended to pixelSource.
    /// </summary>
    internal bool needsRefresh;
    /// <summary>
    /// Guards decodedRequests, fetchedRequests and the status fields; Monitor locks are re-entrant,
    /// so IsReady and ContainsQueued can be called while it is already held.
    /// </summary>
    private readonly object queueLock = new object();
    private int streamIndex;
    private readonly List<PixelRequest> decodedRequests = new List<PixelRequest>();
    private readonly List<PixelRequest> fetchedRequests = new List<PixelRequest>();
    private bool responseReceived;
    /// <summary>
    /// Manual-reset event, so once UpdatePixelSource has loaded every tile header it stays
    /// signalled and later checks with WaitOne(0) return at once.
    /// </summary>
    private readonly EventWaitHandle headerReady = new EventWaitHandle(false, EventResetMode.ManualReset);
    /// <summary>
    /// Byte budget for the next non-synchronous request; it starts at the data set's chunkSize and
    /// BuildQueryString grows it after each use.
    /// </summary>
    internal int streamLength;
    private LoadState status;
    private readonly DicomDataSet dataSet;
    private readonly string providerUrl = "";
    private DateTime lastActivity;
    private readonly object ownerLock = new object();
    private readonly object settingsLock = new object();

    /// <summary>
    /// All five registries must exist before any parse, since ParseMessages and UpdatePixelSource
    /// index them directly.
    /// </summary>
    internal JpipDecompressor(DicomDataSet dataSet, MemoryStream stream, int index)
    {
        this.dataSet = dataSet;
        this.streamIndex = index;
        this.dataBins[SortMode.MainHeader] = new FragmentRegistry();
        this.dataBins[SortMode.Metadata] = new FragmentRegistry();
        this.dataBins[SortMode.Precinct] = new FragmentRegistry();
        this.dataBins[SortMode.Tile] = new FragmentRegistry();
        this.dataBins[SortMode.TileHeader] = new FragmentRegistry();
        this.providerUrl = this.dataSet[Keyword.PixelDataProviderURL].ToString();
        this.streamLength = dataSet.chunkSize;
    }

    internal DateTime LastActivity
    {
        get { return this.lastActivity; }
        set { this.lastActivity = value; }
    }

    private LoadState Status
    {
        get { return this.status; }
        set
        {
            // Every status change is logged before it is stored.
            this.SetSyntax("Setting JpipStatus =" + value);
            this.status = value;
        }
    }

    public int FrameCount()
    {
        // Counts down from 5000 by one for every 10 ms since the last parsed response; for
        // example, 10 s of idle time gives 5000 - 10000/10 = 4000, and after 50 s the value is
        // negative.
        return 5000 - (int)(DateTime.Now.Subtract(this.LastActivity).TotalMilliseconds / 10d);
    }

    public bool CanDecompress(PixelRequest request)
    {
        // A request whose data has already been fetched is not offered again; otherwise
        // decompression is allowed only when none is in flight.
        if (this.ContainsQueued(request))
        {
            return false;
        }
        return this.decompressCount == 0;
    }

    public bool CanCompress(PixelRequest request)
    {
        // Refused when a compatible request is already decoded or no new data has arrived;
        // otherwise allowed only when no compress is in flight.
        if (this.IsReady(request))
        {
            return false;
        }
        if (!this.needsRefresh)
        {
            return false;
        }
        return this.compressCount == 0;
    }

    public void SetSyntax(string message)
    {
        // Each log line is prefixed with the calling thread's name and the data set's internal ID.
        string text = Thread.CurrentThread.Name + "(" + this.dataSet.InternalID + "):" + message;
        Logger.LogMessage(null, LogLevel.L_JPIP, text);
    }

    /// <summary>
    /// Owner and Settings expose two separate lock objects; Fetch and ResetState both run under
    /// Owner, so downloading and rebuilding pixelSource from the registries never overlap.
    /// </summary>
    public object Owner
    {
        get { return this.ownerLock; }
    }

    public object Settings
    {
        get { return this.settingsLock; }
    }

    public void Release(PixelRequest request)
    {
        this.SetSyntax("Calling StatusUpdate: " + this.DownloadStatus(request));
        // DownloadStatus is evaluated twice, once for the log and once for the event, so the two
        // values can differ if a fetch completes in between.
        Jpip.RaiseStatusUpdate(this.dataSet, request, this.DownloadStatus(request));
    }

    public override PixelRequest BestRequest(float Zoom, RequestType Sync, DicomDataSet parent, int Frame)
    {
        // Without a parsed header, only synchronous callers get a request, built below from the
        // data set's own plane count.
        if (pixelSource == null && Sync != RequestType.Synchronous)
        {
            return null;
        }
        // With every tile header loaded, pixelSource chooses the resolution level, and the zoom
        // sent is 1/2^level; for example, level 2 gives 0.25.
        if (this.headerReady.WaitOne(0) && pixelSource != null)
        {
            int level = pixelSource.LevelForZoom(Zoom);
            return new PixelRequest(PixelRequest.UnitBounds, 1f / (1 << level), Sync, Frame, pixelSource.Header.Components);
        }
        // Fallback before headers arrive: the level comes from Log2Int of 1/Zoom, so a Zoom of
        // 0.25 passes 4.
        int fallbackLevel = ImageUtilities.Log2Int((int)(1f / Zoom));
        return new PixelRequest(PixelRequest.UnitBounds, 1f / (1 << fallbackLevel), Sync, Frame, parent.Planes);
    }

    public object LockObject() { return this; }

    public bool Process(FrameSourceBase source)
    {
        PixelRequest request = source.Request;
        if (source.KeepAlive)
        {
            // Fetch returns the status byte from the response; any value above 2, including 255
            // when the stream ends without a status byte, stops processing.
            if (this.Fetch(source) > 2)
            {
                return false;
            }
            lock (this.queueLock)
            {
                // Recorded as fetched only after the download succeeded, which is what
                // ContainsQueued and DoDecompress rely on.
                this.fetchedRequests.Add(request);
            }
        }
        if (source.CacheResult)
        {
            this.DoDecompress(source);
        }
        return true;
    }

    public bool IsReady(PixelRequest request)
    {
        lock (this.queueLock)
        {
            foreach (PixelRequest decoded in this.decodedRequests)
            {
                if (decoded.IsCompatibleWith(request))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public ProgressiveStatus DownloadStatus(PixelRequest Request)
    {
        lock (this.queueLock)
        {
            // Checked in this order: whole image loaded, nothing received yet, this request's data
            // fetched, and otherwise partial.
            if (this.Status == LoadState.Complete)
            {
                return ProgressiveStatus.WholeImage;
            }
            if (!this.responseReceived)
            {
                return ProgressiveStatus.NotStarted;
            }
            if (this.ContainsQueued(Request))
            {
                return ProgressiveStatus.RequiredResolution;
            }
            return ProgressiveStatus.Incomplete;
        }
    }

    public override DecompressStatus DecompressState(PixelRequest Request)
    {
        lock (this.queueLock)
        {
            if (this.IsReady(Request))
            {
                return DecompressStatus.Complete;
            }
            return DecompressStatus.None;
        }
    }

    public int CalculatedFrameCount()
    {
        return int.MaxValue;
    }

    private void UpdatePixelSource()
    {
        // The main header must be complete (IsLocked) before pixelSource can be created; until
        // then the method returns and is tried again after the next fetch.
        if (pixelSource == null)
        {
            SegmentStream mainHeader = this.dataBins[SortMode.MainHeader].Streams[0].Assemble();
            if (!mainHeader.IsLocked)
            {
                return;
            }
            ByteStream source = new ByteStream(mainHeader, ErrorLevel.Lenient, this.dataSet);
            source.ExpectTileData(false);
            source.ReadMainHeader();
            pixelSource = source;
        }
        bool incomplete = false;
        // Tiles that already have a BaseResolution were loaded earlier and are skipped.
        foreach (BitMath tile in pixelSource.Tiles)
        {
            if (tile.BaseResolution != null)
            {
                continue;
            }
            pixelSource.CurrentTile = tile;
            if (this.dataBins.ContainsKey(SortMode.TileHeader) && this.dataBins[SortMode.TileHeader].Streams.ContainsKey(tile.TileIndex))
            {
                SegmentStream tileHeader = this.dataBins[SortMode.TileHeader].Streams[tile.TileIndex].Assemble();
                // An incomplete tile header leaves this tile for a later pass and keeps
                // headerReady unset.
                if (!tileHeader.IsLocked)
                {
                    incomplete = true;
                    continue;
                }
                pixelSource.Append(tileHeader);
            }
            pixelSource.ExpectTileData(true);
            tile.Reset();
            // Precinct data received so far is appended so the new tile can decode with it at
            // once.
            pixelSource.Append(this.dataBins[SortMode.Precinct]);
        }
        if (!incomplete)
        {
            this.headerReady.Set();
        }
    }

    private byte ParseMessages(Stream stream)
    {
        // Declared outside the loop so a message header without a class keeps the class of the
        // previous message.
        SortMode binClass = SortMode.Precinct;
        while (stream.Position < stream.Length)
        {
            MarkerHeader header = MarkerHeader.Parse(stream);
            bool extended = false;
            int aux = int.MaxValue;
            if (header.IsEnd)
            {
                break;
            }
            if (header.Kind == ViewMode.WithClass || header.Kind == ViewMode.WithClassAndStream)
            {
                VarintCodec classCode = VarintCodec.ReadVarint(stream);
                // The varint holds the class in its upper bits and an extension flag in bit 0; for
                // example, 5 gives class 2 with an auxiliary value to read.
                binClass = (SortMode)(int)(classCode.Value / 2L);
                extended = (classCode.Value & 1L) > 0L;
            }
            if (header.Kind == ViewMode.WithClassAndStream)
            {
                // The stream identifier varint is read only to move past it; all messages are
                // filed under the same registry.
                VarintCodec.ReadVarint(stream);
            }
            long offset = VarintCodec.ReadVarint(stream).Value;
            long length = VarintCodec.ReadVarint(stream).Value;
            if (extended)
            {
                aux = (int)VarintCodec.ReadVarint(stream).Value;
            }
            if (!this.dataBins.ContainsKey(binClass))
            {
                throw new InvalidDataException("Unexpected JPIP data-bin class: " + (int)binClass);
            }
            if (offset < 0L || offset > int.MaxValue)
            {
                throw new InvalidDataException("Invalid JPIP message offset: " + offset);
            }
            // The length may not run past the end of the buffered response, so the Read below
            // cannot come up short.
            if (length < 0L || length > stream.Length - stream.Position)
            {
                throw new InvalidDataException("Invalid JPIP message length: " + length);
            }
            byte[] data = ImageUtilities.NewByteArray(length);
            stream.Read(data, 0, (int)length);
            this.dataBins[binClass].EnsureFragment((int)header.Value);
            // Fragments are keyed by byte offset, so a repeated message for the same offset
            // replaces the earlier one.
            this.dataBins[binClass].Streams[(int)header.Value].Fragments[(int)offset] = new Fragment(data, offset, length, header.HasFlag, aux);
        }
        this.LastActivity = DateTime.Now;
        // The byte after the end-of-response marker is the status code; if the stream ran out
        // first, ReadByte's -1 becomes 255.
        return (byte)stream.ReadByte();
    }

    internal override bool CanDecode() { return true; }

    public bool ContainsQueued(PixelRequest request)
    {
        lock (this.queueLock)
        {
            foreach (PixelRequest fetched in this.fetchedRequests)
            {
                if (fetched.IsCompatibleWith(request))
                {
                    return true;
                }
            }
            return false;
        }
    }

    private void DoDecompress(FrameSourceBase source)
    {
        this.SetSyntax("DoDecompress");
        PixelRequest request = source.Request;
        // Quick exit before taking Settings when a compatible request has already been decoded.
        if (this.IsReady(request))
        {
            this.SetSyntax("Decode not needed 22 !");
            return;
        }
        lock (this.Settings)
        {
            bool queued;
            lock (this.queueLock)
            {
                queued = this.ContainsQueued(request);
            }
            lock (this.Owner)
            {
                this.SetSyntax("unpacking");
                this.ResetState();
            }
            if (pixelSource == null)
            {
                return;
            }
            this.SetSyntax("About to Do decompression");
            if (pixelSource.Decode(true, request))
            {
                this.SetSyntax("Result was true");
                this.dataSet.RaiseUpdate();
            }
            else
            {
                this.SetSyntax("Decode not needed!");
            }
            lock (this.queueLock)
            {
                // Only requests whose data had been fetched are recorded as decoded, so decoding a
                // request before its fetch does not stop a later decode.
                if (queued)
                {
                    this.decodedRequests.Add(request);
                }
            }
        }
    }

    private int Fetch(FrameSourceBase source)
    {
        PixelRequest request = source.Request;
        byte result = 2;
        lock (this.Owner)
        {
            this.SetSyntax("Process - in - request = " + request + " : " + this.providerUrl);
            // A request whose data was already fetched skips the network and is passed to
            // UpdateState with the initial status 2.
            if (!this.ContainsQueued(request))
            {
                int attempts = 0;
                bool newChannel = string.IsNullOrEmpty(this.cacheSessionId);
                HttpWebResponse response;
                // Up to three attempts: after any WebException the next attempt asks for a new
                // channel, and the third failure is rethrown.
                while (true)
                {
                    try
                    {
                        string query = this.BuildQueryString(request, newChannel);
                        string url = this.providerUrl + "?" + this.cacheSessionId + "&" + query;
                        response = this.GetResponse(url);
                        this.SetSyntax("Req: " + query);
                        break;
                    }
                    catch (WebException)
                    {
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
                    this.cacheSessionId = response.Headers["JPIP-cnew"].Split(new char[] { ',' })[0];
                }
                Stream responseStream = response.GetResponseStream();
                long received = 0L;
                MemoryStream buffer = new MemoryStream();
                byte[] chunk = new byte[4096];
                int count;
                // The whole body is buffered in memory first because ParseMessages checks lengths
                // against stream.Length.
                using (response)
                {
                    while ((count = responseStream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        buffer.Write(chunk, 0, count);
                        received += count;
                    }
                }
                buffer.Position = 0L;
                result = this.ParseMessages(buffer);
                this.SetSyntax(string.Format("JPIP: {0} Bytes received - Status={1}", received, result));
                this.SetSyntax("Status = " + result);
                lock (this.queueLock)
                {
                    // OR-ed in so that an almost empty response cannot clear a refresh still owed
                    // from an earlier fetch.
                    this.needsRefresh |= received > 3L;
                }
            }
            lock (this.queueLock)
            {
                this.UpdateState(request, result);
            }
        }
        return result;
    }

    protected override void ResetState()
    {
        // Without new data since the last call, pixelSource already holds everything received.
        if (!this.needsRefresh)
        {
            return;
        }
        if (!this.headerReady.WaitOne(0))
        {
            this.UpdatePixelSource();
        }
        if (pixelSource != null)
        {
            pixelSource.Append(this.dataBins[SortMode.Precinct]);
        }
        this.needsRefresh = false;
    }

    internal virtual string BuildQueryString(PixelRequest request, bool newChannel)
    {
        if (newChannel)
        {
            // A new channel requests the frame's stream with a fixed initial length and no view
            // window.
            return "type=jpp-stream&tid=0&cnew=http&stream=" + request.Frame + "&len=" + DicomImage.JpipInitialSize;
        }
        int length;
        if (request.Synchronous == RequestType.Synchronous)
        {
            // Synchronous requests ask for unlimited length; non-synchronous ones use the current
            // budget, which then grows by a quarter of JpipInitialSize and is raised to at least
            // four times it.
            length = int.MaxValue;
        }
        else
        {
            length = this.streamLength;
            this.streamLength += DicomImage.JpipInitialSize / 4;
            this.streamLength = Math.Max(this.streamLength, DicomImage.JpipInitialSize * 4);
        }
        length = Math.Min(length, int.MaxValue);
        // Before the main header is parsed, the data set's own size stands in for the image size.
        int width = pixelSource == null ? this.dataSet.Size.Width : (int)pixelSource.Header.Width;
        int height = pixelSource == null ? this.dataSet.Size.Height : (int)pixelSource.Header.Height;
        float scaledWidth = width * request.Zoom;
        float scaledHeight = height * request.Zoom;
        // Area is in unit fractions of the image; for example, width 2000 at Zoom 0.5 gives fsiz
        // 1000, an Area width of 0.5 gives rsiz 500, and a Left of 0.25 gives roff 250.
        return string.Format("fsiz={0:d},{1:d}&rsiz={2:d},{3:d}&roff={4:d},{5:d}&len={6:d}", (int)scaledWidth, (int)scaledHeight, (int)(request.Area.Width * scaledWidth), (int)(request.Area.Height * scaledHeight), (int)(request.Area.Left * scaledWidth), (int)(request.Area.Top * scaledHeight), length);
    }

    private HttpWebResponse GetResponse(string url)
    {
        HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
        if (Jpip.ClientCertificate != null)
        {
            // The shared client certificate, when one is set, is attached to every request.
            webRequest.ClientCertificates.Add(Jpip.ClientCertificate);
        }
        return webRequest.GetResponse() as HttpWebResponse;
    }

    private void UpdateState(PixelRequest request, int result)
    {
        this.responseReceived = true;
        // Complete when the status is 1, or when it is 2 and the request covers the whole image at
        // full zoom; every other outcome is Partial.
        if (result == 1 || (result == 2 && request.IsCompatibleWith(new PixelRequest(PixelRequest.UnitBounds, 1f, request.Synchronous, request.Frame, this.dataSet.Planes))))
        {
            this.Status = LoadState.Complete;
            return;
        }
        this.Status = LoadState.Partial;
    }

    /// <summary>
    /// Each SetFlags call must be matched by a Configure call with the same arguments, or the
    /// counters stay raised and CanDecompress/CanCompress refuse all further work.
    /// </summary>
    public void SetFlags(bool decompressing, bool compressing)
    {
        if (compressing)
        {
            Interlocked.Increment(ref this.compressCount);
        }
        if (decompressing)
        {
            Interlocked.Increment(ref this.decompressCount);
        }
    }

    public void Configure(bool decompressing, bool compressing)
    {
        if (compressing)
        {
            Interlocked.Decrement(ref this.compressCount);
        }
        if (decompressing)
        {
            Interlocked.Decrement(ref this.decompressCount);
        }
    }
}
