/// <summary>
/// Lighting factors of one encoded surface normal for the red (a), green (b) and blue (c)
/// channels, used by the CPU volume renderers.
/// </summary>
internal struct ChannelScale
{
    public float a;
    public float b;
    public float c;
}
