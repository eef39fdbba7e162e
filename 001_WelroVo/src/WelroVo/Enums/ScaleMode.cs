using System;
using System.ComponentModel;

namespace WelroVo.Enums
{
	/// <summary>
	/// The obsolete names duplicate Output to Cell1000 at 0 to 3, so old and new names compare
	/// equal. Unspecified sits at 99, away from the real modes, and is hidden from editors.
	/// </summary>
	public enum ScaleMode
	{
		//
		// Summary:
		//     Pixels in output.
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Output Instead")]
		doLabelScaleOutput			= 0,
		//
		// Summary:
		//     Pixels in images.
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Image Instead")]
		doLabelScaleImage			= 1,
		//
		// Summary:
		//     Per-mille of cell size.
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Cell Instead")]
		doLabelScaleCell			= 2,
		//
		// Summary:
		//     Per-mille of cell size.
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Cell1000 Instead")]
		doLabelScaleCell1000		= 3,
		//
		// Summary:
		//     Pixels in output.
		Output						= 0,
		//
		// Summary:
		//     Pixels in images.
		Image						= 1,
		//
		// Summary:
		//     Per-mille of cell size.
		Cell						= 2,
		//
		// Summary:
		//     Per-mille of cell size.
		Cell1000					= 3,
		//
		// Summary:
		//     Per-mille of cell size, in 3D.
		Image3D						= 4,
		//
		// Summary:
		//     Unspecified.
		[EditorBrowsable(EditorBrowsableState.Never)]
		Unspecified					= 99
	}
}
