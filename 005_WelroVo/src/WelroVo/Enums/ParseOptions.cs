/*
 * Four parse options that combine throwing or not with string handling.
 */
using System;

namespace WelroVo.Enums
{
	public enum ParseOptions
	{
		ParseThrow, ParseNoThrow, String, ParseNoThrowAsString
	}
}
