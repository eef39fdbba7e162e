namespace WelroVo.Enums {
	/// <summary>
	/// Values are fixed numbers with a gap at 9 and jumps to 16 and 17, so stored or exchanged
	/// labels depend on them; add new shapes at unused numbers rather than renumbering.
	/// </summary>
	public enum LabelType
	{
		/// <summary>
		/// Text label.
		/// </summary>
		Text					= 0,
		/// <summary>
		/// Ellipse or circle.
		/// </summary>
		Ellipse					= 1,
		/// <summary>
		/// Rectangle or square.
		/// </summary>
		Rectangle				= 2,
		/// <summary>
		/// Simple line.
		/// </summary>
		Line					= 3,
		/// <summary>
		/// Freeform.
		/// </summary>
		PolyLine				= 4,
		/// <summary>
		/// Multisided region.
		/// </summary>
		Polygon					= 5,
		/// <summary>
		/// Bitmap (cannot be set).
		/// </summary>
		Bitmap					= 6,
		/// <summary>
		/// Icon overlay.
		/// </summary>
		Special					= 7,
		/// <summary>
		/// Circular segment.
		/// </summary>
		Arc						= 8,
		/// <summary>
		/// Simple line with arrowhead.
		/// </summary>
		Arrow					= 10,
		/// <summary>
		/// Measurement tool.
		/// </summary>
		Ruler					= 11,
		/// <summary>
		/// Embedded image.
		/// </summary>
		Image					= 12,
		/// <summary>
		/// Format string.
		/// </summary>
		Formatted = 16,
		/// <summary>
		/// Used for presentation states.
		/// </summary>
		ReferenceLine = 17,
	}
}
