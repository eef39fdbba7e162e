using SharpDX.Direct3D11;
using SharpDX.DXGI;

internal partial class CurvedMprRenderer
{
    internal TextureWrapper CopyTexture(TextureWrapper source, Format format = Format.Unknown)
    {
        // A staging copy with CPU read access lets the pixels be read back. It cannot be bound to
        // the pipeline, so binding and option flags are cleared.
        Texture2DDescription description = source.Description;
        description.CpuAccessFlags = CpuAccessFlags.Read;
        description.Usage = ResourceUsage.Staging;
        description.BindFlags = BindFlags.None;
        description.OptionFlags = ResourceOptionFlags.None;
        // Format.Unknown keeps the source format. Any other value must be copy-compatible with the
        // source for CopyResource.
        if (format != Format.Unknown)
        {
            description.Format = format;
        }
        TextureWrapper copy = new TextureWrapper(GetDevice(), description);
        using (RenderContext context = State)
        {
            context.d3dContext.CopyResource(TextureWrapper.ToTexture2D(source), TextureWrapper.ToTexture2D(copy));
        }
        // The caller owns the returned copy and must dispose it.
        return copy;
    }
}
