namespace WelroVo.Enums {
	/// <summary>
	/// ShearWarp is 0, so it is the default when nothing is chosen.
	/// </summary>
	public enum RenderType
	{
		/// <summary>
		/// Fast rendering method which uses shears.
		/// </summary>
		ShearWarp						= 0,
		/// <summary>
		/// Slower rendering method which ray traces projections.
		/// </summary>
		RayTrace						= 1,
		/// <summary>
		/// Fast rendering method which uses shears, 
		/// requires native OS version only.
		/// </summary>
		ShearWarpNative					= 2
	}
}
