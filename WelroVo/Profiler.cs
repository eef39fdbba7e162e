/*
 * Writes timing lines to the logger at the L_PROFILE level, each prefixed with milliseconds since
 * the class was first used and the current managed thread id. StartTimer returns a Profiler only
 * while that level is enabled, and null otherwise. Stop, Annotate and LogNote all accept null and
 * then do nothing, so callers can pass the result of StartTimer straight through without checking.
 * LogNote reports an intermediate reading and leaves the timer running, while Stop and Annotate
 * write the final "End" line.
 */
using System;
using System.Diagnostics;
using System.Threading;
using WelroVo.Enums;
using WelroVo.Internal;

internal class Profiler
{
    /// <summary>
    /// Shared by all instances and started in the static constructor, so every timestamp is
    /// relative to the first use of the class.
    /// </summary>
    private static readonly Stopwatch stopwatch;

    private readonly ProcessThread thread;

    private string name;

    private readonly TimeSpan startTotalProcessorTime;

    private TimeSpan startTime;

    private readonly TimeSpan startUserProcessorTime;

    /// <summary>
    /// The elapsed time is formatted with "F1" and joined to the thread id, giving a prefix shaped
    /// like "1234.5 :7: ".
    /// </summary>
    private static string Prefix() => DicomReader.ToFormattedString(stopwatch.Elapsed.TotalMilliseconds, "F1") + " :" + Thread.CurrentThread.ManagedThreadId.ToString() + ": ";

    internal static Profiler StartTimer(string name)
    {
        // While profiling is disabled no object is created or logged, which keeps calls cheap.
        if (Logger.IsLevelEnabled(LogLevel.L_PROFILE))
        {
            var profiler = new Profiler
            {
                name = name, startTime = stopwatch.Elapsed,
            };
            Logger.LogMessage(null, LogLevel.L_PROFILE, Prefix() + "Start: " + name);
            return profiler;
        }
        return null;
    }

    internal static void Stop(Profiler profiler)
    {
        if (profiler != null)
        {
            double elapsed = (stopwatch.Elapsed - profiler.startTime).TotalMilliseconds;
            // Sections longer than 50 ms get a line of asterisks logged first, so a 72.3 ms
            // section stands out in the log.
            if (elapsed > 50.0)
            {
                Logger.LogMessage(null, LogLevel.L_PROFILE, Prefix() + "*********");
            }

            string text = "End  : " + profiler.name + "  = " + DicomReader.ToFormattedString(elapsed, "F1") + " ms";
            if (profiler.thread != null)
            {
                TimeSpan totalProcessorTime = profiler.thread.TotalProcessorTime;
                TimeSpan userProcessorTime = profiler.thread.UserProcessorTime;
                // When a thread is attached, the line gets the total and user processor
                // milliseconds used since start, as "(total/user)".
                text = text + "(" +
                    ((int)(totalProcessorTime - profiler.startTotalProcessorTime).TotalMilliseconds).ToString() +
                    "/" +
                    ((int)(userProcessorTime - profiler.startUserProcessorTime).TotalMilliseconds).ToString() + ")";
            }
            Logger.LogMessage(null, LogLevel.L_PROFILE, Prefix() + text);
            profiler.startTime = TimeSpan.MinValue;
        }
    }

    internal static void Annotate(Profiler profiler, string note)
    {
        if (profiler != null)
        {
            // The note is added to the name permanently, so it also shows in any later line logged
            // with this profiler.
            profiler.name = profiler.name + " (" + note + ")";
            Stop(profiler);
        }
    }

    internal static void LogNote(Profiler profiler, string note)
    {
        if (profiler != null)
        {
            // Computes the elapsed time the same way as Stop but leaves startTime unchanged, so
            // the timer continues.
            string text = "Note : (" + note + ") " + profiler.name + "  = " + DicomReader.ToFormattedString((stopwatch.Elapsed - profiler.startTime).TotalMilliseconds, "F1") + " ms";
            if (profiler.thread != null)
            {
                TimeSpan totalProcessorTime = profiler.thread.TotalProcessorTime;
                TimeSpan userProcessorTime = profiler.thread.UserProcessorTime;
                text = text + "(" +
                    ((int)(totalProcessorTime - profiler.startTotalProcessorTime).TotalMilliseconds).ToString() +
                    "/" +
                    ((int)(userProcessorTime - profiler.startUserProcessorTime).TotalMilliseconds).ToString() + ")";
            }
            Logger.LogMessage(null, LogLevel.L_PROFILE, Prefix() + text);
        }
    }


    internal static void LogMessage(string message)
    {
        Logger.LogMessage(null, LogLevel.L_PROFILE, Prefix() + message);
    }

    static Profiler()
    {
        stopwatch = Stopwatch.StartNew();
    }

    private Profiler()
    {
    }
}
