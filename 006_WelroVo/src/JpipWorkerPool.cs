/*
 * Runs background threads that take FrameSourceBase decode jobs in priority order and process
 * them. Candidates come from PendingItems, which is filled by EnqueueItem and by re-queued
 * PixelFrameSource jobs, and from the p() lists of each DicomViewer still reachable through
 * DicomGlobal.weakReferences. Under DequeueLock, DequeueItem asks SelectJob for the
 * highest-priority job whose session locks are free. It then removes that job from PendingItems
 * and calls Commit. Each worker processes its job and then either sets the request's Event or puts
 * the job back.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using WelroVo;
using WelroVo.Internal;

/// <summary>
/// Public interface for JPIP multi-threading of queries - with prioritization
/// </summary>
internal static class JpipWorkerPool
{
    /// <summary>
    /// Current list of queued 'FrameSourceBase' queries
    /// </summary>
    internal static List<FrameSourceBase> PendingItems;

    /// <summary>
    /// Serialises picking a job so that only one worker can take it
    /// </summary>
    private static readonly object DequeueLock = new object();

    static JpipWorkerPool()
    {
        PendingItems = new List<FrameSourceBase>();

        // Starts JpipThreads plain workers (JC1, JC2…) and the same number of primary workers
        // (JCD1…). RunWorker never returns, and these are background threads, so they do not keep
        // the process alive.
        for (int jpipThread = 0; jpipThread < WelroVo.DicomCodecs.Jpip.JpipThreads; jpipThread++)
        {
            Thread t = new Thread(new DecodeWorker() { Label = "JC" + (jpipThread + 1) }.RunWorker);
            t.Name = "Jpip" + (jpipThread + 1);
            t.IsBackground = true;
            t.Start();
        }

        for (int jpipThread=0;jpipThread<WelroVo.DicomCodecs.Jpip.JpipThreads;jpipThread++)
        {
            // Primary workers accept only jobs whose CacheResult() is true (see SelectJob).
            Thread t = new Thread(new DecodeWorker() { Label = "JCD" + (jpipThread + 1), IsPrimary = true }.RunWorker);
            t.Name = "JpipDec" + (jpipThread + 1);
            t.IsBackground = true;
            t.Start();
        }
    }

    internal static void ResetState()
    {
    }

    internal static void EnqueueItem(FrameSourceBase A_0)
    {
        // Locks the list object itself, as SelectJob and the workers do, so an add cannot
        // interleave with a scan or a removal.
        lock (PendingItems) PendingItems.Add(A_0);
    }

    /// <summary>
    /// Picks the next job for the given worker and removes it from the pending list
    /// </summary>
    /// <param name="A_0"></param>
    /// <returns></returns>
    internal static FrameSourceBase DequeueItem(DecodeWorker A_0)
    {
        FrameSourceBase job = null;
        // Starting at int.MinValue lets the first eligible job with any higher priority be picked.
        int priority = int.MinValue;

        lock (DequeueLock)
        {
            SelectJob(PendingItems, ref job, ref priority, A_0);

            foreach (WeakReference reference in DicomGlobal.weakReferences)
            {
                DicomViewer viewer = reference.Target as DicomViewer;
                if (viewer != null)
                    SelectJob(viewer.p(), ref job, ref priority, A_0);
            }

            lock (PendingItems)
            {
                // Only PendingItems is pruned; a job chosen from a viewer's list stays in that
                // list.
                if (PendingItems.Contains(job))
                    PendingItems.Remove(job);
            }

            // Commit runs while DequeueLock is still held, so it finishes before another worker
            // begins its own selection.
            if (job != null)
                job.Commit();
        }
        return job;
    }

    /// <summary>
    /// Find job with highest priority that's not locked by other threads
    /// </summary>
    /// <param name="A_0"></param>
    /// <param name="A_1"></param>
    /// <param name="A_2"></param>
    /// <param name="A_3"></param>
    private static void SelectJob(IEnumerable<FrameSourceBase> A_0, ref FrameSourceBase A_1, ref int A_2, DecodeWorker A_3)
    {
        lock (A_0)
        {
            foreach (FrameSourceBase j in A_0)
            {
                // Only a strictly higher priority replaces the current pick, so among equal
                // priorities the first job seen wins.
                if (j.Priority() <= A_2) continue;
                if (A_3.IsPrimary && !j.CacheResult()) continue;

                IDecodeSession session = j.Cache();
                // A job without a session is eligible without any lock probe.
                if (session == null)
                {
                    A_1 = j;
                    A_2 = j.Priority();
                    continue;
                }

                // TryEnter only probes: if another thread holds Owner (when KeepAlive) or Settings
                // (when CacheResult), the job is skipped. A continue inside the try still runs the
                // finally, so every lock taken here is released before the next job.
                bool ownerFree = j.KeepAlive() ? Monitor.TryEnter(session.Owner()) : true;
                if (!ownerFree) continue;
                try
                {
                    bool settingsFree = j.CacheResult() ? Monitor.TryEnter(session.Settings()) : true;
                    if (!settingsFree) continue;
                    try
                    {
                        A_1 = j;
                        A_2 = j.Priority();
                    }
                    finally
                    {
                        if (j.CacheResult()) Monitor.Exit(session.Settings());
                    }
                }
                finally
                {
                    if (j.KeepAlive()) Monitor.Exit(session.Owner());
                }
            }
        }
    }

    /// <summary>
    /// Multi-threaded consumers of the queued 'FrameSourceBase' queries
    /// </summary>
    internal class DecodeWorker : Loggable
    {
        internal string Label;
        internal bool IsPrimary;

        /// <summary>
        /// Repeatedly takes the next job and processes it throughout process lifetime
        /// </summary>
        internal void RunWorker()
        {
            while (true)
            {
                FrameSourceBase job = null;
                try
                {
                    job = DequeueItem(this);

                    if (job == null)
                    {
                        // With nothing to do, the worker sleeps 20 ms instead of spinning.
                        Thread.Sleep(20);
                        continue;
                    }

                    IDecodeSession session = job.Cache();
                    bool done;
                    if (session != null)
                    {
                        session.SetSyntax("Q: " + job + ":" + job.KeepAlive() + "/" + job.CacheResult());
                        done = job.Process();
                    }
                    else
                    {
                        // A job without a session counts as done and only has its Event set.
                        done = true;
                    }

                    if (done)
                    {
                        job.Request().Event.Set();
                    }
                    else if (job is PixelFrameSource)
                    {
                        lock (PendingItems) PendingItems.Add(job);
                    }

                    // Release is called after the job has been signalled or re-queued.
                    if (session != null)
                        session.Release(job.Request());
                }
                catch (Exception ex)
                {
                    // The exception is logged and, if a job was taken, stored in its request's bmn
                    // as an ExceptionHolder with its Event set, so the waiter wakes while this
                    // loop keeps running.
                    Logger.LogMessage(this, Enums.LogLevel.L_ERROR, ex.Message);

                    if (job != null)
                    {
                        job.Request().bmn = new ImageUtilities.ExceptionHolder() { Error = ex };
                        job.Request().Event.Set();
                    }
                }
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Internal thread name
        /// </summary>
        public string Name => Label;

        ///<inheritdoc/>
        public Enums.LogLevel FileLogLevel => Logger.CurrentLevel();
    }
}
