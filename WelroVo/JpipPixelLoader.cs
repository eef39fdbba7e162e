/*
 * Fetches JPEG 2000 image data piecemeal from a JPIP server over HTTP and decodes it progressively
 * into a BitPlaneCoder. Download sends a query built from a PixelRequest's zoom, area and byte
 * budget, and reads the whole response. ParseResponse splits the response into fragments filed by
 * data-bin class in Segments. OnReset and BuildHeaders later assemble the main and tile headers
 * and feed packet data to the coder, and Decode decodes a tile for the request. CompletedRequests
 * and DecodedRequests, guarded by OLock, record what has been downloaded and decoded, so that
 * repeated requests are answered without network traffic.
 */
using WelroVo;
using WelroVo.Enums;
using WelroVo.DicomCodecs;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

/// <summary>
/// Supplies pixel planes for a dataset whose pixel data lives at a JPIP provider URL, not in the
/// file. Locks nest as Buffer, then OLock or Owner, and Download holds Owner before OLock, so new
/// code should keep that order.
/// </summary>
internal class JpipPixelLoader : PixelDecoder, IPixelDecoder, IDecompressor, ICodecBase
{
    /// <summary>
    /// Received fragments per data-bin class; the constructor creates all five tables, and
    /// ParseResponse rejects any class outside them.
    /// </summary>
    private readonly Dictionary<Level2, AssemblerTable> Segments = new Dictionary<Level2, AssemblerTable>();

    /// <summary>
    /// Requests whose data has been fetched; read and written only under OLock.
    /// </summary>
    private readonly List<PixelRequest> CompletedRequests = new List<PixelRequest>();
    /// <summary>
    /// Requests that have been decoded; read and written only under OLock.
    /// </summary>
    private readonly List<PixelRequest> DecodedRequests = new List<PixelRequest>();
    private List<PixelRequest> PendingRequests = new List<PixelRequest>();
    /// <summary>
    /// Manual-reset event used as a one-way flag: BuildHeaders sets it once every tile header is
    /// parsed, and callers test it with WaitOne(0) without blocking.
    /// </summary>
    private readonly EventWaitHandle WaitForDataLock = new EventWaitHandle(false, EventResetMode.ManualReset);
    /// <summary>
    /// Counts of running decompressions and downloads, changed by SetByteSwap and SetRowOrder;
    /// IsReady and CanDecode only allow new work when the matching count is zero.
    /// </summary>
    private volatile int SyncDecompress;
    private volatile int SyncDownload;

    /// <summary>Session (channel) id returned by the server. </summary>
    internal string channelId;
    /// <summary>
    /// Set by Download when a response carries more than 3 bytes, and cleared by OnReset once the
    /// packets are read.
    /// </summary>
    internal bool needsDecode;
    /// <summary>
    /// Byte budget for the next non-synchronous query; it starts at the dataset's buffer size and
    /// grows in BuildQueryString.
    /// </summary>
    internal int currentLength;

    private bool downloadStarted;
    private int SupportedResolutionLevel;
    private JpipStatus jpipStatus;
    private readonly DicomDataSet parent;

    private DateTime TimeOfReceipt;

    private readonly string ImageURL = "";
    private readonly object OLock = new object();
    private readonly object OItemsInRequest = new object();
    private readonly object OBackgroundRequest = new object();

    /// <summary>
    /// The image URL is taken from the dataset's PixelDataProviderURL element, so that element must
    /// be present before construction.
    /// </summary>
    internal JpipPixelLoader(DicomDataSet parent, MemoryStream PixelData, int initialSize)
    {
        this.parent = parent;
        SupportedResolutionLevel = initialSize;
        Segments[Level2.Three] = new AssemblerTable();
        Segments[Level2.Four] = new AssemblerTable();
        Segments[Level2.Zero] = new AssemblerTable();
        Segments[Level2.Two] = new AssemblerTable();
        Segments[Level2.One] = new AssemblerTable();

        ImageURL = this.parent[Keyword.PixelDataProviderURL].ToString();
        currentLength = parent.bufferSize;
    }

    internal DateTime LastActivity { get => TimeOfReceipt; set => TimeOfReceipt = value; }

    /// <summary>
    /// Every change of server status is also written to the log.
    /// </summary>
    private JpipStatus jpipServerStatus
    {
        get => jpipStatus;
        set
        {
            SetTransferSyntax("Setting JpipStatus =" + value.ToString());
            jpipStatus = value;
        }
    }

    /// <summary>
    /// Returns 5000 minus a tenth of the milliseconds since the last response, so 10 seconds of
    /// quiet gives 5000 - 1000 = 4000, and the value goes negative after about 50 seconds.
    /// </summary>
    public int GetFrameCount()
    {
        int time = 5 * 1000;
        TimeSpan Diff = DateTime.Now.Subtract(LastActivity);
        return time - (int)(Diff.TotalMilliseconds / 10);
    }

    /// <summary>Whether the request has not been received yet and no download is running.</summary>
    /// <param name="request">The plane request</param>
    /// <returns>The <see cref="bool"/>.</returns>
    public bool CanDecode(PixelRequest request)
    {
        // True only when no completed request covers the request and no download is counted.
        if (!HasQueuedRequest(request)) return SyncDownload == 0;
        // A request already covered by a completed request never needs another download.
        return false;
    }

    /// <summary>Whether the request still needs decoding and no decompression is running.</summary>
    /// <param name="request">The plane request</param>
    /// <returns>The <see cref="bool"/>.</returns>
    public bool IsReady(PixelRequest request)
    {
        // False when a decoded request already covers the request or no new data is pending.
        if (TryDecode(request)) return false;
        if (!needsDecode) return false;
        return SyncDecompress == 0;
    }

    /// <summary>Writes a status update to the log.</summary>
    /// <param name="text">The string to output</param>
    public void SetTransferSyntax(string text)
    {
        string message = $"{Thread.CurrentThread.Name}({parent.InternalID}):{text}";
        Logger.LogMessage(null, LogLevel.L_JPIP, message);
    }

    /// <summary>The request read lock object.</summary>
    public object Owner
    {
        get { return OItemsInRequest; }
    }

    /// <summary>The background read lock object.</summary>
    public object Buffer
    {
        get { return OBackgroundRequest; }
    }

    /// <summary>The download status update.</summary>
    /// <param name="Request">The pixel request</param>
    public void ReleaseRequest(PixelRequest Request)
    {
        var state = DownloadStatus(Request);
        SetTransferSyntax($"Calling StatusUpdate: {state}");
        Jpip.RaiseStatusUpdate(parent, Request, DownloadStatus(Request));
    }

    /// <summary>
    /// With no image parsed yet, only synchronous callers get a request. Once headers are parsed,
    /// the coder picks the scale. Otherwise the scale comes from the zoom: zoom 0.25 gives 1/0.25 =
    /// 4, log2 level 2, and a scale of 1/(1&lt;&lt;2) = 0.25 over the full unit bounds.
    /// </summary>
    public override PixelRequest BestRequest(float Zoom, RequestType Sync, DicomDataSet parent, int Frame)
    {
        if (Image == null && Sync != RequestType.Synchronous) return null;

        if (WaitForDataLock.WaitOne(0) && Image != null)
        {
            int scale = Image.GetMinimumCodeLength(Zoom);
            return new PixelRequest(PixelRequest.UnitBounds, 1f / (1 << scale), Sync, Frame, Image.Layout.ComponentCount);
        }

        int level = DicomHelpers.Log2Int((int)(1f / Zoom));
        return new PixelRequest(PixelRequest.UnitBounds, 1f / (1 << level), Sync, Frame, parent.Planes);
    }

    /// <summary>The lock object.</summary>
    /// <returns>Lock object.</returns>
    public object LockObject()
    {
        // Callers lock on the loader instance itself, which is separate from OLock, Owner and
        // Buffer.
        return this;
    }

    /// <summary>
    /// Downloads when the request uses the cache; a status above 2 makes it fail without recording
    /// the request. Status 1 or 2, including the default 2 when nothing was fetched, marks it
    /// completed. Deferred requests are then decoded in the same call.
    /// </summary>
    public bool TryValidate(ImageRequest request)
    {
        PixelRequest pixelRequest = request.Request;
        if (request.UseCache)
        {
            if (Download(request) > 2) return false;
            lock (OLock)
            {
                CompletedRequests.Add(pixelRequest);
            }
        }

        if (request.UseDeferred) Decode(request);
        return true;
    }

    /// <summary>
    /// True when any decoded request is compatible with this one, meaning that request's result can
    /// serve this one.
    /// </summary>
    public bool TryDecode(PixelRequest request)
    {
        lock (OLock)
        {
            foreach (PixelRequest decoded in DecodedRequests)
            {
                if (decoded.IsCompatibleWith(request))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Checks run in priority order: a complete server status wins over everything, then no
    /// download yet, then whether a completed request covers this one.
    /// </summary>
    public ProgressiveStatus DownloadStatus(PixelRequest Request)
    {
        lock (OLock)
        {
            if (jpipServerStatus == JpipStatus.Complete)
                return ProgressiveStatus.WholeImage;
            if (!downloadStarted)
                return ProgressiveStatus.NotStarted;
            if (HasQueuedRequest(Request))
                return ProgressiveStatus.RequiredResolution;
        }
        return ProgressiveStatus.Incomplete;
    }

    public override DecompressStatus DecompressState(PixelRequest Request)
    {
        // Monitor locks are re-entrant, so taking OLock here and again inside TryDecode does not
        // deadlock.
        lock (OLock)
        {
            if (TryDecode(Request))
                return DecompressStatus.Complete;
        }

        return DecompressStatus.None;
    }

    public int CalculatedFrameCount()
    {
        return int.MaxValue;
    }

    /// <summary>
    /// Parses the main header from assembler 0 of the Level2.Three table and builds the coder from
    /// it. Then it initialises each tile that has no default band yet, using its tile header from
    /// the Level2.One table when one exists. A tile whose header is still partial is skipped and
    /// retried on a later call. The ready flag is set only when no tile was skipped.
    /// </summary>
    private void BuildHeaders()
    {
        if (Image == null)
        {
            SegmentBuffer mainHeader = Segments[Level2.Three].Assemblers[0].Assemble();
            if (!mainHeader.IsComplete) return;

            mainHeader.ToArray();
            BitPlaneCoder coder = new BitPlaneCoder(mainHeader, Kind.Second, parent);
            coder.ParseMain(false);
            coder.AllocateCodeBlocks();
            Image = coder;
        }

        bool OneIncomplete = false;
        Resolution[] tiles = Image.tiles;
        for (var index = 0; index < tiles.Length; ++index)
        {
            Resolution tile = tiles[index];
            if (tile.DefaultBand != null) continue;

            // The coder parses into whichever tile is current, so this must come before SetStream
            // and ParseMain.
            Image.Component2 = tile;
            if (Segments.ContainsKey(Level2.One) && Segments[Level2.One].Assemblers.ContainsKey(tile.TileIndex))
            {
                SegmentBuffer tileHeader = Segments[Level2.One].Assemblers[tile.TileIndex].Assemble();
                if (!tileHeader.IsComplete)
                {
                    OneIncomplete = true;
                    continue;
                }
                Image.SetStream(tileHeader);
            }

            Image.ParseMain(true);
            tile.Initialize();
            Image.ReadPackets(Segments[Level2.Zero]);
        }

        if (!OneIncomplete) WaitForDataLock.Set();
    }

    /// <summary>
    /// Describes the cached data to the server, but only after headers are parsed. Each Level2.Zero
    /// bin reports its contiguous prefix: a fragment counts only when its offset equals the running
    /// total. Fragments at 0 (100 bytes) and 100 (50 bytes) give P&lt;bin&gt;:150, while one at 300
    /// adds nothing.
    /// </summary>
    private string BuildModelQuery()
    {
        string JPIPQuery = "";
        if (!WaitForDataLock.WaitOne(0)) return JPIPQuery;

        JPIPQuery = "&model=[0],Hm";
        foreach (KeyValuePair<int, FragmentAssembler> entry in Segments[Level2.Zero].Assemblers)
        {
            if (entry.Value.Fragments == null) continue;

            long received = 0;
            foreach (KeyValuePair<int, Fragment> fragment in entry.Value.Fragments)
            {
                if (fragment.Value.Offset == received)
                    received += fragment.Value.Size;
            }

            if (received > 0)
                JPIPQuery = JPIPQuery + ",P" + entry.Key.ToString() + ":" + received.ToString();
        }
        return JPIPQuery;
    }

    /// <summary>
    /// Splits the received data into its fragments and stores them by data-bin class.
    /// </summary>
    /// <param name="stream">The received data.</param>
    /// <returns>The status byte that ends the response.</returns>
    private byte ParseResponse(Stream stream)
    {
        // The class carries over between messages, because headers of other kinds do not repeat
        // it.
        Level2 segment = Level2.Zero;
        while (stream.Position < stream.Length)
        {
            SegmentHeader header = SegmentHeader.Read(stream);
            if (header.IsTerminal) break;

            bool hasAux = false;
            int aux = int.MaxValue;
            if (header.Kind == Direction.Medium || header.Kind == Direction.High)
            {
                VarInt classId = VarInt.ReadVarint(stream);
                // The class id holds the data-bin class in its upper bits and, in bit 0, whether
                // an extra value follows the length: id 5 means class 2 with an extra value.
                segment = (Level2)(int)(classId.Value / 2);
                hasAux = (classId.Value & 1) > 0;
            }
            if (header.Kind == Direction.High)
            {
                // High headers carry one more value that is read to keep the stream aligned and
                // then discarded.
                _ = VarInt.ReadVarint(stream).Value;
            }

            long offset = VarInt.ReadVarint(stream).Value;
            long length = VarInt.ReadVarint(stream).Value;
            if (hasAux)
            {
                aux = (int)VarInt.ReadVarint(stream).Value;
            }

            if (!Segments.ContainsKey(segment))
                throw new InvalidDataException("Unsupported JPIP data-bin class in response");
            // Range checks keep the casts to int and the buffer allocation within the bytes
            // actually left in the response.
            if (offset < 0 || offset > int.MaxValue || length < 0 || length > stream.Length - stream.Position)
                throw new InvalidDataException("Invalid JPIP message range in response");

            byte[] data = DicomHelpers.CreateByteArray(length);
            stream.Read(data, 0, (int)length);
            Segments[segment].EnsureAssembler((int)header.Payload);
            // Fragments are keyed by offset, so a resent fragment at the same offset replaces the
            // earlier one.
            Segments[segment].Assemblers[(int)header.Payload].Fragments[(int)offset] = new Fragment(data, offset, length, header.HasExtension, aux);
        }

        LastActivity = DateTime.Now;
        // The byte after the terminal header is the status returned to Download; if the stream has
        // run out, ReadByte gives -1, which the cast turns into 255.
        return (byte)stream.ReadByte();
    }

    internal override bool IsReady()
    {
        return true;
    }

    public bool HasQueuedRequest(PixelRequest request)
    {
        lock (OLock)
        {
            foreach (PixelRequest completed in CompletedRequests)
            {
                if (completed.IsCompatibleWith(request))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Runs under Buffer so only one decode happens at a time. Whether the request was downloaded
    /// is captured before decoding, and only such requests are recorded as decoded, so a request
    /// decoded before its data arrived will be decoded again.
    /// </summary>
    private void Decode(ImageRequest request)
    {
        SetTransferSyntax("DoDecompress");
        PixelRequest pixelRequest = request.Request;
        if (TryDecode(pixelRequest))
        {
            SetTransferSyntax("Decode not needed 22 !");
            return;
        }

        lock (Buffer)
        {
            bool queued;
            lock (OLock)
            {
                queued = HasQueuedRequest(pixelRequest);
            }

            lock (Owner)
            {
                SetTransferSyntax("unpacking");
                // Reading packets under Owner keeps it from overlapping Download, which writes
                // Segments while holding the same lock.
                OnReset();
            }

            if (Image == null) return;

            SetTransferSyntax("About to Do decompression");
            // A false result still records the request as decoded when queued.
            if (Image.DecodeTile(true, pixelRequest))
            {
                SetTransferSyntax("Result was true");
                parent.RaiseUpdate();
            }
            else
            {
                SetTransferSyntax("Decode not needed!");
            }

            lock (OLock)
            {
                if (queued)
                    DecodedRequests.Add(pixelRequest);
            }
        }
    }

    /// <summary>
    /// Requests the data for the image request from the server.
    /// </summary>
    /// <param name="request">The image request.</param>
    /// <returns>The request status.</returns>
    private int Download(ImageRequest request)
    {
        PixelRequest pixelRequest = request.Request;
        // Stays 2 when a completed request already covers this one, so no query is sent.
        byte status = 2;
        lock (Owner)
        {
            SetTransferSyntax("Process - in - request = " + pixelRequest?.ToString() + " : " + ImageURL);

            if (!HasQueuedRequest(pixelRequest))
            {
                int retries = 0;
                // A first query, or any retry after a web error, asks for a new channel. The third
                // consecutive failure is rethrown to the caller.
                bool newChannel = string.IsNullOrEmpty(channelId);
                HttpWebResponse response;
                while (true)
                {
                    try
                    {
                        string jpipUrl = BuildQueryString(pixelRequest, newChannel);
                        string url = ImageURL + "?" + channelId + "&" + jpipUrl;
                        response = GetResponse(url);
                        SetTransferSyntax("Req: " + jpipUrl);
                        break;
                    }
                    catch (WebException)
                    {
                        newChannel = true;
                        retries++;
                        if (retries >= 3)
                        {
                            throw;
                        }
                    }
                }

                //Set session!
                if (response.Headers["JPIP-cnew"] != null)
                    channelId = response.Headers["JPIP-cnew"].Split(',')[0];

                Stream responseStream = response.GetResponseStream();
                long totalBytes = 0;
                MemoryStream fullDataStream = new MemoryStream();
                byte[] chunk = new byte[4096];
                int bytesRead;
                // The whole body is buffered first, because ParseResponse checks lengths against
                // the stream's total length.
                do
                {
                    bytesRead = responseStream.Read(chunk, 0, chunk.Length);
                    if (bytesRead > 0)
                    {
                        fullDataStream.Write(chunk, 0, bytesRead);
                        totalBytes += bytesRead;
                    }
                }
                while (bytesRead > 0);
                responseStream.Close();
                response.Close();

                fullDataStream.Position = 0;
                status = ParseResponse(fullDataStream);
                SetTransferSyntax(string.Format("JPIP: {0} Bytes received - Status={1}", totalBytes, status));
                SetTransferSyntax("Status = " + status.ToString());

                lock (OLock)
                {
                    // Or-assignment keeps a pending decode flagged even if this response is tiny.
                    needsDecode |= totalBytes > 3;
                }
            }

            lock (OLock)
            {
                // Runs even when no query was sent, so the status reflects the default 2 in that
                // case.
                UpdateStatus(pixelRequest, status);
            }
        }
        return status;
    }

    /// <summary>
    /// Leaves needsDecode set when the image still cannot be built, so the next call tries again
    /// with more data.
    /// </summary>
    protected override void OnReset()
    {
        if (!needsDecode) return;

        if (!WaitForDataLock.WaitOne(0))
            BuildHeaders();

        if (Image == null) return;

        Image.ReadPackets(Segments[Level2.Zero]);
        needsDecode = false;
    }

    /// <summary>
    /// A new channel sends only the frame number and the initial byte length. Otherwise synchronous
    /// requests ask for unlimited length, and others use currentLength, which grows by a quarter of
    /// the initial size with a floor of four times it. With an initial size of 1000 and
    /// currentLength 1000, this call asks for 1000 and the next for 4000, then 4250.
    /// </summary>
    internal virtual string BuildQueryString(PixelRequest request, bool newChannel)
    {
        if (newChannel)
        {
            return "type=jpp-stream&tid=0&cnew=http&stream=" + request.Frame.ToString() + "&len=" + DicomImage.JpipInitialSize.ToString();
        }

        int length = DicomImage.JpipInitialSize;
        if (request.Synchronous != RequestType.Synchronous)
        {
            length = currentLength;
            currentLength += DicomImage.JpipInitialSize / 4;
            currentLength = Math.Max(currentLength, DicomImage.JpipInitialSize * 4);
        }
        else
        {
            length = int.MaxValue;
        }
        length = Math.Min(length, int.MaxValue);

        int width = Image != null ? (int)Image.Layout.width : parent.Size.Width;
        int height = Image != null ? (int)Image.Layout.height : parent.Size.Height;

        // The frame size is the image size scaled by zoom, and the region is the request area's
        // fraction of it: a width of 2048 at zoom 0.25 gives fsiz 512, and an area width of 0.5
        // gives rsiz 256.
        float frameWidth = width * request.Zoom;
        float frameHeight = height * request.Zoom;
        return string.Format("fsiz={0:d},{1:d}&rsiz={2:d},{3:d}&roff={4:d},{5:d}&len={6:d}",
            (int)frameWidth,
            (int)frameHeight,
            (int)(request.Area.Width * frameWidth),
            (int)(request.Area.Height * frameHeight),
            (int)(request.Area.Left * frameWidth),
            (int)(request.Area.Top * frameHeight),
            length);
    }

    private HttpWebResponse GetResponse(string url)
    {
        HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
        // The shared client certificate, when set, is attached to every query.
        if (Jpip.ClientCertificate != null)
        {
            webRequest.ClientCertificates.Add(Jpip.ClientCertificate);
        }
        return webRequest.GetResponse() as HttpWebResponse;
    }

    /// <summary>
    /// Called under OLock. Status 1 always means complete. Status 2 means complete only when the
    /// request covers full bounds at full scale. Anything else leaves the download in progress.
    /// </summary>
    private void UpdateStatus(PixelRequest request, int status)
    {
        downloadStarted = true;
        if (status == 1)
        {
            jpipServerStatus = JpipStatus.Complete;
            return;
        }

        if (status == 2 && request.IsCompatibleWith(new PixelRequest(PixelRequest.UnitBounds, 1f, request.Synchronous, request.Frame, parent.Planes)))
        {
            jpipServerStatus = JpipStatus.Complete;
            return;
        }

        jpipServerStatus = JpipStatus.InProgress;
    }

    /// <summary>
    /// Each call must be matched by SetRowOrder with the same flags, or the counters stay above
    /// zero and CanDecode and IsReady keep returning false.
    /// </summary>
    public void SetByteSwap(bool download, bool decompress)
    {
        if (decompress) Interlocked.Increment(ref SyncDecompress);
        if (download) Interlocked.Increment(ref SyncDownload);
    }

    public void SetRowOrder(bool download, bool decompress)
    {
        if (decompress) Interlocked.Decrement(ref SyncDecompress);
        if (download) Interlocked.Decrement(ref SyncDownload);
    }
}
