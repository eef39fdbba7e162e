/*
 * Pairs a Direct3D 11.1 device context with a Direct2D device context on a MonitorLock base; the
 * parameterless constructor leaves both contexts null.
 */
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using d2d=SharpDX.Direct2D1;
using d3d=SharpDX.Direct3D;

class RenderContext : MonitorLock {
	internal DeviceContext1 d3dContext;
	internal d2d.DeviceContext d2dContext;

	internal RenderContext(DeviceContext1 d3dContext, d2d.DeviceContext d2dContext) {this.d3dContext = d3dContext; this.d2dContext = d2dContext;}
	internal RenderContext()  {}
}
