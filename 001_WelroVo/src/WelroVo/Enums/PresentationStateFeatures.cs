using System;

namespace WelroVo.Enums {
	/// <summary>
	/// Each feature is one bit up to 256; All is 65535, which sets every bit of the low sixteen, so
	/// it also covers bits not yet named.
	/// </summary>
	[Flags]
	public enum PresentationStateFeatures
	{
		/// <summary>
		/// Specifies the modality Transform.
		/// </summary>
		ModalityTransform			= 1,
		/// <summary>
		/// Specifies the VOI Transform.
		/// </summary>
		VoiTransform				= 2,
		/// <summary>
		/// Specifies the Presentation Transform.
		/// </summary>
		PresentationTransform		= 4,
		/// <summary>
		/// Specifies the text annotations.
		/// </summary>
		TextAnnotations				= 8,
		/// <summary>
		/// Specifies the graphic annotations.
		/// </summary>
		GraphicAnnotations			= 16,
		/// <summary>
		/// Specifies the Pixel Aspect Ratio and Display area.
		/// </summary>
		DisplayArea					= 32,
		/// <summary>
		/// Specifies the spatial transformation (rotation and flip).
		/// </summary>
		SpatialTransform			= 64,
		/// <summary>
		/// Specifies the shutters.
		/// </summary>
		Shutters					= 128,
		/// <summary>
		/// Specifies the overlays.
		/// </summary>
		Overlays					= 256,
		/// <summary>
		/// Specifies all information is to be used in display.
		/// </summary>
		All							= 65535
	}
}
