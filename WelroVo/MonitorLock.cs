/*
 * Serializes work under one lock shared by all instances, which is held from construction until
 * Dispose, as in a using block.
 */
using System;
using System.Threading;

internal class MonitorLock : IDisposable
{
    private static readonly object syncRoot;

    /// <summary>
    /// This makes Dispose exit the monitor only if this instance entered it, so a second Dispose
    /// does nothing.
    /// </summary>
    private bool isHeld;

    public MonitorLock()
    {
        this.Acquire();
    }

    public MonitorLock(
        IViewerSurface renderer)
    {
        // Only CurvedMprRenderer takes the lock; for other renderers this instance stays a no-op.
        if (renderer is CurvedMprRenderer)
        {
            this.Acquire();
        }
    }

    public void Dispose()
    {
        if (this.isHeld)
        {
            Monitor.Exit(MonitorLock.syncRoot);
            this.isHeld = false;
        }
    }

    private void Acquire()
    {
        Monitor.Enter(MonitorLock.syncRoot);
        this.isHeld = true;
    }

    static MonitorLock()
    {
        MonitorLock.syncRoot = new object();
    }
}
