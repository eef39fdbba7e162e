/// <summary>
/// Holds Direct3D 11.1 and Direct2D device contexts together under a ScopedMonitorLock base; the
/// parameterless constructor leaves both null.
/// </summary>
internal class RenderContexts : ScopedMonitorLock
{
    internal SharpDX.Direct3D11.DeviceContext1 Context3D;
    internal SharpDX.Direct2D1.DeviceContext Context2D;

    internal RenderContexts(SharpDX.Direct3D11.DeviceContext1 Context3D, SharpDX.Direct2D1.DeviceContext Context2D)
    {
        this.Context3D = Context3D;
        this.Context2D = Context2D;
    }
    internal RenderContexts()
    {
    }
}
