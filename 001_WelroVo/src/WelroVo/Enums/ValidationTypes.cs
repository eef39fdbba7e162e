using System;

namespace WelroVo.Enums {
	/// <summary>
	/// Options combine bitwise; the two Ignore bits relax validation rather than add checks, so
	/// Basic | IgnorePrivateAttributes is 9.
	/// </summary>
	[Flags]
	public enum ValidationTypes
	{
		/// <summary>
		/// No validation.
		/// </summary>
		None = 0x0,
		/// <summary>
		/// Element length and basic VR integrity.
		/// </summary>
		Basic = 0x1,
		/// <summary>
		/// Strict query integrity validation (General purpose worklist).
		/// </summary>
		ForQuery = 0x2,
		/// <summary>
		/// Validate strings using the specific character set.
		/// </summary>
		CharacterSet = 0x4,
		/// <summary>
		/// Ignore private attribute validation.
		/// </summary>
		IgnorePrivateAttributes = 0x8,
		/// <summary>
		/// Ignore private sequence validation.
		/// </summary>
		IgnorePrivateSequences = 0x10,
	}
}
