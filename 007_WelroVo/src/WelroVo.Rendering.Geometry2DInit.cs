/// <summary>
/// Holds a Direct3D 11 context and a Direct2D context together; the parameterless constructor
/// leaves both null.
/// </summary>
internal class DeviceContextPair : RenderContextBase {
	internal SharpDX.Direct3D11.DeviceContext1 Context3D;
	internal SharpDX.Direct2D1.DeviceContext Context2D;

	internal DeviceContextPair(
		SharpDX.Direct3D11.DeviceContext1 d3d11,
		SharpDX.Direct2D1.DeviceContext d2d
	) {
		this.Context3D = d3d11;
		this.Context2D = d2d;
	}

	internal DeviceContextPair() { }
}
