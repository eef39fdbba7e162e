/// <summary>
/// The passes that CurvedMprRenderer.RenderFrame applies to a frame, in processing order. Left
/// alone renders the modality values only.
/// </summary>
[System.Flags]
internal enum RenderOptions
{
	/// <summary>Modality (rescale) stage.</summary>
	Left = 1,
	/// <summary>Mask range subtraction.</summary>
	Right = 2,
	/// <summary>Unsharp masking.</summary>
	Top = 4,
	/// <summary>VOI windowing.</summary>
	Bottom = 8,
	/// <summary>Presentation LUT.</summary>
	Center = 16,
	/// <summary>Colour (palette) table.</summary>
	Stretch = 32,
	/// <summary>Pixel padding.</summary>
	Fill = 64,
	/// <summary>Overlays.</summary>
	Middle = 128,
	All = Left | Right | Top | Bottom | Center | Stretch | Fill | Middle,
}
