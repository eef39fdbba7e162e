/*
 * Holds a data set's reader lock from construction until Dispose, waiting without timeout to
 * acquire it.
 */
using System;
using System.Threading;
using WelroVo;

internal class ReadLockScope : IDisposable
{
	internal ReadLockScope(DicomDataSet dataSet)
	{
		this.syncLock = dataSet.SyncLock;
		this.syncLock.AcquireReaderLock(-1);
	}

	public void Dispose()
	{
		this.syncLock.ReleaseReaderLock();
	}

	private readonly ReaderWriterLock syncLock;
}
