using System;
using System.ComponentModel;

namespace WelroVo.Enums
{
	/// <summary>
	/// Each obsolete name shares its value with a current one, so doRotateLeft equals Left (1);
	/// converting a value to text may give either name. The numbers must stay paired for old code
	/// to keep working.
	/// </summary>
	public enum RotateState
	{
		/// <summary>
		/// Does not apply any rotations.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Normal Instead")]
		doRotateNormal				= 0,
		/// <summary>
		/// In Counter Clockwise direction
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Left Instead")]
		doRotateLeft				= 1,
		/// <summary>
		/// 180 degree in both directions
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Full Instead")]
		doRotate180					= 2,
		/// <summary>
		/// In Clockwise direction
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Right Instead")]
		doRotateRight				= 3,
		/// <summary>
		/// Does not apply any rotations.
		/// </summary>
		Normal				= 0,
		/// <summary>
		/// In Counter Clockwise direction
		/// </summary>
		Left				= 1,
		/// <summary>
		/// 180 degree in both directions
		/// </summary>
		Full				= 2,
		/// <summary>
		/// In Clockwise direction
		/// </summary>
		Right				= 3
	}
}
