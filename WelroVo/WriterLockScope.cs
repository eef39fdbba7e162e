/*
 * Holds the writer lock of a DicomDataSet's SyncLock from construction until Dispose, so a using
 * block gets exclusive access.
 */
using System;
using System.Threading;

namespace WelroVo
{
    internal class WriterLockScope : IDisposable
    {
        private readonly ReaderWriterLock rwLock;

        internal WriterLockScope(DicomDataSet dataSet)
        {
            this.rwLock = dataSet.SyncLock;
            // A timeout of -1 waits with no limit instead of throwing.
            this.rwLock.AcquireWriterLock(-1);
        }

        public void Dispose()
        {
            this.rwLock.ReleaseWriterLock();
        }
    }
}
