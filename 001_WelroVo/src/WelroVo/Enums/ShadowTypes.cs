using System;
using System.ComponentModel;

namespace WelroVo.Enums {
	/// <summary>
	/// One bit per side or corner from 0x1 to 0x80; All is its own bit, 0x100, not the union of the
	/// eight, so testing for All needs that bit and setting all eight sides does not make All.
	/// Every obsolete name duplicates the value of its current one.
	/// </summary>
	[Flags]
	public enum ShadowTypes
	{
		/// <summary>
		/// None.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use None Instead")]
		doShadowNone				= 0,
		/// <summary>
		/// Top Left.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use TopLeft Instead")]
		doShadowTopLeft				= 0x1,
		/// <summary>
		/// Top.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Top Instead")]
		doShadowTop					= 0x2,
		/// <summary>
		/// Top Right.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use TopRight Instead")]
		doShadowTopRight			= 0x4,
		/// <summary>
		/// Right.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Right Instead")]
		doShadowRight				= 0x8,
		/// <summary>
		/// Bottom Right.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use BottomRight Instead")]
		doShadowBottomRight			= 0x10,
		/// <summary>
		/// Bottom.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Bottom Instead")]
		doShadowBottom				= 0x20,
		/// <summary>
		/// Bottom Left.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use BottomLeft Instead")]
		doShadowBottomLeft			= 0x40,
		/// <summary>
		/// Left.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Left Instead")]
		doShadowLeft				= 0x80,
		/// <summary>
		/// All.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use All Instead")]
		doShadowAll					= 0x100,
		/// <summary>
		/// None.
		/// </summary>
		None						= 0,
		/// <summary>
		/// Top Left.
		/// </summary>
		TopLeft						= 0x1,
		/// <summary>
		/// Top.
		/// </summary>
		Top							= 0x2,
		/// <summary>
		/// Top Right.
		/// </summary>
		TopRight					= 0x4,
		/// <summary>
		/// Right.
		/// </summary>
		Right						= 0x8,
		/// <summary>
		/// Bottom Right.
		/// </summary>
		BottomRight					= 0x10,
		/// <summary>
		/// Bottom.
		/// </summary>
		Bottom						= 0x20,
		/// <summary>
		/// Bottom Left.
		/// </summary>
		BottomLeft					= 0x40,
		/// <summary>
		/// Left.
		/// </summary>
		Left						= 0x80,
		/// <summary>
		/// All.
		/// </summary>
		All							= 0x100
	}
}
