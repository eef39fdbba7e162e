using System;
using System.Threading;

internal class ScopedMonitorLock : IDisposable
{
    private static readonly object syncRoot = new object();

    private bool lockTaken;

    public ScopedMonitorLock()
    {
        this.Acquire();
    }

    public ScopedMonitorLock(IViewerSurface renderer)
    {
        // Only curved MPR rendering is serialised; for other renderers this lock is a no-op and
        // Dispose releases nothing.
        if (renderer is CurvedMprRenderer)
        {
            this.Acquire();
        }
    }

    public void Dispose()
    {
        // lockTaken makes Dispose safe to call more than once and only exits a monitor that was
        // really entered.
        if (this.lockTaken)
        {
            Monitor.Exit(ScopedMonitorLock.syncRoot);
            this.lockTaken = false;
        }
    }

    private void Acquire()
    {
        // The ref overload sets lockTaken only once the monitor is held, so an exception during
        // entry does not lead to an unmatched Exit.
        Monitor.Enter(ScopedMonitorLock.syncRoot, ref this.lockTaken);
    }
}
