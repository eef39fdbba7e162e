using System;

namespace WelroVo.Enums {
	/// <summary>
	/// Each level is one bit and levels combine freely, so L_ERROR | L_WARN | L_LOG is 7; 2048 is
	/// unused, and zero means nothing is logged.
	/// </summary>
	[Flags]
	public enum LogLevel
	{
		/// <summary>
		/// Log all serious errors.
		/// </summary>
		L_ERROR						= 1,
		/// <summary>
		/// Warning.
		/// </summary>
		L_WARN						= 2,
		/// <summary>
		/// Basic logging for key methods.
		/// </summary>
		L_LOG						= 4,
		/// <summary>
		/// Detailed logging of some key methods.
		/// </summary>
		L_DETAILED					= 8,
		/// <summary>
		/// Logging for each element in.
		/// </summary>
		L_ELEMENTSIN				= 16,
		/// <summary>
		/// Logging for each element out.
		/// </summary>
		L_ELEMENTSOUT				= 32,
		/// <summary>
		/// Elements and limited binary.
		/// </summary>
		L_LIMITEDBYTESIN			= 64,
		/// <summary>
		/// Elements and limited binary.
		/// </summary>
		L_LIMITEDBYTESOUT			= 128,
		/// <summary>
		/// Elements and all binary.
		/// </summary>
		L_ALLBYTESIN				= 256,
		/// <summary>
		/// Elements and all binary.
		/// </summary>
		L_ALLBYTESOUT				= 512,
		/// <summary>
		/// Status of JPIP progressive transfer.
		/// </summary>
		L_JPIP						= 1024,
		/// <summary>
		/// Jpeg library issues.
		/// </summary>
		L_CODEC						= 4096,
		/// <summary>
		/// Diagnostic mode.
		/// </summary>
		L_DEBUG						= 8192,
		/// <summary>
		/// Cached file access.
		/// </summary>
		L_CACHE						= 16384,
		/// <summary>
		/// Profiler traces.
		/// </summary>
		L_PROFILE					= 32768
	}
}
