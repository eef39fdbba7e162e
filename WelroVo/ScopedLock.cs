/*
 * Holds one monitor shared by the whole process for the life of an instance, and releases it on
 * Dispose. The surface constructor takes the lock only for CurvedMprRenderer surfaces.
 */
using System;
using System.Threading;
using WelroVo;

internal class ScopedLock : IDisposable
{
    private static readonly object syncRoot;

    private bool lockTaken;

    public ScopedLock()
    {
        this.Enter();
    }

    public ScopedLock(IViewerSurface surface)
    {
        if (surface is CurvedMprRenderer)
        {
            this.Enter();
        }
    }

    public void Dispose()
    {
        // The flag makes Dispose a no-op when the lock was never taken or was already released.
        if (lockTaken)
        {
            Monitor.Exit(syncRoot);
            lockTaken = false;
        }
    }

    private void Enter()
    {
        Monitor.Enter(syncRoot, ref this.lockTaken);
    }

    static ScopedLock()
    {
        syncRoot = new object();
    }
}
