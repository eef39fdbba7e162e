/*
 * Holds a Direct3D 11 texture through a shared RefCounter. The device constructors create a new
 * texture with its own counter. Clone and the RefCounter constructor share the existing counter,
 * so several wrappers can point at one texture.
 */
using SharpDX;
using SharpDX.Direct3D11;

internal class Texture2DWrapper : ResourceHolder<Texture2D>
{
    public Texture2DWrapper(Device device, Texture2DDescription description)
        : base(new Texture2D(device, description))
    {
    }

    /// <summary>
    /// The single DataRectangle is passed as a one-element array of initial data.
    /// </summary>
    public Texture2DWrapper(Device device, Texture2DDescription description, DataRectangle data)
        : base(new Texture2D(device, description, new DataRectangle[] { data }))
    {
    }

    public Texture2DWrapper(RefCounter<Texture2D> reference)
        : base(reference)
    {
    }

    public Texture2DWrapper(Texture2D texture)
        : base(texture)
    {
    }

    internal Texture2DDescription Description
    {
        get
        {
            return Reference.rl.Description;
        }
    }

    public Texture2DWrapper Clone()
    {
        return new Texture2DWrapper(Reference);
    }

    public static Texture2D ToTexture(Texture2DWrapper wrapper)
    {
        return wrapper.Reference.rl;
    }
}
