namespace WelroVo.Enums {
	/// <summary>
	/// None is 0, the default, so an unset mask mode applies no subtraction.
	/// </summary>
	public enum MaskMode
	{
		/// <summary>
		/// Normal.
		/// </summary>
		None						= 0,
		/// <summary>
		/// Uses the average of all frames as the mask.
		/// </summary>
		AverageSubtraction			= 1,
		/// <summary>
		/// Uses the first frame as the mask.
		/// </summary>
		TimeDifference				= 2
	}
}
