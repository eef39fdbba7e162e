/// <summary>
/// Abstract base class holding shared protocol constants and per-instance date and ushort fields;
/// its static constructor sets the shared BaseDate once, before the type's statics are first used.
/// </summary>
internal abstract class ProtocolConstants {
    public const int DefaultCapacity = 8;
    protected const int MinimumSize = 4;
    /// <summary>
    /// 16383 is 0x3FFF and 49152 is 0xC000, so these masks split a 16-bit value into its low 14
    /// bits, which is FieldWidth, and its top 2 bits.
    /// </summary>
    protected const int LowerBitsMask = 16383;
    protected const int UpperBitsMask = 49152;
    protected const int Threshold = 2048;
    protected const int FieldWidth = 14;
    internal const int Tier1 = 4;
    internal const int Tier2 = 6;
    internal const int Tier3 = 8;
    internal const int BaseMonth = 10;
    internal static System.DateTime BaseDate;
    internal System.DateTime Timestamp;
    internal ushort FirstValue;
    internal ushort SecondValue;
    internal ushort ThirdValue;
    internal System.DateTime StartTime = System.DateTime.MinValue;
    protected ProtocolConstants() {
    }
    static ProtocolConstants() {
        BaseDate = new System.DateTime(2007, BaseMonth, 1);
    }
}
