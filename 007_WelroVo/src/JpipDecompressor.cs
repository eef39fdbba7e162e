/*
 * Fetches JPIP data over HTTP for a DICOM dataset whose pixel data sits at a provider URL, and
 * turns it into decoded pixels. DownloadChunk builds a request URL, sends it, and buffers the
 * reply. Process then splits the reply's messages into data bins keyed by BoxType. PrepareDecode
 * and LoadTiles build a WaveletReconstructor from those bins and feed it tile data, and Decode
 * runs the reconstruction for a PixelRequest. TryEnqueue drives one DownloadTask through download
 * and then decode, recording requests in readyRequests after a download and in activeRequests
 * after a decode, which the status queries read. The write lock, the read lock and syncObject are
 * taken in that order, and two interlocked counters gate readiness.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;

internal class JpipDecompressor : PixelDecoderBase, IPixelSource, IDecompressor, ICodecBase
{
    /// <summary>
    /// Raised and lowered by the set_progress flag of Increment/DecrementCounters; IsReadyToDecode
    /// answers false until it is back to zero.
    /// </summary>
    volatile int canWait;
    /// <summary>
    /// Changed by the increment/decrement flag of the same methods; TryComplete reports completion
    /// only while it is zero.
    /// </summary>
    volatile int countUp;
    /// <summary>
    /// First comma-separated field of the JPIP-cnew response header, placed verbatim after '?' in
    /// every later request URL; while it is empty, the first attempt opens a new session.
    /// </summary>
    internal string sessionToken;
    /// <summary>
    /// Set when a response carried more than three bytes, and cleared once PrepareDecode has fed
    /// the bins to the reconstructor, so unchanged data is not read again.
    /// </summary>
    internal bool hasReceivedData;
    int maxLength;
    bool started;
    /// <summary>
    /// Byte budget for the next non-synchronous request; BuildUrl grows it after each use.
    /// </summary>
    internal int bufferSize;
    JpipStatus statusProperty;
    readonly DicomDataSet parent;
    DateTime lastActivityTime;
    /// <summary>
    /// Received data per bin class; Process skips messages for any class not created in the
    /// constructor.
    /// </summary>
    readonly Dictionary<BoxType, Bitstream> dataBins = new Dictionary<BoxType, Bitstream>();
    readonly object syncObject = new object();
    /// <summary>
    /// Requests already decoded; Decode returns early for any request that one of these matches.
    /// </summary>
    readonly List<PixelRequest> activeRequests = new List<PixelRequest>();
    /// <summary>
    /// Requests whose download ended with status 2 or lower; DownloadChunk sends nothing for a
    /// request that one of these matches.
    /// </summary>
    readonly List<PixelRequest> readyRequests = new List<PixelRequest>();
    /// <summary>
    /// Manual-reset event used as a non-blocking flag through WaitOne(0); once LoadTiles has loaded
    /// every tile it stays set.
    /// </summary>
    readonly EventWaitHandle headerComplete = new EventWaitHandle(false, EventResetMode.ManualReset);
    List<PixelRequest> pendingRequests = new List<PixelRequest>();
    readonly string providerUrl = "";
    /// <summary>
    /// Read lock: held while a response is parsed into dataBins and while PrepareDecode reads them,
    /// so the two never overlap.
    /// </summary>
    readonly object lockObject = new object();
    /// <summary>
    /// Write lock: serialises whole Decode calls and is always taken before the read lock.
    /// </summary>
    readonly object threadObject = new object();

    internal JpipDecompressor(DicomDataSet parent, MemoryStream ms, int size)
    {
        this.parent = parent;
        this.maxLength = size;
        dataBins[BoxType.d] = new Bitstream();
        dataBins[BoxType.e] = new Bitstream();
        dataBins[BoxType.a] = new Bitstream();
        dataBins[BoxType.c] = new Bitstream();
        dataBins[BoxType.b] = new Bitstream();
        providerUrl = this.parent[Keyword.PixelDataProviderURL].ToString();
        bufferSize = parent.bufferSize;
    }

    internal DateTime LastActivityTime()
    {
        return lastActivityTime;
    }

    internal void SetLastActivityTime(DateTime value)
    {
        lastActivityTime = value;
    }

    private JpipStatus statusJpip
    {
        get
        {
            return this.statusProperty;
        }
        set
        {
            LogMessage("Setting JpipStatus =" + value.ToString());
            this.statusProperty = value;
        }
    }

    public int RemainingTimeout()
    {
        // Elapsed milliseconds are divided by ten before being subtracted from 5000: 20 seconds
        // after the last response, 20000/10 = 2000 gives 3000, and the result turns negative after
        // 50 seconds.
        return (5 * 1000) - (int)(DateTime.Now.Subtract(LastActivityTime()).TotalMilliseconds / 10);
    }

    public bool TryComplete(PixelRequest Request)
    {
        // True only when no ready request matches Request and the countUp counter has dropped to
        // zero.
        if (!ScanReadyRequests(Request))
        {
            return (countUp == 0);
        }
        return false;
    }

    public bool IsReadyToDecode(PixelRequest Request)
    {
        if (ProcessPendingRequests(Request))
        {
            return false;
        }
        if (!hasReceivedData)
        {
            return false;
        }
        return (canWait == 0);
    }

    public void LogMessage(string text)
    {
        string logText = Thread.CurrentThread.Name + "(" + parent.InternalID + "):" + text;
        Logger.Log(null, LogLevel.L_JPIP, logText);
    }

    public object GetReadLock()
    {
        return lockObject;
    }

    public object GetWriteLock()
    {
        return threadObject;
    }

    /// <summary>
    /// Update the progressive property/method in DicomDataSet
    /// </summary>
    public void NotifyStatusUpdate(PixelRequest Request)
    {
        LogMessage("Calling StatusUpdate: " + DownloadStatus(Request).ToString());
        // DownloadStatus is evaluated a second time here, so the raised value can differ from the
        // logged one if another thread changes state in between.
        Jpip.RaiseStatusUpdate(parent, Request, DownloadStatus(Request));
    }

    public override PixelRequest BestRequest(float Zoom, RequestType Sync, DicomDataSet parent, int Frame)
    {
        // Without a reconstructor, only synchronous callers get a request; progressive callers get
        // null until the header has been decoded.
        if ((tile == null) && (Sync != RequestType.Synchronous))
        {
            return null;
        }
        // Progressive...
        if (headerComplete.WaitOne(0) && (tile != null))
        {
            // Once the header is complete, the reconstructor picks the depth for the zoom and the
            // request covers tile.Grid.a planes.
            int power = tile.GetMinimumDepth(Zoom);
            return new PixelRequest(PixelRequest.asl, 1f / (1 << power), Sync, Frame, tile.Grid.a);
        }
        // Before that, the scale comes from the inverse zoom: Zoom 0.25 passes (int)4 to Log2Int,
        // whose result L gives a scale of 1/(1 << L).
        int level = DicomUtilities.Log2Int((int)(1f / Zoom));
        return new PixelRequest(PixelRequest.asl, 1f / (1 << level), Sync, Frame, parent.Planes);
    }

    public object LockObject()
    {
        return this;
    }

    public bool TryEnqueue(DownloadTask task)
    {
        PixelRequest request = task.cg();
        // The download step runs when task.i() is true; a status above 2 ends the task before the
        // request is marked ready and before any decode.
        if (task.i())
        {
            if (DownloadChunk(task) > 2)
            {
                return false;
            }
            lock (syncObject)
            {
                readyRequests.Add(request);
            }
        }
        // The decode step runs whenever task.l() is true, including after a download that sent
        // nothing.
        if (task.l())
        {
            Decode(task);
        }
        return true;
    }

    public bool ProcessPendingRequests(PixelRequest Request)
    {
        lock (syncObject)
        {
            // Returns true on the first active request whose a(Request) is true.
            foreach (PixelRequest pRequest in activeRequests)
            {
                if (pRequest.a(Request))
                {
                    return true;
                }
            }
        }
        return false;
    }

    public ProgressiveStatus DownloadStatus(PixelRequest Request)
    {
        lock (syncObject)
        {
            // The checks run in a fixed order: a completed stream wins first, then the started
            // flag set by ProcessStatusSet, then a matching ready request.
            if (statusJpip == JpipStatus.Complete)
            {
                return ProgressiveStatus.WholeImage;
            }
            if (!started)
            {
                return ProgressiveStatus.NotStarted;
            }
            if (ScanReadyRequests(Request))
            {
                return ProgressiveStatus.RequiredResolution;
            }
        }
        return ProgressiveStatus.Incomplete;
    }

    public override DecompressStatus DecompressState(PixelRequest Request)
    {
        DecompressStatus retVal = DecompressStatus.None;
        lock (syncObject)
        {
            // syncObject is reentrant, so ProcessPendingRequests can take it again inside this
            // lock.
            if (ProcessPendingRequests(Request))
            {
                // Completed
                retVal = DecompressStatus.Complete;
            }
        }
        return retVal;
    }

    public int CalculatedFrameCount()
    {
        return (int.MaxValue);
    }

    private void LoadTiles()
    {
        if (tile == null)
        {
            // The reconstructor is built once, from entry 0 of bin class d; if that buffer fails
            // its a() check, the method returns and PrepareDecode tries again later.
            MemoryBuffer header = dataBins[BoxType.d].a[0].c();
            if (!header.a())
            {
                return;
            }
            header.ToArray();
            WaveletReconstructor codec = new WaveletReconstructor((Stream)header, CodecDefaults.b, parent);
            codec.ReadMarkers(false);
            codec.AllocateBlockCounts();
            tile = codec;
        }
        bool missing = false;
        Tile2[] tiles = tile.Tiles;
        for (int index = 0; index < tiles.Length; index++)
        {
            Tile2 current = tiles[index];
            // Tiles whose aet is already set are skipped, so repeated calls only work on tiles
            // still outstanding.
            if (current.aet != null)
            {
                continue;
            }
            tile.Tile = current;
            // A tile with its own entry in class b gets that stream; one whose buffer fails the
            // a() check is left for a later call and keeps headerComplete unset.
            if (dataBins.ContainsKey(BoxType.b) && dataBins[BoxType.b].a.ContainsKey(current.an))
            {
                MemoryBuffer tileData = dataBins[BoxType.b].a[current.an].c();
                if (!tileData.a())
                {
                    missing = true;
                    continue;
                }
                tile.SetStream((Stream)tileData);
            }
            // A tile without a class b entry reads its markers from the stream the reconstructor
            // already holds.
            tile.ReadMarkers(true);
            current.r();
            tile.ReadData(dataBins[BoxType.a]);
        }
        if (!missing)
        {
            headerComplete.Set();
        }
    }

    private string JpipModel()
    {
        string qualHeader = "";
        if (!headerComplete.WaitOne(0))
        {
            return qualHeader;
        }
        qualHeader = "&model=[0],Hm";
        foreach (KeyValuePair<int, LayerEntry> binItem in dataBins[BoxType.a].a)
        {
            if (binItem.Value.a == null)
            {
                continue;
            }
            long offset = 0;
            foreach (KeyValuePair<int, DataChunk> jpipData in binItem.Value.a)
            {
                if (jpipData.Value.e == offset)  // We have this data...
                {
                    offset += jpipData.Value.d;
                }
            }
            if (offset > 0)
            {
                qualHeader += ",P" + binItem.Key + ":" + offset;
            }
        }
        return qualHeader;
    }

    /// <summary>
    /// Process one response from the server
    /// </summary>
    private byte Process(Stream Buffer)
    {
        // The bin class carries over between messages: a header of kind b or c sets it, and any
        // other header reuses the previous class, starting from BoxType.a.
        BoxType nextBinToRead = BoxType.a;
        while (Buffer.Position < Buffer.Length)
        {
            MarkerHeader header = MarkerHeader.e(Buffer);
            bool hasAux = false;
            int aux = int.MaxValue;
            // A header with c set ends the message list, and the byte after it becomes the return
            // value.
            if (header.c)
            {
                break;
            }
            if ((header.a == MarkerKind.b) || (header.a == MarkerKind.c))
            {
                // The varint holds the class in its upper bits and an aux flag in bit 0: 5 gives
                // class 2 with an aux value, and 4 gives class 2 without one.
                VarintCodec classId = VarintCodec.ReadVarint(Buffer);
                nextBinToRead = (BoxType)(int)(classId.Value / 2L);
                hasAux = (classId.Value & 1L) > 0L;
            }
            if (header.a == MarkerKind.c)
            {
                // Kind c carries one more varint, which is read only to move past it.
                VarintCodec.ReadVarint(Buffer);
            }
            long offset = VarintCodec.ReadVarint(Buffer).Value;
            long length = VarintCodec.ReadVarint(Buffer).Value;
            if (hasAux)
            {
                aux = (int)VarintCodec.ReadVarint(Buffer).Value;
            }
            // Length must fit in the unread bytes and offset in an int, which keeps the later
            // casts and the read inside the buffer; one bad header aborts the whole response.
            if (length < 0 || length > Buffer.Length - Buffer.Position || offset < 0 || offset > int.MaxValue)
            {
                throw new InvalidDataException("Invalid JPIP message header: offset=" + offset + ", length=" + length);
            }
            if (!dataBins.ContainsKey(nextBinToRead))
            {
                Buffer.Position += length;
                continue;
            }
            byte[] ta = DicomUtilities.CreateByteArray(length);
            Buffer.Read(ta, 0, (int)length);
            // Chunks are stored under their offset inside entry header.b of the bin, so a repeated
            // offset replaces the earlier chunk.
            dataBins[nextBinToRead].b((int)header.b);
            dataBins[nextBinToRead].a[(int)header.b].a[(int)offset] = new DataChunk(ta, offset, length, header.d, aux);
        }
        SetLastActivityTime(DateTime.Now);
        // If the stream ends without a terminating header, ReadByte returns -1, which the cast
        // turns into 255; that is above 2, so TryEnqueue treats it as failure.
        return (byte)Buffer.ReadByte();
    }

    internal override bool HasPendingData()
    {
        return true;
    }

    public bool ScanReadyRequests(PixelRequest Request)
    {
        lock (syncObject)
        {
            foreach (PixelRequest pRequest in readyRequests)
            {
                if (pRequest.a(Request))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private void Decode(DownloadTask task)
    {
        LogMessage("DoDecompress");
        PixelRequest Request = task.cg();
        // Requests that are already decoded return here without taking the write lock.
        if (ProcessPendingRequests(Request))
        {
            LogMessage("Decode not needed 22 !");
            return;
        }
        lock (GetWriteLock())
        {
            bool queued;
            lock (syncObject)
            {
                // Readiness is sampled before decoding, so a request made ready by a concurrent
                // download during this decode is not marked active and will be decoded again.
                queued = ScanReadyRequests(Request);
            }
            // The read lock keeps DownloadChunk from writing into dataBins while PrepareDecode
            // reads them.
            lock (GetReadLock())
            {
                LogMessage("unpacking");
                PrepareDecode();
            }
            if (tile == null)
            {
                return;
            }
            LogMessage("About to Do decompression");
            if (tile.DecodeImage(true, Request))
            {
                LogMessage("Result was true");
                parent.ag();
            }
            else
            {
                LogMessage("Decode not needed!");
            }
            lock (syncObject)
            {
                if (queued)
                {
                    activeRequests.Add(Request);
                }
            }
        }
    }

    private int DownloadChunk(DownloadTask task)
    {
        PixelRequest Request = task.cg();
        // Status stays 2 when a ready request already matches; then nothing is sent and
        // ProcessStatusSet still runs with 2.
        byte status = 2;
        lock (GetReadLock())
        {
            LogMessage("Process - in - request = " + (Request == null ? null : Request.ToString()) + " : " + providerUrl);
            if (!ScanReadyRequests(Request))
            {
                int loop = 0;
                bool retry = string.IsNullOrEmpty(this.sessionToken);
                HttpWebResponse webResponse;
                while (true)
                {
                    try
                    {
                        string jpipRequest = BuildUrl(Request, retry);
                        string jpipUrl = providerUrl + "?" + sessionToken + "&" + jpipRequest;
                        webResponse = GetWebResponse(jpipUrl);
                        LogMessage("Req: " + jpipRequest);
                        break;
                    }
                    catch (WebException)
                    {
                        // Any web failure switches to a new-session request; the third failure
                        // rethrows, so at most three attempts are made.
                        retry = true;
                        if (++loop < 3)
                        {
                            continue;
                        }
                        throw;
                    }
                }
                if (webResponse.Headers["JPIP-cnew"] != null)
                {
                    this.sessionToken = webResponse.Headers["JPIP-cnew"].Split(new char[] { ',' })[0];
                }
                Stream st = webResponse.GetResponseStream();
                long size = 0;
                MemoryStream ms = new MemoryStream();
                Byte[] buffer = new Byte[4096];
                int numBytes;
                // The whole response is buffered first because Process relies on the stream's
                // Length and Position.
                while ((numBytes = st.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, numBytes);
                    size += numBytes;
                }
                st.Close();
                webResponse.Close();
                ms.Position = 0;
                status = Process(ms);
                LogMessage(string.Format("JPIP: {0} Bytes received - Status={1}", size, status));
                LogMessage("Status = " + status.ToString());
                lock (syncObject)
                {
                    // |= keeps an earlier flag set; a response of three bytes or fewer does not
                    // count as new data.
                    hasReceivedData |= size > 3;
                }
            }
            lock (syncObject)
            {
                ProcessStatusSet(Request, status);
            }
        }
        return status;
    }

    protected override void PrepareDecode()
    {
        // Does nothing until a download has delivered new data, and clears the flag after the
        // reconstructor has read the bins.
        if (!hasReceivedData)
        {
            return;
        }
        if (!headerComplete.WaitOne(0))
        {
            LoadTiles();
        }
        if (tile == null)
        {
            return;
        }
        tile.ReadData(dataBins[BoxType.a]);
        hasReceivedData = false;
    }

    internal virtual string BuildUrl(PixelRequest Request, bool newSession)
    {
        if (newSession)
        {
            // A new session asks for a jpp-stream over HTTP, with the frame as stream index,
            // JpipInitialSize as byte limit and no window parameters.
            return "type=jpp-stream&tid=0&cnew=http&stream=" + Request.Frame.ToString() + "&len=" + DicomImage.JpipInitialSize.ToString();
        }
        int reqLen;
        if (Request.Synchronous == RequestType.Synchronous)
        {
            reqLen = int.MaxValue;
        }
        else
        {
            // For example, with JpipInitialSize 1000 and bufferSize 1000, this request asks for
            // 1000 bytes, bufferSize becomes max(1250, 4000) = 4000, and the request after that
            // raises it to 4250.
            reqLen = bufferSize;
            bufferSize = bufferSize + (DicomImage.JpipInitialSize / 4);
            bufferSize = Math.Max(bufferSize, DicomImage.JpipInitialSize * 4);
        }
        reqLen = Math.Min(reqLen, int.MaxValue);
        // Full dimensions come from tile.Grid.h and tile.Grid.m once a reconstructor exists, and
        // from the dataset Size before that.
        int fullWidth = tile == null ? parent.Size.Width : (int)tile.Grid.h;
        int fullHeight = tile == null ? parent.Size.Height : (int)tile.Grid.m;
        float width = fullWidth * Request.Zoom;
        float height = fullHeight * Request.Zoom;
        // Area is scaled as fractions of the zoomed frame: a 2048x1024 image at Zoom 0.5 gives
        // fsiz 1024,512, and an Area with left 0.25, width 0.5 and full height gives rsiz 512,512
        // and roff 256,0.
        return string.Format("fsiz={0:d},{1:d}&rsiz={2:d},{3:d}&roff={4:d},{5:d}&len={6:d}",
            (int)width, (int)height,
            (int)(Request.Area.Width * width), (int)(Request.Area.Height * height),
            (int)(Request.Area.Left * width), (int)(Request.Area.Top * height),
            reqLen);
    }

    HttpWebResponse GetWebResponse(string WebName)
    {
        HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(WebName);
        // A configured client certificate is attached to every request.
        if (Jpip.ClientCertificate != null)
        {
            wr.ClientCertificates.Add((X509Certificate)Jpip.ClientCertificate);
        }
        // GetResponse throws WebException on connection failures and error status codes, which
        // drives the retry loop in DownloadChunk.
        return wr.GetResponse() as HttpWebResponse;
    }

    private void ProcessStatusSet(PixelRequest Request, int status)
    {
        // Any call marks the download as started, even when no request was sent.
        started = true;
        if (status == 1)
        {
            statusJpip = JpipStatus.Complete;
            return;
        }
        // Status 2 completes the stream only when Request's a() matches a full-scale (1f) request
        // over all planes; any other status leaves it in progress.
        if ((status == 2) && Request.a(new PixelRequest(PixelRequest.asl, 1f, Request.Synchronous, Request.Frame, parent.Planes)))
        {
            statusJpip = JpipStatus.Complete;
            return;
        }
        statusJpip = JpipStatus.InProgress;
    }

    public void IncrementCounters(bool increment, bool set_progress)
    {
        // Each call must be paired with a DecrementCounters call using the same flags, or
        // IsReadyToDecode and TryComplete keep answering false.
        if (set_progress)
        {
            Interlocked.Increment(ref canWait);
        }
        if (increment)
        {
            Interlocked.Increment(ref countUp);
        }
    }

    public void DecrementCounters(bool decrement, bool set_progress)
    {
        if (set_progress)
        {
            Interlocked.Decrement(ref canWait);
        }
        if (decrement)
        {
            Interlocked.Decrement(ref countUp);
        }
    }
}
