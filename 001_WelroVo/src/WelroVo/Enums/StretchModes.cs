using System;

namespace WelroVo.Enums {
	/// <summary>
	/// StretchCentred is 21, which is 16 + 4 + 1, so it contains the StretchTopLeft bit; testing
	/// HasFlag(StretchTopLeft) is true for both.
	/// </summary>
	[Flags]
	public enum StretchModes
	{
		/// <summary>
		/// No stretching; the default value.
		/// </summary>
		None						= 0,
		/// <summary>
		/// Stretch mode centred.
		/// </summary>
		StretchCentred				= 21,
		/// <summary>
		/// Stretch mode top left.
		/// </summary>
		StretchTopLeft				= 16,
		/// <summary>
		/// True size.
		/// </summary>
		TrueSize					= 32
	}
}
