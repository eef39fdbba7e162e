/// <summary>
/// Owns a private clone of a texture together with a rectangle, and disposes that clone when it is
/// replaced or when the scope is disposed.
/// </summary>
internal class PageScope : System.IDisposable
{
	internal PageScope(Texture2DResource source, System.Drawing.Rectangle bounds)
	{
		Attach(source);
		Bounds = bounds;
	}

	public bool IsEmpty => texture == null;

	internal Texture2DResource GetSource()
	{
		// Returns a new clone each time, so the caller must dispose it separately.
		return texture?.Clone();
	}

	internal void Attach(Texture2DResource source)
	{
		if (texture != null)
		{
			texture.Dispose();
		}
		texture = source?.Clone();
	}

	~PageScope()
	{
		Dispose2(false);
	}

	public void Dispose()
	{
		Dispose2(true);
		System.GC.SuppressFinalize(this);
	}

	protected virtual void Dispose2(bool disposing)
	{
		if (disposed)
		{
			return;
		}
		if (texture != null)
		{
			texture.Dispose();
			texture = null;
		}
		disposed = true;
	}

	private bool disposed;

	internal System.Drawing.Rectangle Bounds;

	private Texture2DResource texture;
}
