/*
 * Four license kinds, numbered from Full at zero through Demo at three.
 */
namespace WelroVo.Enums {
	public enum LicenseTypes
	{
		Full						= 0,
		Developer					= 1,
		Trial						= 2,
		Demo						= 3,
	}
}
