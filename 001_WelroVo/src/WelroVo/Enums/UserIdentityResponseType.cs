namespace WelroVo.Enums {
	/// <summary>
	/// Stored in a single byte; 0 is the default, meaning no response.
	/// </summary>
	public enum UserIdentityResponseType : byte
	{
		/// <summary>
		/// No response requested.
		/// </summary>
		NoResponseRequested = 0,
		/// <summary>
		/// A positive response is requested.
		/// </summary>
		PositiveResponseRequested = 1
	}
}
