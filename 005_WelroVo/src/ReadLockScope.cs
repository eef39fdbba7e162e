/*
 * Holds a data set's reader lock for the lifetime of the scope, waiting indefinitely to acquire
 * it; Dispose releases the lock.
 */
using System;
using System.Threading;
using WelroVo;

internal class ReadLockScope : IDisposable
{
    private readonly ReaderWriterLock readerLock;

    internal ReadLockScope(DicomDataSet dataSet)
    {
        this.readerLock = dataSet.Lock;
        this.readerLock.AcquireReaderLock(-1);
    }

    public void Dispose()
    {
        this.readerLock.ReleaseReaderLock();
    }
}
