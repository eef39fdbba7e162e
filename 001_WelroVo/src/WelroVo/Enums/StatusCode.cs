namespace WelroVo.Enums {
	/// <summary>
	/// Values are written in hexadecimal and grouped by their high byte: 0x01xx for attribute and
	/// instance errors and 0x02xx for invocation errors; 0xFE00 is Cancel. Success is 0, the
	/// default value.
	/// </summary>
	public enum StatusCode
	{
		/// <summary>
		/// Success.
		/// </summary>
		Success						= 0,
		/// <summary>
		/// No such attribute.
		/// </summary>
		NoSuchAttribute				= 0x0105,
		/// <summary>
		/// Invalid attribute value.
		/// </summary>
		InvalidAttributeValue		= 0x0106,
		/// <summary>
		/// Attribute list error.
		/// </summary>
		AttributeListError			= 0x0107,
		/// <summary>
		/// Processing failure.
		/// </summary>
		ProcessingFailure			= 0x0110,
		/// <summary>
		/// Duplicate SOP Instance.
		/// </summary>
		DuplicateSOPInstance		= 0x0111,
		/// <summary>
		/// No such object instance.
		/// </summary>
		NoSuchObjectInstance		= 0x0112,
		/// <summary>
		/// No such event type.
		/// </summary>
		NoSuchEventType				= 0x0113,
		/// <summary>
		/// No such argument.
		/// </summary>
		NoSuchArgument				= 0x0114,
		/// <summary>
		/// Invalid argument value.
		/// </summary>
		InvalidArgumentValue		= 0x0115,
		/// <summary>
		/// Attribute value out of range.
		/// </summary>
		AttributeValueOutOfRange	= 0x0116,
		/// <summary>
		/// Invalid object instance.
		/// </summary>
		InvalidObjectInstance		= 0x0117,
		/// <summary>
		/// No such SOP Class.
		/// </summary>
		NoSuchSOPClass				= 0x0118,
		/// <summary>
		/// Class not matching instance.
		/// </summary>
		ClassInstanceConflict		= 0x0119,
		/// <summary>
		/// Missing Attribute.
		/// </summary>
		MissingAttribute			= 0x0120,
		/// <summary>
		/// Missing a value for the attribute.
		/// </summary>
		MissingAttributeValue		= 0x0121,
		/// <summary>
		/// The SOP Class is not supported.
		/// </summary>
		SOPClassNotSupported		= 0x0122,
		/// <summary>
		/// No such action type.
		/// </summary>
		NoSuchActionType			= 0x0123,
		/// <summary>
		/// Duplicate invocation.
		/// </summary>
		DuplicateInvocation			= 0x0210,
		/// <summary>
		/// Ends the 0x0210 to 0x0213 block that starts with DuplicateInvocation.
		/// </summary>
		UnrecognizedOperation		= 0x0211,
		MistypedArgument			= 0x0212,
		ResourceLimitation			= 0x0213,
		/// <summary>
		/// Sits well outside the 0x01xx and 0x02xx blocks.
		/// </summary>
		Cancel						= 0xFE00
	}
}
