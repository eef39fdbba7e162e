/*
 * Writes timing lines at the profile log level, measured on one shared stopwatch that the static
 * constructor starts. Begin returns null when profile logging is off, and every other scope method
 * returns at once on null, so callers can pass on whatever Begin gave them. A scope logs Start
 * when created, any number of Notes giving the time so far, and an End through LogEnd or
 * AddMarker.
 */
using System;
using System.Diagnostics;
using System.Threading;
using WelroVo.Enums;

internal class ProfileScope
{
    private static readonly Stopwatch clock;

    private readonly ProcessThread thread;

    private string name;

    private readonly TimeSpan startProcessorTime;

    private System.TimeSpan startElapsed;

    private readonly System.TimeSpan startUserTime;

    private ProfileScope()
    {

    }

    /// <summary>
    /// Each line starts with the milliseconds since the stopwatch started, to one decimal, then the
    /// managed thread ID, e.g. "1275.5 :7: ".
    /// </summary>
    private static string Prefix()
    {
        return InvariantFormatting.ToInvariantString(clock.Elapsed.TotalMilliseconds, "F1") + " :" + Thread.CurrentThread.ManagedThreadId + ": ";
    }

    internal static ProfileScope Begin(string name)
    {
        if (!Logger.IsEnabled(LogLevel.L_PROFILE))
        {
            return null;
        }

        ProfileScope scope = new ProfileScope
        {
            name = name,

            startElapsed = clock.Elapsed
        };

        Logger.LogMessage(null, LogLevel.L_PROFILE, Prefix() + "Start: " + name);

        return scope;
    }

    internal static void LogNote(ProfileScope scope, string note)
    {
        if (scope == null)
        {
            return;
        }

        string text = "Note : (" + note + ") " + scope.name + "  = " + InvariantFormatting.ToInvariantString((clock.Elapsed - scope.startElapsed).TotalMilliseconds, "F1") + " ms";

        // When a thread is recorded, this appends the processor and user time used since the start
        // values, as whole milliseconds in the form "(cpu/user)".
        if (scope.thread != null)
        {
            TimeSpan processorTime = scope.thread.TotalProcessorTime;

            TimeSpan userTime = scope.thread.UserProcessorTime;

            text = text + "(" + (int)(processorTime - scope.startProcessorTime).TotalMilliseconds + "/" + (int)(userTime - scope.startUserTime).TotalMilliseconds + ")";
        }

        Logger.LogMessage(null, LogLevel.L_PROFILE, Prefix() + text);
    }

    internal static void LogEnd(ProfileScope scope)
    {
        if (scope == null)
        {
            return;
        }

        double elapsed = (clock.Elapsed - scope.startElapsed).TotalMilliseconds;

        // Long scopes get a line of asterisks first so they stand out. For example, a scope
        // started at 1200.0 and ended at 1275.5 took 75.5 ms, which is above 50.
        if (elapsed > 50.0)
        {
            Logger.LogMessage(null, LogLevel.L_PROFILE, Prefix() + "*********");
        }

        string text = "End  : " + scope.name + "  = " + InvariantFormatting.ToInvariantString(elapsed, "F1") + " ms";

        if (scope.thread != null)
        {
            TimeSpan processorTime = scope.thread.TotalProcessorTime;

            TimeSpan userTime = scope.thread.UserProcessorTime;

            text = text + "(" + (int)(processorTime - scope.startProcessorTime).TotalMilliseconds + "/" + (int)(userTime - scope.startUserTime).TotalMilliseconds + ")";
        }

        Logger.LogMessage(null, LogLevel.L_PROFILE, Prefix() + text);

        scope.startElapsed = TimeSpan.MinValue;
    }

    internal static void AddMarker(ProfileScope scope, string marker)
    {
        if (scope != null)
        {
            // The marker is joined onto the name itself, so it shows in the End line, and repeated
            // calls keep adding markers.
            scope.name = scope.name + " (" + marker + ")";

            LogEnd(scope);
        }
    }

    internal static void Log(string message)
    {
        Logger.LogMessage(null, LogLevel.L_PROFILE, Prefix() + message);
    }

    static ProfileScope()
    {
        clock = Stopwatch.StartNew();
    }
}
