namespace WelroVo.Enums {
	/// <summary>
	/// Stored in a byte starting at 1, so the default 0 is not a named identity type.
	/// </summary>
	public enum UserIdentityType : byte
	{
		/// <summary>
		/// Username identity.
		/// </summary>
		UserName = 1,
		/// <summary>
		/// Username and password identity.
		/// </summary>
		UserNameAndPassword = 2,
		/// <summary>
		/// Kerberos identity.
		/// </summary>
		Kerberos = 3,
		/// <summary>
		/// SAML assertion identity.
		/// </summary>
		SamlAssertion = 4,
		/// <summary>
		/// JSON web token (JWT) identity.
		/// </summary>
		JsonWebToken = 5
	}
}
