/// <summary>
/// Takes the data set's writer lock on construction, waiting without limit, and releases it on
/// Dispose.
/// </summary>
internal class WriterLockScope:System.IDisposable
{
	private readonly System.Threading.ReaderWriterLock writerLock;
	internal WriterLockScope(WelroVo.DicomDataSet dataSet)
	{
		this.writerLock=dataSet.dataLock;
		this.writerLock.AcquireWriterLock(System.Threading.Timeout.Infinite);
	}
	public void Dispose()
	{
		this.writerLock.ReleaseWriterLock();
	}
}
