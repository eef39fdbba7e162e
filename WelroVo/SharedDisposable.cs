/*
 * Reference-counts a disposable resource starting from one holder; the release that brings the
 * count to zero disposes it and clears Resource, and later releases do nothing.
 */
using System;

internal class SharedDisposable<T> where T : class, IDisposable
{
	public SharedDisposable(T resource)
	{
		this.Resource = resource;
		this.referenceCount = 1;
	}

	public void AddReference()
	{
		this.referenceCount++;
	}

	public void ReleaseReference()
	{
		if (this.disposed)
		{
			return;
		}
		this.referenceCount--;
		if (this.referenceCount != 0)
		{
			return;
		}
		this.Resource.Dispose();
		this.Resource = default(T);
		this.disposed = true;
	}

	internal T Resource;

	private bool disposed;

	private int referenceCount;
}
