/// <summary>
/// Wraps a Direct3D 11 Texture2D in a ReferenceScope. Constructors either create a texture on a
/// device from a description, optionally with initial data passed as a single DataRectangle, or
/// adopt an existing texture or ref-counted holder. Clone builds a second handle over the same
/// Holder, so both share one texture. The implicit conversion exposes the underlying Texture2D
/// directly to SharpDX calls.
/// </summary>
internal class Texture2DHandle : ReferenceScope<SharpDX.Direct3D11.Texture2D>
{
    public Texture2DHandle(SharpDX.Direct3D11.Device device, SharpDX.Direct3D11.Texture2DDescription description) : base(new SharpDX.Direct3D11.Texture2D(device, description))
    {
        this.Validate();
    }
    public Texture2DHandle(SharpDX.Direct3D11.Device device, SharpDX.Direct3D11.Texture2DDescription description, SharpDX.DataRectangle data) : base(new SharpDX.Direct3D11.Texture2D(device, description, new SharpDX.DataRectangle[] { data }))
    {
        this.Validate();
    }
    public Texture2DHandle(RefCounted<SharpDX.Direct3D11.Texture2D> texture) : base(texture)
    {
    }
    public Texture2DHandle(SharpDX.Direct3D11.Texture2D texture) : base(texture)
    {
    }

    internal SharpDX.Direct3D11.Texture2DDescription Description
    {
        get { return this.Holder.Resource.Description; }
    }
    public Texture2DHandle Clone()
    {
        return new Texture2DHandle(this.Holder);
    }
    public static implicit operator SharpDX.Direct3D11.Texture2D(Texture2DHandle texturePointer)
    {
        return texturePointer.Holder.Resource;
    }

    void Validate()
    {
    }
}
