/*
 * Wraps a Direct3D 11 texture in a SharedHandle, either creating it from a device and description
 * (optionally with initial data) or adopting an existing texture or shared reference; Description
 * and ToTexture2D read through the held reference.
 */
using SharpDX.Direct3D11;

internal class TextureWrapper : SharedHandle<Texture2D>
{
	#region Constructors

	public TextureWrapper(Device device, Texture2DDescription description)
		: base(new Texture2D(device, description))
	{
	}

	public TextureWrapper(Device device, Texture2DDescription description, SharpDX.DataRectangle data)
		: base(new Texture2D(device, description, new SharpDX.DataRectangle[]{ data }))
	{
	}

	public TextureWrapper(RefCounted<Texture2D> shared)
		: base(shared)
	{
	}

	public TextureWrapper(Texture2D texture)
		: base(texture)
	{
	}

	#endregion

	#region Properties

	internal Texture2DDescription Description
	{
		get { return reference.Value.Description; }
	}
	#endregion

	#region Methods

	/// <summary>
	/// Passes the existing reference instead of constructing a new Texture2D, so both wrappers
	/// point at the same texture.
	/// </summary>
	public TextureWrapper Clone()
	{
		return new TextureWrapper(reference);
	}
	#endregion

	#region Internal methods

	public static Texture2D ToTexture2D(TextureWrapper texture)
	{
		return texture.reference.Value;
	}

	#endregion
}
