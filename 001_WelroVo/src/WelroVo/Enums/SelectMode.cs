using System;
using System.ComponentModel;

namespace WelroVo.Enums {
	/// <summary>
	/// A flags enum whose obsolete names repeat the new values 0, 1, 2 and 4, so old code still
	/// sets the same bits; None is 0 and so never appears as a set bit.
	/// </summary>
	[Flags]
	public enum SelectMode
	{
		//
		// Summary:
		//     No selection.
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use None Instead")]
		doSelectNone				= 0,
		//
		// Summary:
		//     Just label box.
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Box Instead")]
		doSelectBox					= 1,
		//
		// Summary:
		//     Label box with resizing handles.
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use BoxHandles Instead")]
		doSelectBoxHandles			= 2,
		//
		// Summary:
		//     All handles for editing.
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use AllHandles Instead")]
		doSelectAllHandles			= 4,
		//
		// Summary:
		//     No selection.
		None						= 0,
		//
		// Summary:
		//     Just label box.
		Box							= 1,
		//
		// Summary:
		//     Label box with resizing handles.
		BoxHandles					= 2,
		//
		// Summary:
		//     All handles for editing.
		AllHandles					= 4
	}
}
