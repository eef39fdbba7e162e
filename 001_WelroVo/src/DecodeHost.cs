using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using DicomCodecs = WelroVo.DicomCodecs;

internal static class DecodeHost {
 internal static List<DicomRequestBase> DecodeQueue;
 /// <summary>
 /// Calling this forces the static constructor to run, which starts the worker threads.
 /// </summary>
 internal static void Touch()
 {
 }
 static DecodeHost()
 {
  DecodeQueue = new List<DicomRequestBase>();
  // Two pools of JpipThreads workers each are started; zero threads means no request is ever
  // processed.
  for (int index = 0; index < DicomCodecs.Jpip.JpipThreads; index++) {
   var worker = new DecodeWorker() { ThreadName = "JC" + (index + 1).ToString() };
   var thread = new Thread(worker.RunLoop);
   thread.Name = "Jpip" + (index + 1);
   thread.IsBackground = true;
   thread.Start();
  }
  for (int index = 0; index < DicomCodecs.Jpip.JpipThreads; index++) {
   var worker = new DecodeWorker() { ThreadName = "JCD" + (index + 1).ToString(), shouldRun = true };
   var thread = new Thread(worker.RunLoop);
   thread.Name = "JpipDec" + (index + 1);
   thread.IsBackground = true;
   thread.Start();
  }
 }
 internal static void Enqueue(DicomRequestBase request)
 {
  lock (DecodeQueue) {
   DecodeQueue.Add(request);
  }
 }
 internal static DicomRequestBase AcquireFrame(DecodeWorker worker)
 {
  DicomRequestBase best = null;
  int bestPriority = int.MinValue;
  SelectCandidate(DecodeQueue, ref best, ref bestPriority, worker);
  foreach (var reference in DicomGlobal.l) {
   var viewer = (reference.Target as DicomViewer);
   if (viewer == null) {
    continue;
   }
   SelectCandidate(viewer.m(), ref best, ref bestPriority, worker);
  }
  // The best candidate may come from a viewer list rather than this queue, so removal is
  // conditional; a null best is simply not found.
  lock (DecodeQueue) {
   if (DecodeQueue.Contains(best)) {
    DecodeQueue.Remove(best);
   }
  }
  if (best != null) {
   best.Dispatch();
  }
  return best;
 }
 private static void SelectCandidate(IEnumerable<DicomRequestBase> requests, ref DicomRequestBase best, ref int bestPriority, DecodeWorker worker)
 {
  lock (requests) {
   foreach (var request in requests) {
    // Only a strictly higher priority replaces the current best, so among equal priorities the
    // first one met wins, and the decode queue is scanned before the viewer lists.
    if (request.Priority() <= bestPriority) {
     continue;
    }
    // Workers created with shouldRun set only take pinned requests; the others take any request.
    if (worker.shouldRun && !request.GetPinned()) {
     continue;
    }
    CodecRequestHandler handler = request.Payload();
    if (handler == null) {
     best = request;
     bestPriority = request.Priority();
     continue;
    }
    // A request is taken only if its handler locks can be acquired without blocking; a request
    // whose resources are busy is skipped so another worker can pick a different one.
    bool firstLocked = request.GetReserved() ? Monitor.TryEnter(handler.bj()) : true;
    if (!firstLocked) {
     continue;
    }
    try {
     bool secondLocked = request.GetPinned() ? Monitor.TryEnter(handler.bk()) : true;
     if (!secondLocked) {
      continue;
     }
     try {
      best = request;
      bestPriority = request.Priority();
     } finally {
      // The locks are held only while recording the candidate and released at once, so the choice
      // does not keep the resources reserved; they may be taken again before the request is
      // processed.
      if (request.GetPinned()) {
       Monitor.Exit(handler.bk());
      }
     }
    } finally {
     if (request.GetReserved()) {
      Monitor.Exit(handler.bj());
     }
    }
   }
  }
 }
 internal class DecodeWorker : Loggable {
  public string Name {
   get {
    return this.ThreadName;
   }
  }
  public LogLevel FileLogLevel {
   get {
    return Logger.GetLogLevel();
   }
  }
  internal string ThreadName;
  internal bool shouldRun;
  internal void RunLoop()
  {
   while (true) {
    DicomRequestBase request = null;
    try {
     request = DecodeHost.AcquireFrame(this);
     if (request == null) {
      // The short sleep keeps an idle worker from spinning when nothing is selectable.
      Thread.Sleep(20);
      continue;
     }
     var handler = request.Payload();
     bool completed;
     if (handler == null) {
      completed = true;
     } else {
      handler.bi("Q: " + request.ToString() + ":" + request.GetReserved() + "/" + request.GetPinned());
      completed = request.TryComplete();
     }
     if (completed) {
      request.CurrentRequest().Event.Set();
     } else if (request is FrameRequest) {
      lock (DecodeHost.DecodeQueue) {
       DecodeHost.DecodeQueue.Add(request);
      }
     }
     if (handler != null) {
      handler.bl(request.CurrentRequest());
     }
    } catch (Exception ex) {
     Logger.LogMessage(this, LogLevel.L_ERROR, ex.Message);
     // A failure is recorded on the request and its event set, so a waiter wakes and sees the
     // error instead of blocking.
     if (request != null) {
      request.CurrentRequest().ags = new DicomUtilities.ErrorHolder();
      request.CurrentRequest().ags.Error = ex;
      request.CurrentRequest().Event.Set();
     }
    }
   }
  }
  public DecodeWorker()
  {
  }
 }
}
