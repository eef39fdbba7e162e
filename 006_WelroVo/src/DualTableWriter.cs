/// <summary>
/// Moves a 16-bit length and then pairs of 16-bit values between a stream and two parallel tables,
/// one value of each pair per table. The stream and mode are chosen per call, so the first-mode
/// call must come before any second-mode call, which reuses its tables.
/// </summary>
internal class DualTableWriter
{
    private ByteStream stream;
    private ushort length;
    private ushort[] firstTable;
    private ushort[] secondTable;

    public void ProcessFirst(ByteStream stream)
    {
        ProcessWithMode(stream, ByteStream.AccessMode.a);
    }

    public void ProcessSecond(ByteStream stream)
    {
        stream.x(ImageFlag.k);
        ProcessWithMode(stream, ByteStream.AccessMode.b);
    }

    public void ProcessWithMode(ByteStream stream, ByteStream.AccessMode mode)
    {
        this.stream = stream;
        this.stream.v(ref length, mode);
        // The length counts its own two bytes plus four bytes per pair, so 18 gives (18 - 2) / 4 =
        // 4 pairs.
        int count = (length - 2) / 4;
        // Only this mode allocates; other modes write into the arrays left by an earlier call,
        // which must hold at least count entries.
        if (mode == ByteStream.AccessMode.a)
        {
            firstTable = ImageUtilities.NewUShortArray((long)count);
            secondTable = ImageUtilities.NewUShortArray((long)count);
        }
        for (int i = 0; i < count; i++)
        {
            this.stream.v(ref firstTable[i], mode);
            this.stream.v(ref secondTable[i], mode);
        }
    }
}
