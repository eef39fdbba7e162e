/*
 * Public enumerations for viewer sizing, caching, cine playback, codecs, DICOM commands, display
 * and filtering. CacheTypes is a [Flags] set meant to be combined. CineMode and FlipState keep
 * hidden obsolete do-prefixed aliases that share values with their current names.
 */
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.ComponentModel;
namespace WelroVo.Enums
{
    /// <summary>
    /// Auto = 3 equals AutoSizeWidth | AutoSizeHeight numerically, though the enum is not marked
    /// [Flags].
    /// </summary>
    public enum AutoSizeMode
    {
        NoAutoSize = 0,
        AutoSizeWidth = 1,
        AutoSizeHeight = 2,
        Auto = 3

    }

    public enum BasicOffsetTableHandling
    {
        Omit = 0,
        Seek = 1,
        CompressAndCache = 2,
        CompressTwice = 3,
    }

    /// <summary>
    /// All = 255 sets the low eight bits, covering the six defined flags (which sum to 63) plus two
    /// unused bits, so a mask test such as (value &amp; Display) != 0 holds for All.
    /// </summary>
    [Flags]
    public enum CacheTypes
    {
        None = 0,
        Display = 1,
        PixelData = 2,
        LookupTables = 4,
        DisplayCine = 8,
        CompressedData = 16,
        Texture = 32,
        All = 255
    }

    public enum ChangeUidReason
    {
        LossyCompression = 0,
        SopClassCoersion = 1
    }

    /// <summary>
    /// Each obsolete member shares its value with a current one, e.g. doCineForward and Forward are
    /// both 1, so they compare equal and ToString on such a value may yield either name.
    /// </summary>
    public enum CineMode
    {
        [Obsolete("Use Static Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doCineStatic = 0,
        [Obsolete("Use Forward Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doCineForward = 1,
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use Reverse Instead")]
        doCineReverse = 2,
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use Repeat Instead")]
        doCineRepeat = 3,
        [Obsolete("Use Oscillate Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doCineOscillate = 4,
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use RepeatReverse Instead")]
        doCineRepeatReverse = 5,

        Static = 0,
        Forward = 1,
        Reverse = 2,
        Repeat = 3,
        Oscillate = 4,
        RepeatReverse = 5,
    }

    public enum CodecOperation
    {
        Decompress = 0,
        Compress = 1,
        Import = 2,
        Export = 3
    }

    public enum CodecUsage
    {
        WelroVo = 0,
        Windows = 1
    }

    public enum DecompressStatus
    {
        None = 0,
        InProgress = 1,
        AllDownloaded = 2,
        Complete = 3
    }

    /// <summary>
    /// Each response code is its request code with bit 0x8000 set, e.g. C_FIND 0x0020 becomes
    /// C_FIND_RSP 0x8020; C_CANCEL has no response member.
    /// </summary>
    public enum DicomOperation
    {
        NONE = 0x0000,
        C_STORE = 0x0001,
        C_GET = 0x0010,
        C_FIND = 0x0020,
        C_MOVE = 0x0021,
        C_ECHO = 0x0030,
        N_EVENT_REPORT = 0x0100,
        N_GET = 0x0110,
        N_SET = 0x0120,
        N_ACTION = 0x0130,
        N_CREATE = 0x0140,
        N_DELETE = 0x0150,
        C_CANCEL = 0x0FFF,
        C_STORE_RSP = 0x8001,
        C_GET_RSP = 0x8010,
        C_FIND_RSP = 0x8020,
        C_MOVE_RSP = 0x8021,
        C_ECHO_RSP = 0x8030,
        N_EVENT_REPORT_RSP = 0x8100,
        N_GET_RSP = 0x8110,
        N_SET_RSP = 0x8120,
        N_ACTION_RSP = 0x8130,
        N_CREATE_RSP = 0x8140,
        N_DELETE_RSP = 0x8150,
    }

    public enum DisplayMode
    {
        Auto = 0,
        RGB = 1,
        Monochrome = 2
    }

    public enum DrawCacheMode
    {
        BeforeLabels = 0,
        AfterLabels = 1
    }

    /// <summary>
    /// Values are neither contiguous nor in declaration order (BSpline2 is 100, Gpu 8, BiLinear 9),
    /// so code cannot rely on member order or ranges.
    /// </summary>
    public enum FilterMode
    {
        Default = 0,
        Replicate = 1,
        BSpline = 2,
        CubicSpline = 3,
        MovingAverage = 4,
        BSpline2 = 100,
        Gpu = 8,
        BiLinear = 9
    }

    /// <summary>
    /// As in CineMode, obsolete aliases share values with Normal to Both; Both = 3 matches
    /// Horizontal | Vertical numerically.
    /// </summary>
    public enum FlipState
    {
        [Obsolete("Use Normal Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doFlipNormal = 0,
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use Horizontal Instead")]
        doFlipHorizontal = 1,
        [Obsolete("Use Vertical Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doFlipVertical = 2,
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use Both Instead")]
        doFlipBoth = 3,

        Normal = 0,
        Horizontal = 1,
        Vertical = 2,
        Both = 3,
    }
}
