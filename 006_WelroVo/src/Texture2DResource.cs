/*
 * Holds a Direct3D 11 Texture2D in a SharedHandle, either creating the texture from a description,
 * optionally with initial data for its first subresource, or wrapping an existing texture or
 * reference. Clone gives a new handle over the same reference and does not copy the texture.
 */
using SharpDX;
using SharpDX.Direct3D11;
using d2d=SharpDX.Direct2D1;
using d3d=SharpDX.Direct3D;

class Texture2DResource : SharedHandle<Texture2D> {
	public Texture2DResource(Device device, Texture2DDescription description) : base(new Texture2D(device, description)) {Initialize();}
	public Texture2DResource(Device device, Texture2DDescription description, DataRectangle data) : base(new Texture2D(device, description, new DataRectangle[] {data})) {Initialize();}
	public Texture2DResource(RefCounted<Texture2D> texture) : base(texture) {}
	public Texture2DResource(Texture2D texture) : base(texture) {}

	internal Texture2DDescription Description {get {return reference.Value.Description;}}
	public Texture2DResource Clone() {return new Texture2DResource(reference);}

	public static Texture2D ToTexture2D(Texture2DResource resource) {return resource.reference.Value;}

	void Initialize() {}
}
