using System;
using System.ComponentModel;

namespace WelroVo.Enums
{

    /// <summary>
    /// Internal Documentaion
    /// </summary>
    public enum DecompressStatus
    {
        /// <summary>
        /// DecompressStatus is the return type of IDecompressor.DecompressState for a given
        /// PixelRequest. None is given the value 0, which is also default(DecompressStatus). An
        /// unassigned field or a freshly allocated array element of this type therefore reads as
        /// None until a status is written.
        /// </summary>
        None = 0,
        /// <summary>
        /// Every member has an explicit number, so reordering or inserting names in this list does
        /// not shift existing values. Changing a number would still alter what any cast to or from
        /// int yields. It would also change what any stored or compared numeric status yields.
        /// </summary>
        InProgress = 1,
        /// <summary>
        /// The values rise by one from None to Complete, so numeric comparisons such as
        /// greater-than follow declaration order. Code relying on that order would depend on the
        /// numbers staying ascending in this sequence.
        /// </summary>
        AllDownloaded = 2,
        /// <summary>
        /// The trailing comma after the last member is allowed by C# and adds no value. Casting any
        /// int outside 0 to 3 to this type still compiles and produces an unnamed value, because C#
        /// enums do not restrict their range.
        /// </summary>
        Complete = 3,
    }

    /// <summary>
    /// Internal Documentaion
    /// </summary>
    public enum CodecUsage
    {
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        WelroVo = 0x0000,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        Windows = 0x0001
    }

    /// <summary>
    /// Internal Documentaion
    /// </summary>
    public enum CodecOperation
    {
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        Decompress = 0x0000,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        Compress = 0x0001,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        Import = 0x0002,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        Export = 0x0003,
    }

    /// <summary>
    /// DicomImage Connection Operation Enumeration
    /// </summary>
    public enum DicomOperation
    {
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        NONE			= 0x0000,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        C_STORE		    = 0x0001,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        C_GET	        = 0x0010,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        C_FIND          = 0x0020,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        C_MOVE	        = 0x0021,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        C_ECHO		    = 0x0030,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        N_EVENT_REPORT  = 0x0100,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        N_GET        	= 0x0110,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        N_SET        	= 0x0120,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        N_ACTION        = 0x0130,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        N_CREATE        = 0x0140,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        N_DELETE        = 0x0150,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        C_CANCEL	    = 0x0FFF,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        C_STORE_RSP		= 0x8001,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        C_GET_RSP		= 0x8010,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        C_FIND_RSP		= 0x8020,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        C_MOVE_RSP      = 0x8021,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        C_ECHO_RSP		= 0x8030,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        N_EVENT_REPORT_RSP    = 0x8100,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        N_GET_RSP        	  = 0x8110,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        N_SET_RSP            = 0x8120,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        N_ACTION_RSP         = 0x8130,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        N_CREATE_RSP         = 0x8140,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        N_DELETE_RSP         = 0x8150,
    }

    /// <summary>
    /// Enumeration for How to Draw Images
    /// </summary>
    public enum DrawCacheMode
    {
        /// <summary>
        /// Indicates that images should be drawn before labels.
        /// </summary>
        BeforeLabels = 0x00,
        /// <summary>
        /// Indicates that images should be drawn after labels.
        /// </summary>
        AfterLabels = 0x01

    }

    /// <summary>
    /// Enumeration for How to Refresh The Display
    /// </summary>
    [Flags]
    public enum CacheTypes
    {
        /// <summary> No Additional Caching - Always Recalculate </summary> 
        None = 0x00, 
        /// <summary>
        /// Recalculate When PixelData Has Changed Or Position Has Changed - Reflects Bit Shift, Bit Guard, Clipping And Window Centre
        /// </summary>
        Display = 0x01, 
        /// <summary>
        /// Recalculate When PixelData Has Changed - Reflects Bit Shift And Bit Guard (But Not Window Centre)
        /// </summary>
        PixelData = 0x02,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        LookupTables=0x04, 
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        CompressedData=0x10,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        All = 0xFF
    };

    /// <summary>
    /// Filtering Mode
    /// </summary>
    public enum FilterMode
    {
        /// <summary>
        /// Default Filtering Mode
        /// </summary>
        Default,
        /// <summary>
        /// Pixel replication
        /// </summary>
        Replicate,
        /// <summary>
        /// B-spline interpolation
        /// </summary>
        BSpline,
        /// <summary>
        /// Cubic spline interpolation
        /// </summary>
        CubicSpline,
        /// <summary>
        /// Moving average
        /// </summary>
        MovingAverage,
        /// <summary>
        /// Use .NET GDI to determine the drawing mode
        /// </summary>
        GDI = 0x08,
        /// <summary>
        /// Bilinear interpolation
        /// </summary>
        BiLinear=0x09
    }

    /// <summary>
    /// DisplayMode Constants
    /// </summary>
    public enum DisplayMode
    {
        /// <summary>
        /// Indicates that colour or monochrome determination will be automatic.
        /// </summary>
        Auto        = 0x00,
        /// <summary>
        /// Indicates that colour rendering should occur where possible.
        /// </summary>
        RGB         = 0x01,
        /// <summary>
        /// Indicates that monochrome rendering should occur where possible.
        /// </summary>
        Monochrome  = 0x02
    };

    /// <summary>
    /// CineMode Constants
    /// </summary>
    public enum CineMode
    {
        /// <summary>
        /// Use Static Instead
        /// </summary>
        [Obsolete("Use Static Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doCineStatic    = 0x0000,
        /// <summary>
        /// Use Forward Instead
        /// </summary>
        [Obsolete("Use Forward Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doCineForward   = 0x0001,
        /// <summary>
        /// Use Reverse Instead
        /// </summary>
        [Obsolete("Use Reverse Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doCineReverse   = 0x0002,
        /// <summary>
        /// Use Repeat Instead
        /// </summary>
        [Obsolete("Use Repeat Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doCineRepeat    = 0x0003,
        /// <summary>
        /// Use Oscillate Instead
        /// </summary>
        [Obsolete("Use Oscillate Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doCineOscillate = 0x0004,
        /// <summary>
        /// Use RepeatReverse Instead
        /// </summary>
        [Obsolete("Use RepeatReverse Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doCineRepeatReverse = 0x0005,
        /// <summary>
        /// Indicates that no Cine (movie) mode should be used.
        /// </summary>
        Static = 0x0000,
        /// <summary>
        /// Indicates that the movie should loop in a forward direction.
        /// </summary>
        Forward = 0x0001,
        /// <summary>
        /// Indicates that the movie should loop in a reverse direction.
        /// </summary>
        Reverse = 0x0002,
        /// <summary>
        /// Indicates that the movie should loop in a forward direction re-commencing at frame 1.
        /// </summary>
        Repeat = 0x0003,
        /// <summary>
        /// Indicates that the movie should loop in both forward and reverse directions.
        /// </summary>
        Oscillate = 0x0004,
        /// <summary>
        /// Indicates that the movie should loop in a reverse direction re-commencing at the last frame.
        /// </summary>
        RepeatReverse = 0x0005
    }

	/// <summary>
	/// FlipState Constants
	/// </summary>
    public enum FlipState
    {
        /// <summary>
        /// Use Normal Instead
        /// </summary>
        [Obsolete("Use Normal Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doFlipNormal		= 0x0000,
        /// <summary>
        /// Use Horizontal Instead
        /// </summary>
        [Obsolete("Use Horizontal Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doFlipHorizontal    = 0x0001,
        /// <summary>
        /// Use Vertical Instead
        /// </summary>
        [Obsolete("Use Vertical Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doFlipVertical      = 0x0002,
        /// <summary>
        /// Use Both Instead
        /// </summary>
        [Obsolete("Use Both Instead")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        doFlipBoth		    = 0x0003,
        /// <summary>
        /// Indicates that the image will be displayed without flipping.
        /// </summary>
        Normal	            = 0x0000,
        /// <summary>
        /// Indicates that the image will be displayed flipped about the horizontal axis.
        /// </summary>
        Horizontal	        = 0x0001,
        /// <summary>
        /// Indicates that the image will be displayed flipped about the vertical axis.
        /// </summary>
        Vertical	        = 0x0002,
        /// <summary>
        /// Indicates that the image will be flipped in both the horizontal and vertical axis.
        /// </summary>
        Both		        = 0x0003
    }
}
