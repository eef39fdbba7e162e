using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;

using System;
using System.Collections.Generic;
using System.Threading;

#pragma warning disable 1587

// The static class JpipWorkers holds a pool of worker threads
// and a queue of pending jobs waiting to be processed.
internal static class JpipWorkers
{
	// The queue of pending jobs
	internal static List<DecodeJob> PendingJobs;
	// Serialises job selection so that a job is handed to one worker only
	private static readonly object SelectLock = new object();
	static JpipWorkers()
	{
		PendingJobs = new List<DecodeJob>();

		// Create the durable threads.
		// There are two pools: the first takes any job, while the second
		// only takes jobs that need decoding.
		int i;
		for (i = 0; i < Jpip.JpipThreads; i++)
		{
			JpipWorker decoder = new JpipWorker();
			decoder.ThreadName = "JC" + (i + 1);
			new Thread(new ThreadStart(decoder.Run)) { Name = "Jpip" + (i + 1), IsBackground = true }.Start();
		}
		for (i = 0; i < Jpip.JpipThreads; i++)
		{
			JpipWorker decoder = new JpipWorker();
			decoder.ThreadName = "JCD" + (i + 1);
			// KeepRunning marks this second pool, which FindJob limits to jobs that need decoding.
			decoder.KeepRunning = true;
			new Thread(new ThreadStart(decoder.Run)) { Name = "JpipDec" + (i + 1), IsBackground = true }.Start();
		}
	}
	internal static void ValidateState()
	{
	}

	// Enqueue adds a job to the queue.
	internal static void Enqueue(DecodeJob job)
	{
		lock (PendingJobs)
		{
			PendingJobs.Add(job);
		}
	}

	// NextJob is called from the thread's Run() method.
	// It selects the job from the queue and from the viewers' queues.
	internal static DecodeJob NextJob(JpipWorker worker)
	{
		DecodeJob found = null;
		int priority = int.MinValue;

		lock (SelectLock)
		{
			FindJob(PendingJobs, ref found, ref priority, worker);
			// Viewers already collected give a null Target and are skipped.
			foreach (WeakReference wr in DicomGlobal.weakReferences)
			{
				DicomViewer v = wr.Target as DicomViewer;
				if (v != null)
				{
					FindJob(v.Queue(), ref found, ref priority, worker);
				}
			}

			lock (PendingJobs)
			{
				// The job may have come from a viewer's queue, so it is removed only if it sits in
				// the shared queue.
				if (PendingJobs.Contains(found))
				{
					PendingJobs.Remove(found);
				}
			}

			if (found == null)
			{
				return null;
			}

			// Still under the lock: a viewer job stays in its queue, so another worker could take it
			// before OnDequeued has run.
			found.OnDequeued();
		}

		return found;
	}
	private static void FindJob(IEnumerable<DecodeJob> collection, ref DecodeJob found, ref int priority, JpipWorker worker)
	{
		// Enter this concurrent block to ensure consistency
		lock (collection)
		{
			foreach (DecodeJob job in collection)
			{
				// Only a job with a higher priority than the one already found is considered
				if (job.FrameIndex2() <= priority)
				{
					continue;
				}

				// The decoding pool only takes jobs that need decoding
				if (worker.KeepRunning && !job.NeedsDecode())
				{
					continue;
				}

				DownloadMonitor monitor = job.GetMonitor();
				if (monitor == null)
				{
					found = job;
					priority = job.FrameIndex2();
					continue;
				}

				// Skip the job if a resource it needs is busy
				bool downloadLocked = job.NeedsDownload() ? Monitor.TryEnter(monitor.DownloadLock()) : true;
				if (!downloadLocked)
				{
					continue;
				}

				try
				{
					bool decodeLocked = job.NeedsDecode() ? Monitor.TryEnter(monitor.DecodeLock()) : true;
					if (decodeLocked)
					{
						try
						{
							found = job;
							priority = job.FrameIndex2();
						}
						finally
						{
							// The exit repeats the NeedsDecode test, so a lock is released only if
							// it was taken; this assumes NeedsDecode gives the same answer on both
							// calls.
							if (job.NeedsDecode())
							{
								Monitor.Exit(monitor.DecodeLock());
							}
						}
					}
				}
				finally
				{
					if (job.NeedsDownload())
					{
						Monitor.Exit(monitor.DownloadLock());
					}
				}
			}
		}
	}

	// This class implements a durable worker thread.
	internal class JpipWorker : Loggable
	{
		internal string ThreadName;
		internal bool KeepRunning;
		internal void Run()
		{
			while (true)
			{
				DecodeJob job = null;
				try
				{
					job = JpipWorkers.NextJob(this);

					if (job != null)
					{
						DownloadMonitor monitor = job.GetMonitor();
						bool finished;
						if (monitor != null)
						{
							monitor.Trace("Q: " + job + ":" + job.NeedsDownload().ToString() + "/" + job.NeedsDecode().ToString());
							finished = job.Execute();
						}
						else
						{
							// A job with no monitor counts as finished without running Execute.
							finished = true;
						}

						if (finished)
						{
							job.Request().Event.Set();
						}
						else if (job is FrameLoadRequest)
						{
							// Unfinished frame loads go back to the queue
							lock (JpipWorkers.PendingJobs)
							{
								JpipWorkers.PendingJobs.Add(job);
							}
						}

						if (monitor != null)
						{
							// The monitor is released whether or not the job finished.
							monitor.Release(job.Request());
						}
					}
					else
					{
						// Just a patient delay
						Thread.Sleep(20);
					}
				}
				catch (Exception e)
				{
					LogWriter.LogMessage(this, LogLevel.L_ERROR, e.Message);
					if (job != null)
					{
						// The waiter is woken with an error record instead of a result. The worker
						// loop survives the failure and carries on.
						job.Request().Error = new ArrayFactory.ErrorRecord();
						job.Request().Error.Exception = e;
						job.Request().Event.Set();
					}
				}
			}
		}
		public string Name
		{
			get { return ThreadName; }
		}
		public LogLevel FileLogLevel
		{
			get { return LogWriter.GetLevel(); }
		}
	}
}
