/// <summary>
/// Lighting factors of one encoded surface normal for the red, green and blue
/// channels, used by the CPU volume renderers.
/// </summary>
internal struct ChannelScale
{
    public float Red;
    public float Green;
    public float Blue;
}
