/*
 * Writes wall-clock profiling lines to the logger at L_PROFILE level, timed against one Stopwatch
 * that starts when the type is first used. BeginProfile returns a timer only while that level is
 * enabled and null otherwise. LogNote, EndProfile and EndProfileWithNote all ignore a null timer,
 * so callers can pass the result through without checking the level.
 */
using System;
using System.Diagnostics;
using System.Threading;
using WelroVo.Enums;

internal class ProfileTimer
{
    private string text;
    private TimeSpan startProcessorTime;
    private TimeSpan startUserTime;
    private TimeSpan startElapsed;
    private ProcessThread thread;
    private static System.Diagnostics.Stopwatch clock;

    private ProfileTimer()
    {
    }

    static ProfileTimer()
    {
        clock = Stopwatch.StartNew();
    }

    /// <summary>
    /// Gives milliseconds since the shared clock started and the managed thread id, for example
    /// "1520.3 :7: ".
    /// </summary>
    private static string TimePrefix()
    {
        return clock.Elapsed.TotalMilliseconds.ToString("F1") + " :" + Thread.CurrentThread.ManagedThreadId + ": ";
    }

    internal static ProfileTimer BeginProfile(string name)
    {
        if (Logger.IsLevelEnabled(LogLevel.L_PROFILE))
        {
            ProfileTimer timer = new ProfileTimer
            {
                text = name,
                startElapsed = clock.Elapsed
            };
            Logger.LogMessage(null, LogLevel.L_PROFILE, TimePrefix() + "Start: " + name);
            return timer;
        }

        return null;
    }

    internal static void LogNote(ProfileTimer timer, string note)
    {
        if (timer != null)
        {
            // Measures from BeginProfile without resetting, so successive notes show cumulative
            // durations.
            string message = "Note : (" + note + ") " + timer.text + "  = " + (clock.Elapsed - timer.startElapsed).TotalMilliseconds.ToString("F1") + " ms";

            if (timer.thread != null)
            {
                TimeSpan totalProcessorTime = timer.thread.TotalProcessorTime;
                TimeSpan userProcessorTime = timer.thread.UserProcessorTime;
                message = message + "(" + (int)(totalProcessorTime - timer.startProcessorTime).TotalMilliseconds + "/" + (int)(userProcessorTime - timer.startUserTime).TotalMilliseconds + ")";
            }

            Logger.LogMessage(null, LogLevel.L_PROFILE, TimePrefix() + message);
        }
    }

    internal static void EndProfile(ProfileTimer timer)
    {
        if (timer != null)
        {
            string message = "End  : " + timer.text + "  = " + (clock.Elapsed - timer.startElapsed).TotalMilliseconds.ToString("F1") + " ms";

            if (timer.thread != null)
            {
                TimeSpan totalProcessorTime = timer.thread.TotalProcessorTime;
                TimeSpan userProcessorTime = timer.thread.UserProcessorTime;
                message = message + "(" + (int)(totalProcessorTime - timer.startProcessorTime).TotalMilliseconds + "/" + (int)(userProcessorTime - timer.startUserTime).TotalMilliseconds + ")";
            }

            Logger.LogMessage(null, LogLevel.L_PROFILE, TimePrefix() + message);
            // Marks the timer as ended; a later LogNote or EndProfile on it would subtract
            // TimeSpan.MinValue, which throws OverflowException.
            timer.startElapsed = TimeSpan.MinValue;
        }
    }

    internal static void EndProfileWithNote(ProfileTimer timer, string note)
    {
        if (timer != null)
        {
            // The note stays appended to the stored text, and EndProfile builds its End line from
            // that text.
            timer.text = timer.text + " (" + note + ")";
            EndProfile(timer);
        }
    }

    internal static void LogProfileMessage(string message)
    {
        Logger.LogMessage(null, LogLevel.L_PROFILE, TimePrefix() + message);
    }
}
