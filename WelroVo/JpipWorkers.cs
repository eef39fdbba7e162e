/*
 * Runs a pool of background threads that take image decode requests from a shared registry and
 * from the pixel jobs of live viewers, run them, and wake whoever waits on each one. AcquireViewer
 * picks the highest-priority request a worker may take, then removes it from the registry and
 * refreshes it under one lock. SelectBest does the scanning and only probes decoder locks without
 * blocking. DecodeWorker.Run loops forever, sleeping 20 ms when nothing qualifies and putting an
 * unfinished FrameRequest2 back into the registry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;

internal static class JpipWorkers
{
    /// <summary>
    /// Shared by all workers; every access locks the list itself, including the lock inside
    /// SelectBest.
    /// </summary>
    internal static List<ImageRequest> registry;
    private static readonly object AcquireLock = new object();

    /// <summary>
    /// Starts twice Jpip.JpipThreads background threads, so they never keep the process alive. With
    /// JpipThreads = 2 this gives JC1 and JC2, which take any request, plus JCD1 and JCD2, whose
    /// ShouldRun makes them take only UseDeferred requests.
    /// </summary>
    static JpipWorkers()
    {
        registry = new List<ImageRequest>();

        for (int index = 0; index < Jpip.JpipThreads; index++)
        {
            DecodeWorker worker = new DecodeWorker();
            worker.ThreadLabel = "JC" + (index + 1).ToString();
            Thread thread = new Thread(new ThreadStart(worker.Run));
            thread.Name = "Jpip" + (index + 1).ToString();
            thread.IsBackground = true;
            thread.Start();
        }

        for (int index = 0; index < Jpip.JpipThreads; index++)
        {
            DecodeWorker worker = new DecodeWorker();
            worker.ThreadLabel = "JCD" + (index + 1).ToString();
            worker.ShouldRun = true;
            Thread thread = new Thread(new ThreadStart(worker.Run));
            thread.Name = "JpipDec" + (index + 1).ToString();
            thread.IsBackground = true;
            thread.Start();
        }
    }

    /// <summary>
    /// The body is empty on purpose: calling any static member runs the static constructor, so the
    /// threads start before the first request arrives.
    /// </summary>
    internal static void Warmup()
    {
    }

    internal static void Register(ImageRequest request)
    {
        lock (registry)
        {
            registry.Add(request);
        }
    }

    /// <summary>
    /// Returns null when nothing qualifies. The registry is scanned before each live viewer, and
    /// only a strictly higher priority replaces the current pick. On a tie, a registry request
    /// therefore wins over a viewer job.
    /// </summary>
    internal static ImageRequest AcquireViewer(DecodeWorker worker)
    {
        ImageRequest best = null;
        int bestPriority = int.MinValue;

        // Selection, removal and Refresh run as one step, so two workers cannot take the same
        // request.
        lock (AcquireLock)
        {
            SelectBest(registry, ref best, ref bestPriority, worker);

            foreach (WeakReference reference in DicomGlobal.WeakInstances)
            {
                DicomViewer viewer = reference.Target as DicomViewer;
                if (viewer != null)
                {
                    SelectBest(viewer.BuildPixelJobs(), ref best, ref bestPriority, worker);
                }
            }

            lock (registry)
            {
                if (registry.Contains(best))
                {
                    registry.Remove(best);
                }
            }

            if (best != null)
            {
                best.Refresh();
            }
        }
        return best;
    }

    /// <summary>
    /// The lock checks only test that the decoder's Owner (when UseCache) or Buffer (when
    /// UseDeferred) is not held elsewhere. Each lock is released at once, so a busy decoder is
    /// skipped rather than waited on.
    /// </summary>
    private static void SelectBest(IEnumerable<ImageRequest> requests, ref ImageRequest best, ref int bestPriority, DecodeWorker worker)
    {
        lock (requests)
        {
            foreach (ImageRequest request in requests)
            {
                if (request.Priority <= bestPriority)
                    continue;
                // Deferred-only workers ignore requests without UseDeferred.
                if (worker.ShouldRun && !request.UseDeferred)
                    continue;

                IPixelDecoder decoder = request.Entry;
                // A request with no decoder needs no locks and is taken as is.
                if (decoder == null)
                {
                    best = request;
                    bestPriority = request.Priority;
                    continue;
                }

                bool ownerTaken = request.UseCache ? Monitor.TryEnter(decoder.Owner) : true;
                if (!ownerTaken)
                    continue;

                try
                {
                    bool bufferTaken = request.UseDeferred ? Monitor.TryEnter(decoder.Buffer) : true;
                    if (bufferTaken)
                    {
                        try
                        {
                            best = request;
                            bestPriority = request.Priority;
                        }
                        finally
                        {
                            if (request.UseDeferred)
                                Monitor.Exit(decoder.Buffer);
                        }
                    }
                }
                finally
                {
                    if (request.UseCache)
                        Monitor.Exit(decoder.Owner);
                }
            }
        }
    }

    internal class DecodeWorker : ILoggable
    {
        internal string ThreadLabel;
        internal bool ShouldRun;

        internal void Run()
        {
            while (true)
            {
                ImageRequest request = null;
                try
                {
                    request = JpipWorkers.AcquireViewer(this);
                    if (request == null)
                    {
                        Thread.Sleep(20);
                        continue;
                    }

                    IPixelDecoder decoder = request.Entry;
                    bool complete;
                    if (decoder != null)
                    {
                        // Tags the decoder with the request text and its UseCache/UseDeferred
                        // flags before Complete runs.
                        decoder.SetTransferSyntax("Q: " + request.ToString() + ":" + request.UseCache.ToString() + "/" + request.UseDeferred.ToString());
                        complete = request.Complete();
                    }
                    else
                    {
                        // Without a decoder there is nothing to run, so the request counts as
                        // finished.
                        complete = true;
                    }

                    if (complete)
                    {
                        request.Request.Event.Set();
                    }
                    else if (request is FrameRequest2)
                    {
                        lock (JpipWorkers.registry)
                        {
                            JpipWorkers.registry.Add(request);
                        }
                    }

                    if (decoder != null)
                    {
                        // Reached whether or not the request finished, but skipped when an
                        // exception is thrown before it.
                        decoder.ReleaseRequest(request.Request);
                    }
                }
                catch (Exception ex)
                {
                    // The failure is stored in an ExceptionHolder and the event is set, so the
                    // waiter wakes and sees the error; the loop then carries on.
                    Logger.LogMessage(this, LogLevel.L_ERROR, ex.Message);
                    if (request != null)
                    {
                        request.Request.ImageSource = new ExceptionHolder();
                        request.Request.ImageSource.Error = ex;
                        request.Request.Event.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Gives the logger the thread label, such as JC1 or JCD2.
        /// </summary>
        public string Name
        {
            get { return ThreadLabel; }
        }

        public LogLevel FileLogLevel
        {
            get { return Logger.DefaultLevel; }
        }
    }
}
