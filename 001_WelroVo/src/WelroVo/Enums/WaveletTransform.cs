namespace WelroVo.Enums {
	/// <summary>
	/// Stored in a byte; the default 0 selects the irreversible 9-7 transform, not None.
	/// </summary>
	public enum WaveletTransform : byte
	{
		/// <summary>
		/// 9-7 use irreversible transform
		/// </summary>
		Irreversible				= 0,
		/// <summary>
		/// use reversible transform 5-3
		/// </summary>
		Reversible					= 1,
		/// <summary>
		/// do not use wavelet transform
		/// </summary>
		None						= 2
	};
}
