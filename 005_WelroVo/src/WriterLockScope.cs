/*
 * Holds a data set's writer lock for a using block: the constructor waits without timeout to
 * acquire it, and Dispose releases it.
 */
using System;

using System.Threading;
using WelroVo;
using WelroVo.Internal;

class WriterLockScope : IDisposable
{
    private readonly System.Threading.ReaderWriterLock readerWriterLock;

    internal WriterLockScope(DicomDataSet dataSet)
    {
        this.readerWriterLock = dataSet.Lock;
        this.readerWriterLock.AcquireWriterLock(-1);
    }

    #region IDisposable Members

    public void Dispose()
    {
        this.readerWriterLock.ReleaseWriterLock();
    }
    #endregion
}
